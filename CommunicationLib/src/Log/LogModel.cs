using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Log
{
    public class LogModel : ILogModel<OrderDataModel>
    {
        public LogState State { get; set; }
        public DateTime time { get; set; } = DateTime.Now;
        public IdataModelCore Data { get; set; }
        public IdataModelCore NewData { get; set; }
        public IConfigConnection config { get; set; }
        public Guid ConnectionCode { get; set; }

        /// <summary>
        /// With newData set, this reads the answer stored by setDelivery. It returns null when no
        /// answer has arrived, or when Data was never set.
        /// </summary>
        public OrderDataModel readData(bool newData = false)
        {
            IdataModelCore data = newData ? NewData : Data;
            if (data == null) return null;
            return dataModel<OrderDataModel>.ConvertToIdataModel(data).dataReader;
        }
        public LogModel() { }
        /// <summary>
        /// The config and connection code are read from the client here, so client must not be
        /// null.
        /// </summary>
        public LogModel(IdataModelCore data, LogState state, ITCPClientModel client)
        {
            Data = data;
            State = state;
            config = client.config;
            ConnectionCode = client.ConnectionCode;
        }
    }
}
