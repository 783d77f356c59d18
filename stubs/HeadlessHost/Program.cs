using System;
using System.Threading;
using Xamarin.Forms;

// The start here: the host's part of the Xamarin.Forms platform and no more. It starts
// LanriRa.App on a headless UI thread and runs until it is stopped.
namespace XFHeadless
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            HeadlessForms.Init("Headless");
            Devices.Init();
            HeadlessForms.StartApp(() => new LanriRa.App()).Wait();
            new ManualResetEvent(false).WaitOne();
        }
    }
}
