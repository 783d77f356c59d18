/*
 * Wraps one object of type T and turns it into transfer data: JSON text, JSON as UTF-8 bytes, or
 * BinaryFormatter bytes. Each of these results is passed through CryptingData with the caller's
 * cryption flag.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace CommunicationLib.Parent
{
    [Serializable]
    public class ClassExporterCore<T> : IClassExporterCore<T>
    {
        public T obj { get; set; }

        public byte[] getJsonByte(bool cryption = false)
        {
            string json = JsonConvert.SerializeObject(obj);
            json = CryptingData.stringCryption(json, cryption);
            return Encoding.UTF8.GetBytes(json);
        }

        public string getJson(bool cryption = false)
        {
            string json = JsonConvert.SerializeObject(obj);
            json = CryptingData.stringCryption(json, cryption);
            return json;
        }

        public byte[] getByte(bool cryption = false)
        {
            BinaryFormatter bnf = new BinaryFormatter();
            using (var ms = new MemoryStream())
            {
                bnf.Serialize(ms, obj);
                return CryptingData.byteCryption(ms.ToArray(), cryption);
            }
        }
        /// <summary>
        /// Writes the binary form straight to the caller's stream without going through
        /// CryptingData, and leaves the stream open after the object.
        /// </summary>
        public void writeObjOnStream(Stream stream)
        {
            BinaryFormatter bnf = new BinaryFormatter();
            bnf.Serialize(stream, obj);
        }
        public ClassExporterCore(T _obj)
        {
            obj = _obj;
        }
    }
}
