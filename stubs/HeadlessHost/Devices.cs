using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

// Plain stand-ins for the devices that the app asks for through MessagingCenter and StateApp:
// the file picker, the microphone, the speaker, the call audio and the notifications. What a
// person would answer comes from settings; a separate process reads them from its environment:
//   LANRIRA_ALERT  "accept" (default) or "cancel": the answer to every alert
//   LANRIRA_SHEET  button texts separated by ';': an action sheet takes the first of them that
//                  it offers, else its cancel button
//   LANRIRA_FILES  paths separated by ';': what the file picker hands back
//   LANRIRA_PROMPT the text typed into every prompt (none: the prompt is cancelled)
//   LANRIRA_TAP    button texts separated by ';': a page shown with one of them visible has the
//                  first such button tapped a second later
//   LANRIRA_TYPE   text typed into the first text box of a page shown, a second later, before
//                  the tap
//   LANRIRA_SLEEP  "1": the app runs in the background, as a head tells it (OnSleep) when its
//                  window is hidden: after each page shown
namespace XFHeadless
{
    public static class Devices
    {
        public static Func<string[]> PickedFiles = () => split("LANRIRA_FILES");
        static readonly object Subscriber = new object();
        static DateTime recordStart;
        static CancellationTokenSource callAudio;

        static string[] split(string name)
        {
            return (Environment.GetEnvironmentVariable(name) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        }

        // A list's rows too, as a renderer would make them.
        static IEnumerable<Element> all(Element e) => ((IElementController)e).LogicalChildren.Concat(e is ListView list ? list.TemplatedItems : Enumerable.Empty<Element>()).SelectMany(all).Prepend(e);
        static bool visible(Element e) => e == null || ((e as VisualElement)?.IsVisible ?? true) && visible(e.Parent);

        public static void Init()
        {
            HeadlessForms.AlertAnswer = a => Environment.GetEnvironmentVariable("LANRIRA_ALERT") != "cancel";
            HeadlessForms.SheetAnswer = a => split("LANRIRA_SHEET").FirstOrDefault(b => a.Buttons.Contains(b)) ?? a.Cancel;
            HeadlessForms.PromptAnswer = a => Environment.GetEnvironmentVariable("LANRIRA_PROMPT");
            HeadlessForms.PageShown = page => Task.Delay(1000).ContinueWith(_ => HeadlessForms.Ui.Post(() =>
            {
                if (Environment.GetEnvironmentVariable("LANRIRA_SLEEP") == "1") { Application.Current.SendSleep(); HeadlessForms.Report("app: asleep"); }
                string typed = Environment.GetEnvironmentVariable("LANRIRA_TYPE");
                var box = all(page).OfType<InputView>().FirstOrDefault(visible);
                if (typed != null && box != null && Application.Current.MainPage == page) { HeadlessForms.Report("type: " + typed); box.Text = typed; }
                var button = all(page).OfType<Button>().FirstOrDefault(b => split("LANRIRA_TAP").Contains(b.Text) && visible(b));
                if (button == null || Application.Current.MainPage != page) return;
                HeadlessForms.Report("tap: " + button.Text);
                ((IButtonController)button).SendClicked();
            }));
            var o = Subscriber;
            // The file picker.
            MessagingCenter.Subscribe<string>(o, "Browse", kind =>
            {
                string[] files = PickedFiles();
                HeadlessForms.Report($"picker: {kind} -> {string.Join(";", files)}");
                StateApp.FileResault?.Invoke(files);
            });
            // The speaker.
            StateApp.PlayStopVoice = (path, stop, model) => HeadlessForms.Report($"speaker: voice {(path == "" ? "stop" : path)}");
            MessagingCenter.Subscribe<string>(o, "Play", path => HeadlessForms.Report("speaker: play " + path));
            MessagingCenter.Subscribe<string, bool>(o, "PlayCall", (sound, loop) => HeadlessForms.Report("speaker: call sound " + sound));
            MessagingCenter.Subscribe<byte[]>(o, "addSound", data => HeadlessForms.Report($"speaker: call audio {data.Length} bytes"));
            // The microphone: a short generated tone, written where the app says.
            StateApp.RecFunc = (start, save) =>
            {
                if (start)
                {
                    recordStart = DateTime.Now;
                    return true;
                }
                string path = save ? SavePath.getVoicePath() : "";
                if (path != "")
                {
                    File.WriteAllBytes(path, Enumerable.Range(0, 8000).Select(i => (byte)(128 + 100 * Math.Sin(i * 0.1))).ToArray());
                    StateApp.VoiceLen = (DateTime.Now - recordStart).ToString(@"mm\:ss");
                    HeadlessForms.Report($"microphone: {path} {StateApp.VoiceLen}");
                }
                StateApp.lastVoice = save ? path : null;
                return path != "";
            };
            // The call audio: short frames to the server while a call runs.
            MessagingCenter.Subscribe<string>(o, "Calling", state =>
            {
                HeadlessForms.Report("call audio: " + state);
                callAudio?.Cancel();
                if (state != "Start") return;
                callAudio = new CancellationTokenSource();
                var token = callAudio.Token;
                Task.Run(async () =>
                {
                    bool sendLocalPort = true;
                    byte[] frame = Enumerable.Range(0, 320).Select(i => (byte)i).ToArray();
                    while (!token.IsCancellationRequested && UDPServise.getClass().isRunning)
                    {
                        UDPServise.getClass().sendData(StateApp.Mute ? new byte[] { 124 } : frame, sendLocalPort);
                        await Task.Delay(100);
                    }
                });
            });
            // The notifications.
            MessagingCenter.Subscribe<string, bool>(o, "Service", (text, progress) => HeadlessForms.Report("notify: " + text));
            MessagingCenter.Subscribe<string>(o, "CancelProgressService", s => HeadlessForms.Report("notify: progress ended"));
            MessagingCenter.Subscribe<string>(o, "appJob", job => HeadlessForms.Report("job: " + job));
            MessagingCenter.Subscribe<RecievedMessage, Person>(o, "NewMessageNotify", (m, p) => HeadlessForms.Report($"notify: new message from {p?.UserName}"));
        }
    }
}
