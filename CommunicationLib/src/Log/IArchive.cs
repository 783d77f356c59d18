/*
 * Declares archive operations on logged order data keyed by Guid codes. Lookups return ILogModel
 * or IlogFileModel over OrderDataModel, and findArchiveFileCONFIG also takes a connection config.
 * Most mutating calls take the ITCPClientModel involved, and CheckArchive needs a DBArchive. Both
 * DeleteLogFiles overloads report their outcome as a bool.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Log
{
    public interface IArchive
    {
        ILogEvent Event { get; }
        bool isFileLogOne();
        bool DeleteLogFiles(bool ifOne = false);
        bool DeleteLogFiles(Guid Code);
        void delArchiveWithConfig(IConfigConnection config);
        void CheckArchive(Guid code, ITCPClientModel client, Archive.DBArchive _dBArchive);
        ILogModel<OrderDataModel> findArchive(Guid code);
        IlogFileModel<OrderDataModel> findArchiveFileCONFIG(Guid code, IConfigConnection config);
        ILogModel<OrderDataModel> findArchiveIncoming(Guid code);
        void LogData(IdataModelCore data, LogState state, ITCPClientModel client);
        IdataModelCore newOrder(IdataModelCore input, ITCPClientModel client);
        ILogModel<OrderDataModel> sendArchive(Guid code, ITCPClientModel client);
        void sendOK(Guid code, LogState state, ITCPClientModel client);
    }
}
