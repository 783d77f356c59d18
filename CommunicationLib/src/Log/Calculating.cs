using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;
using System.IO;

namespace CommunicationLib.Log
{
    /// <summary>
    /// The file side of a transfer: where its bytes are kept and how far it has come.
    /// </summary>
    public class Calculating
    {
        public Stream MakeStream(IlogFileModel<OrderDataModel> log, FileMode mode, FileAccess access)
        {
            IOrderModelReturn info = log.FileInfo.getModel();
            string path = info.Order[OrderType.SaveFolder] + info.Order[OrderType.SaveName] + info.Order[OrderType.FileFormat];
            return new FileStream(path, mode, access, FileShare.ReadWrite);
        }
        /// <summary>
        /// Takes the peer's Offset and writes the Percent and TransferSpeed that follow from it.
        /// </summary>
        public void updateDetail(ref IlogFileModel<OrderDataModel> log, IOrderModelReturn input, LogState state)
        {
            DateTime now = DateTime.Now;
            long offset = 0, size = 0;
            if (input.Order.ContainsKey(OrderType.Offset))
                long.TryParse(input.Order[OrderType.Offset], out offset);
            IOrderModelReturn info = log.FileInfo.getModel();
            if (info.Order.ContainsKey(OrderType.Size))
                long.TryParse(info.Order[OrderType.Size], out size);
            log.FileInfo.setData(OrderType.Offset, offset.ToString());
            log.FileInfo.setData(OrderType.Percent, (size > 0 ? Math.Min(100, offset * 100 / size) : 100).ToString());
            if (log is LogFileModel fileModel)
            {
                double seconds = (now - fileModel.timeSpeed).TotalSeconds;
                if (fileModel.offsetSpeed >= 0 && seconds > 0)
                    log.FileInfo.setData(OrderType.TransferSpeed, changeSize(Math.Max(0, offset - fileModel.offsetSpeed) / seconds) + "/s");
                fileModel.offsetSpeed = offset;
            }
            log.timeSpeed = now;
            log.time = now;
            log.State = state;
        }
        public IlogFileModel<OrderDataModel> readILogFileModel(ILogModel<OrderDataModel> log)
        {
            return log as IlogFileModel<OrderDataModel>;
        }
        /// <summary>
        /// A size in bytes as text with its unit, such as "1.5 MB".
        /// </summary>
        public static string changeSize(double size)
        {
            int unit = 0;
            while (size >= 1024 && unit < (int)SizeName.TB)
            {
                size /= 1024;
                unit++;
            }
            return Math.Round(size, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + (SizeName)unit;
        }
    }
}
