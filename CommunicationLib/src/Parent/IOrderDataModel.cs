/*
 * Declares an order holder that sets an order type with detail text, changes the type, resets, and
 * returns its model.
 */
using CommunicationLib.Model;

namespace CommunicationLib.Parent
{
    public interface IOrderDataModel<T> where T : class
    {
        DataModelExporter<T> ClassExporter { get; }
        IOrderModelReturn getModel();
        void setData(OrderType _orderType, string detail);
        void editType(OrderType _orderType);
        void Reset();
    }
}
