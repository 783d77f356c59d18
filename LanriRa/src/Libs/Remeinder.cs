/*
 * Counts down in 100 ms steps and raises the remeind event when the count runs out. With haveEnd
 * it fires once; otherwise it repeats until cancelled. setRemeinder drives the loop. addMilisec
 * and ResetMilisec change the shared milisec counter while it runs. Cancellation stops the loop,
 * drops every handler and makes isCanceled true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRa.Libs
{
    public class Remeinder
    {
        public event Action remeind = null;
        CancellationTokenSource Cancel = null;
        public bool isWaiting = false;
        /// <summary>
        /// Also true before the first setRemeinder, because no token source exists yet.
        /// </summary>
        public bool isCanceled
        {
            get
            {
                if (Cancel == null)
                    return true;
                else return Cancel.IsCancellationRequested;
            } }
        private bool run = true;
        private int milisec = 0;
        /// <summary>
        /// With haveEnd false the event repeats. For example, _milisec 4000 fires after 40 steps of
        /// 100 ms, then starts again from zero until Cancellation. The count adds the step size
        /// rather than measuring real elapsed time.
        /// </summary>
        public async void setRemeinder(int _milisec, bool haveEnd = true)
        {
            isWaiting = true;
            Cancel = new CancellationTokenSource();
            int wait = 100;
            milisec = 0;
            run = true;
            while (run)
            {
                milisec = 0;
                if (haveEnd)
                    run = false;
                while (milisec < _milisec)
                {
                    await Task.Delay(wait);
                    // Cancellation is checked only between steps, so a cancel takes effect within
                    // one 100 ms delay.
                    if (Cancel.IsCancellationRequested)
                        break;
                    milisec += wait;
                }
                if (Cancel.IsCancellationRequested)
                    break;
                try
                {
                    // Handler exceptions are swallowed so a failing handler does not stop a
                    // repeating reminder.
                    remeind?.Invoke();
                }
                catch { }

            }
            Cancellation();
            isWaiting = false;
        }

        /// <summary>
        /// Subtracting lowers milisec, so this lengthens the current countdown by _milisec.
        /// </summary>
        public void addMilisec(int _milisec)
        {
            milisec -= _milisec;
        }
        public void ResetMilisec()
        {
            milisec = 0;
        }
        public void Cancellation()
        {
            if (Cancel != null)
            {
                Cancel.Cancel();
                // Every subscriber is removed here, so callers must add their handler again before
                // the next setRemeinder.
                remeind = null;
                run = false;
            }
        }
    }
}
