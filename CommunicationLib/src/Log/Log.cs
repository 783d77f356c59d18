/*
 * Holds the single log instance that routes orders passed in from a peer to the matching archive
 * or file-transfer handler, then raises the order or file event for the result. It also announces
 * outgoing files with preparingFile, accepts incoming ones with SaveFile, and cancels them without
 * messaging the peer. The shared Archive lists are created when this singleton is built, and file
 * work is handed to the FileFuncsLog instance it owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;

namespace CommunicationLib.Log
{
    public class Log : Archive, ILog
    {
        /// <summary>
        /// Returns the one instance built by the static initializer; the private constructor
        /// prevents any other.
        /// </summary>
        public static ILog Getlogclass()
        {
            return log;
        }
        /// <summary>
        /// Null until setDBArchive is called; CheckArchive receives whatever value it holds at that
        /// moment.
        /// </summary>
        DBArchive dBArchive { get; set; } = null;
        /// <summary>
        /// The field initializer runs before the constructor body below replaces the Archive lists.
        /// </summary>
        public IFileFuncsLog fileFuncsLog { get; private set; } = new FileFuncsLog();

        /// <summary>
        /// Replaces the static Archive lists with empty ones, so any entries they held before the
        /// singleton was built are dropped.
        /// </summary>
        private Log() : base()
        {
            Archive.Orders = new List<ILogModel<OrderDataModel>>();
            Archive.Files = new List<IlogFileModel<OrderDataModel>>();
            Archive.IncomingLog = new List<ILogModel<OrderDataModel>>();
        }

        static ILog log { get; set; } = new Log();


        public void setDBArchive(DBArchive _dBArchive)
        {
            dBArchive = _dBArchive;
        }

        /// <summary>
        /// Handles only Log-type data; any other type raises no event, and ConnectionCheck returns
        /// at once. Exceptions anywhere are swallowed, so a bad message is dropped without notice.
        /// </summary>
        public void deliveryOrder(IdataModelCore input, ITCPClientModel client)
        {
            try
            {
                ILogModel<OrderDataModel> myorder = null;
                IlogFileModel<OrderDataModel> myFile = null;
                if (input.type == dataType.Log)
                {

                    IOrderDataModel<OrderDataModel> newData = dataModel<OrderDataModel>.ConvertToIdataModel(input).dataReader;
                    IOrderModelReturn Ret = newData.getModel();
                    if (Ret.OrderType == OrderType.ConnectionCheck)
                        return;
                    if (Ret.OrderType == OrderType.GetMessageOK)
                        myorder = setDelivery(input.Code, LogState.GetMessageOK, input);
                    else
                    {
                        // Results from IncomingFile, CancelSendingFile and sendArchive are raised
                        // as order events, while the other file cases are raised as file events.
                        // CheckArchive and ErrorCode produce neither.
                        switch (Ret.OrderType)
                        {
                            case OrderType.FilePrepairing:
                                myorder = fileFuncsLog.IncomingFile(input, client);

                                break;
                            case OrderType.WaitingForAnAnswer:
                                myFile = setDeliveryFile(input.Code, LogState.WaitingForAnAnswer, client);
                                break;
                            case OrderType.SendFile:
                                myFile = fileFuncsLog.sendingData(input.Code, newData, client);
                                break;
                            case OrderType.CancelFile:
                                myorder = fileFuncsLog.CancelSendingFile(input.Code, client);
                                break;
                            case OrderType.CheckArchive:
                                CheckArchive(input.Code, client, dBArchive);
                                break;
                            case OrderType.Failed:
                                myorder = sendArchive(input.Code, client);
                                break;
                            case OrderType.DoneFile:
                                myFile = setDeliveryFile(input.Code, LogState.Done, client);
                                break;
                            case OrderType.ErrorCode:
                                TCPclientConnect.getClientClass().SendConnectionCode(client);
                                break;
                        }
                    }
                }

                // An order result wins over a file result, and a null from a handler raises no
                // event.
                if (myorder != null)
                    Event.OrderLogEvent(client, myorder);
                else if (myFile != null)
                    Event.FileLogEvent(client, myFile);
            }
            catch
            {

            }

        }
        /// <summary>
        /// Announces a file to the peer and stores an entry for it in FilePrepairingSended state.
        /// For example, dir/report.txt gives file name report.txt, save name report and save folder
        /// dir/. FakeName defaults to the file name, and Guid.Empty gets a fresh GUID. The entry is
        /// stored and its event raised only when PreparingSendingFile returned data.
        /// </summary>
        public void preparingFile(ITCPClientModel client, FileType _fileType, string path, string Information, long fileSize, Guid code, string encrypted = "", string FakeName = "")
        {
            try
            {
                string fileName = System.IO.Path.GetFileName(path);
                string saveName = System.IO.Path.GetFileNameWithoutExtension(fileName);
                string saveFolder = System.IO.Path.GetDirectoryName(path) + "/";
                if (FakeName == "")
                {
                    FakeName = fileName;
                }
                IlogFileModel<OrderDataModel> addToFile = new LogFileModel();
                Guid fileCode = (code == Guid.Empty) ? GUIDMaker.make() : code;
                addToFile.State = LogState.FilePrepairingSended;
                addToFile.config = client.config;
                addToFile.FileData = null;
                // Sent and stored under the lock that the peer's request takes to find it
                // (findArchiveFileCONFIG), so the request cannot come before it is stored.
                lock (Archive.Files)
                {
                    addToFile.Data = PreparingSendingFile(client, _fileType, fileName, Information, fileSize, fileCode, encrypted, FakeName);
                    addToFile.time = DateTime.Now;
                    addToFile.FileInfo = dataModel<OrderDataModel>.ConvertToIdataModel(addToFile.Data).dataReader;
                    addToFile.FileInfo.setData(OrderType.Offset, "0");

                    addToFile.FileInfo.setData(OrderType.EncryptedData, encrypted);
                    addToFile.FileInfo.setData(OrderType.Percent, "0");
                    addToFile.FileInfo.setData(OrderType.SaveFolder, saveFolder);
                    addToFile.FileInfo.setData(OrderType.SaveName, saveName);

                    if (addToFile.Data != null)
                        Archive.Files.Add(addToFile);
                }
                if (addToFile.Data != null)
                    Event.OrderLogEvent(client, addToFile);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Accepts an announced file: it sets where the file is saved, opens it once to create it,
        /// marks the entry and client as receiving, and asks the peer for the data. Returns null
        /// when the entry is already receiving, so a second call does not request it again.
        /// </summary>
        public ILogModel<OrderDataModel> SaveFile(string path, Guid code, ITCPClientModel client)
        {
            try
            {
                string fileName = System.IO.Path.GetFileName(path);
                string saveName = System.IO.Path.GetFileNameWithoutExtension(fileName);
                string saveFolder = System.IO.Path.GetDirectoryName(path) + "/";


                IlogFileModel<OrderDataModel> log = findArchiveFileCONFIG(code, client.config);
                if (log.State == LogState.RecievingFile)
                    return null;

                log.FileInfo.setData(OrderType.SaveFolder, saveFolder);
                log.FileInfo.setData(OrderType.SaveName, saveName);
                // OpenOrCreate creates the target file if it is absent, so a path that cannot be
                // written fails here, before anything is requested.
                Stream FileDataTest = new Calculating().MakeStream(log, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                if (FileDataTest == null)
                {
                    long size = FileDataTest.Length;
                }
                else
                    FileDataTest.Close();



                log.State = LogState.RecievingFile;
                client.HaveTransfer = TransferType.Recieving;
                // HttpMetohdGettingFile finds the entry through this code.
                client.TransferCode = code;

                fileFuncsLog.requestFile(code, client);
                return log;
            }
            catch
            {

                // Calls this class's three-argument CancelFileSending, which passes sendRes as
                // false, so the entry is canceled but the peer gets no message.
                return CancelFileSending(code, client, ErrorMessage.Error_while_writing_file);
            }
        }
        /// <summary>
        /// Cancels locally: the CancelFile message is built but not sent.
        /// </summary>
        public ILogModel<OrderDataModel> CancelFileSending(Guid code, ITCPClientModel client, ErrorMessage errorMessage)
        {
            return fileFuncsLog.CancelFileSending(code, client,errorMessage, false);
        }
    }
}
