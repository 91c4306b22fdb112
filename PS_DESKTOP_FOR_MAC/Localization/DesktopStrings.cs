/*
 * Looks up interface strings in the language resolved from the user's setting, falling back to
 * English and then to the key itself. Format reuses that lookup and formats its placeholders for
 * the same culture.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using System.Resources;
using BRIRIBEX.Services;

namespace PS_DESKTOP_FOR_MAC.Localization;

/// <summary>
/// Resolves PS Desktop Mac Catalyst strings through the shared resource contract.
/// </summary>
public static class DesktopStrings
{
    private static readonly ResourceManager ResourceManager =
        new("PS_DESKTOP_FOR_MAC.Localization.DesktopStrings", typeof(DesktopStrings).Assembly);

    /// <summary>
    /// Gets a Mac Catalyst string for the requested language, falling back to English.
    /// </summary>
    /// <param name="key">Resource key.</param>
    /// <param name="language">Language code requested by the settings option.</param>
    /// <returns>Resolved string, or key if neither locale defines it.</returns>
    public static string Get(string key, string language)
    {
        // Resolve maps the setting to a culture name, and GetCultureInfo returns a cached
        // read-only instance.
        var culture = CultureInfo.GetCultureInfo(ApplicationLanguageService.Resolve(language));
        var english = CultureInfo.GetCultureInfo("en");
        // Each step falls through only on null, so a key defined in neither culture, such as
        // "Missing.Key", comes back unchanged.
        return ResourceManager.GetString(key, culture)
            ?? ResourceManager.GetString(key, english)
            ?? key;
    }

    /// <summary>
    /// Gets and formats a Mac Catalyst string.
    /// </summary>
    /// <param name="key">Resource key.</param>
    /// <param name="language">Language code requested by the settings option.</param>
    /// <param name="arguments">Runtime values.</param>
    /// <returns>Formatted string.</returns>
    public static string Format(string key, string language, params object[] arguments)
    {
        var culture = CultureInfo.GetCultureInfo(ApplicationLanguageService.Resolve(language));
        // The culture controls placeholder output, so {0:N1} with 1234.5 gives "1,234.5" under en
        // and "1.234,5" under de.
        return string.Format(culture, Get(key, language), arguments);
    }
}
