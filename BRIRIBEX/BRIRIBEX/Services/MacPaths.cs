/*
 * Computes every folder and file path the desktop tools use under the user's and the system's
 * Library folders, and copies older data into the current user folder once. The user folder and
 * most other paths derive from UserProfileDirectory, which is resolved once. It is trimmed back to
 * the real home folder when the process runs inside a sandbox container. EnsureRoot creates the
 * support and log folders and then runs a one-time migration. The migration copies files from
 * legacy roots without overwriting anything and leaves a marker file so later launches skip it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BRIRIBEX.Services;

/// <summary>
/// All members are static, and most paths are rebuilt on each read from UserProfileDirectory, which
/// is fixed at type initialization.
/// </summary>
public static class MacPaths
{
    public static string ApplicationSupportRoot => Path.Combine(
        UserLibraryDirectory,
        "Application Support",
        "RalriNex");

    public static string AlternateApplicationSupportRoot => Path.Combine(
        UserLibraryDirectory,
        "Application Support",
        "RalriNex");

    public static string SystemApplicationSupportRoot => Path.Combine(
        Path.DirectorySeparatorChar.ToString(),
        "Library",
        "Application Support",
        "RalriNex");

    public static string AlternateSystemApplicationSupportRoot => Path.Combine(
        Path.DirectorySeparatorChar.ToString(),
        "Library",
        "Application Support",
        "RalriNex");

    public static string SystemResourcesRoot => Path.Combine(SystemApplicationSupportRoot, "Resources");

    public static string SystemResourcesLibRoot => Path.Combine(SystemResourcesRoot, "LIB");

    /// <summary>
    /// A null language becomes empty, and Path.Combine then returns the LIB folder itself; "en"
    /// maps to the EN subfolder, so lookups use upper-case folder names regardless of the caller's
    /// casing.
    /// </summary>
    public static string GetSystemResourcesLibDirectory(string language) =>
        Path.Combine(SystemResourcesLibRoot, (language ?? string.Empty).ToUpperInvariant());

    /// <summary>
    /// The custom dialogs folder of the statistics package sits in the same user Library as this
    /// app's own data, so it also follows the sandbox trimming.
    /// </summary>
    public static string SpssCustomDialogsDirectory => Path.Combine(
        [
            UserLibraryDirectory,
            "Application Support",
            "IBM",
            "SPSS Statistics",
            "one",
            "CustomDialogs"
        ]);

    public static string SpssEnhancedCustomDialogsDirectory => Path.Combine(
        SpssCustomDialogsDirectory,
        "spss.enhanced");

    public static IReadOnlyList<string> ApplicationSupportRoots => [
        ApplicationSupportRoot,
        AlternateApplicationSupportRoot
    ];

    public static IReadOnlyList<string> SystemApplicationSupportRoots => [
        SystemApplicationSupportRoot,
        AlternateSystemApplicationSupportRoot
    ];

    /// <summary>
    /// System roots come before user roots, the same order GetAllSolutionLicenseFiles uses.
    /// </summary>
    public static IReadOnlyList<string> AllApplicationSupportRoots => [
        SystemApplicationSupportRoot,
        AlternateSystemApplicationSupportRoot,
        ApplicationSupportRoot,
        AlternateApplicationSupportRoot
    ];

    /// <summary>
    /// Evaluated once when the class is first touched, so every later path shares one resolved home
    /// folder.
    /// </summary>
    public static string UserProfileDirectory { get; } = ResolveRealUserProfileDirectory();

    public static string UserLibraryDirectory => Path.Combine(UserProfileDirectory, "Library");

    /// <summary>
    /// Reads the platform's application-data folder directly, so inside a sandbox this points into
    /// the container rather than the real home.
    /// </summary>
    public static string LegacyApplicationSupportRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RalriNex");

    public static string ConfigurationFile => Path.Combine(ApplicationSupportRoot, "ps-desktop-mac-settings.json");

    public static string ProductCatalogFile => Path.Combine(ApplicationSupportRoot, "ps-products-mac.json");

    public static string LicenseFile => Path.Combine(ApplicationSupportRoot, "ps-imago-license.json");

    public static string InstallationFile => Path.Combine(ApplicationSupportRoot, "installation.json");

    public static string SystemInstallationFile => Path.Combine(
        SystemApplicationSupportRoot,
        "installation.json");

    /// <summary>
    /// A new list is built on every read, in the order of AllApplicationSupportRoots.
    /// </summary>
    public static IReadOnlyList<string> InstallationFiles => AllApplicationSupportRoots
        .Select(root => Path.Combine(root, "installation.json"))
        .ToList();

    public static IReadOnlyList<string> SystemInstallationFiles => SystemApplicationSupportRoots
        .Select(root => Path.Combine(root, "installation.json"))
        .ToList();

    public static string GetSolutionDirectory(string solutionName) =>
        Path.Combine(ApplicationSupportRoot, SanitizeFolderName(solutionName));

    public static string GetSolutionLicenseFile(string solutionName) =>
        Path.Combine(GetSolutionDirectory(solutionName), "license.dat");

    public static string GetSystemSolutionLicenseFile(string solutionName) =>
        Path.Combine(
            SystemApplicationSupportRoot,
            SanitizeFolderName(solutionName),
            "license.dat");

    public static IReadOnlyList<string> GetSolutionLicenseFiles(string solutionName) => ApplicationSupportRoots
        .Select(root => Path.Combine(root, SanitizeFolderName(solutionName), "license.dat"))
        .ToList();

    public static IReadOnlyList<string> GetSystemSolutionLicenseFiles(string solutionName) => SystemApplicationSupportRoots
        .Select(root => Path.Combine(root, SanitizeFolderName(solutionName), "license.dat"))
        .ToList();

    /// <summary>
    /// System candidates come first, then user candidates.
    /// </summary>
    public static IReadOnlyList<string> GetAllSolutionLicenseFiles(string solutionName) =>
        GetSystemSolutionLicenseFiles(solutionName)
            .Concat(GetSolutionLicenseFiles(solutionName))
            .ToList();

    /// <summary>
    /// Empty, whitespace or null names all map to "Unknown", so different blank names share one
    /// folder.
    /// </summary>
    private static string SanitizeFolderName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Unknown";
        }

        // Each character that is invalid in file names becomes an underscore, and only then is the
        // name trimmed; for example "A/B " becomes "A_B".
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        return name.Trim();
    }

    public static string LogsRoot => Path.Combine(ApplicationSupportRoot, "Logs");

    public static string DesktopLogsDirectory => Path.Combine(LogsRoot, "PS Desktop");

    public static string TechInfoLogsDirectory => Path.Combine(LogsRoot, "PS TechInfo");

    public static string ActivatorLogsDirectory => Path.Combine(LogsRoot, "PS Activator");

    public static string DiagnosticsTempRoot => Path.Combine(Path.GetTempPath(), "PS_TECHINFO_MAC");

    public static string UserApplicationsDirectory => Path.Combine(UserProfileDirectory, "Applications");

    public static string UserLogsDirectory => Path.Combine(UserLibraryDirectory, "Logs");

    public static string UserPreferencesDirectory => Path.Combine(UserLibraryDirectory, "Preferences");

    public static string ActivatorContainerApplicationSupport => Path.Combine([
        UserLibraryDirectory,
        "Containers",
        "pl.ralrinex.ellevan",
        "Data",
        "Library",
        "Application Support",
        "RalriNex"
    ]);

    public static string DesktopDirectory => Path.Combine(UserProfileDirectory, "Desktop");

    public static string DownloadsDirectory => Path.Combine(UserProfileDirectory, "Downloads");

    /// <summary>
    /// Guards only the migrationAttempted check-and-set, not the copying itself.
    /// </summary>
    private static readonly object MigrationLock = new();

    private static bool migrationAttempted;

    /// <summary>
    /// The support root must exist before migration so that the marker file can be written there
    /// afterwards.
    /// </summary>
    public static void EnsureRoot()
    {
        Directory.CreateDirectory(ApplicationSupportRoot);
        Directory.CreateDirectory(LogsRoot);
        MigrateLegacyData();
    }

    /// <summary>
    /// Sandboxed apps get a home such as /Users/name/Library/Containers/id/Data, and cutting at the
    /// Containers segment yields /Users/name.
    /// </summary>
    private static string ResolveRealUserProfileDirectory()
    {
        var value = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var containers = $"{Path.DirectorySeparatorChar}Library{Path.DirectorySeparatorChar}Containers{Path.DirectorySeparatorChar}";
        var index = value.IndexOf(containers, StringComparison.OrdinalIgnoreCase);
        // A match at position 0 is not treated as a container path, because there would be no home
        // prefix left to keep.
        if (index > 0)
        {
            return value[..index];
        }

        var groupContainers = $"{Path.DirectorySeparatorChar}Library{Path.DirectorySeparatorChar}Group Containers{Path.DirectorySeparatorChar}";
        index = value.IndexOf(groupContainers, StringComparison.OrdinalIgnoreCase);
        if (index > 0)
        {
            return value[..index];
        }

        // If neither container segment is found, the conventional /Users/<account> folder is used
        // when it exists, and the reported profile otherwise.
        var consoleUserProfile = Path.Combine("/Users", Environment.UserName);
        return Directory.Exists(consoleUserProfile) ? consoleUserProfile : value;
    }

    private static string MigrationMarkerFile => Path.Combine(ApplicationSupportRoot, ".migration-done");

    private static void MigrateLegacyData()
    {
        lock (MigrationLock)
        {
            // Only the first caller in a process proceeds; a concurrent second caller returns at
            // once without waiting for the copy to finish.
            if (migrationAttempted)
            {
                return;
            }

            migrationAttempted = true;
        }

        // The marker makes the migration a once-per-installation step across launches, not just
        // once per process.
        if (File.Exists(MigrationMarkerFile))
        {
            return;
        }

        foreach (var legacyRoot in EnumerateLegacyApplicationSupportRoots())
        {
            // Skips the current root itself and any legacy root that is absent, so nothing is
            // copied onto itself.
            if (string.Equals(legacyRoot, ApplicationSupportRoot, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(legacyRoot))
            {
                continue;
            }

            try
            {
                // A failure part way through one root leaves the files already copied in place and
                // moves on to the next root.
                CopyMissingFiles(legacyRoot, ApplicationSupportRoot);
            }
            catch
            {
                // Ignore sandbox, permission and copy failures. The app can still run with a new tree.
            }
        }

        try
        {
            // The marker is written even when some copies failed, so failed files are not retried
            // on later launches; its content is the round-trip UTC time.
            File.WriteAllText(MigrationMarkerFile, DateTime.UtcNow.ToString("O"));
        }
        catch
        {
            // Ignore marker write failures for the same reason as all other migration errors.
        }
    }

    /// <summary>
    /// For each of three sandbox container identifiers, two candidate locations inside that
    /// container's Data folder are listed.
    /// </summary>
    private static IEnumerable<string> EnumerateLegacyApplicationSupportRoots()
    {
        var roots = new List<string>();

        foreach (var bundleIdentifier in new[]
                 {
                     "pl.ralrinex.psdesktop",
                     "pl.ralrinex.ellevan",
                     "pl.ralrinex.pstechinfo"
                 })
        {
            var container = Path.Combine(UserLibraryDirectory, "Containers", bundleIdentifier, "Data");
            roots.Add(Path.Combine(container, "Documents", ".config", "RalriNex"));
            roots.Add(Path.Combine(container, "Library", "Application Support", "RalriNex"));
        }

        roots.Add(LegacyApplicationSupportRoot);
        roots.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalriNex"));

        // Distinct with a case-insensitive comparer drops repeated entries, such as the
        // application-data root that is added twice.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the source tree depth-first, creating matching destination folders and copying only
    /// files whose target name does not yet exist, so existing newer data always wins.
    /// </summary>
    private static void CopyMissingFiles(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        foreach (var file in Directory.EnumerateFiles(source))
        {
            var target = Path.Combine(destination, Path.GetFileName(file));
            if (File.Exists(target))
            {
                continue;
            }

            File.Copy(file, target);
            try
            {
                // Copied files get the current time as their write time rather than the legacy
                // file's.
                File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
            }
            catch
            {
                // The copied file is usable even if a filesystem refuses to update its timestamp.
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            // Recursing per subfolder keeps the relative layout, so source/Logs/x ends up at
            // destination/Logs/x.
            CopyMissingFiles(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }
}
