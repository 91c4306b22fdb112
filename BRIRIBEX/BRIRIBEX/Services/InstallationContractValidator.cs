/*
 * Checks deserialized installation and license records against the expected contract and collects
 * every problem as a message instead of stopping at the first. An empty list means the record
 * passed. InstallationStore and LicenseStore treat a non-empty list as a reason to discard a
 * record they read or to refuse one they write.
 */
using BRIRIBEX.Models;

namespace BRIRIBEX.Services;

/// <summary>Walidacja kontraktu JSON używanego przez macOS instalator i aplikację.</summary>
public static class InstallationContractValidator
{
    /// <summary>
    /// Only this exact version passes, and any other value, higher or lower, is reported. Seeded
    /// installation records are given this value.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public static IReadOnlyList<string> Validate(InstallationFile file)
    {
        var issues = new List<string>();
        if (file.SchemaVersion != CurrentSchemaVersion)
            issues.Add($"Unsupported installation schemaVersion: {file.SchemaVersion}.");
        // The publisher must equal a fixed name, ignoring case, so a missing or blank publisher
        // also fails.
        if (!string.Equals(file.Publisher, "RalriNex", StringComparison.OrdinalIgnoreCase))
            issues.Add("publisher must be 'RalriNex'.");
        if (string.IsNullOrWhiteSpace(file.InstallationId))
            issues.Add("installationId is required.");
        if (file.InstallationDate is null)
            issues.Add("installationDate is required.");

        // A null solution or component list counts as empty and raises no issue, but the file
        // argument itself must not be null.
        foreach (var solution in file.Solutions ?? [])
        {
            if (string.IsNullOrWhiteSpace(solution.Name)) issues.Add("Every solution requires a name.");
            // Messages use the name as it stands, so a nameless solution yields the name issue
            // plus further messages that quote an empty name.
            if (string.IsNullOrWhiteSpace(solution.Version)) issues.Add($"Solution '{solution.Name}' requires a version.");
            if (solution.InstallDate is null) issues.Add($"Solution '{solution.Name}' requires installDate.");

            foreach (var component in solution.Components ?? [])
            {
                if (string.IsNullOrWhiteSpace(component.Name)) issues.Add($"Solution '{solution.Name}' contains a component without a name.");
                if (string.IsNullOrWhiteSpace(component.Version)) issues.Add($"Component '{component.Name}' requires a version.");
                if (string.IsNullOrWhiteSpace(component.Path)) issues.Add($"Component '{component.Name}' requires a path.");
                // Only a component with this one name, compared ignoring case, must have a license
                // type. All other components may leave it empty.
                if (string.Equals(component.Name, "IBM SPSS Statistics", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(component.LicenseType))
                    issues.Add($"Component '{component.Name}' requires licenseType.");
            }
        }
        return issues;
    }

    public static IReadOnlyList<string> Validate(LicenseFile file)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(file.SolutionName)) issues.Add("solutionName is required.");
        if (string.IsNullOrWhiteSpace(file.LicenseType)) issues.Add("licenseType is required.");
        if (string.IsNullOrWhiteSpace(file.LicenseKey)) issues.Add("licenseKey is required.");
        if (file.ActivationDate is null) issues.Add("activationDate is required.");
        return issues;
    }
}
