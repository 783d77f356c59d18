/*
 * Declares the file-transfer side of logging: requesting, sending, receiving and cancelling files
 * identified by Guid codes for a given ITCPClientModel. requestFile defaults to a 1024 buffer
 * size, one repeat and force "F", and CancelFileSending takes a sendRes flag that is true by
 * default.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Log
{
    public interface IFileFuncsLog
    {
        ILogModel<OrderDataModel> CancelSendingFile(Guid code, ITCPClientModel client);
        ILogModel<OrderDataModel> IncomingFile(IdataModelCore data, ITCPClientModel client);
        bool requestFile(Guid code, ITCPClientModel client, int bufferSize = 1024, int repeate = 1, string force = "F");
        IlogFileModel<OrderDataModel> sendingData(Guid code, IOrderDataModel<OrderDataModel> input, ITCPClientModel client);
        ILogModel<OrderDataModel> CancelFileSending(Guid code, ITCPClientModel client, ErrorMessage errorMessage, bool sendRes = true);
        void HttpMetohdGettingFile(ITCPClientModel client);
        void HttpMetohdSendingFile(ITCPClientModel client);
    }
}
