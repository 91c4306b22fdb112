/*
 * Looks up page captions by key and language. Embedded resources are tried first for the resolved
 * culture, then for English. If both are blank, or the resource set or satellite assembly cannot
 * be found, the built-in Polish or English table is used, and an unknown key comes back as itself.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using BRIRIBEX.Services;

namespace PS_LOGGER_FOR_MAC.Localization;

public static class LoggerStrings
{
    private static readonly ResourceManager ResourceManager =
        new("PS_LOGGER_FOR_MAC.Localization.LoggerStrings", typeof(LoggerStrings).Assembly);

    private static readonly IReadOnlyDictionary<string, string> English = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["ToolbarCaption"] = "To solve a problem:",
        ["SupportButton"] = "OPEN A CASE",
        ["GenerateButton"] = "GENERATE FILE",
        ["PackageReady"] = "The diagnostic package is ready.",
        ["RevealPackage"] = "SHOW IN FINDER",
        ["GenerationStarted"] = "Package generation started.",
        ["ErrorTitle"] = "Error",
        ["OkButton"] = "OK"
    };

    private static readonly IReadOnlyDictionary<string, string> Polish = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["ToolbarCaption"] = "Aby rozwiązać problem:",
        ["SupportButton"] = "OTWÓRZ ZGŁOSZENIE",
        ["GenerateButton"] = "WYGENERUJ PLIK",
        ["PackageReady"] = "Paczka diagnostyczna jest gotowa.",
        ["RevealPackage"] = "POKAŻ W FINDERZE",
        ["GenerationStarted"] = "Rozpoczęto generowanie paczki.",
        ["ErrorTitle"] = "Błąd",
        ["OkButton"] = "OK"
    };

    /// <summary>
    /// For example, with no resources, Get("ErrorTitle", "pl") returns the Polish table entry, and
    /// Get("Missing", "pl") returns "Missing".
    /// </summary>
    public static string Get(string key, string language)
    {
        string resolvedLanguage = ApplicationLanguageService.Resolve(language);
        var culture = CultureInfo.GetCultureInfo(resolvedLanguage);
        var fallbackCulture = CultureInfo.GetCultureInfo("en");
        try
        {
            string? resource = ResourceManager.GetString(key, culture) ?? ResourceManager.GetString(key, fallbackCulture);
            if (!string.IsNullOrWhiteSpace(resource))
            {
                return resource;
            }
        }
        catch (MissingManifestResourceException)
        {
        }
        catch (MissingSatelliteAssemblyException)
        {
        }

        // Only pl selects the Polish table; every other resolved code uses English.
        var strings = resolvedLanguage == "pl" ? Polish : English;
        return strings.TryGetValue(key, out string? value) ? value : key;
    }
}
