/*
 * Moves files between peers for the log. It registers files the peer announces, asks for or serves
 * their bytes, cancels transfers, and runs the blocking loops that move raw bytes over a client's
 * TCP socket. Entries live in the shared Archive.Files list and are looked up by code and client
 * config through findArchiveFileCONFIG. The receive and send loops find their entry through
 * client.TransferCode, which SaveFile and sendingData set. Both loops save progress into the
 * entry's Offset through calculating.updateDetail, raise FileLogEvent on new threads, and end by
 * disconnecting the client.
 */
namespace CommunicationLib.Log
{

    using CommunicationLibNF.ByteSpreater;
    using CommunicationLib.Model;

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using CommunicationLib.Parent;
    using CommunicationLib.TCP;
    /// <summary>
    /// Has no transfer state of its own apart from calculating; entries sit in Archive's static
    /// lists, so every instance works on the same files.
    /// </summary>
    public class FileFuncsLog : Archive, IFileFuncsLog
    {
        /// <summary>
        /// Created in the constructor; every stream opening, detail update and entry conversion in
        /// this class goes through it.
        /// </summary>
        Calculating calculating { get; set; }
        /// <summary>
        /// Registers a file the peer announced. If an entry with the same code already exists under
        /// this client's config, only its time is refreshed, so a repeated announcement adds no
        /// duplicate. The entry is returned in both cases.
        /// </summary>
        public ILogModel<OrderDataModel> IncomingFile(IdataModelCore data, ITCPClientModel client)
        {
            IlogFileModel<OrderDataModel> log = findArchiveFileCONFIG(data.Code, client.config);
            if (log == null)
            {
                log = new LogFileModel();
                log.ConnectionCode = client.ConnectionCode;
                log.FileInfo = dataModel<OrderDataModel>.ConvertToIdataModel(data).dataReader;
                IOrderModelReturn info = log.FileInfo.getModel();

                // A new entry starts at offset 0 with no save location; SaveFile fills SaveFolder
                // and SaveName before any bytes are requested.
                log.FileInfo.setData(OrderType.Offset, "0");

                log.FileInfo.setData(OrderType.Percent, "0");
                log.FileInfo.setData(OrderType.SaveFolder, "");
                log.FileInfo.setData(OrderType.SaveName, "");
                log.FileInfo.setData(OrderType.BufferSize, "1024");
                log.FileInfo.setData(OrderType.BufferSizeOK, "1024");
                log.FileInfo.setData(OrderType.TransferSpeed, "");
                log.FileInfo.setData(OrderType.Lock, "F");
                // false.ToString() stores the text "False", capitalised, in both flags.
                log.FileInfo.setData(OrderType.OK, false.ToString());
                log.FileInfo.setData(OrderType.Done, false.ToString());
                // A non-empty EncryptedData value in the announcement marks the file as encrypted,
                // and StaticValues.lockformat is appended to its FileFormat.
                if (info.Order[OrderType.EncryptedData] != "")
                {
                    string format = info.Order[OrderType.FileFormat] + StaticValues.lockformat;
                    log.FileInfo.setData(OrderType.FileFormat, format);
                }
                log.Data = data;

                log.config = client.config;
                log.State = LogState.FilePrepairing;
                Archive.Files.Add(log);
                client.Memory = TransferMemory.Registered;
            }
            else
            {
                log.time = DateTime.Now;
            }
            return log;
        }
        /// <summary>
        /// Asks the peer to send the file identified by code, resuming from what is already on
        /// disk. It returns false when code is Guid.Empty or the entry is canceled. bufferSize,
        /// repeate and force go unchanged into the SendFile request.
        /// </summary>
        public bool requestFile(Guid code, ITCPClientModel client, int bufferSize = 1024, int repeate = 1, string force = "F")
        {
            if (code != Guid.Empty)
            {
                IlogFileModel<OrderDataModel> log = findArchiveFileCONFIG(code, client.config);
                if (log.State != LogState.Canceled)
                {
                    log.time = DateTime.Now;
                    log.State = LogState.RecievingFile;
                    log.File = new List<IdataModelCore>();

                    // OpenOrCreate creates an empty file for a fresh download; for a partial one
                    // the current length becomes the resume offset. For example, 4096 bytes
                    // already saved means the request asks for data from byte 4096 on.
                    log.FileData = calculating.MakeStream(log, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    long where = log.FileData.Length;
                    // Closed at once because the stream only measures the file;
                    // HttpMetohdGettingFile reopens it for appending.
                    log.FileData.Close();

                    sendRequestFile(client, OrderType.SendFile, where, code, bufferSize, repeate, force);


                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Answers the peer's SendFile request on the sending side. It updates the entry from the
        /// request, checks the file can be opened, binds the client to this transfer and replies
        /// with sendOK. A canceled entry is returned untouched. A missing entry or any exception
        /// leads to CancelFileSending with a reply to the peer, and the method then returns the
        /// converted canceled entry or null.
        /// </summary>
        public IlogFileModel<OrderDataModel> sendingData(Guid code, IOrderDataModel<OrderDataModel> input, ITCPClientModel client)
        {

            IlogFileModel<OrderDataModel> archive = findArchiveFileCONFIG(code, client.config);
            try
            {

                if (archive != null)
                {
                   if (archive.State != LogState.Canceled)
                   {
                       calculating.updateDetail(ref archive, input.getModel(), LogState.SendingFile);
                       // FileMode.Open throws when the file is missing, which lands in the catch
                       // below and cancels the transfer; the stream is only a check and is closed
                       // right after.
                       archive.FileData = calculating.MakeStream(archive, FileMode.Open, FileAccess.Read);

                       archive.FileData.Close();
                       client.HaveTransfer = TransferType.Sending;
                       client.Memory = TransferMemory.Registered;
                       // HttpMetohdSendingFile later finds the entry through this TransferCode.
                       client.TransferCode = code;

                       sendOK(code,LogState.SendingFile,client);

                   }

                    return archive;
                }
                else
                {
                    ILogModel<OrderDataModel> canceled = CancelFileSending(code, client, ErrorMessage.Error_while_writing_file, true);
                    if (canceled != null)
                        return calculating.readILogFileModel(canceled);
                }

            }
            catch
            {
                ILogModel<OrderDataModel> canceled = CancelFileSending(code, client, ErrorMessage.Error_while_writing_file, true);
                if (canceled != null)
                    return calculating.readILogFileModel(canceled);
            }
            return null;
        }
        /// <summary>
        /// Marks the entry canceled and builds a CancelFile message that carries the error as its
        /// integer value. When no entry exists, a bare CancelFile order with the given code is
        /// built instead, so with sendRes true the peer is told either way. Returns the entry, or
        /// null when none was found.
        /// </summary>
        public ILogModel<OrderDataModel> CancelFileSending(Guid code, ITCPClientModel client, ErrorMessage errorMessage, bool sendRes = true)
        {
            ILogModel<OrderDataModel> log = CancelSendingFile(code, client);
            IdataModelCore answer = null;
            if (log != null)
            {
                // Starts from the entry's stored order data, so the message keeps the file's
                // fields, with only its type switched and the error added.
                OrderDataModel order = log.readData(false);
                order.editType(OrderType.CancelFile);
                order.setData(OrderType.ErrorMessage, ((int)errorMessage).ToString());
                answer = order.ClassExporter.getDataModelByte(dataType.Log);
                answer.Code = log.Data.Code;
            }
            if (answer == null)
            {
                OrderDataModel order = new OrderDataModel(OrderType.CancelFile);
                answer = order.ClassExporter.getDataModelByte(dataType.Log);
                answer.Code = code;
            }
            if(sendRes)
                sendMessage(client, answer);
            return log;
        }
        /// <summary>
        /// Only flips the state and sends no message; requestFile, sendingData and both transfer
        /// loops check this state before starting work.
        /// </summary>
        public ILogModel<OrderDataModel> CancelSendingFile(Guid code, ITCPClientModel client)
        {
            IlogFileModel<OrderDataModel> log = findArchiveFileCONFIG(code, client.config);
            if (log == null)
                return null;
            else
            {
                log.State = LogState.Canceled;

                return log;

            }
        }

        /// <summary>
        /// Receives the raw bytes from the client's socket into the save file, blocking the calling
        /// thread until the transfer ends, stalls or is canceled. It then records Done or Canceled
        /// and disconnects the client. Nothing happens when no entry matches client.TransferCode or
        /// the entry is canceled.
        /// </summary>
        public void HttpMetohdGettingFile(ITCPClientModel client)
        {
            IlogFileModel<OrderDataModel> fileInfo = findArchiveFileCONFIG(client.TransferCode, client.config);
            if (fileInfo != null)
                if (fileInfo.State != LogState.Canceled)
                {

                    IOrderModelReturn info = fileInfo.FileInfo.getModel();
                    info.OrderType = OrderType.RecievingFile;

                    // Size is the announced total; the received file length is compared with it to
                    // decide whether the transfer finished.
                    long size = long.Parse(info.Order[OrderType.Size]);
                    // Append mode sets the position to the current end of the file, so a resumed
                    // download continues after the bytes already saved.
                    fileInfo.FileData = calculating.MakeStream(fileInfo, FileMode.Append, FileAccess.Write);
                    client.tcpClient.Client.Send(new byte[5]);
                    ILog log = Log.Getlogclass();

                    bool done = false;
                    int ticks = 20;
                    int stalls = 0;  //error count
                    client.Memory = TransferMemory.Transfering;

                    // If the file already holds at least Size bytes, receiving is skipped and the
                    // transfer goes straight to Done below.
                    if (fileInfo.FileData.Length < size)
                        try
                        {

                            long lastpos = fileInfo.FileData.Position;
                            long lastposComp = 0;
                            // The receive runs in the background; the loop below only watches its
                            // progress through the stream position.
                            Task receivingTask = EncryptingByte.RecieveUnEcrly(maxbuf, size, client.tcpClient, fileInfo.FileData);


                            // The loop polls every 100 ms while the receive task runs; ticks starts
                            // at 20, so the first progress report comes after 8 ticks and then
                            // every 28 ticks, about 2.8 seconds.
                            while (!receivingTask.IsCompleted && client.isConnected)
                            {
                                // Adds the bytes written since the previous tick; the total is
                                // capped at 10000 on each housekeeping tick.
                                client.lastBufferTransfer += (int)(fileInfo.FileData.Position - lastpos);
                                lastpos = fileInfo.FileData.Position;
                                // ticks % 9 == 0 holds at ticks 0, 9, 18 and 27 of each 28-tick
                                // cycle, so the time, sendState and the cancellation check are
                                // refreshed about every 0.9 seconds. Closing the stream on
                                // cancellation leaves CanWrite false for the check after the loop.
                                if (ticks % 9 == 0)
                                {
                                    if (client.lastBufferTransfer > 10000) client.lastBufferTransfer = 10000;
                                    client.sendState = 0;
                                    fileInfo.time = DateTime.Now;
                                    if (client.cancellation.IsCancellationRequested)
                                        fileInfo.FileData.Close();
                                }
                                ticks++;

                                if (ticks > 27)
                                {
                                    // lastposComp holds the position at the previous report, and
                                    // two reports in a row without growth close the socket. It
                                    // starts at 0, so a fresh download that writes nothing is
                                    // counted at 0.8 s and closed at 3.6 s.
                                    if (lastpos == lastposComp)
                                    {
                                        stalls++;
                                    }
                                    else
                                        stalls = 0;
                                    if (stalls >= 2)
                                    {
                                        try
                                        {
                                            client.tcpClient.Close();
                                        }
                                        catch
                                        {

                                        }
                                    }
                                    lastposComp = lastpos;

                                    ticks = 0;


                                    // Progress is reported as the whole file length, so a resumed
                                    // download also counts the bytes saved earlier.
                                    info.Order[OrderType.Offset] = fileInfo.FileData.Length.ToString();
                                    calculating.updateDetail(ref fileInfo, info, LogState.RecievingFile);
                                    // The event runs on its own thread, so a slow handler cannot
                                    // hold up the polling loop.
                                    new Thread(() => log.Event.FileLogEvent(client, fileInfo)).Start();
                                }
                                Thread.Sleep(100);
                            }


                        }
                        catch
                        { }

                    // A stream closed by cancellation cannot be measured: the transfer is canceled.
                    if (fileInfo.FileData.CanWrite && fileInfo.FileData.Length >= size)
                    {
                        fileInfo.FileData.Flush();
                        done = true;

                    }

                    // Offset is set to the full size even when the transfer ends as Canceled.
                    info.Order[OrderType.Offset] = size.ToString();
                    if (done)
                    {
                        calculating.updateDetail(ref fileInfo, info, LogState.Done);
                    }
                    else
                    {
                        calculating.updateDetail(ref fileInfo, info, LogState.Canceled);
                    }
                    Thread.Sleep(300);
                    new Thread(() => log.Event.FileLogEvent(client, fileInfo)).Start();


                    fileInfo.FileData.Close();
                    client.Memory = TransferMemory.Full;
                    // Ends this client's connection whether the transfer finished or not.
                    TCPclientConnect.getClientClass().Disconnect(client);
                }
        }
        /// <summary>
        /// Streams the file to the peer from the stored Offset, encrypting with the EncryptedData
        /// key when one is set. It watches progress with the same polling, stall and cancellation
        /// rules as the receiving loop, then records Done or Canceled, raises a final event and
        /// disconnects.
        /// </summary>
        public void HttpMetohdSendingFile(ITCPClientModel client)
        {

            IlogFileModel<OrderDataModel> fileInfo = findArchiveFileCONFIG(client.TransferCode, client.config);
            if (fileInfo != null)
                if (fileInfo.State != LogState.Canceled)
                {

                    fileInfo.FileData = calculating.MakeStream(fileInfo, FileMode.Open, FileAccess.Read);
                    ILog log = Log.Getlogclass();
                    IOrderModelReturn info = fileInfo.FileInfo.getModel();
                    string Encrypted = info.Order[OrderType.EncryptedData];
                    int ticks = 20;
                    int stalls = 0; //failed count
                    bool done = false;
                    // If Offset holds 4096, the first byte sent is byte 4096 of the file.
                    long lastPostion = long.Parse(info.Order[OrderType.Offset]);
                    fileInfo.FileData.Position = lastPostion;
                    client.Memory = TransferMemory.Transfering;

                    // A start position already at or past the end skips sending and counts as
                    // Done.
                    if (fileInfo.FileData.Position < fileInfo.FileData.Length)
                        try
                    {

                        Task sendingTask;
                        long lastpos = fileInfo.FileData.Position;
                        long lastposComp = 0;
                        // An empty key selects the plain writer; any other value is handed to
                        // WriteEcrly as the key.
                        if (Encrypted == "")
                            sendingTask = EncryptingByte.WriteUnEcrly(maxbuf, client.tcpClient, fileInfo.FileData);
                        else
                            sendingTask = EncryptingByte.WriteEcrly(maxbuf, Encrypted, client.tcpClient, fileInfo.FileData);
                        // Same timing as the receive loop: housekeeping every 9 ticks, a report
                        // every 28 ticks, and the socket closed after two reports without
                        // movement.
                        while (!sendingTask.IsCompleted && client.isConnected)
                        {
                            client.lastBufferTransfer += (int)(fileInfo.FileData.Position - lastpos);
                            lastpos = fileInfo.FileData.Position;
                            if (ticks % 9 == 0)
                            {
                                if (client.lastBufferTransfer > 10000) client.lastBufferTransfer = 10000;
                                client.sendState = 0;
                                fileInfo.time = DateTime.Now;
                                if (client.cancellation.IsCancellationRequested)
                                    fileInfo.FileData.Close();
                            }
                            ticks++;

                            if (ticks > 27)
                            {
                                if (lastpos == lastposComp)
                                {
                                    stalls++;
                                }
                                else
                                    stalls = 0;
                                if (stalls >= 2)
                                {
                                    try
                                    {
                                        client.tcpClient.Close();
                                    }
                                    catch
                                    {

                                    }
                                }
                                lastposComp = lastpos;

                                ticks = 0;

                                // Unlike the receiver, progress here is the read position, that
                                // is, how far into the file the writer has read.
                                info.Order[OrderType.Offset] = fileInfo.FileData.Position.ToString();
                                calculating.updateDetail(ref fileInfo, info, LogState.SendingFile);

                                new Thread(() => log.Event.FileLogEvent(client, fileInfo)).Start();
                            }
                            Thread.Sleep(100);
                        }
                        }
                        catch
                        {

                        }


                    // CanRead is false once a cancellation closed the stream, so a canceled send
                    // never counts as done, even at the end of the file.
                    if (fileInfo.FileData.CanRead && fileInfo.FileData.Position >= fileInfo.FileData.Length)
                    {
                        done = true;

                    }

                    // A finished file is written back whole; a stopped one keeps its last reported offset.
                    if (done) info.Order[OrderType.Offset] = fileInfo.FileData.Length.ToString();


                    if (done) calculating.updateDetail(ref fileInfo, info, LogState.Done);
                    else
                    {
                        calculating.updateDetail(ref fileInfo, info, LogState.Canceled);
                        // On failure the socket is closed here as well as through the Disconnect
                        // call below.
                        client.tcpClient.Close();
                    }


                    new Thread(() => log.Event.FileLogEvent(client, fileInfo)).Start();
                    fileInfo.FileData.Close();
                    client.Memory = TransferMemory.Full;
                   TCPclientConnect.getClientClass().Disconnect(client);
                }
        }
        private byte[] getByteFromString(string data)
        {
            return System.Text.Encoding.UTF8.GetBytes(data);
        }
        private string getStringFromByte(byte[] data)
        {
            return System.Text.Encoding.UTF8.GetString(data);
        }
        /// <summary>
        /// Decodes the first len bytes of data as UTF-8, so len 0 gives an empty string. It returns
        /// null instead of throwing when data is null or len is negative or longer than data.
        /// </summary>
        private string ReadRecievedData(byte[] data, int len)
        {
            try
            {
                byte[] temp = new byte[len];
                System.Array.Copy(data, temp, len);
                return getStringFromByte(temp);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Builds its own Calculating; the static archive lists are created by Log's constructor.
        /// </summary>
        public FileFuncsLog()
            : base()
        {
            calculating = new Calculating();
        }
    }
}
