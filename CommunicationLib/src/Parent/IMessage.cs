/*
 * Declares messaging over a given ITCPClientModel: receiving, sending data models, strings or
 * bytes, requesting file parts from an offset, and preparing a file send. It also has an
 * errorWriter property, and sendRequestFile defaults to a 10240 buffer, 5 repeats and Force "F".
 */
using CommunicationLib.Error;
using CommunicationLib.Model;
using System;

namespace CommunicationLib.Parent
{
    public interface IMessage
    {
        IErrorWriter errorWriter { get; set; }
        void getMessage(ITCPClientModel client);
        bool sendMessage(ITCPClientModel client, IdataModelCore _data);
        bool sendMessageWithString(ITCPClientModel client, string txt, dataType type);
        bool sendMessageWithByte(ITCPClientModel client, byte[] data);
        bool sendRequestFile(ITCPClientModel client, OrderType inputType, long offset,
            Guid code, int bufferSize = 10240, int repeate = 5, string Force = "F");
        IdataModelCore PreparingSendingFile(ITCPClientModel client, FileType _fileType, string FileName, string Information,
            long FileSize, Guid code, string encrypted = "", string FakeName = "");
    }
}
