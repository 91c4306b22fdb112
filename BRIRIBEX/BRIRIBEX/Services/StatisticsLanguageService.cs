/*
 * Switches the language of the installed IBM SPSS Statistics: the preferences plist goes to the
 * user's Preferences folder and the procedure files to the enhanced custom dialogs folder. Each
 * copy that fails is reported as a warning line instead of an exception.
 */
using System.Diagnostics;

namespace BRIRIBEX.Services;

public sealed class StatisticsLanguageService
{
    private const string StatisticsProcessName = "IBM SPSS Statistics";

    public Task<bool> IsStatisticsRunningAsync() => Task.Run(() =>
        Process.GetProcesses().Any(process =>
        {
            using (process)
            {
                try
                {
                    return process.ProcessName.Equals(StatisticsProcessName, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    // A process that ended while the list was read has no name left to compare.
                    return false;
                }
            }
        }));

    /// <summary>
    /// Nothing is copied when Statistics is not installed; StatisticsFound then stays false with
    /// no warnings.
    /// </summary>
    public Task<StatisticsLanguageChangeResult> ApplyAsync(
        string language,
        string proceduresDirectory,
        string preferencesFilePath) => Task.Run(() =>
    {
        if (new ProductCatalogService().FindInstalledProduct(ProductNames.SpssStatistics) is null)
        {
            ApplicationLogService.Warning($"Statistics language not changed to {language}: IBM SPSS Statistics was not found.");
            return new StatisticsLanguageChangeResult(false, false, false, []);
        }

        var warnings = new List<string>();
        var preferencesApplied = TryCopy(warnings, "Statistics preferences", () =>
        {
            Directory.CreateDirectory(MacPaths.UserPreferencesDirectory);
            File.Copy(preferencesFilePath, Path.Combine(MacPaths.UserPreferencesDirectory, "com.ibm.spss.plist"), overwrite: true);
        });
        var proceduresApplied = TryCopy(warnings, "Statistics procedures", () =>
            CopyDirectory(proceduresDirectory, MacPaths.SpssEnhancedCustomDialogsDirectory));

        ApplicationLogService.Write("PS Desktop",
            $"Statistics language set to {language}. Preferences: {preferencesApplied}. Procedures: {proceduresApplied}.");
        return new StatisticsLanguageChangeResult(true, preferencesApplied, proceduresApplied, warnings);
    });

    /// <summary>
    /// A language without a folder in the system library copies nothing.
    /// </summary>
    public void SyncEnhancedProceduresFromSystemLibrary(string language)
    {
        var source = MacPaths.GetSystemResourcesLibDirectory(language);
        if (!Directory.Exists(source))
        {
            return;
        }

        CopyDirectory(source, MacPaths.SpssEnhancedCustomDialogsDirectory);
        ApplicationLogService.Write("PS Desktop", $"Enhanced Statistics procedures synchronized from {source}.");
    }

    private static bool TryCopy(List<string> warnings, string what, Action copy)
    {
        try
        {
            copy();
            return true;
        }
        catch (Exception exception)
        {
            warnings.Add($"{what}: {exception.Message}");
            ApplicationLogService.Write("PS Desktop", $"Could not copy {what}.", exception);
            return false;
        }
    }

    /// <summary>
    /// Copies every file below source to the same relative path below destination, overwriting.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }
}
