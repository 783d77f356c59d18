using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

// Plain stand-in for the Xamarin.Forms platform, which no machine here has: a UI thread, the
// platform services, system resources, and the answers a person would give to alerts and action
// sheets (AlertAnswer / SheetAnswer; a separate process takes them from the settings that
// Devices.cs reads).
namespace XFHeadless
{
    /// <summary>Stand-in for Forms.Init(): a UI thread, IPlatformServices, system resources, alert answers.</summary>
    public static class HeadlessForms
    {
        public static UiThread Ui { get; private set; }
        public static Func<AlertArguments, bool> AlertAnswer = a => true;               // pressed "accept"
        public static Func<ActionSheetArguments, string> SheetAnswer = a => a.Cancel;    // pressed "cancel"
        public static Func<PromptArguments, string> PromptAnswer = a => null;
        public static readonly ConcurrentQueue<string> Shown = new ConcurrentQueue<string>();
        public static Action<Page> PageShown;                                            // what a person does on a page
        static readonly object Subscriber = new object();

        public static void Init(string runtimePlatform = Device.WPF)
        {
            if (Ui != null) return;
            Ui = new UiThread();
            Device.PlatformServices = new Services(Ui, runtimePlatform);
            Device.Info = new Info();
            DependencyService.Register<ISystemResourcesProvider, Resources>();
            var o = Subscriber; // must stay reachable: MessagingCenter keeps subscribers only weakly
            MessagingCenter.Subscribe<Page, AlertArguments>(o, Page.AlertSignalName, (p, a) =>
            { var r = AlertAnswer(a); Report($"alert: {a.Title} | {a.Message} -> {(r ? a.Accept : a.Cancel)}"); a.SetResult(r); });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(o, Page.ActionSheetSignalName, (p, a) =>
            { var r = SheetAnswer(a); Report($"sheet: {a.Title} -> {r}"); a.SetResult(r); });
            MessagingCenter.Subscribe<Page, PromptArguments>(o, Page.PromptSignalName, (p, a) =>
            { Report("prompt: " + a.Title); a.SetResult(PromptAnswer(a)); });
        }

        /// <summary>One line per thing shown, so a run can be read.</summary>
        public static void Report(string line)
        {
            Shown.Enqueue(line);
            Console.WriteLine(line);
        }

        /// <summary>Creates the app on the UI thread, starts it, and keeps every MainPage "rendered".</summary>
        public static Task<T> StartApp<T>(Func<T> create) where T : Application => Ui.Invoke(() =>
        {
            var app = create();
            Attach(app.MainPage);
            app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Attach(app.MainPage); };
            app.SendStart();
            return app;
        });

        /// <summary>Marks a page (and what it holds) as rendered so DisplayAlert etc. are not queued forever.</summary>
        public static void Attach(Page page)
        {
            if (page == null) return;
            Report("page: " + page.GetType().Name);
            page.IsPlatformEnabled = true;
            PageShown?.Invoke(page);
            foreach (var child in ((IElementController)page).LogicalChildren)
                if (child is Page p) Attach(p);
        }

        sealed class Services : IPlatformServices
        {
            readonly UiThread _ui;
            public Services(UiThread ui, string platform) { _ui = ui; RuntimePlatform = platform; }
            public bool IsInvokeRequired => !_ui.IsCurrent;
            public string RuntimePlatform { get; }
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public void BeginInvokeOnMainThread(Action action) => _ui.Post(action);
            public Ticker CreateTicker() => new TimerTicker(_ui);
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
            public string GetMD5Hash(string input) => GetHash(input);
            public Color GetNamedColor(string name) => Color.Default;
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            { NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Medium => 14, NamedSize.Large => 18, _ => 14 };
            public SizeRequest GetNativeSize(VisualElement view, double w, double h) => new SizeRequest(new Size(0, 0));
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken token) => Task.FromResult<Stream>(new MemoryStream());
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage headless");
            public void OpenUriAction(Uri uri) => Shown.Enqueue("uri:" + uri);
            public void QuitApplication() { }
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer t = null;
                t = new Timer(_ => _ui.Post(() => { if (!callback()) t.Dispose(); }), null, interval, interval);
            }
        }
        /// <summary>Drives animations (FadeTo, Animate...) at ~60 Hz on the UI thread; a no-op Ticker would leave awaited animations pending.</summary>
        sealed class TimerTicker : Ticker
        {
            readonly UiThread _ui; Timer _t;
            public TimerTicker(UiThread ui) => _ui = ui;
            protected override void EnableTimer() => _t = new Timer(_ => _ui.Post(() => SendSignals()), null, 0, 16);
            protected override void DisableTimer() { _t?.Dispose(); _t = null; }
        }
        sealed class Resources : ISystemResourcesProvider { public IResourceDictionary GetSystemResources() => new ResourceDictionary(); }
        sealed class Info : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1280, 800);
            public override Size ScaledScreenSize => PixelScreenSize;
            public override double ScalingFactor => 1;
        }
    }

    /// <summary>One dedicated thread with a SynchronizationContext, so awaits in page code come back to it.</summary>
    public sealed class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly Thread _thread;
        public Exception LastError;
        public UiThread()
        {
            _thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var a in _queue.GetConsumingEnumerable())
                    try { a(); } catch (Exception e) { LastError = e; Console.Error.WriteLine("UI thread: " + e); }
            }) { IsBackground = true, Name = "HeadlessUI" };
            _thread.Start();
        }
        public bool IsCurrent => Thread.CurrentThread == _thread;
        public void Post(Action a) => _queue.Add(a);
        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));
        public override void Send(SendOrPostCallback d, object state) { if (IsCurrent) d(state); else Invoke(() => d(state)).Wait(); }
        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs f on the UI thread and returns its result.</summary>
        public Task<T> Invoke<T>(Func<T> f)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() => { try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); } });
            return tcs.Task;
        }
        public Task Invoke(Action a) => Invoke(() => { a(); return true; });
        /// <summary>Waits until everything queued so far has run.</summary>
        public Task Drain() => Invoke(() => { });
    }
}
