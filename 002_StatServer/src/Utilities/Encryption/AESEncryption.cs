using System;
using System.Security.Cryptography;
using System.IO;
namespace Utilities.Encryption
{
    /// <summary>
    /// Symmetric helper that derives a key from a password with PasswordDeriveBytes and runs
    /// Rijndael in CBC mode. Encrypt and Decrypt must be called with the same salt, hash, iteration
    /// count, vector and key size or decryption fails or returns garbage.
    /// </summary>
    public static class AESEncryption
    {
        /// <summary>
        /// Encrypt the given text and give the byte array back as a BASE64 string
        /// </summary>
        /// <param name="PlainText">The text to encrypt.</param>
        /// <param name="Salt">The pasword salt value - use same value as used to encrypt the text</param>
        /// <param name="HashAlgorithm">The hash algorithm to use - use same value as used to encrypt the text</param>
        /// <param name="PasswordIterations">Can be any number, but must be the same as was used to encrypt the text</param>
        /// <param name="InitialVector">Must be 16 bytes</param>
        /// <param name="KeySize">Can be 128, 192 or 256</param>
        /// <returns>A BASE64 string.</returns>
        public static string Encrypt(string PlainText, string Password, string Salt = "Kosher", string HashAlgorithm = "SHA1", int PasswordIterations = 2, string InitialVector = "D0FC4F20-3CEB-45", int KeySize = 256)
        {
            // Null or empty input gives an empty string, so an empty result cannot tell "no input"
            // apart from an empty plain text.
            if (string.IsNullOrEmpty(PlainText))
            {
                return "";
            }
            // The vector is turned into bytes with ASCII, so it must be exactly 16 ASCII
            // characters to give the 16-byte block Rijndael expects here.
            byte[] initialVectorBytes = System.Text.Encoding.ASCII.GetBytes(InitialVector);
            byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(Salt);
            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(PlainText);
            PasswordDeriveBytes password = new PasswordDeriveBytes(Password, saltValueBytes, HashAlgorithm, PasswordIterations);
            // Key length in bytes is KeySize / 8, for example 256 / 8 = 32 bytes.
            byte[] keyBytes = password.GetBytes(KeySize / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            byte[] cipherTextBytes = null;
            using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initialVectorBytes))
            {
                using (MemoryStream existingStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(existingStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                        // FlushFinalBlock writes the padded last block; the buffer must be read
                        // after it, or the final block is missing from the result.
                        cryptoStream.FlushFinalBlock();
                        cipherTextBytes = existingStream.ToArray();
                        existingStream.Close();
                        cryptoStream.Close();
                    }
                }
            }
            symmetricKey.Clear();
            return Convert.ToBase64String(cipherTextBytes);
        }
        /// <summary>
        /// Decrypt the given base64 encoded encrypted string and give the original string
        /// </summary>
        /// <param name="CipherText">The cipher text.</param>
        /// <param name="Salt">The pasword salt value - use same value as used to encrypt the text</param>
        /// <param name="HashAlgorithm">The hash algorithm to use - use same value as used to encrypt the text</param>
        /// <param name="PasswordIterations">Can be any number, but must be the same as was used to encrypt the text</param>
        /// <param name="InitialVector">Must be 16 bytes</param>
        /// <param name="KeySize">Can be 128, 192 or 256</param>
        /// <returns>The decrypted string.</returns>
        public static string Decrypt(string CipherText, string Password, string Salt = "Kosher", string HashAlgorithm = "SHA1", int PasswordIterations = 2, string InitialVector = "D0FC4F20-3CEB-45", int KeySize = 256)
        {
            // Empty or null cipher text decrypts to an empty string without touching the key.
            if (string.IsNullOrEmpty(CipherText))
            {
                return "";
            }
            byte[] initialVectorBytes = System.Text.Encoding.ASCII.GetBytes(InitialVector);
            byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(Salt);
            // Throws FormatException on text that is not valid Base64.
            byte[] cipherTextBytes = System.Convert.FromBase64String(CipherText);
            PasswordDeriveBytes password = new PasswordDeriveBytes(Password, saltValueBytes, HashAlgorithm, PasswordIterations);
            byte[] keyBytes = password.GetBytes(KeySize / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            // The plain text can never be longer than the cipher text, so a buffer of cipher
            // length is enough; byteCount below gives the real length.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
            int byteCount = 0;
            using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initialVectorBytes))
            {
                using (MemoryStream existingStream = new MemoryStream(cipherTextBytes))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(existingStream, decryptor, CryptoStreamMode.Read))
                    {
                        // Read may give fewer bytes than asked for, so it is called until the end.
                        int read;
                        while ((read = cryptoStream.Read(plainTextBytes, byteCount, plainTextBytes.Length - byteCount)) > 0)
                        {
                            byteCount += read;
                        }
                        existingStream.Close();
                        cryptoStream.Close();
                    }
                }
            }
            symmetricKey.Clear();
            return System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, byteCount);
        }
    }
}
