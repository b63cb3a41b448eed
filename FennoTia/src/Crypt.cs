using System;
using System.Security.Cryptography;
using System.Text;

namespace FennoTia
{
    /// <summary>
    /// Password encryption of text: AES-256-CBC with a key derived from the password by
    /// PBKDF2-SHA256 over a random salt. The result is Base64 of salt, IV and cipher text.
    /// </summary>
    public static class Crypt
    {
        private const int SaltSize = 16;
        private const int Iterations = 100000;

        public static string EncryptWithPassword(string text, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            using (Aes aes = Aes.Create())
            {
                aes.Key = DeriveKey(password, salt);
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);

                byte[] result = new byte[SaltSize + aes.IV.Length + cipher.Length];
                salt.CopyTo(result, 0);
                aes.IV.CopyTo(result, SaltSize);
                cipher.CopyTo(result, SaltSize + aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Throws CryptographicException when the password is wrong.
        /// </summary>
        public static string DecryptWithPassword(string text, string password)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                int ivSize = aes.BlockSize / 8;
                aes.Key = DeriveKey(password, data.AsSpan(0, SaltSize).ToArray());
                byte[] plain = aes.DecryptCbc(data.AsSpan(SaltSize + ivSize), data.AsSpan(SaltSize, ivSize));
                return Encoding.UTF8.GetString(plain);
            }
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        }
    }
}
