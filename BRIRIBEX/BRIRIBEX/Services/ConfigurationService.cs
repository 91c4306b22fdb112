/*
 * Reads and writes the settings file that the three programs share, MacPaths.ConfigurationFile.
 * A missing or unreadable file gives the defaults of AppConfiguration.
 */
using BRIRIBEX.Models;

namespace BRIRIBEX.Services;

public sealed class ConfigurationService
{
    public AppConfiguration Load() =>
        JsonFileStore.LoadOrDefault(MacPaths.ConfigurationFile, new AppConfiguration());

    public void Save(AppConfiguration configuration) =>
        JsonFileStore.Save(MacPaths.ConfigurationFile, configuration);
}
