/*
 * Holds application settings as plain mutable properties: display and statistics-tool languages,
 * tutorial and support web addresses and a manual path, with non-null defaults so readers need no
 * null checks.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace BRIRIBEX.Models
{
    public sealed class AppConfiguration
    {
        public string Language { get; set; } = string.Empty;

        public string ImagoLanguage { get; set; } = string.Empty;

        public string TutorialUrl { get; set; } = "https://tutorial.vendor.example/";

        public string TutorialUrlPl { get; set; } = "http://www.product-site.example/tutorial/";

        public string TutorialUrlEn { get; set; } = string.Empty;

        public string SupportUrl { get; set; } = "https://support.vendor.example";

        public string ManualPath { get; set; } = string.Empty;
    }
}
