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
            MemoryStream memoryStream = null;

            byte[] bytekey = new byte[0];
            bytekey = Encoding.UTF8.GetBytes(encryptKey);
            byte[] InitialVectorBytes = { 12, 21, 43, 17, 57, 35, 67, 27 };
            byte[] inputByteArray = Encoding.UTF8.GetBytes(inputString);
            DESCryptoServiceProvider dESCrypto = new DESCryptoServiceProvider();
            memoryStream = new MemoryStream();
            ICryptoTransform encryptor = dESCrypto.CreateEncryptor(bytekey, InitialVectorBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
            cryptoStream.FlushFinalBlock();
            return Convert.ToBase64String(memoryStream.ToArray());

        }
        public static string DecryptString(string inputString, string encryptKey = "CHANGEME")
        {
            MemoryStream memoryStream = null;
            byte[] bytekey = new byte[0];
            byte[] InitialVectorBytes = { 12, 21, 43, 17, 57, 35, 67, 27 };
            bytekey = Encoding.UTF8.GetBytes(encryptKey);
            byte[] inputByteArray = new byte[inputString.Length];
            inputByteArray = Convert.FromBase64String(inputString);
            DESCryptoServiceProvider dESCrypto = new DESCryptoServiceProvider();
            memoryStream = new MemoryStream();
            ICryptoTransform decryptor = dESCrypto.CreateDecryptor(bytekey, InitialVectorBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);
            cryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
            cryptoStream.FlushFinalBlock();
            System.Text.Encoding encoding = System.Text.Encoding.UTF8;
            return encoding.GetString(memoryStream.ToArray());
        }

    }
}
