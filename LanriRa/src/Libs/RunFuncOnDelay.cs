/*
 * Runs an action after a delay on a thread-pool task, and can also run it once right away. The
 * returned token source, when cancelled before the delay ends, skips the delayed run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRa.Libs
{
    public static class RunFuncOnDelay
    {
        public static CancellationTokenSource run(Action function, bool twoTimesRun = true, int delay = 500)
        {
            if (function == null)
                return null;
            // With twoTimesRun true the action runs twice: synchronously now, and again after
            // delay ms.
            if (twoTimesRun)
                function();
            var cts = new CancellationTokenSource();
            Task.Run(async () =>
            {
                await Task.Delay(delay);
                if (!cts.IsCancellationRequested)
                    function();
            });
            return cts;
        }
    }
}
