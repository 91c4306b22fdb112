/*
 * Maps an internal product name to the name shown to the user. Blank input yields an empty string,
 * and unknown names pass through unchanged.
 */
namespace BRIRIBEX.Services;

public static class ProductDisplayNames
{
	public static string GetDisplayName(string? internalName, string? language)
	{
		if (string.IsNullOrWhiteSpace(internalName))
		{
			return string.Empty;
		}

		var isEnglish = ApplicationLanguageService.Resolve(language) == "en";
		return internalName switch
		{
			"PS Activator" => isEnglish ? "PS Activator" : "PS Activator",
			_ => internalName
		};
	}
}
