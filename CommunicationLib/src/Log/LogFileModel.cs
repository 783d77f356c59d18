using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CommunicationLib.Log
{
    public class LogFileModel : LogModel, IlogFileModel<OrderDataModel>
    {
        public IOrderDataModel<OrderDataModel> FileInfo { get; set; }
        public List<IdataModelCore> File { get; set; } = new List<IdataModelCore>();
        public Stream FileData { get; set; }
        public DateTime timeSpeed { get; set; } = DateTime.Now;
        /// <summary>
        /// The offset at timeSpeed, from which the speed is measured.
        /// </summary>
        public long offsetSpeed { get; set; } = -1;

        /// <summary>
        /// A null File gives a new empty list. Otherwise datas is the same list File holds.
        /// </summary>
        public List<IFileModelReturn> readDataFiles(out List<IdataModelCore> datas)
        {
            datas = File ?? new List<IdataModelCore>();
            // Every entry is read as a FileDataModel.
            return datas.Select(m => dataModel<FileDataModel>.ConvertToIdataModel(m).dataReader.getModelWithByte()).ToList();
        }
        public ILogModel<OrderDataModel> readIlogModel()
        {
            return this;
        }
    }
}
