/*
 * Maps a license file read as JSON, with camel-case property names fixed by attributes; SourcePath
 * is excluded from JSON, so it is never read from or written to the file.
 */
using System;
using System.Text.Json.Serialization;

namespace BRIRIBEX.Models
{
    public sealed class LicenseFile
    {
        [JsonPropertyName("solutionName")]
        public string SolutionName { get; set; } = string.Empty;

        [JsonPropertyName("licenseType")]
        public string LicenseType { get; set; } = string.Empty;

        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("activationDate")]
        public DateTimeOffset? ActivationDate { get; set; }

        [JsonIgnore]
        public string SourcePath { get; set; } = string.Empty;
    }
}
