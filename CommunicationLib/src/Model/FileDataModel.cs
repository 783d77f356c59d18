/*
 * Holds file bytes together with an order type and a table of order details keyed by OrderType, in
 * a form that binary or JSON serialization can carry. Details go in through setData and bytes
 * through addData. The read methods copy the state into return objects or into a new
 * OrderDataModel. The constructor resets first, so Order is never null when setData runs.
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
    public class FileDataModel :DataModelImporterCore <IOrderDataModel<FileDataModel>>, IFileDataModel<FileDataModel>
    {

        [JsonIgnore]
        public DataModelExporter<FileDataModel> ClassExporter { get; private set; }

        [DataMember]
        private OrderType OrderType { get; set; }

        [DataMember]
        private byte[] File { get; set; }

        [DataMember]
        private Dictionary<OrderType, string> Order { get; set; }

        public void setData(OrderType _orderType, string detail)
        {
            // Inserts or overwrites, so a repeated key replaces its detail instead of making
            // Dictionary.Add throw.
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

        /// <summary>
        /// The file must be in the byte array format.
        /// </summary>
        /// <param name="data">byte array</param>
        public void addData(byte[] data)
        {
            File = data;

        }

        /// <summary>
        /// The file must be in the byte array format.
        /// </summary>
        /// <param name="data">byte array</param>
        public void addData(byte[] data, int len)
        {

            // Keeps only the first len bytes: a 10240-byte receive buffer holding 300 valid bytes
            // yields a 300-byte File, and a len beyond data's length makes Array.Copy throw.
            byte[] tempData = new byte[len];
            Array.Copy(data, tempData, len);
            File = tempData;

        }

        public virtual void editType(OrderType _orderType)
        {
            this.OrderType = _orderType;
        }

        public virtual IOrderDataModel<OrderDataModel> getOrderModel()
        {
            // The new OrderDataModel gets this OrderType and a copy of each detail, but not the
            // file bytes.
            IOrderDataModel<OrderDataModel> order = new OrderDataModel(this.OrderType);
            foreach (var item in Order)
            {
                order.setData(item.Key, item.Value);
            }
            return order;
        }

        public virtual IOrderModelReturn getModel()
        {
            // Passes the live Order dictionary, so changes through the returned model's Order
            // reach this instance.
            return new OrderModelReturn(this.OrderType, Order);
        }

        public virtual IFileModelReturn getModelWithByte()
        {
            return new FileModelReturn(this.OrderType, Order, File);
        }
        public virtual void Reset()
        {
            this.OrderType = OrderType.None;
            this.Order = new Dictionary<OrderType, string>();
            this.File = null;
        }

        public FileDataModel(OrderType _orderType)
        {
            this.Reset();
            ClassExporter = new DataModelExporter<FileDataModel>(this);
            this.OrderType = _orderType;
        }
    }
}
