/*
 * Extends order data with file bytes, which addData appends with or without an explicit length.
 */
using CommunicationLib.Model;

namespace CommunicationLib.Parent
{
    public interface IFileDataModel<T> : IOrderDataModel<T> where T : class
    {
        IFileModelReturn getModelWithByte();
        IOrderDataModel<OrderDataModel> getOrderModel();
        void addData(byte[] data);
        void addData(byte[] data, int len);

    }
}
