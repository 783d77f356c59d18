/*
 * Adds file bytes and a num field to an order model result.
 */
namespace CommunicationLib.Parent
{
    public interface IFileModelReturn : IOrderModelReturn
    {
        byte[] File { get; set; }
        int num { get; set; }
    }
}
