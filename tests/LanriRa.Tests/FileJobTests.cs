/*
 * Runs the chat's file transfers end to end. A HeadlessHost child process acts as the server and
 * is seeded with ann and bob as signed-in server-side rows. In each test one user runs in this
 * process through the real pages, and the other is either a second child host or only the server's
 * stored copy. Chat seeds a fresh data folder, starts the app and opens the single listed chat.
 * Browse answers the action sheet and the file picker, Tap presses bubble buttons, and Detail
 * reads a message row back as a FileDetail. Dispose stops the in-process app before killing the
 * server and restores the two static hooks that Browse overwrites.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBViewModel;
using LanriRa.ViewModels;
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using XFHeadless;

namespace LanriRa.Tests
{
    /// <summary>
    /// The file jobs of the chat: ann (2) and bob (3) signed in on a server in a child host, one of
    /// them in this process through the real pages, the other in a child host.
    /// </summary>
    public class FileJobTests : IDisposable
    {
        /// <summary>
        /// Saved so that Dispose can put back the process-wide hooks that Browse replaces; without
        /// this, later tests would get this test's answers.
        /// </summary>
        readonly Func<ActionSheetArguments, string> sheet = HeadlessForms.SheetAnswer;
        readonly Func<string[]> picked = Devices.PickedFiles;
        /// <summary>
        /// One port per test instance; the server page and every client page of the test use it.
        /// </summary>
        readonly int port = LibraryTests.FreePort();
        /// <summary>
        /// Fresh codes on each run; a client's saved page must carry the same code as its server
        /// row, which Page and the constructor both take from here.
        /// </summary>
        readonly Guid ann = Guid.NewGuid(), bob = Guid.NewGuid();
        readonly Host server;

        public FileJobTests()
        {
            // The seed runs against the server's data folder, so both users exist as signed-in
            // server rows before the host process starts.
            server = new Host(Harness.ServerPage(port), () =>
            {
                new Person { UserName = "ann", ConnectionCode = ann, isServer = true, isLogedIn = true }.Add(true).Wait();
                new Person { UserName = "bob", ConnectionCode = bob, isServer = true, isLogedIn = true }.Add(true).Wait();
            });
            // Clients must not be started before the host reports its server page.
            server.WaitLine("page: ServerViewModel");
        }

        public void Dispose()
        {
            // The app is stopped first because its links point at the server that the next line
            // kills.
            Harness.StopApp();
            server.Dispose();
            HeadlessForms.SheetAnswer = sheet;
            Devices.PickedFiles = picked;
        }

        /// <summary>
        /// Posts the action to the headless UI thread and blocks until it has run, so commands
        /// change bound collections on the thread that owns them.
        /// </summary>
        static void Ui(Action a) => HeadlessForms.Ui.Invoke(a).Wait();

        LastPage Page(int id, Action<LastPage> set)
        {
            // Id 2 maps to ann; any other id maps to bob.
            var page = Harness.ClientPage("client", port, id, id == 2 ? "ann" : "bob", id == 2 ? ann : bob);
            set?.Invoke(page);
            return page;
        }

        /// <summary>The other user as a contact with an old message, so the main page lists the chat.</summary>
        static Action Contact(int with) => () =>
        {
            // The name array is indexed by id: 1 gives "Server", 2 "ann", 3 "bob". Any id above 3
            // would throw.
            var other = new Person().addRecievedPerson(new Person { ID = with, UserName = new[] { "", "Server", "ann", "bob" }[with], Sex = Sex.Male }).Result;
            // A received message from a day ago, already seen, gives the contact a chat entry on
            // the main page.
            new RecievedMessage { ID = Guid.NewGuid(), fk_userReciever_rm_id = other.ID, Message = "hi", RecieveTime = DateTime.UtcNow.AddDays(-1), sendType = SendType.Recieved, deliveryType = DeliveryType.Seen, Seen = true }.Add().Wait();
        };

        /// <summary>This process signed in as id from its saved row, in the chat with the other user.</summary>
        ChatModel Chat(int id, int with = 0)
        {
            string dir = Harness.NewDataDir();
            Harness.Seed(dir, Page(id, null));
            // With no partner given, 5 - id picks the other user: 2 gives 3, and 3 gives 2.
            // Passing with = 1 chats with the server instead.
            Harness.InData(dir, Contact(with == 0 ? 5 - id : with));
            Harness.StartApp(dir);
            var main = (MainPageModel)Harness.WaitPage<MainPageViewModel>().BindingContext;
            Harness.WaitShown("job: LanriRa: @");
            // Single() needs exactly one chat on the main page; the fresh data folder plus the one
            // Contact row gives that.
            Ui(() => main.Chat.Execute(main.peopleChat.Single().person.ID));
            return (ChatModel)Harness.WaitPage<ChatViewModel>().BindingContext;
        }

        /// <summary>The other user in a child host.</summary>
        Host Other(int id, Action<LastPage> set = null) => new Host(Page(id, set), Contact(5 - id));

        static string NewFile(string name, int size)
        {
            string path = Path.Combine(Harness.NewDataDir(), name);
            // Each byte is i * 7 truncated to a byte, so the content repeats every 256 bytes (i =
            // 37 gives 259, stored as 3). A copy written at a wrong offset therefore differs from
            // the source.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
            return path;
        }

        void Browse(ChatModel chat, string action, params string[] files)
        {
            // Every action sheet now returns the given action and the picker returns the given
            // files; both stay set until Dispose.
            HeadlessForms.SheetAnswer = a => action;
            Devices.PickedFiles = () => files;
            Ui(() => chat.browse.Execute(null));
        }

        /// <summary>
        /// Reads this process's database. The row's Message column holds the FileDetail, and the
        /// result is null when no row has the code.
        /// </summary>
        static FileDetail Detail(Guid code) => new RecievedMessage().ReadCode(code) is RecievedMessage m ? new FileDetail().toModelI(m.Message) : null;

        /// <summary>The file's row at a host; null while its database is busy.</summary>
        static FileDetail Detail(Host host, Guid code) => host.Rows().SingleOrDefault(m => m.ID == code) is RecievedMessage m ? new FileDetail().toModelI(m.Message) : null;

        /// <summary>Taps the file buttons of the bubbles that show text, once count of them show.</summary>
        static void Tap(string text, int count = 1)
        {
            // The buttons are looked up again on each call because the page tree changes while
            // bubbles update.
            Func<Button[]> buttons = () => Find.All(Application.Current.MainPage).OfType<Button>().Where(b => b.Text == text).ToArray();
            // Keeps polling for up to 30 seconds until exactly count matching buttons exist; a
            // larger or smaller count also keeps it waiting.
            Harness.Assert(() => Harness.OnUi(buttons).Length == count, 30000, () => count + " bubbles with " + text);
            Ui(() => Array.ForEach(buttons(), Find.Click));
        }

        /// <summary>
        /// The chat text "show files" goes out as an ordinary message; the tests then expect either
        /// the server's file bubbles or its error alert.
        /// </summary>
        static void ShowFiles(ChatModel chat) => Ui(() => { chat.Message = "show files"; chat.Send.Execute(null); });

        /// <summary>ann sends the file from the chat and ends when it is on the server; the chat is closed.</summary>
        Guid Send(string file, Action<ChatModel> before = null)
        {
            // ann signs in and opens the chat in this process.
            var chat = Chat(2);
            // Runs before the pick, so a passcode lock set here applies to this file.
            before?.Invoke(chat);
            Browse(chat, "Select Files", file);
            Harness.Assert(() => Harness.OnUi(() => chat.Omessages.Any(m => m.FileState == "Open File" && m.deliveryType == DeliveryType.Sent)), 30000, "the upload done");
            Guid code = chat.Omessages.First().MessageCode;
            // The app is stopped so that the next Chat call can start this process again as bob.
            Harness.StopApp();
            return code;
        }

        [Fact]
        public void A_photo_is_compressed_sent_to_the_server_and_downloads_by_itself_at_the_other_user()
        {
            // bob runs in a child host with automatic download on, so the file reaches him without
            // a tap.
            using var other = Other(3, p => p.AutoDownload = true);
            var chat = Chat(2);
            string png = Path.Combine(Harness.NewDataDir(), "dot.png");
            // Writes the inline image bytes as a PNG for the photo path to compress.
            File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
            Browse(chat, "Select Photos", png);
            // bob is online and takes it at once, so the bubble may pass Sent before it is seen
            Harness.Assert(() => Harness.OnUi(() => chat.Omessages.Any(m => m.FileState == "Open File" && m.deliveryType >= DeliveryType.Sent)), 30000, "the upload done");
            Guid code = chat.Omessages.First().MessageCode;
            FileDetail got = null;
            // Polls bob's database. Detail returns null while that database is busy, and the ?.
            // then keeps the poll going instead of throwing.
            Harness.Assert(() => (got = Detail(other, code))?.Requestedstate == LogState.Downloaded, 30000, "the download at bob");
            // The server keeps exactly one stored copy, named after the file plus a suffix.
            string saved = Directory.GetFiles(Path.Combine(server.DataDir, "LanriRa"), "dot-*").Single();
            Assert.Equal(0xFF, File.ReadAllBytes(saved)[0]); // a JPEG now
            // bob's file matches the server's compressed copy, not the PNG that ann picked.
            Assert.Equal(File.ReadAllBytes(saved), File.ReadAllBytes(got.LoaclName));
        }

        [Fact]
        public void The_other_user_taps_a_file_bubble_downloads_it_whole_and_opens_it()
        {
            string file = NewFile("song.mp3", 500000);
            // ann uploads and the app closes; from here on, this process is bob.
            Guid code = Send(file);
            var chat = Chat(3);
            // The first tap starts the download; the second needs the same bubble's button to read
            // "Open File".
            Tap("Download File");
            Tap("Open File");
            var got = Detail(code);
            // Opening an mp3 plays it through the headless speaker, which writes this line.
            Harness.WaitShown("speaker: play " + got.LoaclName);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(got.LoaclName));
            // Opening the file marks bob's own row as Seen.
            Assert.Equal(DeliveryType.Seen, new RecievedMessage().ReadCode(code).deliveryType);
        }

        [Fact]
        public void A_file_sent_with_a_passcode_is_kept_locked_and_opens_only_with_that_passcode()
        {
            string file = NewFile("secret.txt", 300000);
            Guid code = Send(file, chat =>
            {
                // The "Lock Files" answer is picked before the passcode is entered and confirmed.
                Browse(chat, "Lock Files");
                Ui(() => { chat.passCode = "pass1234"; chat.passCodeOk.Execute(null); });
            });
            // The server stores the file only in locked form, with the lockformat suffix added.
            string saved = Directory.GetFiles(Path.Combine(server.DataDir, "LanriRa"), "secret-*.txt" + StaticValues.lockformat).Single();
            // The first 100 bytes differ from the source, so the stored copy is not plain.
            Assert.NotEqual(File.ReadAllBytes(file).Take(100), File.ReadAllBytes(saved).Take(100));
            var chat = Chat(3);
            Tap("Download File");
            Tap("Open File");
            // A wrong passcode is confirmed first.
            Ui(() => { chat.passCode = "pass4321"; chat.passCodeOk.Execute(null); });
            Harness.WaitShown("Wrong passcode!");
            // After the wrong passcode, the downloaded file stays locked.
            Assert.Equal(lockStatus.Locked, Detail(code).lockS);
            Tap("Open File");
            // A second open asks for the passcode again.
            Assert.True(chat.showDialog);
            Ui(() => { chat.passCode = "pass1234"; chat.passCodeOk.Execute(null); });
            // The right passcode writes an unlocked copy at the path that SavePath derives from
            // the locked name.
            string path = SavePath.getUnLockPath(Detail(code).LoaclName);
            Harness.WaitShown("speaker: play " + path);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(path));
        }

        [Fact]
        public void Show_files_to_the_server_lists_its_shared_files_and_each_downloads_or_says_there_are_none()
        {
            // bob (3) chats with the server (1).
            var chat = Chat(3, 1);
            ShowFiles(chat);
            // While the server's shared folder is empty, it answers with this alert.
            Harness.WaitShown("alert: Error! | Error: No file exits!");
            string shared = Path.Combine(server.DataDir, "UserDataFile", "Server");
            // Two files are placed in the server's shared folder; each download is saved under the
            // same name in SavePath.path.
            File.Copy(NewFile("a.bin", 200000), Path.Combine(shared, "a-1.bin"));
            File.Copy(NewFile("b.bin", 100), Path.Combine(shared, "b-1.bin"));
            ShowFiles(chat);
            // Both bubbles are tapped together, so the two downloads run side by side.
            Tap("Download File", 2);
            Harness.Assert(() => Harness.OnUi(() => chat.Omessages.Count(m => m.FileState == "Open File")) == 2, 30000, "both downloaded");
            foreach (var name in new[] { "a-1.bin", "b-1.bin" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(shared, name)), File.ReadAllBytes(Path.Combine(SavePath.path, name)));
        }

        [Fact]
        public void A_download_cut_off_resumes_from_what_arrived_and_ends_whole()
        {
            // 6000000 bytes, so that the link can be cut after the first bytes arrive and before
            // the end.
            string file = NewFile("c.bin", 6000000);
            File.Copy(file, Path.Combine(server.DataDir, "UserDataFile", "Server", "c-1.bin"));
            var chat = Chat(3, 1);
            string got = Path.Combine(SavePath.path, "c-1.bin");
            ShowFiles(chat);
            Tap("Download File");
            // Waits until the first bytes are on disk.
            Harness.Assert(() => File.Exists(got) && new FileInfo(got).Length > 0, 30000, "the first part");
            TCPclientConnect.getClientClass().DisconnectAll(ConnectionType.File, TCPConnectionType.Download); // the link is lost
            // The app reports the cut as a canceled transfer.
            Harness.WaitShown("notify: Canceled");
            // No tap follows: the download starts again by itself and must finish within 60
            // seconds.
            Harness.Assert(() => Harness.OnUi(() => chat.Omessages.Any(m => m.FileState == "Open File")), 60000, "the download again, done");
            // The resumed file must equal the source byte for byte, with no gap or repeat at the
            // cut.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(got));
        }
    }
}
