using System;
using System.IO;
using System.Threading.Tasks;

namespace LanriRa.Libs.CompressMedia
{
    /// <summary>
    /// Watches a running copy from a stream and reports how far it got through Resault.
    /// </summary>
    public class ResaultTask
    {
        const int interval = 1000;
        /// <summary>
        /// Gets the fraction of the stream read so far (0.37 for 37%) about once a second while the
        /// copy runs, then exactly 2 once it has ended, whether it finished, failed or the stream
        /// was closed under it. The second value is the memory object given to CheckTask.
        /// </summary>
        public Action<float, object> Resault { get; set; }

        /// <summary>
        /// Returns at once; the polling runs on its own.
        /// </summary>
        public async void CheckTask(Task task, Stream fs, object memory)
        {
            while (!task.IsCompleted)
            {
                await Task.Delay(interval);
                if (task.IsCompleted)
                    break;
                float percent;
                try
                {
                    percent = (float)fs.Position / fs.Length;
                }
                catch
                {
                    // The stream was closed by someone else, so the copy is over.
                    break;
                }
                Resault?.Invoke(percent, memory);
            }
            Resault?.Invoke(2, memory);
        }
    }
}
