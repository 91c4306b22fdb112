/*
 * Describes one installed solution with version, manual path, optional install and activation
 * dates, and its components, whose list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRIRIBEX.Models
{
    public sealed class InstalledSolution
    {
        public string Name { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string ManualPath { get; set; } = string.Empty;

        public DateTimeOffset? InstallDate { get; set; }

        public DateTimeOffset? ActivationDate { get; set; }

        public List<InstalledComponent> Components { get; set; } = new();
    }
}
