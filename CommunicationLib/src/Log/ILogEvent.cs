/*
 * Declares two update events, one for order logs and one for file logs, the methods that raise
 * each for a client, and an IsEventNull check.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Log
{
    public interface ILogEvent
    {
        event Action<object, ILogModel<OrderDataModel>> LogUpdate;
        event Action<object, IlogFileModel<OrderDataModel>> LogFileUpdate;
        bool IsEventNull();
        void FileLogEvent(ITCPClientModel client, IlogFileModel<OrderDataModel> model);
        void OrderLogEvent(ITCPClientModel client, ILogModel<OrderDataModel> model);
    }
}
