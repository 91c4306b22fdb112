/*
 * Summarises a product license for display: IsActive and IsExpired are derived from
 * HasLicenseFile, IsUnlimited and ExpiresOn against today's local date, and DisplayStatus turns
 * them into Polish status text.
 */
using System;

namespace BRIRIBEX.Models
{
    public sealed class LicenseInfo
    {
        public string ProductName { get; set; } = string.Empty;

        public string SolutionName { get; set; } = "PS IMAGO PRO";

        public string LicenseType { get; set; } = "Unknown";

        public DateTimeOffset? ExpiresOn { get; set; }

        public bool IsUnlimited { get; set; }

        public bool HasLicenseFile { get; set; }

        public bool IsActive
        {
            get
            {
                if (!HasLicenseFile) return false;
                if (IsUnlimited) return true;
                if (!ExpiresOn.HasValue) return true;
                // Compares calendar dates only, so a license whose ExpiresOn falls on today still
                // counts as active.
                return ExpiresOn.Value.Date >= DateTimeOffset.Now.Date;
            }
        }

        public bool IsExpired
        {
            get
            {
                if (!HasLicenseFile || IsUnlimited || !ExpiresOn.HasValue)
                    return false;
                return ExpiresOn.Value.Date < DateTimeOffset.Now.Date;
            }
        }

        public string DisplayStatus
        {
            get
            {
                if (IsUnlimited) return "Licencja bezterminowa";

                if (ExpiresOn.HasValue)
                {
                    // A dated license reads active or expired from IsActive, so without a license
                    // file any date shows the expired text.
                    string prefix = IsActive ? "Licencja aktywna do" : "Licencja wygasła";
                    return $"{prefix}: {ExpiresOn.Value:dd-MM-yyyy}";
                }

                return HasLicenseFile ? "Licencja aktywna" : "Brak informacji o licencji";
            }
        }

        public string Source { get; set; } = string.Empty;
    }
}
