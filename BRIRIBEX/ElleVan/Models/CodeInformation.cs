/*
 * Holds the fields that CodeParser.Decode splits out of a license code and derives meaning from
 * them: an expiry date counted in days from MainDate, checksum validity, and solution name,
 * version, seat type and configuration looked up from a two-character product code. The DateDays
 * and IdentifactionCode setters copy every input into their Decoded twins but keep it only when it
 * is a number from 1 to 99999 or exactly "00000". CodeOk, SolutionVersion, SolutionName, Type and
 * DisplayCodeType call members on ProductCode, RalriNexCode or CheckSum, so those properties must
 * be set first, as Decode does.
 */
using System;

namespace ElleVan.Models
{

    public class CodeInformation
    {
        /// <summary>
        /// Day zero for DateDays; it is public, static and writable, so changing it shifts Date for
        /// every instance at once.
        /// </summary>
        public static DateTime MainDate = new DateTime(2010, 1, 1);
        /// <summary>
        /// This and the next field back DateDays and IdentifactionCode; they are written only by
        /// the validating setters, and stay null until a value in range arrives.
        /// </summary>
        private string _DateDays;
        private string _IdentifactionCode;

        /// <summary>
        /// Checks the code checksum.
        /// </summary>
        /// <param name="Code">The code.</param>
        /// <returns><c>true</c> if the checksum matches, <c>false</c> otherwise.</returns>
        private static bool CheckCodeChecksum(string Code)
        {
            // The last two characters are the stored checksum; a code shorter than two characters
            // makes Substring throw.
            string Checksum = Code.Substring(Code.Length - 2, 2);
            // Equals is case-sensitive here, whereas CodeOk lowercases both sides; because
            // CalculateChecksum emits uppercase hex, a checksum written in lowercase passes only
            // CodeOk.
            return CalculateChecksum(Code.Substring(0, Code.Length - 2)).Equals(Checksum);
        }

        /// <summary>
        /// Calculates the checksum.
        /// </summary>
        /// <param name="Code">The code.</param>
        /// <returns>System.String.</returns>
        private static string CalculateChecksum(string Code)
        {
            // Characters outside ASCII are encoded as '?' (63) before summing, so they all add the
            // same amount.
            byte[] ascii = System.Text.Encoding.ASCII.GetBytes(Code);
            int s = 0;
            foreach (byte b in ascii)
                s += b;
            // Keeps the sum modulo 256, giving two uppercase hex digits from 00 to FF; for example
            // "AB" is 65 + 66 = 131 = 0x83, so the result is "83".
            s = s & (int)0xFF;

            return s.ToString("X2");
        }

        /// <summary>
        /// Creates the code with checksum.
        /// </summary>
        /// <param name="Code">The code.</param>
        /// <returns>System.String.</returns>
        private static string CreateCodeWithChecksum(string Code)
        {
            // Appends the two hex digits, producing the layout that CheckCodeChecksum and CodeOk
            // expect: payload first, checksum as the final two characters.
            return Code + CalculateChecksum(Code);
        }

        /// <summary>
        /// Gets a value indicating whether [code ok].
        /// </summary>
        /// <value><c>true</c> if [code ok]; otherwise, <c>false</c>.</value>
        public bool CodeOk
        {
            get
            {
                // Recomputes the checksum over RalriNexCode without its last two characters and
                // compares it, ignoring case, with CheckSum; it throws if either property is null
                // or RalriNexCode has fewer than two characters.
                return CheckSum.ToLower() == CalculateChecksum(RalriNexCode.Substring(0, RalriNexCode.Length - 2)).ToLower();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is unlimited.
        /// </summary>
        /// <value><c>true</c> if this instance is unlimited; otherwise, <c>false</c>.</value>
        public bool IsUnlimited
        {
            get
            {
                // Anything after the last day of 2031 counts as unlimited; with MainDate unchanged
                // that means a DateDays of 8035 or more. Because Date falls back to MainDate when
                // DateDays is missing or unparseable, such a code is never unlimited.
                if (Date > new DateTime(2031, 12, 31))
                    return true;
                return false;
            }
        }


        /// <summary>
        /// Gets or sets the ralrinex code.
        /// </summary>
        /// <value>The ralrinex code.</value>
        public string RalriNexCode { get; set; }
        /// <summary>
        /// Gets or sets the SPSS license code.
        /// </summary>
        /// <value>The SPSS license code.</value>
        public string SPSSLicenseCode { get; set; }

        /// <summary>
        /// Gets or sets the date days.
        /// </summary>
        /// <value>The date days.</value>
        public string DateDays
        {
            get
            {
                return _DateDays;
            }
            set
            {
                // The raw input is recorded first, so DecodedDateDays keeps even a rejected value
                // while DateDays keeps whatever it held before.
                DecodedDateDays = value;
                int res;
                if (Int32.TryParse(value, out res))
                {
                    // Accepts 1 to 99999 or exactly "00000": "00123" parses to 123 and is kept,
                    // while "0", "-5", "000000" and "100000" are rejected. The default TryParse
                    // style also allows surrounding whitespace and a leading sign, so " 42" and
                    // "+42" are kept as written.
                    if ((res > 0 && res < 100000) || value == "00000")
                    {
                        _DateDays = value;
                    }
                }
            }
        }
        /// <summary>
        /// Gets or sets the identifaction code.
        /// </summary>
        /// <value>The identifaction code.</value>
        public string IdentifactionCode
        {
            get
            {
                return _IdentifactionCode;
            }
            set
            {
                // Same rule as DateDays: the raw value always lands in DecodedIdentifactionCode,
                // and the backing field changes only for a value in range.
                DecodedIdentifactionCode = value;
                int res;
                if (Int32.TryParse(value, out res))
                {
                    if ((res > 0 && res < 100000) || value == "00000")
                    {
                        _IdentifactionCode = value;
                    }
                }
            }
        }
        /// <summary>
        /// Gets the date.
        /// </summary>
        /// <value>The date.</value>
        public DateTime Date
        {
            get
            {
                try
                {
                    // Adds DateDays as a day count to MainDate; for example "00031" gives MainDate
                    // plus 31 days.
                    return MainDate.AddDays(Double.Parse(DateDays));
                }
                catch (Exception e)
                {
                    // A null or unparseable DateDays lands here, so Date never throws and instead
                    // returns MainDate itself.
                    return MainDate;
                }
            }
        }
        /// <summary>
        /// Gets or sets the decoded date days.
        /// </summary>
        /// <value>The decoded date days.</value>
        public string DecodedDateDays { get; set; }
        /// <summary>
        /// Gets or sets the decoded identifaction code.
        /// </summary>
        /// <value>The decoded identifaction code.</value>
        public string DecodedIdentifactionCode { get; set; }
        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        /// <value>The product code.</value>
        public string ProductCode { get; set; }
        /// <summary>
        /// Gets or sets the check sum.
        /// </summary>
        /// <value>The check sum.</value>
        public string CheckSum { get; set; }

        /// <summary>
        /// Gets the display code type.
        /// </summary>
        /// <value>The display code type.</value>
        public string DisplayCodeType
        {
            get
            {
                // Only "Single" gets a longer label; "Network" and the empty string for unknown
                // codes pass through unchanged.
                if (Type == "Single")
                    return "Single User";
                return Type;
            }
        }

        /// <summary>
        /// Gets the product version.
        /// </summary>
        /// <value>The product version.</value>
        public string SolutionVersion
        {
            get
            {
                // Codes of any other length skip the table and give an empty string; a null
                // ProductCode throws on Length.
                if (ProductCode.Length == 2)
                {
                    // The digit alone does not fix the version: "n4" gives "4" but "f4" gives "2",
                    // and "f3" gives "1.8" while "n3" gives "3". Codes that differ only in seat
                    // type share a version, such as "n5" and "p5".
                    switch (ProductCode)
                    {
                        case "m3":
                            return "3";
                        case "o3":
                            return "3";
                        case "n3":
                            return "3";
                        case "p3":
                            return "3";
                        case "f2":
                            return "1.5";
                        case "g2":
                            return "1.5";
                        case "a3":
                            return "3";
                        case "b3":
                            return "3";
                        case "n4":
                            return "4";
                        case "p4":
                            return "4";
                        case "m4":
                            return "4";
                        case "o4":
                            return "4";
                        case "f3":
                            return "1.8";
                        case "g3":
                            return "1.8";
                        case "a4":
                            return "4";
                        case "b4":
                            return "4";
                        case "f4":
                            return "2";
                        case "h4":
                            return "2";
                        case "g4":
                            return "2";
                        case "i4":
                            return "2";
                        case "f5":
                            return "2.2";
                        case "h5":
                            return "2.2";
                        case "g5":
                            return "2.2";
                        case "i5":
                            return "2.2";
                        case "n5":
                            return "5";
                        case "p5":
                            return "5";
                        case "m5":
                            return "5";
                        case "o5":
                            return "5";
                        case "n6":
                            return "5.1";
                        case "p6":
                            return "5.1";
                        case "a6":
                            return "5.1";
                        case "b6":
                            return "5.1";
                        case "n7":
                            return "6";
                        case "p7":
                            return "6";
                        case "a7":
                            return "6";
                        case "b7":
                            return "6";
                        case "f6":
                            return "3";
                        case "h6":
                            return "3";
                        case "g6":
                            return "3";
                        case "i6":
                            return "3";
                        case "n8":
                            return "7";
                        case "p8":
                            return "7";
                        case "a8":
                            return "7";
                        case "b8":
                            return "7";
                        case "n9":
                            return "8";
                        case "p9":
                            return "8";
                        case "f7":
                            return "3.3";
                        case "h7":
                            return "3.3";
                        case "g7":
                            return "3.3";
                        case "i7":
                            return "3.3";
                        // The q, r, c and d letters start again at digit 1, so "q1" and "c1" give
                        // "9" while "q2" gives "10" and "q3" gives "11".
                        case "q1":
                            return "9";
                        case "r1":
                            return "9";
                        case "c1":
                            return "9";
                        case "d1":
                            return "9";
                        case "f8":
                            return "4";
                        case "h8":
                            return "4";
                        case "g8":
                            return "4";
                        case "i8":
                            return "4";
                        case "q2":
                            return "10";
                        case "r2":
                            return "10";
                        case "f9":
                            return "5";
                        case "h9":
                            return "5";
                        case "g9":
                            return "5";
                        case "i9":
                            return "5";
                        case "q3":
                            return "11";
                        case "r3":
                            return "11";
                        // j1, k1 and l1 all give "5.1", the same text as "n6" or "a6", so version
                        // text alone cannot tell solutions apart.
                        case "j1":
                            return "5.1";
                        case "k1":
                            return "5.1";
                        case "l1":
                            return "5.1";
                    }
                }
                // Reached by unlisted two-character codes as well as other lengths.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public string SolutionName
        {
            get
            {
                // The letter alone fixes the name across all digits: m and o share one name; n, p,
                // q and r share a second; a, b, c and d a third; and f, g, h, i, j, k and l a
                // fourth. Unknown or wrong-length codes give an empty string.
                if (ProductCode.Length == 2)
                {
                    switch (ProductCode)
                    {
                        case "m3":
                            return "PS IMAGO";
                        case "o3":
                            return "PS IMAGO";
                        case "n3":
                            return "PS IMAGO PRO";
                        case "p3":
                            return "PS IMAGO PRO";
                        case "f2":
                            return "PS CLEMENTINE PRO";
                        case "g2":
                            return "PS CLEMENTINE PRO";
                        case "a3":
                            return "PS QUAESTIO PRO";
                        case "b3":
                            return "PS QUAESTIO PRO";
                        case "n4":
                            return "PS IMAGO PRO";
                        case "p4":
                            return "PS IMAGO PRO";
                        case "m4":
                            return "PS IMAGO";
                        case "o4":
                            return "PS IMAGO";
                        case "f3":
                            return "PS CLEMENTINE PRO";
                        case "g3":
                            return "PS CLEMENTINE PRO";
                        case "a4":
                            return "PS QUAESTIO PRO";
                        case "b4":
                            return "PS QUAESTIO PRO";
                        case "f4":
                            return "PS CLEMENTINE PRO";
                        case "h4":
                            return "PS CLEMENTINE PRO";
                        case "g4":
                            return "PS CLEMENTINE PRO";
                        case "i4":
                            return "PS CLEMENTINE PRO";
                        case "f5":
                            return "PS CLEMENTINE PRO";
                        case "h5":
                            return "PS CLEMENTINE PRO";
                        case "g5":
                            return "PS CLEMENTINE PRO";
                        case "i5":
                            return "PS CLEMENTINE PRO";
                        case "n5":
                            return "PS IMAGO PRO";
                        case "p5":
                            return "PS IMAGO PRO";
                        case "m5":
                            return "PS IMAGO";
                        case "o5":
                            return "PS IMAGO";
                        case "n6":
                            return "PS IMAGO PRO";
                        case "p6":
                            return "PS IMAGO PRO";
                        case "a6":
                            return "PS QUAESTIO PRO";
                        case "b6":
                            return "PS QUAESTIO PRO";
                        case "n7":
                            return "PS IMAGO PRO";
                        case "p7":
                            return "PS IMAGO PRO";
                        case "a7":
                            return "PS QUAESTIO PRO";
                        case "b7":
                            return "PS QUAESTIO PRO";
                        case "f6":
                            return "PS CLEMENTINE PRO";
                        case "h6":
                            return "PS CLEMENTINE PRO";
                        case "g6":
                            return "PS CLEMENTINE PRO";
                        case "i6":
                            return "PS CLEMENTINE PRO";
                        case "n8":
                            return "PS IMAGO PRO";
                        case "p8":
                            return "PS IMAGO PRO";
                        case "a8":
                            return "PS QUAESTIO PRO";
                        case "b8":
                            return "PS QUAESTIO PRO";
                        case "n9":
                            return "PS IMAGO PRO";
                        case "p9":
                            return "PS IMAGO PRO";
                        case "f7":
                            return "PS CLEMENTINE PRO";
                        case "h7":
                            return "PS CLEMENTINE PRO";
                        case "g7":
                            return "PS CLEMENTINE PRO";
                        case "i7":
                            return "PS CLEMENTINE PRO";
                        // Like the n and p codes, q and r map to the same name, differing only in
                        // Type.
                        case "q1":
                            return "PS IMAGO PRO";
                        case "r1":
                            return "PS IMAGO PRO";
                        case "c1":
                            return "PS QUAESTIO PRO";
                        case "d1":
                            return "PS QUAESTIO PRO";
                        case "f8":
                            return "PS CLEMENTINE PRO";
                        case "h8":
                            return "PS CLEMENTINE PRO";
                        case "g8":
                            return "PS CLEMENTINE PRO";
                        case "i8":
                            return "PS CLEMENTINE PRO";
                        case "q2":
                            return "PS IMAGO PRO";
                        case "r2":
                            return "PS IMAGO PRO";
                        case "f9":
                            return "PS CLEMENTINE PRO";
                        case "h9":
                            return "PS CLEMENTINE PRO";
                        case "g9":
                            return "PS CLEMENTINE PRO";
                        case "i9":
                            return "PS CLEMENTINE PRO";
                        case "q3":
                            return "PS IMAGO PRO";
                        case "r3":
                            return "PS IMAGO PRO";
                        case "j1":
                            return "PS CLEMENTINE PRO";
                        case "l1":
                            return "PS CLEMENTINE PRO";
                        case "k1":
                            return "PS CLEMENTINE PRO";                        
                        default:
                            break;
                    }
                }
                // Empty rather than null, so callers can compare without a null check, unlike
                // Configuration.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type
        {
            get
            {
                // At any digit, the letters m, n, a, q, c, f, h, j and l give "Single" and o, p,
                // b, r, d, g, i and k give "Network"; for example "h7" is Single and "i7" is
                // Network.
                if (ProductCode.Length == 2)
                {
                    switch (ProductCode)
                    {
                        case "m3":
                            return "Single";
                        case "o3":
                            return "Network";
                        case "n3":
                            return "Single";
                        case "p3":
                            return "Network";
                        case "f2":
                            return "Single";
                        case "g2":
                            return "Network";
                        case "a3":
                            return "Single";
                        case "b3":
                            return "Network";
                        case "n4":
                            return "Single";
                        case "p4":
                            return "Network";
                        case "m4":
                            return "Single";
                        case "o4":
                            return "Network";
                        case "f3":
                            return "Single";
                        case "g3":
                            return "Network";
                        case "a4":
                            return "Single";
                        case "b4":
                            return "Network";
                        case "f4":
                            return "Single";
                        case "h4":
                            return "Single";
                        case "g4":
                            return "Network";
                        case "i4":
                            return "Network";
                        case "f5":
                            return "Single";
                        case "h5":
                            return "Single";
                        case "g5":
                            return "Network";
                        case "i5":
                            return "Network";
                        case "m5":
                            return "Single";
                        case "o5":
                            return "Network";
                        case "n5":
                            return "Single";
                        case "p5":
                            return "Network";
                        case "n6":
                            return "Single";
                        case "p6":
                            return "Network";
                        case "a6":
                            return "Single";
                        case "b6":
                            return "Network";
                        case "n7":
                            return "Single";
                        case "p7":
                            return "Network";
                        case "a7":
                            return "Single";
                        case "b7":
                            return "Network";
                        case "f6":
                            return "Single";
                        case "h6":
                            return "Single";
                        case "g6":
                            return "Network";
                        case "i6":
                            return "Network";
                        case "n8":
                            return "Single";
                        case "p8":
                            return "Network";
                        case "a8":
                            return "Single";
                        case "b8":
                            return "Network";
                        case "n9":
                            return "Single";
                        case "p9":
                            return "Network";
                        case "f7":
                            return "Single";
                        case "h7":
                            return "Single";
                        case "g7":
                            return "Network";
                        case "i7":
                            return "Network";
                        case "q1":
                            return "Single";
                        case "r1":
                            return "Network";
                        case "c1":
                            return "Single";
                        case "d1":
                            return "Network";
                        case "f8":
                            return "Single";
                        case "h8":
                            return "Single";
                        case "g8":
                            return "Network";
                        case "i8":
                            return "Network";
                        case "q2":
                            return "Single";
                        case "r2":
                            return "Network";
                        case "f9":
                            return "Single";
                        case "h9":
                            return "Single";
                        case "g9":
                            return "Network";
                        case "i9":
                            return "Network";
                        case "q3":
                            return "Single";
                        case "r3":
                            return "Network";
                        // Here the pairing is j and l Single, k Network, which differs from the
                        // alphabetical order used by f, g, h and i.
                        case "j1":
                            return "Single";
                        case "l1":
                            return "Single";
                        case "k1":
                            return "Network";
                        default:
                            break;
                    }
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <value>The configuration.</value>
        public string Configuration
        {
            get
            {
                // Unlike the other lookups, this switch does not test Length first; a null
                // ProductCode matches no case and goes to default instead of throwing.
                switch (ProductCode)
                {
                    // In the f, g, h and i groups, f and g give CentralProcessing and h and i
                    // Standalone, cutting across Type, where f and h are Single; so "h6" is
                    // Standalone and Single while "g6" is CentralProcessing and Network.
                    case "f4":
                        return "CentralProcessing";
                    case "h4":
                        return "Standalone";
                    case "g4":
                        return "CentralProcessing";
                    case "i4":
                        return "Standalone";
                    case "f5":
                        return "CentralProcessing";
                    case "h5":
                        return "Standalone";
                    case "g5":
                        return "CentralProcessing";
                    case "i5":
                        return "Standalone";
                    case "f6":
                        return "CentralProcessing";
                    case "h6":
                        return "Standalone";
                    case "g6":
                        return "CentralProcessing";
                    case "i6":
                        return "Standalone";
                    case "f7":
                        return "CentralProcessing";
                    case "h7":
                        return "Standalone";
                    case "g7":
                        return "CentralProcessing";
                    case "i7":
                        return "Standalone";
                    case "f8":
                        return "CentralProcessing";
                    case "h8":
                        return "Standalone";
                    case "g8":
                        return "CentralProcessing";
                    case "i8":
                        return "Standalone";
                    case "f9":
                        return "CentralProcessing";
                    case "h9":
                        return "Standalone";
                    case "g9":
                        return "CentralProcessing";
                    case "i9":
                        return "Standalone";
                    // j and k both give CentralProcessing and l Standalone, even though Type gives
                    // j and l Single and k Network.
                    case "j1":
                        return "CentralProcessing";
                    case "k1":
                        return "CentralProcessing";
                    case "l1":
                        return "Standalone";
                    default:
                        break;
                }
                // Returns null, not string.Empty as the other lookups do, for every code not
                // listed, including "f2", "f3" and all non-f/g/h/i/j/k/l letters such as "n5".
                return null;
            }
        }
    }
}
