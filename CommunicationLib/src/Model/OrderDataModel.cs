/*
 * Serializable container for an order type plus a table of string details keyed by OrderType, the
 * same shape as FileDataModel but without file bytes. setData inserts or overwrites details,
 * getModel exposes them through OrderModelReturn, and ClassExporter turns the instance into a
 * transport data model.
 */
using CommunicationLib.Parent;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CommunicationLib.Model
{
    [Serializable]
    [DataContract]
    public class OrderDataModel: DataModelImporterCore<IOrderDataModel<OrderDataModel>>, IOrderDataModel<OrderDataModel>
    {

        [JsonIgnore]
        public virtual DataModelExporter<OrderDataModel> ClassExporter { get; private set; }

        [DataMember]
        private OrderType OrderType { get; set; }

        [DataMember]
        private Dictionary<OrderType, string> Order { get; set; }

        public IOrderModelReturn getModel()
        {
            return new OrderModelReturn(this.OrderType, Order);
        }

        public void setData(OrderType _orderType, string detail)
        {
            // Overwrites an existing key instead of calling Add, which would throw on a duplicate.
            if (Order.ContainsKey(_orderType))
                editData(_orderType, detail);
            else
                addData(_orderType, detail);
        }
        private void addData(OrderType _orderType, string detail)
        {
            Order.Add(_orderType, detail);
        }
        private void editData(OrderType _orderType, string detail)
        {
            Order[_orderType] = detail;
        }
        public virtual void editType(OrderType _orderType)
        {
            this.OrderType = _orderType;
        }

        public virtual void Reset()
        {
            this.OrderType = OrderType.None;
            this.Order = new Dictionary<OrderType, string>();
        }

        public OrderDataModel(OrderType _orderType)
        {
            // Reset runs first so that Order exists; the given type then replaces the None that
            // Reset set.
            this.Reset();
            ClassExporter = new DataModelExporter<OrderDataModel>(this);
            this.OrderType = _orderType;
        }
    }
}
