using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace BRIRIBEX.Services
{
    public sealed record StatisticsLanguageChangeResult(
        bool StatisticsFound,
        bool PreferencesApplied,
        bool ProceduresApplied,
        IReadOnlyList<string> Warnings)
    {
        public bool Succeeded => StatisticsFound && PreferencesApplied && ProceduresApplied;
    }

    /// <summary>
    /// One step of DiagnosticsPackageService: Progress runs from 0 to 1, Message says what is being done.
    /// </summary>
    public sealed record DiagnosticsProgress(double Progress, string Message);
}
