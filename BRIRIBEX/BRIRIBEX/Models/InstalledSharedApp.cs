/*
 * Records one shared application with name, version, path and an optional installation date.
 */
using System;

namespace BRIRIBEX.Models
{
    public sealed class InstalledSharedApp
    {
        public string Name { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string Path { get; set; } = string.Empty;

        public DateTimeOffset? InstallationDate { get; set; }
    }
}
