using CommunicationLib.Error;
using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;
using System.IO;

namespace CommunicationLib.Message
{
    /// <summary>
    /// The sending half of IMessage. Every message goes out as one frame: StartMark, the envelope
    /// bytes and EndMark, written under the client's SendingLock.
    /// </summary>
    public abstract class SendMessageCore
    {
        public static readonly byte[] StartMark = { 0xFE, 0x4C, 0x52, 0x01, 0x7F, 0x4C, 0x52, 0xFE };
        public const byte EndMark = 0xFD;

        public IErrorWriter errorWriter { get; set; } = new ErrorWriter();

        public virtual bool sendMessage(ITCPClientModel client, IdataModelCore _data)
        {
            if (client == null || _data == null || !client.isConnected) return false;
            try
            {
                if (_data.ForceLog && _data.Code != Guid.Empty)
                    CommunicationLib.Log.Log.Getlogclass().LogData(_data, LogState.Waiting, client);
                byte[] body = _data.ClassExporter.getByte(false);
                byte[] frame = new byte[StartMark.Length + body.Length + 1];
                Array.Copy(StartMark, frame, StartMark.Length);
                Array.Copy(body, 0, frame, StartMark.Length, body.Length);
                frame[frame.Length - 1] = EndMark;
                lock (client.SendingLock)
                {
                    client.tcpClient.GetStream().Write(frame, 0, frame.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                errorWriter.writeError(ex, client);
            }
            return false;
        }
        public virtual bool sendMessageWithString(ITCPClientModel client, string txt, dataType type)
        {
            return sendMessage(client, DataModelImporter<IdataModelCore>.setWithString(txt, type));
        }
        public virtual bool sendMessageWithByte(ITCPClientModel client, byte[] data)
        {
            return sendMessage(client, DataModelImporter<IdataModelCore>.setWithByte(data, dataType.Data));
        }
        public virtual bool sendRequestFile(ITCPClientModel client, OrderType inputType, long offset, Guid code, int bufferSize = 10240, int repeate = 5, string Force = "F")
        {
            OrderDataModel order = new OrderDataModel(inputType);
            order.setData(OrderType.Offset, offset.ToString());
            order.setData(OrderType.BufferSize, bufferSize.ToString());
            order.setData(OrderType.Repeat, repeate.ToString());
            order.setData(OrderType.Force, Force);
            IdataModelCore data = order.ClassExporter.getDataModelByte(dataType.Log);
            data.Code = code;
            return sendMessage(client, data);
        }
        /// <summary>
        /// Announces a file: its name as the peer shows it, the format of the real file, its size,
        /// whether it is encrypted (the key itself stays here), its type and the information.
        /// </summary>
        public virtual IdataModelCore PreparingSendingFile(ITCPClientModel client, FileType _fileType, string FileName, string Information, long FileSize, Guid code, string encrypted = "", string FakeName = "")
        {
            if (client == null || !client.isConnected) return null;
            if (FakeName == "") FakeName = FileName;
            OrderDataModel order = new OrderDataModel(OrderType.FilePrepairing);
            // An encrypted file's shown name ends in the lock suffix, which the receiver's
            // IncomingFile adds to the format again.
            order.setData(OrderType.FileName, Path.GetFileNameWithoutExtension(encrypted == "" ? FakeName : FakeName.Replace(StaticValues.lockformat, "")));
            order.setData(OrderType.FileFormat, Path.GetExtension(FileName));
            order.setData(OrderType.Size, FileSize.ToString());
            order.setData(OrderType.EncryptedData, encrypted == "" ? "" : "T");
            order.setData(OrderType.FileType, ((int)_fileType).ToString());
            order.setData(OrderType.Information, Information);
            IdataModelCore data = order.ClassExporter.getDataModelByte(dataType.Log);
            data.Code = code;
            return sendMessage(client, data) ? data : null;
        }
        /// <summary>
        /// The answer to a logged message; GetMessageOK carries the time it arrived.
        /// </summary>
        protected IdataModelCore answerOf(Guid code, LogState state)
        {
            OrderDataModel order = new OrderDataModel((OrderType)state);
            order.setData(OrderType.RecieveTime, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ff"));
            IdataModelCore data = order.ClassExporter.getDataModelByte(dataType.Log);
            data.Code = code;
            return data;
        }
    }
}
