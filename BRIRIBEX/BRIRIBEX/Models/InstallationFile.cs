/*
 * Root record of an installation description: schema version, publisher, identifier, optional
 * date, and lists of shared apps and solutions that start empty rather than null.
 */
using System;
using System.Collections.Generic;
using BRIRIBEX.Services;

namespace BRIRIBEX.Models
{
    public sealed class InstallationFile
    {
        public int SchemaVersion { get; set; } = InstallationContractValidator.CurrentSchemaVersion;

        public string Publisher { get; set; } = "RalriNex";

        public string InstallationId { get; set; } = string.Empty;

        public DateTimeOffset? InstallationDate { get; set; }

        public List<InstalledSharedApp> Shared { get; set; } = new();

        public List<InstalledSolution> Solutions { get; set; } = new();
    }
}
