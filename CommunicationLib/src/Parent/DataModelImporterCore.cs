using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Newtonsoft.Json;

namespace CommunicationLib.Parent
{
    /// <summary>
    /// Static readers shared by the data models. Each of them returns null on any failure instead
    /// of throwing.
    /// </summary>
    [Serializable]
    public abstract class DataModelImporterCore<T> where T : class
    {
        /// <summary>
        /// Admits only what the protocol carries: this library's types and the plain system types
        /// and collections inside them; any other type is refused, and its assembly is not loaded.
        /// </summary>
        private sealed class ProtocolBinder : SerializationBinder
        {
            /// <summary>
            /// Only this library's assembly and the core library are ever resolved; other assembly
            /// names map to null and are never loaded.
            /// </summary>
            static readonly Assembly own = typeof(ProtocolBinder).Assembly, core = typeof(object).Assembly;
            /// <summary>
            /// These full names are matched exactly, and only for core-library types that are not
            /// primitive.
            /// </summary>
            static readonly HashSet<string> system = new HashSet<string> { "System.String", "System.Guid", "System.DateTime",
                "System.Collections.Generic.Dictionary`2", "System.Collections.Generic.KeyValuePair`2", "System.Collections.Generic.GenericEqualityComparer`1",
                "System.Collections.Generic.EnumEqualityComparer`1", "System.Collections.Generic.ObjectEqualityComparer`1" };

            static bool admitted(Type type)
            {
                // Arrays are judged by their element type; for example, byte[] passes because byte
                // is primitive.
                if (type.IsArray)
                    return admitted(type.GetElementType());
                // A constructed generic passes only if its definition and every argument pass.
                // Dictionary<OrderType,string> passes: Dictionary`2 is listed, OrderType is in
                // this assembly, and String is listed.
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                    return admitted(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(admitted);
                return type.Assembly == own || (type.Assembly == core && (type.IsPrimitive || system.Contains(type.FullName)));
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Both "mscorlib" and the running core library's own name resolve to the core
                // assembly, so a stream naming either form is resolved against it. With
                // throwOnError false, an unknown name gives null.
                Type type = Type.GetType(typeName + ", " + assemblyName, name => name.Name == own.GetName().Name ? own
                    : name.Name == "mscorlib" || name.Name == core.GetName().Name ? core : null, null, false);
                // Throwing here aborts Deserialize; setWithByte catches it and returns null.
                if (type == null || !admitted(type))
                    throw new SerializationException("Unexpected type: " + typeName);
                return type;
            }
        }

        public static byte[] setCorrectArray(byte[] _data, int len)
        {
            // A zero len never touches _data, so a null array is accepted when len is 0.
            if (len == 0)
                return new byte[0];

            byte[] copy = new byte[len];
            // A len larger than _data.Length makes Array.Copy throw ArgumentException.
            Array.Copy(_data, copy, len);
            return copy;
        }
        /// <summary>
        /// decryption is an option for encode or decode data or deactive. 
        /// </summary>
        /// <param name="decryption">true==> enable | false==> deactive</param>
        public static T setWithJasonByte(byte[] _data, int len, bool decryption = false)
        {
            try
            {
                var json = System.Text.Encoding.UTF8.GetString(setCorrectArray(_data, len));
                // stringdeCryption returns its input unchanged in both modes, so the flag does not
                // alter the text.
                json = CryptingData.stringdeCryption(json, decryption);
                // Malformed JSON or a type mismatch is caught below and yields null; the JSON text
                // null also yields null.
                return JsonConvert.DeserializeObject<T>(json);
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
                var json = CryptingData.stringdeCryption(txt, decryption);
                return JsonConvert.DeserializeObject<T>(json);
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
                // A zero len skips deserialization and returns null, whereas setCorrectArray alone
                // would return an empty array.
                if (len != 0)
                {
                    // With decryption true, the bytes are Deflate-decompressed first. This matches
                    // byteCryption(true) on the sending side.
                    byte[] data = CryptingData.bytedeCryption(setCorrectArray(_data, len), decryption);
                    using (MemoryStream mStream = new MemoryStream())
                    {
                        // The binder makes every type named in the stream pass ProtocolBinder
                        // before any instance is created.
                        BinaryFormatter bformat = new BinaryFormatter() { Binder = new ProtocolBinder() };
                        mStream.Write(data, 0, data.Length);
                        // Write leaves the position at the end and Deserialize reads from the
                        // current position, so the stream must be rewound.
                        mStream.Seek(0, SeekOrigin.Begin);
                        // A graph whose root is not assignable to T fails this cast; the catch
                        // below turns that into null.
                        return (T)bformat.Deserialize(mStream);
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
