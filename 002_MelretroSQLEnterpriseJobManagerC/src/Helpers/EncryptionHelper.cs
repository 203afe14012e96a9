namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Symmetric encryption of stored passwords: AES-256 (CBC, PKCS7) with a key derived from a
    /// fixed application key, a random IV in front of the cipher text, Base64 text out.
    /// Passwords stored in the repository may carry an "enc:" marker in front of that text.
    /// </summary>
    public static class EncryptionHelper
    {
        /// <summary>
        /// Marker in front of an encrypted password.
        /// </summary>
        private const string EncryptedPrefix = "enc:";

        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("SQLEJM.Common.EncryptionHelper");
        private static readonly Lazy<byte[]> Key = new Lazy<byte[]>(() =>
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes("Melretro SQL Enterprise Job Manager", Salt, 1000))
                return derive.GetBytes(32);
        });

        /// <summary>
        /// Encrypts the text; null gives null.
        /// </summary>
        public static string QuickEncrypt(string plain)
        {
            if (plain == null)
                return null;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key.Value;
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(plain);
                        cs.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Decrypts text made by QuickEncrypt; null gives null. Text that is not such a value
        /// throws (FormatException or CryptographicException).
        /// </summary>
        public static string QuickDecrypt(string encrypted)
        {
            if (encrypted == null)
                return null;

            byte[] data = Convert.FromBase64String(encrypted);
            using (Aes aes = Aes.Create())
            {
                int ivLength = aes.BlockSize / 8;
                if (data.Length < ivLength)
                    throw new CryptographicException("The encrypted value is too short.");

                byte[] iv = new byte[ivLength];
                Array.Copy(data, iv, ivLength);
                aes.Key = Key.Value;
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, ivLength, data.Length - ivLength);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        /// <summary>
        /// Decodes a stored password: one with the "enc:" marker is decrypted, any other is
        /// returned as it is.
        /// </summary>
        public static string DecodePassword(string encoded)
        {
            if (encoded != null && encoded.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
                return QuickDecrypt(encoded.Substring(EncryptedPrefix.Length));
            return encoded;
        }
    }
}
