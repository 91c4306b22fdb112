/*
 * Looks up interface strings in the language resolved from the user's setting, falling back to
 * English and then to the key itself. Format reuses that lookup and formats its placeholders for
 * the same culture.
 */
using System.Globalization;
using System.Resources;
using BRIRIBEX.Services;

namespace LORVIRA.Localization;

public static class ActivatorStrings
{
    private static readonly ResourceManager ResourceManager =
        new("LORVIRA.Localization.ActivatorStrings", typeof(ActivatorStrings).Assembly);

    public static string Get(string key, string language)
    {
        var culture = CultureInfo.GetCultureInfo(ApplicationLanguageService.Resolve(language));
        return ResourceManager.GetString(key, culture)
            ?? ResourceManager.GetString(key, CultureInfo.GetCultureInfo("en"))
            ?? key;
    }

    public static string Format(string key, string language, params object?[] arguments)
    {
        var culture = CultureInfo.GetCultureInfo(ApplicationLanguageService.Resolve(language));
        return string.Format(culture, Get(key, language), arguments);
    }
}
