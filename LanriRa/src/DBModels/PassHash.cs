/*
 * Encrypts and decrypts strings with DES in CBC mode, using the UTF-8 bytes of a key string and a
 * fixed 8-byte IV, and carries the ciphertext as Base64. Because the key and IV do not change
 * between calls, the same input always gives the same ciphertext. Person relies on this: it
 * compares an encrypted candidate password with the stored value inside SQL.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace DBModels
{
    public static class PassHash
    {
        public static string EncryptString(string inputString,string encryptKey = "CHANGEME")
        {
            // DES needs an 8-byte key, so a key string whose UTF-8 form is any other length makes
            // CreateEncryptor throw.
            byte[] bytekey = Encoding.UTF8.GetBytes(encryptKey);
            byte[] InitialVectorBytes = { 12, 21, 43, 17, 57, 35, 67, 27 };
            byte[] inputByteArray = Encoding.UTF8.GetBytes(inputString);
            DESCryptoServiceProvider dESCrypto = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            ICryptoTransform encryptor = dESCrypto.CreateEncryptor(bytekey, InitialVectorBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock writes the last padded block; without it the trailing block never
            // reaches memoryStream. With the default PKCS7 padding, a 5-byte input becomes one
            // 8-byte block, which is 12 Base64 characters.
            cryptoStream.FlushFinalBlock();
            return Convert.ToBase64String(memoryStream.ToArray());

        }
        /// <summary>
        /// Reverses EncryptString, so it needs the same key. Input that is not valid Base64 throws
        /// FormatException, and a wrong key or corrupted data usually throws CryptographicException
        /// when the padding is checked.
        /// </summary>
        public static string DecryptString(string inputString, string encryptKey = "CHANGEME")
        {
            byte[] InitialVectorBytes = { 12, 21, 43, 17, 57, 35, 67, 27 };
            byte[] bytekey = Encoding.UTF8.GetBytes(encryptKey);
            byte[] inputByteArray = new byte[inputString.Length];
            inputByteArray = Convert.FromBase64String(inputString);
            DESCryptoServiceProvider dESCrypto = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            ICryptoTransform decryptor = dESCrypto.CreateDecryptor(bytekey, InitialVectorBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);
            cryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
            cryptoStream.FlushFinalBlock();
            return Encoding.UTF8.GetString(memoryStream.ToArray());
        }

    }
}
