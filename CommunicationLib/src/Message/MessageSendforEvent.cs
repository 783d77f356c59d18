using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Message
{
    /// <summary>
    /// Binds the SendMessageCore helpers to one client, so callers pass only the payload. Every
    /// method forwards to the base overload with client as its first argument.
    /// </summary>
    public abstract class MessageSendforEvent :SendMessageCore
    {
        /// <summary>
        /// Each send reads this property when it is called, so reassigning it redirects all later
        /// sends.
        /// </summary>
        public ITCPClientModel client { get; set; }

        /// <summary>
        /// This function sends a text message to the target when the client has a successful connection to the target using the main method message that is abstracted from the main method send.
        /// This function by sending a string text to the target, gives the type relative to the string and finally sends the final object to the main sending function for client.
        /// </summary>
        public virtual bool sendMessageWithString(string txt, dataType type)
        {
            return base.sendMessageWithString(client, txt, type);
        }

        /// <summary>
        /// This function sends an object to the designated destination using a main sending function abstracted by the sendMessageCore class.
        /// </summary>
        /// <param name="data">The object to be sent to the target to be sent</param>
        public virtual bool sendMessageWithByte(byte[] data)
        {
            return base.sendMessageWithByte(client, data);
        }

        /// <summary>
        /// This function sends a request to receive the desired file when the client has a successful connection to the target using the main sending function.
        /// The client sends the type of file it needs, the transfer code, the position of the first byte of the file, and the dimensions of each packet of the file.
        /// This function is specifically for sending encrypted file requests.
        /// </summary>
        /// <param name="inputType">Request a file</param>
        /// <param name="offset">Define the desired range of information about the file</param>
        /// <param name="code">The transfer code of the desired file</param>
        /// <param name="bufferSize">The range of any packet of the requested file</param>
        public virtual bool sendRequestFile(OrderType inputType, long offset, Guid code, int bufferSize = 10240, int repeate = 5)
        {
            // bufferSize defaults to 10240 bytes per packet and repeate to 5. The closing "F" is
            // passed through to the base overload unchanged.
            return base.sendRequestFile(client, inputType, offset, code, bufferSize, repeate, "F");
        }

        /// <summary>
        /// This function prepares the file to send when the client has a successful connection to the target by using the main sending function of this class.
        /// The main goal of this method is to convert the file information into an object and then specify the transfer purpose of this object during the send.
        /// If the client does not have a connection to the destination, it cannot process and returns the final object with an empty value.
        /// This function is specifically for encrypted files.
        /// </summary>
        /// <param name="_fileType">The file type that must be selected according to some formats written in the Enum subdivision</param>
        /// <param name="FileName">Disk or actual file name</param>
        /// <param name="Information">Any information that must be sent along with the file</param>
        /// <param name="FileSize">The length of the file</param>
        /// <param name="code">The code of the file for sending on the channel</param>
        /// <param name="FakeName">Title or file name in front of the recipient</param>
        public virtual IdataModelCore PreparingSendingFile(FileType _fileType, string FileName, string Information, long FileSize, Guid code, string encrypted="", string FakeName= "")
        {
           // Returns whatever the base produces for this client. encrypted and FakeName default to
           // empty strings.
           return  base.PreparingSendingFile(client, _fileType, FileName, Information, FileSize, code,encrypted, FakeName);
        }

        /// <summary>
        /// This function sends a data model to the target using the main sending function abstracted from the class
        /// SendMessageCore.
        /// </summary>
        /// <param name="dataModel">Data to be sent</param>
        public virtual bool sendMessage(IdataModelCore dataModel)
        {
            // This call has no base. prefix, yet it cannot recurse. The call has two arguments and
            // this method takes one, so it binds to SendMessageCore's two-argument overload.
            return sendMessage(client, dataModel);
        }       
    }
}
