/*
 * Extends the log entry with file details: the order info, the data parts, a Stream and a
 * timeSpeed time. readDataFiles returns file parts and fills an out list of data models.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;
using System.Collections.Generic;
using System.IO;

namespace CommunicationLib.Log
{
    public interface IlogFileModel<T> : ILogModel<T> where T : class
    {
        IOrderDataModel<OrderDataModel> FileInfo { get; set; }
        List<IdataModelCore> File { get; set; }
        Stream FileData { get; set; }
        DateTime timeSpeed { get; set; }
        List<IFileModelReturn> readDataFiles(out List<IdataModelCore> datas);
        ILogModel<OrderDataModel> readIlogModel();
    }
}
