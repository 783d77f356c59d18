using CommunicationLib.Message;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommunicationLib.Log
{
    /// <summary>
    /// The logs shared by Log and FileFuncsLog: sent orders waiting for their answer (Orders),
    /// file transfers (Files) and orders received (IncomingLog).
    /// </summary>
    public abstract class Archive : SendMessageCore, IArchive
    {
        /// <summary>
        /// Tells whether an order code is kept in a database archive.
        /// </summary>
        public delegate bool DBArchive(Guid code);

        /// <summary>
        /// These lists are static, so every Archive shares them. Each access locks the list it
        /// touches, as LogChecker does too.
        /// </summary>
        public static List<ILogModel<OrderDataModel>> Orders { get; set; } = new List<ILogModel<OrderDataModel>>();
        public static List<IlogFileModel<OrderDataModel>> Files { get; set; } = new List<IlogFileModel<OrderDataModel>>();
        public static List<ILogModel<OrderDataModel>> IncomingLog { get; set; } = new List<ILogModel<OrderDataModel>>();
        /// <summary>
        /// The size of each client's read buffer: 64 * 1024 = 65536 bytes per read.
        /// </summary>
        public static int maxbuf = 64 * 1024;
        private static readonly ILogEvent logEvent = new LogEvent();
        public ILogEvent Event { get { return logEvent; } }

        public bool isFileLogOne()
        {
            return Files.Count == 1;
        }
        public bool HaveFileTransfering()
        {
            lock (Files)
                return Files.Any(m => m.State == LogState.SendingFile || m.State == LogState.RecievingFile);
        }
        public bool DeleteLogFiles(bool ifOne = false)
        {
            lock (Files)
            {
                // With ifOne set, the log is cleared only when exactly one file entry is held.
                // Otherwise nothing is removed and false is returned.
                if (ifOne && !isFileLogOne()) return false;
                Files.Clear();
            }
            return true;
        }
        public bool DeleteLogFiles(Guid Code)
        {
            lock (Files)
                return Files.RemoveAll(m => m.Data != null && m.Data.Code == Code) > 0;
        }
        public void delArchiveWithConfig(IConfigConnection config)
        {
            lock (Orders) Orders.RemoveAll(m => m.config == config);
            lock (Files) Files.RemoveAll(m => m.config == config);
            lock (IncomingLog) IncomingLog.RemoveAll(m => m.config == config);
        }
        public void CheckArchive(Guid code, ITCPClientModel client, DBArchive _dBArchive)
        {
            // An order counts as archived when it is in the incoming log or the given check
            // accepts its code. A null check means only memory is searched.
            if (findArchiveIncoming(code) != null || (_dBArchive != null && _dBArchive(code)))
                sendOK(code, LogState.GetMessageOK, client);
            else
                sendOK(code, LogState.Failed, client);
        }
        public ILogModel<OrderDataModel> findArchive(Guid code)
        {
            // When several entries share a code, the newest one added wins.
            lock (Orders)
                return Orders.LastOrDefault(m => m.Data.Code == code);
        }
        public IlogFileModel<OrderDataModel> findArchiveFileCONFIG(Guid code, IConfigConnection config)
        {
            lock (Files)
                return Files.LastOrDefault(m => m.Data != null && m.Data.Code == code && m.config == config);
        }
        public ILogModel<OrderDataModel> findArchiveIncoming(Guid code)
        {
            lock (IncomingLog)
                return IncomingLog.LastOrDefault(m => m.Data.Code == code);
        }
        public void LogData(IdataModelCore data, LogState state, ITCPClientModel client)
        {
            lock (Orders)
            {
                // The log holds one entry per code and config. A repeat is ignored, so the first
                // state and time stay.
                if (Orders.Any(m => m.Data.Code == data.Code && m.config == client.config))
                    return;
                Orders.Add(new LogModel(data, state, client));
            }
        }
        /// <summary>
        /// Returns null for an order that has already arrived: one of the same code and content. A
        /// call's orders all carry the call's code, and those marked isCall may come again (the
        /// call request is repeated until it rings), so they always pass.
        /// </summary>
        public IdataModelCore newOrder(IdataModelCore input, ITCPClientModel client)
        {
            lock (IncomingLog)
            {
                // The data is compared byte by byte, so the same code with other content is logged
                // as a new order.
                if (!input.isCall && IncomingLog.Any(m => m.Data.Code == input.Code && m.Data.Data.SequenceEqual(input.Data)))
                    return null;
                IncomingLog.Add(new LogModel(input, LogState.OK, client));
            }
            return input;
        }
        public ILogModel<OrderDataModel> sendArchive(Guid code, ITCPClientModel client)
        {
            ILogModel<OrderDataModel> log = findArchive(code);
            if (log != null)
            {
                // The time is reset, so LogChecker counts the entry's age from this resend.
                log.time = DateTime.Now;
                log.State = LogState.Resend;
                sendMessage(client, log.Data);
            }
            return log;
        }
        public void sendOK(Guid code, LogState state, ITCPClientModel client)
        {
            sendMessage(client, answerOf(code, state));
        }
        /// <summary>
        /// The answer to a logged order: GetMessageOK completes it.
        /// </summary>
        protected ILogModel<OrderDataModel> setDelivery(Guid code, LogState state, IdataModelCore newData)
        {
            ILogModel<OrderDataModel> log = findArchive(code);
            if (log != null)
            {
                // Any state other than GetMessageOK is stored as it came.
                log.State = state == LogState.GetMessageOK ? LogState.Done : state;
                log.NewData = newData;
                log.time = DateTime.Now;
            }
            return log;
        }
        protected IlogFileModel<OrderDataModel> setDeliveryFile(Guid code, LogState state, ITCPClientModel client)
        {
            // The entry must match both the code and this client's config. The same code on
            // another link is left alone.
            IlogFileModel<OrderDataModel> log = findArchiveFileCONFIG(code, client.config);
            if (log != null)
            {
                log.State = state;
                log.time = DateTime.Now;
            }
            return log;
        }
    }
}
