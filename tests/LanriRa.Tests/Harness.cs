using CommunicationLib.Log;
using Dapper;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xamarin.Forms;
using XFHeadless;

namespace LanriRa.Tests
{
    /// <summary>
    /// Two roles: a child stubs/HeadlessHost process per role that the test does not drive, and
    /// the app in this process, through its real pages, for the role it drives.
    /// </summary>
    public static class Harness
    {
        public static LastPage ServerPage(int port)
        {
            return new LastPage { Page = "Server", IPServer = "127.0.0.1", PortServer = port };
        }
        public static LastPage ClientPage(string page, int port, int userID = 0, string name = null, Guid code = default)
        {
            return new LastPage { Page = page, IPServer = "127.0.0.1", PortServer = port, userID = userID, UserName = name, ConnectCode = code };
        }

        /// <summary>
        /// A data folder that already holds the app's database, as the app copies it out on first
        /// use: a late thread of an earlier run that opens the folder while it is seeded (the data
        /// folder is process-wide) finds the file and does not write it again over the seed.
        /// </summary>
        public static string NewDataDir()
        {
            string dir = Directory.CreateTempSubdirectory("lanrira").FullName;
            File.WriteAllBytes(Path.Combine(dir, "nhData.db"), new LastPage().getByName("nhData.db").ToArray());
            return dir;
        }

        /// <summary>
        /// Writes the saved page of a data folder through the app's own model.
        /// </summary>
        public static void Seed(string dataDir, LastPage page)
        {
            InData(dataDir, () =>
            {
                page.DeleteAllTable().Wait();
                page.Add(false).Wait();
            });
        }

        /// <summary>
        /// Runs the app's own models on another data folder.
        /// </summary>
        public static void InData(string dataDir, Action action)
        {
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dataDir);
            try { action(); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
        }

        /// <summary>
        /// Starts the app in this process on a fresh data folder, as a head does.
        /// </summary>
        public static Application StartApp(string dataDir)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dataDir);
            if (HeadlessForms.Ui == null) Devices.Init(); // its device subscriptions once per process
            HeadlessForms.Shown.Clear();
            HeadlessForms.Init("Headless");
            return HeadlessForms.StartApp(() => new App()).Result;
        }

        /// <summary>
        /// Ends what the app in this process left running.
        /// </summary>
        public static void StopApp()
        {
            ClientConnect.getClass().Disconnect(true, true, true);
            ConnectionSetup.getClass().UnsubCommand(false);
            ConnectionResaults.getClass().Stop();
            ConnectionResaults.getClass().isRunning = false; // the next start subscribes its own "Sub" action, as the role page lets it
            MessageProccess.ClearFrontUpdate(); // the handlers of this run's pages
            if (Application.Current != null) foreach (var m in new[] { "ServiceFunc", "InComing" }) MessagingCenter.Unsubscribe<string>(Application.Current, m); // one App's service per process
            var logEvents = CommunicationLib.Log.Log.Getlogclass().Event; // the app's log handlers (ConnectionSetup.SubCommand)
            foreach (var handler in logEvents.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)) handler.SetValue(logEvents, null);
            CommunicationLib.LogChecker.LogChecker.getClass().Stop(); // its keep-alive would write into other tests' links
            Thread.Sleep(2000); // a reconnect already on its way (ClientConnect.Restart, Connected) starts within this
            if (ClientConnect.getClass().isRunning) StopApp(); // one did (a sign-in's Restart, late on a slow machine): undone as a whole
            else ClientConnect.getClass().Disconnect(true, true, true);
        }

        public static T WaitPage<T>(int ms = 15000) where T : Page
        {
            Assert(() => Application.Current?.MainPage is T, ms, () => "page " + typeof(T).Name + ", now " + Application.Current?.MainPage?.GetType().Name + ", after\n" + string.Join("\n", HeadlessForms.Shown.TakeLast(8)) + "\nUI thread's last error: " + HeadlessForms.Ui.LastError);
            return (T)Application.Current.MainPage;
        }

        /// <summary>
        /// Reads on the UI thread what changes there (a chat's rows).
        /// </summary>
        public static T OnUi<T>(Func<T> read) => HeadlessForms.Ui.Invoke(read).Result;

        public static bool WaitFor(Func<bool> cond, int ms = 15000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!cond() && DateTime.Now < until) Thread.Sleep(50);
            return cond();
        }

        public static void Assert(Func<bool> cond, int ms, string what) => Assert(cond, ms, () => what);

        /// <summary>
        /// The description is made after the wait, so that it tells the state at the end.
        /// </summary>
        public static void Assert(Func<bool> cond, int ms, Func<string> what)
        {
            if (!WaitFor(cond, ms)) throw new Xunit.Sdk.XunitException("timed out waiting for " + what());
        }

        /// <summary>
        /// Waits for a line that the app in this process showed (page, alert, notification).
        /// </summary>
        public static void WaitShown(string part, int ms = 15000)
        {
            Assert(() => HeadlessForms.Shown.Any(l => l.Contains(part)), ms, "'" + part + "'");
        }
    }

    /// <summary>
    /// stubs/HeadlessHost in a child process with its own data folder; killed on Dispose.
    /// </summary>
    public sealed class Host : IDisposable
    {
        readonly Process process;
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        public readonly string DataDir;

        public Host(LastPage page, params (string, string)[] settings) : this(page, null, settings) { }

        public Host(LastPage page, Action seed, params (string, string)[] settings)
        {
            DataDir = Harness.NewDataDir();
            if (page != null) Harness.Seed(DataDir, page);
            if (seed != null) Harness.InData(DataDir, seed);
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "HeadlessHost.dll"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.Environment["XDG_CONFIG_HOME"] = DataDir;
            foreach (var (key, value) in settings) info.Environment[key] = value;
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue("stderr: " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void WaitLine(string part, int ms = 40000)
        {
            Harness.Assert(() => Lines.Any(l => l.Contains(part)), ms, () => "'" + part + "' in\n" + string.Join("\n", Lines));
        }

        /// <summary>
        /// The host's message rows, read from its database while the app here runs on its own
        /// folder; none while the database is busy.
        /// </summary>
        public List<RecievedMessage> Rows()
        {
            try
            {
                using var db = new SQLiteConnection("Data Source=" + Path.Combine(DataDir, "nhData.db"));
                return db.Query<RecievedMessage>("select * from RecievedMessage").ToList();
            }
            catch (SQLiteException) { return new List<RecievedMessage>(); }
        }

        public void Dispose()
        {
            try { process.Kill(true); process.WaitForExit(5000); } catch { }
        }
    }
}
