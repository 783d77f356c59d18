/*
 * Tests the app's start against its database and its saved page. The first two tests work on a
 * fresh data directory: one checks that nhData.db appears and can be read, and the other checks
 * that stored rows come back. The others start the app headless and wait for the page it shows. A
 * saved server or client page is started in a child Host, whose printed lines such as "page:
 * ServerViewModel" mark its progress; each Host is disposed by its using declaration.
 */
using LanriRa.Models.DB;
using LanriRa.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Xamarin.Forms;
using Xunit;
using XFHeadless;

namespace LanriRa.Tests
{
    /// <summary>
    /// The start: the embedded database, restoring the saved page, choosing a role.
    /// </summary>
    public class AppStartTests : IDisposable
    {
        public void Dispose()
        {
            // xUnit calls this after each test, so the next test starts its own app.
            Harness.StopApp();
        }

        [Fact]
        public void The_embedded_database_is_copied_out_on_first_use_and_read()
        {
            // A new temporary directory means the database file cannot already be there, so the
            // next lines check the copy itself.
            string dir = Directory.CreateTempSubdirectory("lanrira").FullName;
            Harness.InData(dir, () =>
            {
                // This first read is what makes the file appear; an empty LastPage list is the
                // state a fresh start reads, with no page saved.
                Assert.Empty(new LastPage().ReadList(0, 1));
                Assert.True(File.Exists(Path.Combine(dir, "nhData.db")));
                // Row 1 of the embedded database holds a user named Server, which an empty new
                // file would not have.
                Assert.Equal("Server", new Person().Read(1).UserName);
            });
        }

        [Fact]
        public void A_list_of_rows_is_stored_by_one_insert_and_read_back()
        {
            Harness.InData(Harness.NewDataDir(), () =>
            {
                var rows = new List<RecievedMessage> { new RecievedMessage { ID = Guid.NewGuid(), Message = "one" }, new RecievedMessage { ID = Guid.NewGuid(), Message = "two" } };
                // AddRenge returns a task; .Result blocks until the insert ends and is true on
                // success.
                Assert.True(new RecievedMessage().AddRenge(rows).Result);
                // The ?. turns a missing row into a null message, which fails the comparison
                // instead of throwing.
                Assert.All(rows, r => Assert.Equal(r.Message, new RecievedMessage().ReadCode(r.ID)?.Message));
            });
        }

        [Fact]
        public void A_fresh_start_offers_the_roles_and_each_opens_its_setup()
        {
            // An empty data directory has no saved page, so the app opens on the role choice.
            Harness.StartApp(Harness.NewDataDir());
            var page = Harness.WaitPage<ClientOrServerViewModel>();
            HeadlessForms.Ui.Invoke(() => Find.Click(Find.ButtonByText(page, "Server"))).Wait();
            Harness.WaitPage<ServerSetupViewModel>();

            // Rather than navigating back, a new role page is set as MainPage on the UI thread and
            // returned from Invoke, so Client is tested from the same start.
            page = HeadlessForms.Ui.Invoke(() => (ClientOrServerViewModel)(Application.Current.MainPage = new ClientOrServerViewModel())).Result;
            HeadlessForms.Ui.Invoke(() => Find.Click(Find.ButtonByText(page, "Client"))).Wait();
            Harness.WaitPage<ClientSetupViewModel>();
        }

        [Fact]
        public void A_saved_server_page_starts_listening_with_no_action()
        {
            // Nothing is pressed in the child host; the probe's connection shows that the restored
            // ServerViewModel opened its listener by itself.
            int port = LibraryTests.FreePort();
            using var server = new Host(Harness.ServerPage(port));
            server.WaitLine("page: ServerViewModel");
            using var probe = new TcpClient();
            probe.Connect("127.0.0.1", port);
            Assert.True(probe.Connected);
        }

        [Fact]
        public void A_saved_sign_in_page_connects_and_a_saved_client_page_is_authorised_by_its_code()
        {
            int port = LibraryTests.FreePort();
            Guid code = Guid.NewGuid();
            // Before the server starts, ann is stored signed in with a known ConnectionCode, so
            // that a client page saved with that code can be authorised.
            using var server = new Host(Harness.ServerPage(port), () => new Person { UserName = "ann", ConnectionCode = code, isServer = true, isLogedIn = true }.Add(true).Wait());
            server.WaitLine("page: ServerViewModel");

            using var signIn = new Host(Harness.ClientPage("SignIn", port));
            signIn.WaitLine("page: SignInViewModel");
            signIn.WaitLine("job: LanriRa: Setting Up as a Client");

            // This saved client page carries the id 2, the name ann and the same code; the "@ann"
            // job line shows that the server accepted it.
            using var client = new Host(Harness.ClientPage("client", port, 2, "ann", code));
            client.WaitLine("page: MainPageViewModel");
            client.WaitLine("job: LanriRa: @ann");
        }
    }
}
