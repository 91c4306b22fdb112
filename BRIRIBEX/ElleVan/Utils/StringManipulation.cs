/*
 * Encrypts and decrypts strings with Rijndael in CBC mode using a 256-bit key derived by
 * Rfc2898DeriveBytes from a fixed password and salt plus a fixed IV, exchanging cipher text as
 * Base64. Encrypt pads with zero bytes and Decrypt strips trailing NUL characters to undo that.
 * RandomString builds uppercase letter strings from a cryptographic random source.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElleVan.Utils
{
    public static class StringManipulation
    {
        /// <summary>
        /// Encrypt and Decrypt share these three values; changing any one of them makes text
        /// encrypted earlier undecryptable.
        /// </summary>
        private static readonly string PasswordHash = "PASSWORD_PLACEHOLDER";
        private static readonly string SaltKey = "SALT_PLACEHOLDER";
        /// <summary>
        /// Must be exactly 16 ASCII characters, because the IV length has to match the 128-bit
        /// block size.
        /// </summary>
        private static readonly string VIKey = "IV_PLACEHOLDER16";

        /// <summary> Encrypts the specified plain text. </summary>
        /// <param name="plainText">The plain text.</param>
        /// <returns>System.String.</returns>

        public static string Encrypt(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

            // This constructor uses the class's default iteration count and hash; 256 / 8 = 32
            // bytes gives a 256-bit key, derived identically in Decrypt.
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            // Zero padding fills the last block with zero bytes; Decrypt removes them by trimming
            // trailing NUL characters, which would also remove NULs that ended the plain text
            // itself.
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            var encryptor = symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));

            byte[] cipherTextBytes;
            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {

                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    // Read after FlushFinalBlock so the padded final block is already in the
                    // memory stream.
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(cipherTextBytes);
        }
        /// <summary>
        /// Decrypts the specified encrypted text.
        /// </summary>
        /// <param name="encryptedText">The encrypted text.</param>
        /// <returns>System.String.</returns>
        public static string Decrypt(string encryptedText)
        {
            try
            {
                // Any failure, including text that is not valid Base64, ends in the catch and
                // yields null.
                var cipherTextBytes = Convert.FromBase64String(encryptedText);
                byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
                // No padding mode here, so the zero bytes added by Encrypt come back as part of
                // the plain text and are trimmed at the end.
                var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };

                var decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
                var memoryStream = new MemoryStream(cipherTextBytes);
                var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                // Sized to the cipher text, since decryption cannot produce more bytes than it
                // reads.
                var plainTextBytes = new byte[cipherTextBytes.Length];

                var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

                memoryStream.Close();
                cryptoStream.Close();
                // Only the decryptedByteCount bytes returned by Read are decoded as UTF-8 before
                // the trailing NULs are trimmed.
                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());

            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Randoms the string.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <returns>System.String.</returns>
        public static string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            char ch;

            for (int i = 0; i < size; i++)
            {
                // GetInt32 excludes its upper bound, so codes 65 to 90 give 'A' to 'Z'; a size of
                // 0 or less returns an empty string.
                ch = Convert.ToChar(RandomNumberGenerator.GetInt32(65, 91));
                builder.Append(ch);
            }

            return builder.ToString();
        }
    }
}
