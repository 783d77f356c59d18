/*
 * Generic transport envelope holding raw payload bytes, a dataType tag and a transfer Code, with
 * dataReader turning the bytes back into T. T picks the decoding path by reflection: a string is
 * read through UTF-8, file or order models go through binary deserialization, and any other type
 * yields null.
 */
using CommunicationLib.Parent;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
namespace CommunicationLib.Model
{
    [Serializable]
    [DataContract]
    public class dataModel<T> : DataModelImporter<IdataModelCore>, IdataModel<T> where T : class
    {

        public virtual IClassExporterCore<IdataModelCore> ClassExporter { get; private set; }

        [DataMember]
        public Guid Code { get; set; }

        [DataMember]
        public dataType type { get; private set; }

        [DataMember]
        public byte[] Data { get; private set; }

        public virtual T dataReader
        {
            get
            {
                return reader();
            }
        }

        public bool ForceLog { get; set; } = false;
        public bool isCall { get; set; } = false;

        private T reader()
        {
            // Matches by short type name, so System.String is the expected hit; ChangeType then
            // just casts the decoded string.
            if (typeof(T).Name == "String")
            {
                return (T)Convert.ChangeType(convertString(), typeof(T));
            }
            else if (typeof(T).GetInterface("IFileDataModel`1") != null)
            {
                return (T)convertFile();
            }
            else if (typeof(T).GetInterface("IOrderDataModel`1") != null)
            {
                return (T)convertOrder();
            }
            else
                return null;
        }

        private string convertString()
        {
            // Payloads tagged dataType.Data read as an empty string instead of being decoded as
            // text.
            if (type == dataType.Data)
            {
                return "";
            }
            else
            {
                return System.Text.Encoding.UTF8.GetString(Data);
            }

        }

        private IOrderDataModel<OrderDataModel> convertOrder()
        {
            // setWithByte returns null for empty or undecodable bytes instead of throwing.
            return DataModelImporterCore<IOrderDataModel<OrderDataModel>>.setWithByte(Data, Data.Length);
        }

        private IOrderDataModel<FileDataModel> convertFile()
        {
            return DataModelImporterCore<IOrderDataModel<FileDataModel>>.setWithByte(Data, Data.Length);
        }

        public static IdataModel<T> ConvertToIdataModel(IdataModelCore modelCore)
        {
            return new dataModel<T>(modelCore.Data, modelCore.Data.Length, modelCore.type);
        }

        public dataModel(byte[] _data, int len, dataType _type)
        {
            // Copies the first len bytes, so later changes to the caller's buffer do not reach
            // Data; a len of 0 gives an empty array.
            this.Data = setCorrectArray(_data, len);

            this.type = _type;
            ClassExporter = new ClassExporterCore<IdataModelCore>(this);
            Code = Guid.Empty;
        }
    }
}
