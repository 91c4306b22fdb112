/*
 * Finds, validates and writes solution license files with the camelCase JSON options. Reading and
 * writing use the same ordered list of candidate system paths from MacPaths.
 */
using BRIRIBEX.Models;

namespace BRIRIBEX.Services;

/// <summary>Store for solution license files.</summary>
public sealed class LicenseStore
{
    public LicenseFile? Read(string solutionName)
    {
        if (string.IsNullOrWhiteSpace(solutionName)) return null;
        var candidates = MacPaths.GetSystemSolutionLicenseFiles(solutionName);
        ApplicationLogService.Write("PS Desktop",
            $"Reading license for {solutionName}. Candidates: {string.Join(", ", candidates)}");
        // The first existing file that loads and passes validation wins. Unreadable or invalid
        // files are logged and skipped, so a valid file at a later path can still be used.
        foreach (var path in candidates.Where(File.Exists))
        {
            if (!JsonFileStore.TryLoad(path, out LicenseFile? licenseFile, out var error, JsonFileStore.CamelCaseOptions))
            {
                ApplicationLogService.Warning(error ?? "Could not read license file: " + path);
                continue;
            }

            var issues = InstallationContractValidator.Validate(licenseFile!);
            if (issues.Count > 0)
                ApplicationLogService.Warning($"Invalid license file '{path}': {string.Join(" ", issues)}");
            else
            {
                // SourcePath is set only on the accepted file, so callers can report where it came
                // from.
                licenseFile!.SourcePath = path;
                ApplicationLogService.Write("PS Desktop", "License file accepted: " + path);
                return licenseFile;
            }
        }
        ApplicationLogService.Warning($"No valid license file found for {solutionName}.");
        return null;
    }

    public string Write(LicenseFile file)
    {
        // A null file or a blank solution name writes nothing and returns an empty string instead
        // of throwing.
        if (file == null || string.IsNullOrWhiteSpace(file.SolutionName)) return string.Empty;
        var issues = InstallationContractValidator.Validate(file);
        if (issues.Count > 0) throw new InvalidDataException(string.Join(" ", issues));
        Exception? lastException = null;
        // Writes to the first candidate that succeeds. Read prefers the first valid file, so if an
        // earlier path failed here but already holds a valid file, Read returns that file instead
        // of the new one.
        foreach (var path in GetWriteCandidates(file.SolutionName))
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                JsonFileStore.Save(path, file, JsonFileStore.CamelCaseOptions);
                file.SourcePath = path;
                return path;
            }
            catch (Exception ex)
            {
                // Keeps the first failure as the inner exception of the IOException thrown when no
                // path works.
                lastException ??= ex;
                ApplicationLogService.Write("PS Activator", "Could not write license file: " + path, ex);
            }
        }
        throw new IOException("Could not write license file to any configured RalriNex location.", lastException);
    }

    private static IReadOnlyList<string> GetWriteCandidates(string solutionName) =>
        MacPaths.GetSystemSolutionLicenseFiles(solutionName);
}
