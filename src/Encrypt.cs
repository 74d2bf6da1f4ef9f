/*
 * Turns a password into Base64 ciphertext and back, using Rijndael in CBC mode with a key derived
 * from a fixed pass phrase and salt. Only text produced by EncryptPassword with the same constants
 * can be read back by DecryptPassword. Both methods derive the key the same way on every call and
 * swallow every exception by returning an empty string. Callers therefore cannot tell a failure
 * from an empty password.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace TallySync
{
    class Encrypt
    {
        private static string passPhrase = "PASSPHRASE_PLACEHOLDER";
        private static string saltValue = "SALT_PLACEHOLDER";
        private static string hashAlgorithm = "SHA1";
        /// <summary>
        /// In bits: keySize / 8 asks the derivation for 32 bytes, which selects a 256-bit key.
        /// </summary>
        private static int keySize = 256;
        /// <summary>
        /// Its ASCII bytes become the IV, and Rijndael's default 128-bit block needs exactly 16 of
        /// them.
        /// </summary>
        private static string initVector = "IV_PLACEHOLDER16";
        private static int passwordIterations = 2;

        public static String DecryptPassword(String cipherText)
        {
            String plainText="";
            try
            {
                byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
                byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
                byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

                PasswordDeriveBytes password = new PasswordDeriveBytes(
                    passPhrase, saltValueBytes, hashAlgorithm,
                    passwordIterations);
                byte[] keyBytes = password.GetBytes(keySize / 8);
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Mode = CipherMode.CBC;
                ICryptoTransform decryptor = symmetricKey.CreateDecryptor(
                    keyBytes, initVectorBytes);
                MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
                CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    decryptor,
                    CryptoStreamMode.Read);
                // With the default PKCS7 padding, the plaintext is never longer than the
                // ciphertext, so a buffer of that size can hold it.
                byte[] temp = new byte[cipherTextBytes.Length];
                int decryptedByteCount = cryptoStream.Read(temp, 0, temp.Length);
                memoryStream.Close();
                cryptoStream.Close();
                // Only the bytes this Read returned are decoded, which drops the unused tail of
                // the buffer.
                plainText = Encoding.UTF8.GetString(temp, 0, decryptedByteCount);
            }
            catch (Exception)
            { // cannot be decrypted we return an empty string
                plainText = "";
            }
            return plainText;
        }


        public static String EncryptPassword(String plainText)
        {
            String cipherText = "";
            try
            {
                byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
                byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
                byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

                PasswordDeriveBytes password = new PasswordDeriveBytes(
                    passPhrase, saltValueBytes, hashAlgorithm,
                    passwordIterations);

                byte[] keyBytes = password.GetBytes(keySize / 8);
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Mode = CipherMode.CBC;
                ICryptoTransform encryptor = symmetricKey.CreateEncryptor(
                    keyBytes, initVectorBytes);

                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    encryptor,
                    CryptoStreamMode.Write);
                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                // FlushFinalBlock writes the padded last block. Without it, the memory stream
                // would hold only the complete blocks before it.
                cryptoStream.FlushFinalBlock();

                byte[] cipherTextBytes = memoryStream.ToArray();
                memoryStream.Close();
                cryptoStream.Close();
                cipherText = Convert.ToBase64String(cipherTextBytes);
            }
            catch (Exception)
            {// cannot be encrypted we return an empty string
                cipherText = "";
            }
            return cipherText;
        }

    }
}
