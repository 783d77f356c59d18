/*
 * Runs the server role inside the test process and drives its setup and server pages through their
 * buttons and bound models, with plain TCP and UDP sockets standing in for clients. The
 * constructor starts the app in a fresh data folder and answers every action sheet with the
 * loopback address. `Open`, `Start` and `Run` chain the path from the role choice to a running
 * server page. `Value` and `Shows` read the page's labels and poll them until they show the
 * expected text. `Dispose` stops the app and restores the dialog answers and picked-file source
 * that individual tests replace.
 */
using CommunicationLib.TCP;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using XFHeadless;

namespace LanriRa.Tests
{
    /// <summary>
    /// The server role in this process, through its real pages: setup and start, then the server
    /// page (clients, accept toggle, shared files, stop). Clients are plain sockets.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// The harness defaults are captured per test instance so `Dispose` can restore them after
        /// a test has overridden them.
        /// </summary>
        readonly Func<ActionSheetArguments, string> sheet = HeadlessForms.SheetAnswer;
        readonly Func<AlertArguments, bool> alert = HeadlessForms.AlertAnswer;
        readonly Func<string[]> picked = Devices.PickedFiles;
        /// <summary>
        /// Each test instance gets its own free port.
        /// </summary>
        readonly int port = LibraryTests.FreePort();

        public ServerTests()
        {
            Harness.StartApp(Harness.NewDataDir());
            HeadlessForms.SheetAnswer = a => "127.0.0.1";
        }

        public void Dispose()
        {
            Harness.StopApp();
            HeadlessForms.SheetAnswer = sheet;
            HeadlessForms.AlertAnswer = alert;
            Devices.PickedFiles = picked;
        }

        static void Ui(Action a) => HeadlessForms.Ui.Invoke(a).Wait();

        static void Click(Page page, string text) => Ui(() => Find.Click(Find.ButtonByText(page, text)));

        /// <summary>The value label under a title label of the server page.</summary>
        static Label Value(Page page, string title)
        {
            var labels = Find.All(page).OfType<Label>().ToList();
            // The value label must directly follow its title label in page order; if no label has
            // the title, `FindIndex` returns -1 and the first label is returned.
            return labels[labels.FindIndex(l => l.Text == title) + 1];
        }

        /// <summary>
        /// The failure text is built only when the ten-second wait fails, so it shows the label's
        /// text at that moment.
        /// </summary>
        static void Shows(Label label, string text) => Harness.Assert(() => label.Text == text, 10000, () => "'" + text + "', now '" + label.Text + "'");

        static ServerSetupViewModel Open()
        {
            Click(Harness.WaitPage<ClientOrServerViewModel>(), "Server");
            return Harness.WaitPage<ServerSetupViewModel>();
        }

        /// <summary>The IP from the sheet, the port typed, Start.</summary>
        static void Start(ServerSetupViewModel setup, int port)
        {
            var model = (ServerSetupModel)setup.BindingContext;
            // Listing the IPs raises an action sheet, which the constructor's answer resolves to
            // the loopback address.
            Ui(() => model.showIPs.Execute(null));
            Harness.Assert(() => model.IPselected?.ToString() == "127.0.0.1", 5000, "the IP");
            // The setup page has a single `Entry`, and the port is typed into it.
            Ui(() => Find.All(setup).OfType<Entry>().Single().Text = port.ToString());
            Click(setup, "Start");
        }

        static ServerViewModel Run(int port)
        {
            Start(Open(), port);
            return Harness.WaitPage<ServerViewModel>();
        }

        [Fact]
        public void Setup_listens_on_tcp_and_udp_and_saves_the_page_and_a_taken_port_leaves_the_form_usable()
        {
            // Port 0 lets the OS pick a free port, and the listener keeps that port occupied
            // during the first `Start`.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            var setup = Open();
            var model = (ServerSetupModel)setup.BindingContext;
            Thread.Sleep(200); // the page enables its form again 50 ms after it opens; a person is slower
            Start(setup, ((IPEndPoint)taken.LocalEndpoint).Port);
            // While the failed start is reported, the form stays disabled.
            Harness.Assert(() => model.message == "Error: Port is not free!" && !model.Enable, 10000, () => "the error, now " + model.message);
            Harness.Assert(() => model.Enable, 10000, "the form usable again");
            taken.Stop();
            // The failed start must leave no registered listener behind.
            Assert.Empty(TCPListener.getListenerClass().getAllListener());

            Start(setup, port);
            var page = Harness.WaitPage<ServerViewModel>();
            Assert.Equal("127.0.0.1:" + port, Value(page, "Socket:").Text);
            Assert.Equal("Online", Value(page, "Server State:").Text);
            // The saved last page is what lets the app come back to the server page on its next
            // start.
            var saved = new LastPage().ReadList(0, 1).Single();
            Assert.Equal(("Server", "127.0.0.1", port), (saved.Page, saved.IPServer, saved.PortServer));
            // Binding UDP to the same port fails, which proves the server also listens on UDP
            // there.
            Assert.Throws<SocketException>(() => new UdpClient(new IPEndPoint(IPAddress.Any, port)));
        }

        [Fact]
        public void The_page_counts_clients_as_they_come_and_drop_and_closes_new_ones_while_not_accepting()
        {
            var page = Run(port);
            var count = Value(page, "Connected Clients:");
            using var first = new TcpClient("127.0.0.1", port);
            Shows(count, "1");

            Click(page, "Stop Accept");
            Shows(Value(page, "Server State:"), "Offline");
            using (var refused = new TcpClient("127.0.0.1", port))
            {
                refused.ReceiveTimeout = 10000;
                // Closing the connection is how the server refuses it: a read returns 0 bytes at
                // end of stream well before the ten-second timeout.
                Assert.Equal(0, refused.GetStream().Read(new byte[1], 0, 1));
            }
            Click(page, "Accept");
            Shows(Value(page, "Server State:"), "Online");
            using var second = new TcpClient("127.0.0.1", port);
            // The refused connection is not counted, so the count goes from 1 to 2.
            Shows(count, "2");

            first.Close();
            second.Close();
            // Closing both clients must bring the count back to 0, so the page notices when
            // clients drop.
            Shows(count, "0");
        }

        [Fact]
        public void Added_files_are_copied_or_compressed_into_the_server_folder_and_delete_catch_empties_it()
        {
            var page = Run(port);
            var files = Value(page, "Count of Shared Files:");
            string dir = Harness.NewDataDir(), png = Path.Combine(dir, "dot.png"), txt = Path.Combine(dir, "note.txt");
            File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
            File.WriteAllText(txt, "not an image");
            // Both file pickers get these two paths instead of real device choices.
            Devices.PickedFiles = () => new[] { png, txt };

            HeadlessForms.SheetAnswer = a => "Select Photos";
            Click(page, "Add files");
            Shows(files, "2");
            var names = Directory.GetFiles(SavePath.Serverpath).Select(Path.GetFileName).ToList();
            // When added as photos, the image file is saved as a `.jpg` with a stamped name, while
            // the text file is copied unchanged.
            Assert.Contains(names, n => n.StartsWith("dot-") && n.EndsWith(".jpg"));
            Assert.Equal("not an image", File.ReadAllText(Directory.GetFiles(SavePath.Serverpath, "note-*.txt").Single()));

            HeadlessForms.SheetAnswer = a => "Select Files";
            Thread.Sleep(100); // a person is slower: the stamp that keeps two picks of one name apart counts hundredths of a second
            Click(page, "Add files");
            Shows(files, "4");
            // When added as plain files, the image file is copied byte for byte under a `.png`
            // name, next to its earlier `.jpg`.
            Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(Directory.GetFiles(SavePath.Serverpath, "dot-*.png").Single()));

            // Delete Catch asks for confirmation, and the answer true accepts it.
            HeadlessForms.AlertAnswer = a => true;
            Click(page, "Delete Catch");
            Shows(files, "0");
        }

        [Fact]
        public void Stop_frees_the_port_forgets_the_page_and_the_server_starts_again()
        {
            Click(Run(port), "Stop");
            Harness.WaitPage<ClientOrServerViewModel>();
            // Stopping the server removes the saved last page, so the app does not reopen the
            // server page.
            Assert.Empty(new LastPage().ReadList(0, 1));
            var tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            tcp.Stop();
            // Binding TCP and then UDP to the old port both succeed, which proves Stop released
            // both.
            new UdpClient(new IPEndPoint(IPAddress.Any, port)).Close();

            int again = LibraryTests.FreePort(), results = 0;
            ConnectionResaults.getClass().ListenerResault += (l, ok) => results++;
            Assert.Equal("127.0.0.1:" + again, Value(Run(again), "Socket:").Text);
            // Starting a second time must raise exactly one listener result.
            Assert.Equal(1, results);
        }
    }
}
