/*
 * Reports whether this is the only running process with the current process name. If others exist,
 * it brings each same-named process to the front, including this one, waits 1.5 seconds and
 * returns false.
 */
using System.Diagnostics;
using System.Threading;

namespace LanriRa.WPF.Libs
{
    public static class NumberOfApp
    {
        public static bool isOne()
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            if (processes.Length == 1)
                return true;

            BringToFront bringToFront = new BringToFront();
            foreach (Process process in processes)
            {
                bringToFront.show(process);
            }
            Thread.Sleep(1500);
            return false;
        }
    }
}
