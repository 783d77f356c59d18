/*
 * Declares the event object passed for a TCP client. Besides IEvent's From and Local configs, it
 * gives the client and send operations for text, bytes, data models and file requests;
 * sendRequestFile defaults to a 10240 buffer and 5 repeats.
 */
using System;
using CommunicationLib.Model;
using System.Net.Sockets;
using CommunicationLib.TCP;

namespace CommunicationLib.Parent
{
    public interface IClientEvent : IEvent
    {
        ITCPClientModel client { get; }
        bool sendMessageWithString(string txt, dataType type);
        bool sendMessageWithByte(byte[] data);
        bool sendMessage(IdataModelCore dataModel);
        bool sendRequestFile(OrderType inputType, long offset, 
            Guid code, int bufferSize = 10240, int repeate = 5);
        IdataModelCore PreparingSendingFile(FileType _fileType, string FileName, string Information,
            long FileSize ,Guid code, string encrypted = "", string FakeName = "");
    }
}
