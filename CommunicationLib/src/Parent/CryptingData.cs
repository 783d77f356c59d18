/*
 * Holds optional transforms for payloads. The string pair returns the text unchanged whether or
 * not the flag is set. The byte pair applies raw Deflate compression or decompression when the
 * flag is true and passes the data through otherwise.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace CommunicationLib.Parent
{
    public static class CryptingData
    {
        public static string stringCryption(string txt, bool cryption = false)
        {
            if (cryption) {
                return txt;
            }
            else {
                return txt;
            }
        }
        public static string stringdeCryption(string txt, bool decryption = false)
        {
            if (decryption) {
                return txt;
            }
            else {
                return txt;
            }
        }
        public static byte[] byteCryption(byte[] data, bool cryption = false)
        {

            if (cryption) {
                return ByteCompress(data);
            }
            else
            {
                return data;
            }
        }
        public static byte[] bytedeCryption(byte[] data, bool decryption = false)
        {
            if (decryption)
                return ByteDecompress(data);
            else
                return data;


        }
        private static byte[] ByteCompress(byte[] data)
        {
            // The DeflateStream must be disposed before ToArray so that it flushes its final
            // block; reading output inside the using would return truncated data.
            MemoryStream output = new MemoryStream();
            using (DeflateStream dstream = new DeflateStream(output, CompressionMode.Compress))
            {
                dstream.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }
        private static byte[] ByteDecompress(byte[] data)
        {
            MemoryStream input = new MemoryStream(data);
            MemoryStream output = new MemoryStream();
            // Input must be raw Deflate as produced by ByteCompress, with no zlib or gzip header,
            // or decompression throws.
            using (DeflateStream dstream = new DeflateStream(input, CompressionMode.Decompress))
            {
                dstream.CopyTo(output);
            }
            return output.ToArray();
        }
    }
}
