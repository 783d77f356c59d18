/*
 * Builds block, unblock and block-list orders and sends them through the given ClientConnect. Each
 * method puts the user's own server id under userId. It returns what SendOrder returns, or false
 * if building or sending the order throws.
 */
using CommunicationLib.Model;
using LanriRa.Libs.SharedCode;

namespace LanriRa.Libs
{
    public static class BlockFunc
    {
        /// <summary>
        /// The result only tells whether SendOrder reported success. It says nothing about whether
        /// the server applied the block.
        /// </summary>
        public static bool setUserBlock(int myServerId, int UserServerID, ClientConnect clientConnect)
        {
            try
            {
                var model = new CommunicationLib.Model.OrderDataModel(OrderType.BlockAUser);
                // The target user's id travels in the userTo field, so the server side must read
                // it from there.
                model.setData(OrderType.userId, myServerId.ToString());
                model.setData(OrderType.userTo, UserServerID.ToString());
                // The same BlockAUser order serves both block and unblock; only this "T"/"F" flag
                // tells them apart.
                model.setData(OrderType.blockState, "T");
                return clientConnect.SendOrder(model);
            }
            catch { return false; }
        }
        public static bool setUserUnBlock(int myServerId, int UserServerID, ClientConnect clientConnect)
        {
            try
            {
                var model = new CommunicationLib.Model.OrderDataModel(OrderType.BlockAUser);
                model.setData(OrderType.userId, myServerId.ToString());
                model.setData(OrderType.userTo, UserServerID.ToString());
                model.setData(OrderType.blockState, "F");
                return clientConnect.SendOrder(model);
            }
            catch { return false; }
        }
        /// <summary>
        /// Sends only the requesting user's id. The list is not returned here; the bool only says
        /// whether the order went out.
        /// </summary>
        public static bool getBlockList(int myServerId, ClientConnect clientConnect)
        {
            try
            {
                var model = new CommunicationLib.Model.OrderDataModel(OrderType.BlockList);
                model.setData(OrderType.userId, myServerId.ToString());
                return clientConnect.SendOrder(model);
            }
            catch { return false; }
        }
    }
}
