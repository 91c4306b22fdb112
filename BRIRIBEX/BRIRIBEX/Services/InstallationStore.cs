/*
 * Reads, repairs and writes the installation record. Load takes the first existing system
 * installation file and drops it if it can't be read or fails validation. It then fills gaps and
 * reconciles the three helper-app entries against bundles found on disk. With no usable record it
 * returns a freshly seeded one, which is not written to disk. The find and update methods all go
 * through Load, so every call rereads the file, and the updates write the whole record back
 * through Save.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using BRIRIBEX.Models;

namespace BRIRIBEX.Services;

/// <summary>Store for the installation file.</summary>
public sealed class InstallationStore
{
    public InstallationFile Load()
    {
        MacPaths.EnsureRoot();
        string path = ResolveReadPath();
        InstallationFile? installation = null;
        if (File.Exists(path))
        {
            if (!JsonFileStore.TryLoad(path, out installation, out var error))
                ApplicationLogService.Warning(error ?? "Could not read installation file: " + path);
            else
            {
                var issues = InstallationContractValidator.Validate(installation);
                if (issues.Count > 0)
                {
                    ApplicationLogService.Warning($"Invalid installation file '{path}': {string.Join(" ", issues)}");
                    installation = null;
                }
            }
        }

        // A valid record with neither solutions nor shared apps is treated like a missing one and
        // replaced by a seeded default.
        if (installation != null && (installation.Solutions?.Count > 0 || installation.Shared?.Count > 0))
        {
            Normalize(installation);
            // The repaired record is written back only when it was read from
            // MacPaths.InstallationFile, compared ignoring case. Save itself always writes to
            // MacPaths.SystemInstallationFile.
            if (string.Equals(path, MacPaths.InstallationFile, StringComparison.OrdinalIgnoreCase)) Save(installation);
            return installation;
        }
        return SeedDefault();
    }

    /// <summary>
    /// Unlike Load, this skips validation, repair and seeding. Whatever deserializes is returned as
    /// is, and a missing or unreadable file gives an empty InstallationFile.
    /// </summary>
    public InstallationFile LoadOrEmpty()
    {
        MacPaths.EnsureRoot();
        string path = ResolveReadPath();
        return File.Exists(path) && JsonFileStore.TryLoad(path, out InstallationFile? installation, out _)
            ? installation!
            : new InstallationFile();
    }

    /// <summary>
    /// Overwrites the whole file with the given record, with no merge against what is on disk.
    /// </summary>
    public void Save(InstallationFile installation)
    {
        string dir = Path.GetDirectoryName(MacPaths.SystemInstallationFile)!;
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        JsonFileStore.Save(MacPaths.SystemInstallationFile, installation);
    }

    /// <summary>
    /// Load never returns null Solutions or Shared lists, so these lookups need no null check.
    /// Names compare ignoring case and the first match wins.
    /// </summary>
    public InstalledSolution? FindSolution(string solutionName) =>
        string.IsNullOrWhiteSpace(solutionName)
            ? null
            : Load().Solutions.FirstOrDefault(s => string.Equals(s.Name, solutionName, StringComparison.OrdinalIgnoreCase));

    public InstalledComponent? FindComponent(string solutionName, string componentName) =>
        FindSolution(solutionName)?.Components.FirstOrDefault(c =>
            string.Equals(c.Name, componentName, StringComparison.OrdinalIgnoreCase));

    public InstalledSharedApp? FindSharedApp(string name) =>
        Load().Shared.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    public void UpdateSolutionActivationDate(string solutionName, DateTimeOffset activationDate)
    {
        // If Load fell back to a seeded default, the solution is never found and nothing is saved.
        var installation = Load();
        var solution = installation.Solutions.FirstOrDefault(s =>
            string.Equals(s.Name, solutionName, StringComparison.OrdinalIgnoreCase));
        if (solution == null)
        {
            ApplicationLogService.Warning($"Could not store the activation date: solution '{solutionName}' is missing from '{MacPaths.SystemInstallationFile}'.");
            return;
        }
        solution.ActivationDate = activationDate;
        Save(installation);
    }

    public void UpdateComponentLicenseType(string solutionName, string componentName, string licenseType)
    {
        var installation = Load();
        var component = installation.Solutions
            .FirstOrDefault(s => string.Equals(s.Name, solutionName, StringComparison.OrdinalIgnoreCase))?
            .Components
            .FirstOrDefault(c => string.Equals(c.Name, componentName, StringComparison.OrdinalIgnoreCase));
        // An unknown solution or component is ignored without a log entry, unlike in
        // UpdateSolutionActivationDate.
        if (component == null) return;
        component.LicenseType = licenseType;
        Save(installation);
    }

    /// <summary>
    /// Uses a new random installation id and the current local time. Solutions starts empty and
    /// Shared holds the three helper apps.
    /// </summary>
    private static InstallationFile SeedDefault()
    {
        var now = DateTimeOffset.Now;
        var shared = BuildSharedApps(now);
        return new InstallationFile
        {
            SchemaVersion = InstallationContractValidator.CurrentSchemaVersion,
            Publisher = "RalriNex",
            InstallationId = Guid.NewGuid().ToString(),
            InstallationDate = now,
            Shared = shared,
            Solutions = [],
        };
    }

    /// <summary>
    /// Takes the first candidate that exists, in MacPaths order. If none exists it returns the main
    /// system path, which Load then finds missing.
    /// </summary>
    private static string ResolveReadPath() =>
        MacPaths.SystemInstallationFiles.FirstOrDefault(File.Exists) ?? MacPaths.SystemInstallationFile;

    /// <summary>
    /// Runs only on a record that already passed validation. Each expected helper app is matched to
    /// at most one existing entry, the first one IsSameSharedApplication accepts, and any further
    /// duplicates are left untouched.
    /// </summary>
    private static void Normalize(InstallationFile installation)
    {
        installation.Shared ??= [];
        installation.Solutions ??= [];
        if (string.IsNullOrWhiteSpace(installation.Publisher)) installation.Publisher = "RalriNex";
        if (string.IsNullOrWhiteSpace(installation.InstallationId)) installation.InstallationId = Guid.NewGuid().ToString();
        installation.InstallationDate ??= DateTimeOffset.Now;

        foreach (var expected in BuildSharedApps(installation.InstallationDate.Value))
        {
            var existing = installation.Shared.FirstOrDefault(item => IsSameSharedApplication(item.Name, expected.Name));
            if (existing == null)
            {
                installation.Shared.Add(expected);
                continue;
            }
            // A matched entry takes the canonical name and keeps its own date and version when
            // set. It gets the detected path when its own path is blank or no longer an existing
            // directory.
            existing.Name = expected.Name;
            existing.InstallationDate ??= expected.InstallationDate;
            if (string.IsNullOrWhiteSpace(existing.Version)) existing.Version = expected.Version;
            if (string.IsNullOrWhiteSpace(existing.Path) || !Directory.Exists(existing.Path))
                existing.Path = expected.Path;
        }
    }

    private static bool IsSameSharedApplication(string left, string right)
    {
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
        return NormalizeApplicationName(left) == NormalizeApplicationName(right);
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so spacing, punctuation and case don't matter:
    /// "My App!" becomes "myapp". The switch then folds known alias names onto one key, so an entry
    /// stored under an alias matches its canonical app.
    /// </summary>
    private static string NormalizeApplicationName(string name)
    {
        var normalized = new string((name ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return normalized switch
        {
            "pstechinfo" or "pslogger" or "psloggerformac" => "pstechinfo",
            "psactivator" or "psaktywator" or "ellevan" or "pslicenseactivator" => "ellevan",
            "psdesktop" or "psdesktopformac" => "psdesktop",
            _ => normalized,
        };
    }

    /// <summary>
    /// Each path is the first candidate bundle that exists, checked as a directory because a .app
    /// bundle is one. If no candidate exists, the first /Applications path is used anyway.
    /// </summary>
    private static List<InstalledSharedApp> BuildSharedApps(DateTimeOffset installationDate) =>
    [
        new()
        {
            Name = "PS Desktop",
            Version = "1.0.0",
            InstallationDate = installationDate,
            Path = FindFirstBundle(
                       "/Applications/PS Desktop.app",
                       "/Applications/psDesktop.app",
                       Path.Combine(MacPaths.UserApplicationsDirectory, "PS Desktop.app"))
                   ?? "/Applications/PS Desktop.app",
        },
        new()
        {
            Name = "PS Activator",
            Version = "1.0.0",
            InstallationDate = installationDate,
            Path = FindFirstBundle(
                       "/Applications/PS Activator.app",
                       "/Applications/elleVan.app",
                       "/Applications/PS License Activator.app",
                       Path.Combine(MacPaths.UserApplicationsDirectory, "PS Activator.app"))
                   ?? "/Applications/PS Activator.app",
        },
        new()
        {
            Name = "PS Techinfo",
            Version = "1.0.0",
            InstallationDate = installationDate,
            Path = FindFirstBundle(
                       "/Applications/PS TechInfo.app",
                       "/Applications/psTechinfo.app",
                       Path.Combine(MacPaths.UserApplicationsDirectory, "PS TechInfo.app"))
                   ?? "/Applications/PS TechInfo.app",
        },
    ];

    private static string? FindFirstBundle(params string[] candidates) =>
        candidates.FirstOrDefault(Directory.Exists);
}
