/*
 * Factory helpers that wrap bytes, or a string encoded as UTF-8, into a dataModel of the given
 * type; each copies the whole input.
 */
using System;
using System.Text;
using CommunicationLib.Model;
namespace CommunicationLib.Parent
{
    [Serializable]
    public class DataModelImporter<T> : DataModelImporterCore<T> where T : class
    {
        public static dataModel<T> setWithByte(byte[] data, dataType type)
        {
            return new dataModel<T>(data, data.Length, type);
        }
        public static dataModel<T> setWithString(string txt, dataType type)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(txt);
            return new dataModel<T>(data, data.Length, type);
        }
    }
}
