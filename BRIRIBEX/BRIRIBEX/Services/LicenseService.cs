/*
 * Builds the license details shown for one solution. It combines the solution's entry in the
 * installation record, its license file and what can be decoded from that file's key. GetLicenses
 * returns one entry, or none when neither source exists, and GetImagoLicenseSummary turns that
 * into display text.
 */
using ElleVan.Models;
using ElleVan.Utils;
using BRIRIBEX.Models;

namespace BRIRIBEX.Services;

public sealed class LicenseService
{
    private readonly LicenseStore licenseStore;
    private readonly InstallationStore installationStore;

    public LicenseService() : this(new LicenseStore(), new InstallationStore())
    {
    }

    public LicenseService(LicenseStore licenseStore, InstallationStore installationStore)
    {
        this.licenseStore = licenseStore;
        this.installationStore = installationStore;
    }

    public IReadOnlyList<LicenseInfo> GetImagoLicenses() => GetLicenses("PS Imago Pro");

    private IReadOnlyList<LicenseInfo> GetLicenses(string solutionName)
    {
        var solution = installationStore.FindSolution(solutionName);
        var licenseFile = licenseStore.Read(solutionName);
        var codeInformation = ReadCodeInformationFromLicenseKey(licenseFile);
        if (solution == null && licenseFile == null)
            return [];
        var productName = solution?.Components.FirstOrDefault()?.Name ?? solutionName;
        var licenseType = solution?.Components.FirstOrDefault()?.LicenseType ?? string.Empty;
        // Precedence runs from the type decoded from the key, to the license file's type, to the
        // first component's type, skipping blank values at each step.
        var resolvedLicenseType = !string.IsNullOrWhiteSpace(codeInformation?.Type)
            ? codeInformation.Type
            : !string.IsNullOrWhiteSpace(licenseFile?.LicenseType)
                ? licenseFile.LicenseType
                : licenseType;
        // An unlimited key and a missing or undecodable key both leave the expiry date empty.
        DateTimeOffset? expiresOn = codeInformation is not null && !codeInformation.IsUnlimited
            ? new DateTimeOffset(codeInformation.Date)
            : null;
        return
        [
            new LicenseInfo
            {
                ProductName = productName,
                SolutionName = codeInformation?.SolutionName ?? solutionName,
                LicenseType = resolvedLicenseType,
                ExpiresOn = expiresOn,
                IsUnlimited = codeInformation?.IsUnlimited ?? false,
                HasLicenseFile = licenseFile != null && codeInformation != null,
                Source = licenseFile == null ? MacPaths.InstallationFile : licenseFile.SourcePath,
            },
        ];
    }

    public string GetImagoLicenseSummary()
    {
        var licenses = GetImagoLicenses();
        // GetLicenses yields at most one entry, so the joined result is a single line.
        if (licenses.Count == 0) return "PS Imago Pro: brak informacji o licencji";
        return string.Join(Environment.NewLine, licenses.Select(l => $"{l.ProductName}: {l.DisplayStatus}"));
    }

    /// <summary>
    /// Returns null for a missing file, a blank key, a decrypted result shorter than 25 characters,
    /// or any exception, which is logged. A null result makes GetLicenses fall back to file and
    /// record data.
    /// </summary>
    private static CodeInformation? ReadCodeInformationFromLicenseKey(LicenseFile? licenseFile)
    {
        if (licenseFile is null || string.IsNullOrWhiteSpace(licenseFile.LicenseKey))
            return null;

        try
        {
            var decrypted = StringManipulation.Decrypt(licenseFile.LicenseKey.Trim());
            if (string.IsNullOrWhiteSpace(decrypted) || decrypted.Length < 25)
                return null;

            // Fields take fixed slices of the decrypted text: the first two characters, characters
            // 10 to 14 and characters 20 to 24. The length check guarantees all three exist. The
            // stored code is the original key, not the trimmed one.
            return new CodeInformation
            {
                ProductCode = decrypted[..2],
                IdentifactionCode = decrypted.Substring(10, 5),
                DateDays = decrypted.Substring(20, 5),
                RalriNexCode = licenseFile.LicenseKey,
            };
        }
        catch (Exception ex)
        {
            ApplicationLogService.Write("PS Desktop",
                $"Could not decode RalriNex license key from '{licenseFile.SourcePath}'.", ex);
            return null;
        }
    }
}
