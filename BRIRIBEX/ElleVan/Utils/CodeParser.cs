/*
 * Splits a license code into the parts stored on CodeInformation, using the first three characters
 * to decide the layout. Any exception, such as a null code or one too short for the indexes used,
 * is logged and turns into a null result.
 */
using System;
using ElleVan.Models;

namespace ElleVan.Utils
{
    public class CodeParser
    {
        public static CodeInformation Decode(string code)
        {
            try
            {
                // A null code throws here and is caught below; the trimmed text is also what is
                // stored as RalriNexCode.
                code = code.Trim();
                string StringSPSS = string.Empty;
                char[] CodeTable = code.ToCharArray();
                // The first character's code modulo 10, plus 3, gives the length of the leading
                // segment copied to SPSSLicenseCode; for example '7' (55) gives 5 + 3 = 8.
                int StartIndex = CodeTable[0] % 10 + 3;

                StringSPSS += code.Substring(0, StartIndex);

                // Second character parity picks which of the first two characters of each group
                // holds date digits; third character parity, when even, makes both collected
                // strings reversed.
                int Decode1 = CodeTable[1] % 2;
                int Decode2 = CodeTable[2] % 2;
                string StringIdentification = string.Empty;
                string StringDate = string.Empty;

                for (int i = 0; i < 5; i++)
                {
                    if (Decode1 == 1)
                    {
                        // Group i spans StartIndex + 3i to StartIndex + 3i + 2; with StartIndex 8,
                        // group 1 is indexes 11, 12 and 13, and its last character goes to
                        // SPSSLicenseCode.
                        StringDate += CodeTable[StartIndex + (i * 3)];
                        StringIdentification += CodeTable[StartIndex + 1 + (i * 3)];
                    }
                    else
                    {
                        StringIdentification += CodeTable[StartIndex + (i * 3)];
                        StringDate += CodeTable[StartIndex + 1 + (i * 3)];
                    }
                    StringSPSS += CodeTable[StartIndex + 2 + (i * 3)];
                }

                if (Decode2 == 0)
                {
                    char[] charArray = StringIdentification.ToCharArray();
                    Array.Reverse(charArray);
                    StringIdentification = new string(charArray);
                    charArray = StringDate.ToCharArray();
                    Array.Reverse(charArray);
                    StringDate = new string(charArray);
                }

                // The two characters after the 15 group characters are the product code;
                // everything after them forms Controlcode.
                string EncodedProductCode = code.Substring(StartIndex + 15, 2);

                string Controlcode = code.Substring(StartIndex + 15 + 2);

                // Controlcode needs at least two characters, so a code must be at least StartIndex
                // + 19 characters long; its last two are also read below as the checksum.
                StringSPSS += Controlcode.Substring(0, Controlcode.Length - 2);

                string Control = code.Substring(code.Length - 2, 2);

                // Assigning IdentifactionCode and DateDays runs their validating setters, so
                // out-of-range digits survive only in the Decoded properties.
                return new CodeInformation()
                {
                    SPSSLicenseCode = StringSPSS,
                    IdentifactionCode = StringIdentification,
                    DateDays = StringDate,
                    RalriNexCode = code,
                    CheckSum = Control,
                    ProductCode = EncodedProductCode
                };
            }
            catch (Exception e)
            {
                LogService.AddLog(e);
                return null;
            }
        }
    }
}
