/*
 * Serializes the wrapped object, either in binary form or as JSON text, and wraps the result in a
 * dataModel tagged with the given dataType, ready to send.
 */
using CommunicationLib.Model;
using System;

namespace CommunicationLib.Parent
{
    [Serializable]
    public class DataModelExporter<T> : ClassExporterCore<T> where T : class
    {
        public DataModelExporter(T _obj) : base(_obj)
        {

        }
        public virtual IdataModelCore getDataModelByte(dataType type)
        {
            byte[] data = getByte(false);
            IdataModelCore dataModel = DataModelImporter<IdataModelCore>.setWithByte(data, type);
            return dataModel;
        }
        public virtual IdataModelCore getDataModelJson(dataType type)
        {
            // setWithString stores the JSON string as UTF-8 bytes.
            string data = getJson(false);
            IdataModelCore dataModel = DataModelImporter<IdataModelCore>.setWithString(data, type);
            return dataModel;
        }
    }
}
