/*
 * Describes one product of a solution: names, version, its locations on disk, license type and an
 * optional LicenseInfo.
 */
using System;
using System.IO;

namespace BRIRIBEX.Models
{
    public sealed class ProductInfo
    {
        public string ProductName { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string SolutionName { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string Directory { get; set; } = string.Empty;

        public string AppBundlePath { get; set; } = string.Empty;

        public string ExecutablePath { get; set; } = string.Empty;

        public string LicenseType { get; set; } = string.Empty;

        public LicenseInfo? License { get; set; }

        /// <summary>
        /// True when any of AppBundlePath, ExecutablePath or Directory is non-blank; unlike
        /// InstalledComponent.BundleExists, nothing here checks that the path exists on disk.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                return !string.IsNullOrWhiteSpace(AppBundlePath)
                    || !string.IsNullOrWhiteSpace(ExecutablePath)
                    || !string.IsNullOrWhiteSpace(Directory);
            }
        }
    }
}
