using System;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Newtonsoft.Json;

namespace CommunicationLib.Parent
{
    [Serializable]
    public abstract class DataModelImporterCore<T> where T : class
    {
        public static byte[] setCorrectArray(byte[] _data, int len)
        {
            if (len == 0)
                return new byte[0];

            byte[] temp = new byte[len];
            Array.Copy(_data, temp, len);
            return temp;
        }
        /// <summary>
        /// decryption is an option for encode or decode data or deactive. 
        /// </summary>
        /// <param name="decryption">true==> enable | false==> deactive</param>
        public static T setWithJasonByte(byte[] _data, int len, bool decryption = false)
        {
            try
            {
                var temptxt = System.Text.Encoding.UTF8.GetString(setCorrectArray(_data, len));
                temptxt = CryptingData.stringdeCryption(temptxt, decryption);
                T result = JsonConvert.DeserializeObject<T>(temptxt);
                return result;
            }
            catch (Exception)
            {
            }
            return null;

        }
        /// <summary>
        /// decryption is an option for encode or decode data or deactive. 
        /// </summary>
        /// <param name="decryption">true==> enable | false==> deactive</param>
        public static T setWithJason(string txt, bool decryption = false)
        {
            try
            {
                var temptxt = CryptingData.stringdeCryption(txt, decryption);
                T result = JsonConvert.DeserializeObject<T>(temptxt);
                return result;
            }
            catch
            {

            }
            return null;

        }
        /// <summary>
        /// decryption is an option for encode or decode data or deactive. 
        /// </summary>
        /// <param name="decryption">true==> enable | false==> deactive</param>
        public static T setWithByte(byte[] _data, int len, bool decryption = false)
        {
            try
            {
                if (len != 0)
                {
                    byte[] data = CryptingData.bytedeCryption(setCorrectArray(_data, len), decryption);
                    using (MemoryStream mStream = new MemoryStream())
                    {
                        BinaryFormatter bformat = new BinaryFormatter();
                        mStream.Write(data, 0, data.Length);
                        mStream.Seek(0, SeekOrigin.Begin);
                        T result = (T)bformat.Deserialize(mStream);
                        return result;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;

        }
    }
}
