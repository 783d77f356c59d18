/*
 * Relays order-log and file-log updates to subscribers through two events, passing the client as
 * the sender; raising either one with no subscribers does nothing.
 */
using System;
using CommunicationLib.Model;
using CommunicationLib.Parent;

namespace CommunicationLib.Log
{
    public class LogEvent : ILogEvent
    {
        public event Action<object, ILogModel<OrderDataModel>> LogUpdate;
        public event Action<object, IlogFileModel<OrderDataModel>> LogFileUpdate;
        /// <summary>
        /// True when neither event has a subscriber.
        /// </summary>
        public bool IsEventNull()
        {
           if (LogUpdate == null && LogFileUpdate == null)
                return true;
            return false;
        }
        public void OrderLogEvent(ITCPClientModel client, ILogModel<OrderDataModel> model)
        {

            LogUpdate?.Invoke(client, model);
        }

        /// <summary>
        /// The transfer loops call this from newly started threads, so LogFileUpdate handlers can
        /// run concurrently and off the caller's thread.
        /// </summary>
        public void FileLogEvent(ITCPClientModel client, IlogFileModel<OrderDataModel> model)
        {
            LogFileUpdate?.Invoke(client, model);
        }
    }
}
