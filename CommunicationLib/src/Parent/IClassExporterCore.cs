/*
 * Declares export of a wrapped obj as JSON text, JSON bytes or bytes, each with an optional
 * cryption flag.
 */
namespace CommunicationLib.Parent
{
    public interface IClassExporterCore<T>
    {
        T obj { get; set; }
        byte[] getJsonByte(bool cryption = false);
        string getJson(bool cryption = false);
        byte[] getByte(bool cryption = false);
    }
}
