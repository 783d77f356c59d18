using System.Diagnostics;
using System.Threading;

namespace LanriRa.WPF.Libs
{
    public static class NumberOfApp
    {
        /// <summary>
        /// Returns true when this is the only process with this name; otherwise it brings the
        /// existing windows forward and returns false.
        /// </summary>
        public static bool isOne()
        {
            Process current = Process.GetCurrentProcess();
            Process[] processName = Process.GetProcessesByName(current.ProcessName);
            if (processName.Length == 1)
                return true;

            BringToFront bringToFront = new BringToFront();
            foreach (Process process in processName)
            {
                bringToFront.show(process);
            }
            // Gives the other instance time to come to the front before this one returns.
            Thread.Sleep(1500);
            return false;
        }
    }
}
