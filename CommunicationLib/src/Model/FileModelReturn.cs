/*
 * Adds the file bytes to an order result; the constructor stores the array reference as given and
 * leaves num at zero.
 */
using System.Collections.Generic;

namespace CommunicationLib.Model
{
    public class FileModelReturn : OrderModelReturn, Parent.IFileModelReturn
    {
        public int num { get; set; }
        public byte[] File { get; set; }
        public FileModelReturn(OrderType type, Dictionary<OrderType, string> orders, byte[] _File)
            : base(type, orders)
        {
            File = _File;
        }
    }
}
