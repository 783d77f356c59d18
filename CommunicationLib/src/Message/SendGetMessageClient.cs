using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLibNF.ByteSpreater;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CommunicationLib.Message
{
    /// <summary>
    /// Adds the receiving half: a background reader per client that cuts the stream into frames
    /// and hands each message to the log or to the client's clientMessage event.
    /// </summary>
    public abstract class SendGetMessageClient : SendMessageCore, IMessage
    {
        /// <summary>
        /// An existing token is kept as it is. Only a missing one is created.
        /// </summary>
        public void getMessage(ITCPClientModel client)
        {
            if (client.cancellation == null)
                client.cancellation = new System.Threading.CancellationTokenSource();
            client.isRuning = true;
            Task.Run(() => readMessages(client));
        }

        private void readMessages(ITCPClientModel client)
        {
            byte[] end = { EndMark };
            List<byte[]> source = new List<byte[]>();
            byte[] buffer = new byte[Archive.maxbuf];
            try
            {
                NetworkStream stream = client.tcpClient.GetStream();
                bool transfer = false;
                while (!transfer && !client.cancellation.IsCancellationRequested)
                {
                    // Read returns 0 once the peer closes, which ends the loop.
                    int len = stream.Read(buffer, 0, buffer.Length);
                    if (len <= 0) break;
                    // Any received bytes reset the counter that CheckClient raises on each pass.
                    client.sendState = 0;
                    // The receiver of a file opens the body with five zero bytes.
                    if (client.HaveTransfer == TransferType.Sending && source.Count == 0 && len >= 5
                        && buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0 && buffer[3] == 0 && buffer[4] == 0)
                    {
                        CommunicationLib.Log.Log.Getlogclass().fileFuncsLog.HttpMetohdSendingFile(client);
                        break;
                    }
                    // Reads pile up in source. Frames are cut only when a read ends on EndMark, so
                    // a frame split across reads waits here.
                    source.Add(DataModelImporterCore<IdataModelCore>.setCorrectArray(buffer, len));
                    if (buffer[len - 1] != EndMark) continue;
                    List<byte[]> packs = Spreate.getPacks(ref source, StartMark, end, true);
                    for (int i = 0; i < packs.Count; i++)
                    {
                        byte[] body = Spreate.LocateByte(packs[i], packs[i].Length, StartMark, false);
                        // An incomplete frame fails to parse and gives null.
                        IdataModelCore data = body == null ? null : DataModelImporterCore<IdataModelCore>.setWithByte(body, body.Length);
                        if (data == null)
                        {
                            // The last end mark was a byte inside a frame that has not fully
                            // arrived: keep that frame for the next read.
                            if (i == packs.Count - 1)
                            {
                                byte[] rest = new byte[packs[i].Length + 1];
                                Array.Copy(packs[i], rest, packs[i].Length);
                                rest[rest.Length - 1] = EndMark;
                                source = new List<byte[]> { rest };
                            }
                            continue;
                        }
                        // The assignment is meant. A true result also stops the outer loop.
                        if (transfer = handleMessage(data, client))
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                errorWriter.writeError(ex, client);
            }
            finally
            {
                client.isRuning = false;
            }
            // Every way out of the loop, a closed peer, an error or cancellation, ends here.
            dropped(client);
        }

        private void dropped(ITCPClientModel client)
        {
            // The link is gone: closed and out of the list before the null message tells of it.
            client.tcpClient.Close();
            CommunicationLib.TCP.TCPclientConnect.getClientClass().removeClient(client);
            try
            {
                // Null data tells the handler that the link is gone.
                client.invoke_clientMessage(null, ClientEvent.setEvent(client.config, null, client, errorWriter));
            }
            catch (Exception ex)
            {
                errorWriter.writeError(ex, client);
            }
            // The handlers are cleared last, so the null message still reaches them.
            client.resetEvent();
        }

        /// <summary>
        /// Returns true when a file transfer has taken the link and frame reading must stop.
        /// </summary>
        private bool handleMessage(IdataModelCore data, ITCPClientModel client)
        {
            ILog log = CommunicationLib.Log.Log.Getlogclass();
            if (data.type == dataType.Code)
            {
                // The peer's connection code, type and port come in this frame. int.Parse throws
                // on a missing or bad value, and that ends the reader.
                IOrderModelReturn info = data.ConvertToIdataModel().dataReader.getModel();
                client.ConnectionCode = data.Code;
                client.config.ConnectionType = (ConnectionType)int.Parse(info.Order[OrderType.ConnectionType]);
                client.Memory = int.Parse(info.Order[OrderType.Port]);
                return false;
            }
            if (data.type == dataType.Log)
            {
                if (client.HaveTransfer == TransferType.Recieving
                    && data.ConvertToIdataModel().dataReader.getModel().OrderType == OrderType.SendingFile)
                {
                    log.fileFuncsLog.HttpMetohdGettingFile(client);
                    return true;
                }
                // Other Log frames are answers to orders this side sent.
                log.deliveryOrder(data, client);
                return false;
            }
            if (data.ForceLog && data.Code != Guid.Empty)
            {
                // Every such order is answered, a repeat as well, so the sender stops resending.
                // Only a new one reaches the handler.
                IdataModelCore isNew = log.newOrder(data, client);
                sendMessage(client, answerOf(data.Code, LogState.GetMessageOK));
                if (isNew == null)
                    return false;
            }
            client.invoke_clientMessage(data, ClientEvent.setEvent(client.config, null, client, errorWriter));
            return false;
        }
    }
}
