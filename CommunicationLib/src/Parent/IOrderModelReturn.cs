/*
 * Declares an order result made up of its OrderType and a map from order types to strings.
 */
using CommunicationLib.Model;
using System.Collections.Generic;

namespace CommunicationLib.Parent
{
    public interface IOrderModelReturn
    {
        OrderType OrderType { get; set; }
        Dictionary<OrderType, string> Order { get; set; }

    }
}
