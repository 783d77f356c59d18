using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CommunicationLib.LogChecker
{
    /// <summary>
    /// The background loop of the library: the keep-alive of every client, and the end of log
    /// entries kept longer than the limit (handed to Save first, when given).
    /// </summary>
    public class LogChecker : ILogChecker
    {
        public delegate void SaveFunc(List<ILogModel<OrderDataModel>> logs);
        /// <summary>
        /// There is a single instance, reached through getClass.
        /// </summary>
        private static LogChecker logChecker { get; set; } = new LogChecker();
        public static LogChecker getClass()
        {
            return logChecker;
        }
        private LogChecker() { }
        public bool isRunning { get; set; } = false;

        /// <param name="_sleep">milliseconds between two checks</param>
        /// <param name="_MaxtimeToSaveinRAM">minutes that an entry stays in memory</param>
        public void Run(int _sleep, int _MaxtimeToSaveinRAM, SaveFunc Save = null)
        {
            // A second Run while the loop is running returns at once, and its arguments are
            // ignored.
            if (isRunning) return;
            isRunning = true;
            Task.Run(async () =>
            {
                while (isRunning)
                {
                    try
                    {
                        ITCPclient tcp = TCPclientConnect.getClientClass();
                        foreach (var client in tcp.getClients())
                            tcp.CheckClient(client);
                        // Entries are aged by their time field, which resends and answers refresh.
                        // With 30 minutes, anything untouched for 30 minutes goes.
                        DateTime limit = DateTime.Now.AddMinutes(-_MaxtimeToSaveinRAM);
                        List<ILogModel<OrderDataModel>> old = new List<ILogModel<OrderDataModel>>();
                        lock (Archive.Orders)
                        {
                            old.AddRange(Archive.Orders.Where(m => m.time < limit));
                            Archive.Orders.RemoveAll(m => m.time < limit);
                        }
                        lock (Archive.IncomingLog)
                        {
                            old.AddRange(Archive.IncomingLog.Where(m => m.time < limit));
                            Archive.IncomingLog.RemoveAll(m => m.time < limit);
                        }
                        lock (Archive.Files)
                        {
                            // A file still sending or receiving stays whatever its age. The list
                            // is taken first, so the removal below matches these same entries.
                            var files = Archive.Files.Where(m => m.time < limit && m.State != LogState.SendingFile && m.State != LogState.RecievingFile).ToList();
                            old.AddRange(files);
                            Archive.Files.RemoveAll(m => files.Contains(m));
                        }
                        // Save runs outside the locks. Without Save, the old entries are simply
                        // dropped.
                        if (old.Count > 0)
                            Save?.Invoke(old);
                    }
                    catch { }
                    // A failure in one pass is swallowed, and the loop still waits and runs again.
                    await Task.Delay(_sleep);
                }
            });
        }
        public void Stop()
        {
            // The loop ends after its current delay.
            isRunning = false;
        }
    }
}
