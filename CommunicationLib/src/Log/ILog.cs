/*
 * Declares the main logging contract. It exposes its ILogEvent and IFileFuncsLog, records order
 * data with a LogState, prepares, delivers and saves files, and deletes log files. setDBArchive
 * takes a DBArchive, and HaveFileTransfering returns a bool. preparingFile's encrypted and
 * FakeName parameters default to empty strings. Several members match IArchive ones, though ILog
 * does not extend IArchive.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Log
{
    public interface ILog
    {
        ILogEvent Event { get; }
        IFileFuncsLog fileFuncsLog { get; }

        bool isFileLogOne();
        bool DeleteLogFiles(bool ifOne = false);
        bool DeleteLogFiles(Guid Code);
        void setDBArchive(Archive.DBArchive _dBArchive);
        ILogModel<OrderDataModel> CancelFileSending(Guid code, ITCPClientModel client, ErrorMessage errorMessage);
        void delArchiveWithConfig(IConfigConnection config);
        void LogData(IdataModelCore data, LogState state, ITCPClientModel client);
        IdataModelCore newOrder(IdataModelCore input, ITCPClientModel client);
        void preparingFile(ITCPClientModel client, FileType _fileType, string FileName, 
            string Information, long fileSize, Guid code, string encrypted = "", string FakeName = "");
        void deliveryOrder(IdataModelCore input, ITCPClientModel client);
        ILogModel<OrderDataModel> SaveFile(string path, Guid code, ITCPClientModel client);
        bool HaveFileTransfering();

    }
}
