// Plain stand-in for the Java API (Java.Lang) that cannot run here: no process can be started, members return neutral values and do nothing.
namespace Java.Lang
{
    using System.IO;

    public class Runtime
    {
        static readonly Runtime runtime = new Runtime();

        Runtime()
        {
        }

        public static Runtime GetRuntime()
        {
            return runtime;
        }

        /// <summary>Starts nothing: always null.</summary>
        public Process Exec(string command)
        {
            return null;
        }

        /// <summary>Starts nothing: always null.</summary>
        public Process Exec(string[] cmdarray)
        {
            return null;
        }
    }

    public class Process
    {
        public Stream OutputStream => null;

        public Stream InputStream => null;

        public Stream ErrorStream => null;

        public int WaitFor()
        {
            return 0;
        }

        public Process DestroyForcibly()
        {
            return null;
        }
    }
}
