using System;
using System.Security.Cryptography;
using System.Text;

namespace TCIntegratorCommHelper.Common
{
    /// <summary>
    /// Encrypts and decrypts the proxy passwords of the client ini file. A stored value is BABase64's
    /// '-'-for-'=' form of a 16-byte IV followed by AES-256-CBC ciphertext with PKCS7 padding; the
    /// key is the SHA-256 of the UTF-8 bytes of the pass key, and the plain text is UTF-8.
    /// </summary>
    internal static class SafePasswd
    {
        private const int IV_LENGTH = 16;

        /// <summary>
        /// Encrypts password with a new random IV into the stored form.
        /// </summary>
        public static string EncryptPassword(string passKey, string password)
        {
            using (SHA256 sha = SHA256.Create())
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(passKey));
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(password);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] data = new byte[IV_LENGTH + cipher.Length];
                    aes.IV.CopyTo(data, 0);
                    cipher.CopyTo(data, IV_LENGTH);
                    return Convert.ToBase64String(data).Replace('=', '-');
                }
            }
        }

        /// <summary>
        /// Sets password and returns true on success; a value that does not decode or decrypt
        /// returns false and leaves password as it was.
        /// </summary>
        public static bool DecryptPassword(string passKey, string encryptedPassword, ref string password)
        {
            byte[] data = encryptedPassword.DecodeStd();
            if (data == null || data.Length <= IV_LENGTH)
            {
                return false;
            }

            try
            {
                using (SHA256 sha = SHA256.Create())
                using (Aes aes = Aes.Create())
                {
                    byte[] iv = new byte[IV_LENGTH];
                    Array.Copy(data, iv, IV_LENGTH);
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(passKey));
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(data, IV_LENGTH, data.Length - IV_LENGTH);
                        password = Encoding.UTF8.GetString(plain);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
