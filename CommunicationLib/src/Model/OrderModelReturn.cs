/*
 * Plain result holder for an order type and its details; the dictionary is stored by reference,
 * not copied.
 */
using CommunicationLib.Parent;
using System.Collections.Generic;

namespace CommunicationLib.Model
{
    public class OrderModelReturn : IOrderModelReturn
    {
        public OrderType OrderType { get; set; }
        public Dictionary<OrderType, string> Order { get; set; }
        public OrderModelReturn(OrderType type, Dictionary<OrderType, string> orders)
        {
            this.OrderType = type;
            Order = orders;
        }
    }
}
