/*
 * Declares Run, which takes a sleep, a RAM time limit and a save callback, and Stop.
 */
namespace CommunicationLib.LogChecker
{
    public interface ILogChecker
    {
        bool isRunning { get; set; }
        void Run(int _sleep, int _MaxtimeToSaveinRAM, LogChecker.SaveFunc Save);
        void Stop();
    }
}
