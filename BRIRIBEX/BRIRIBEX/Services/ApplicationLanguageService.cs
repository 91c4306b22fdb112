/*
 * Maps any language setting to one of the two codes the programs ship texts for, "pl" or "en",
 * and applies that language to the process culture.
 */
using System.Globalization;

namespace BRIRIBEX.Services;

public static class ApplicationLanguageService
{
    /// <summary>
    /// "PL", "pl" and "pl-PL" give "pl"; a blank setting takes the fallback, then the system UI
    /// language; anything else gives "en".
    /// </summary>
    public static string Resolve(string? language, string? fallback = null)
    {
        var value = !string.IsNullOrWhiteSpace(language)
            ? language
            : !string.IsNullOrWhiteSpace(fallback)
                ? fallback
                : CultureInfo.InstalledUICulture.Name;
        var code = value.Trim().Split('-', '_')[0];
        return code.Equals("pl", StringComparison.OrdinalIgnoreCase) ? "pl" : "en";
    }

    /// <summary>
    /// Sets the current and the default thread cultures, so threads started later follow too.
    /// </summary>
    public static void ApplyCulture(string? language)
    {
        var culture = CultureInfo.GetCultureInfo(Resolve(language));
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// The resolved code first, then "en" as the fallback for assets named by language.
    /// </summary>
    public static IReadOnlyList<string> GetAssetLanguageCandidates(string? language)
    {
        var resolved = Resolve(language);
        return resolved == "en" ? ["en"] : [resolved, "en"];
    }
}
