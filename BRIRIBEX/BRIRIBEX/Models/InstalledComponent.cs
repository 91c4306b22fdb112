/*
 * Describes one installed component by name, version, path and license type.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace BRIRIBEX.Models
{
    public sealed class InstalledComponent
    {
        public string Name { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string Path { get; set; } = string.Empty;

        public string LicenseType { get; set; } = string.Empty;

        /// <summary>
        /// Checked against the file system on every read and kept out of JSON; true only when Path
        /// is non-blank and names an existing directory or file.
        /// </summary>
        [JsonIgnore]
        public bool BundleExists
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Path) && (Directory.Exists(Path) || File.Exists(Path));
            }
        }
    }
}
