/*
 * Runs the client here through its real pages against a server in a child host on a free port, and
 * covers connect, reconnect, log out, sign up, sign in and sign out. Connect, SignUp and SignIn
 * are the shared steps: each waits for its page, fills the bound model on the UI thread and
 * executes the page's command. The optional then action runs in the same UI call just after the
 * command. ServerWithCat seeds the server's data with cat1 before it starts. Results are read from
 * the page models, from the LastPage rows here, and from the server's data directory through
 * Harness.InData.
 */
using CommunicationLib.Model;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.ViewModels;
using System;
using System.Linq;
using Xamarin.Forms;
using Xunit;
using XFHeadless;

namespace LanriRa.Tests
{
    /// <summary>
    /// The client's jobs through its real pages against a server in a child host.
    /// </summary>
    public class ClientJobTests : IDisposable
    {
        public void Dispose()
        {
            // xUnit calls this after each test, so the next test can start a new app.
            Harness.StopApp();
        }

        /// <summary>
        /// Runs the action on the headless UI thread and blocks until it ends, so property sets and
        /// commands finish before the test goes on.
        /// </summary>
        internal static void Ui(Action a) => HeadlessForms.Ui.Invoke(a).Wait();

        /// <summary>
        /// Starts the app here (or not: the roles already show), picks Client and runs Connect on the
        /// setup page.
        /// </summary>
        internal static ClientSetupModel Connect(int port, bool start = true)
        {
            // With start false, the role page must already be showing, since WaitPage follows at
            // once.
            if (start) Harness.StartApp(Harness.NewDataDir());
            var cos = Harness.WaitPage<ClientOrServerViewModel>();
            Ui(() => { Find.Click(Find.ButtonByText(cos, "Client")); });
            var model = (ClientSetupModel)Harness.WaitPage<ClientSetupViewModel>().BindingContext;
            // IP and Port are set in the same UI call, before Connect runs, so the command sees
            // both.
            Ui(() => { model.IP = "127.0.0.1"; model.Port = port; model.Connect.Execute(null); });
            return model;
        }

        [Fact]
        public void Connect_reaches_the_server_and_opens_sign_in()
        {
            int port = LibraryTests.FreePort();
            using var server = new Host(Harness.ServerPage(port));
            server.WaitLine("page: ServerViewModel");
            var model = Connect(port);
            Harness.WaitPage<SignInViewModel>();
            Assert.Equal("Connected!", model.Message);
            // A good connect saves SignIn as the last page.
            Assert.Equal("SignIn", new LastPage().ReadList(0, 1).Single().Page);
        }

        [Fact]
        public void Connect_with_no_server_fails_and_frees_the_form_and_a_short_address_is_refused()
        {
            // Nothing listens on a fresh free port, so the connect must fail.
            var model = Connect(LibraryTests.FreePort());
            Harness.Assert(() => model.Message == "Connection Failed!", 15000, "the failure");
            // Message and Enable change only after the attempt, so both are polled.
            Harness.Assert(() => model.Enable, 15000, "the form again");
            Assert.IsType<ClientSetupViewModel>(Application.Current.MainPage);
            model.IP = "127.0.1";
            // A three-part address turns Enable off at once.
            Assert.False(model.Enable);
        }

        [Fact]
        public void The_client_connects_again_by_itself_when_the_server_comes_back()
        {
            int port = LibraryTests.FreePort();
            using var server = new Host(Harness.ServerPage(port));
            server.WaitLine("page: ServerViewModel");
            Connect(port);
            var model = (SignInModel)Harness.WaitPage<SignInViewModel>().BindingContext;
            server.Dispose();
            // Connection is true while the link is down, and false once connected, as the
            // !model.Connection waits elsewhere show.
            Harness.Assert(() => model.Connection, 15000, "the link lost");
            // The number of "Setting Up as a Client" lines so far; a higher count after a new
            // server starts on the same port shows the client linked again by itself.
            int answered = HeadlessForms.Shown.Count(l => l.Contains("Setting Up as a Client"));
            using var again = new Host(Harness.ServerPage(port));
            Harness.Assert(() => HeadlessForms.Shown.Count(l => l.Contains("Setting Up as a Client")) > answered, 30000, "the link back");
        }

        [Fact]
        public void Log_out_forgets_the_server_and_shows_the_roles()
        {
            int port = LibraryTests.FreePort();
            using var server = new Host(Harness.ServerPage(port));
            server.WaitLine("page: ServerViewModel");
            Connect(port);
            var model = (SignInModel)Harness.WaitPage<SignInViewModel>().BindingContext;
            Ui(() => { model.LogOut.Execute(null); });
            Harness.WaitPage<ClientOrServerViewModel>();
            // Log out deletes the saved page.
            Assert.Empty(new LastPage().ReadList(0, 1));
            // The link must stay down, so a true result within four seconds fails the test.
            Assert.False(Harness.WaitFor(() => ClientConnect.getClass().IsConnected, 4000));
        }

        /// <summary>
        /// From the sign-in page: opens sign-up, fills it and runs SignUp (then what follows it at once).
        /// </summary>
        static SignUpModel SignUp(string name, Action then = null)
        {
            var signIn = Harness.WaitPage<SignInViewModel>();
            Ui(() => { ((SignInModel)signIn.BindingContext).SignUp.Execute(null); });
            var model = (SignUpModel)Harness.WaitPage<SignUpViewModel>().BindingContext;
            // The sign-up page keeps its own link state, and the form is filled only once it reads
            // connected.
            Harness.Assert(() => !model.Connection, 15000, "connected");
            // Password and REPassword get the same value; then runs in the same UI call right
            // after SignUp starts, before any reply.
            Ui(() => { model.UserName = name; model.Number = "09120000000"; model.Password = model.REPassword = "secret"; model.SignUp.Execute(null); then?.Invoke(); });
            return model;
        }

        [Fact]
        public void Sign_up_saves_the_user_on_the_server_encrypted()
        {
            int port = LibraryTests.FreePort();
            using var server = new Host(Harness.ServerPage(port));
            server.WaitLine("page: ServerViewModel");
            Connect(port);
            var model = SignUp("bob1");
            Harness.WaitPage<SignInViewModel>();
            // Back on the sign-in page, the sign-up model still holds the server's answer.
            Assert.Equal("Done!", model.Message);
            Harness.InData(server.DataDir, () =>
            {
                // exitsUser looks the user up by name and password in the server's data.
                var bob = new Person { UserName = "bob1", Password = "secret", isServer = true }.exitsUser();
                Assert.Equal("09120000000", bob.Number);
                // Read back by ID, the stored password is not the plain text that was sent.
                Assert.NotEqual("secret", new Person().Read(bob.ID).Password);
            });
        }

        [Fact]
        public void Sign_up_and_sign_in_wait_for_their_reply_past_the_reply_to_another_order()
        {
            int port = LibraryTests.FreePort();
            using var server = ServerWithCat(port);
            Connect(port);
            // a connect order, as a reconnect sends: its reply comes before the sign-up's or sign-in's
            Action connectOrder = () => ClientConnect.getClass().SendOrder(new OrderDataModel(OrderType.Order));
            // The extra order is sent just after SignUp, so its reply arrives first and the page
            // must keep waiting for its own.
            var model = SignUp("bob2", connectOrder);
            Harness.WaitPage<SignInViewModel>();
            Assert.Equal("Done!", model.Message);
            // The same extra order follows SignIn, and the main page must still open.
            SignIn("secret", connectOrder);
            Harness.WaitPage<MainPageViewModel>();
        }

        [Fact]
        public void Sign_up_with_a_taken_name_shows_the_error_and_frees_the_form()
        {
            int port = LibraryTests.FreePort();
            // ann1 is saved before the server starts, so the sign-up below meets a taken name.
            using var server = new Host(Harness.ServerPage(port), () => new Person { UserName = "ann1", Password = "x", Number = "1", isServer = true }.SaveNewPerson().Wait());
            server.WaitLine("page: ServerViewModel");
            Connect(port);
            var model = SignUp("ann1");
            // The text is the server's error as the page shows it.
            Harness.Assert(() => model.Message == "Error: Douplicate User Founded!", 15000, "the error");
            Harness.Assert(() => model.Enable, 15000, "the form again");
        }

        /// <summary>
        /// A server that holds the user cat1 (password secret, number 09120000000).
        /// </summary>
        internal static Host ServerWithCat(int port, bool logedIn = false)
        {
            var server = new Host(Harness.ServerPage(port), () =>
            {
                new Person { UserName = "cat1", Password = "secret", Number = "09120000000", isServer = true }.SaveNewPerson().Wait();
                // With logedIn, cat1 is also signed in, so a sign-in from this client counts as a
                // second one.
                if (logedIn) new Person { UserName = "cat1", Password = "secret", isServer = true }.exitsUser().Login().Wait();
            });
            server.WaitLine("page: ServerViewModel");
            return server;
        }

        internal static SignInModel SignIn(string password, Action then = null)
        {
            var model = (SignInModel)Harness.WaitPage<SignInViewModel>().BindingContext;
            // The form is filled only once the page reads connected, as in SignUp.
            Harness.Assert(() => !model.Connection, 15000, "connected");
            Ui(() => { model.UserName = "cat1"; model.Password = password; model.SignIn.Execute(null); then?.Invoke(); });
            return model;
        }

        [Fact]
        public void Sign_in_saves_the_code_and_the_client_is_authorised_by_it()
        {
            int port = LibraryTests.FreePort();
            using var server = ServerWithCat(port);
            Connect(port);
            SignIn("secret");
            Harness.WaitPage<MainPageViewModel>();
            Harness.WaitShown("job: LanriRa: @cat1");
            // After sign-in, the last page is "client", with the user id and the connect code.
            var page = new LastPage().ReadList(0, 1).Single();
            Assert.Equal("client", page.Page);
            // The code saved here equals the ConnectionCode the server holds for that user.
            Harness.InData(server.DataDir, () => Assert.Equal(page.ConnectCode, new Person().Read(page.userID).ConnectionCode));
        }

        [Fact]
        public void Sign_out_from_the_main_page_signs_the_user_out_and_shows_the_roles()
        {
            int port = LibraryTests.FreePort();
            using var server = ServerWithCat(port);
            Connect(port);
            SignIn("secret");
            var main = Harness.WaitPage<MainPageViewModel>();
            Harness.WaitShown("job: LanriRa: @cat1");
            var page = new LastPage().ReadList(0, 1).Single();
            Ui(() => { Find.Click(Find.ButtonByText(main, "Sign Out")); });
            Harness.WaitPage<ClientOrServerViewModel>();
            Assert.Empty(new LastPage().ReadList(0, 1));
            Harness.InData(server.DataDir, () =>
            {
                // The row is read by the user id that was saved before signing out.
                var cat = new Person().Read(page.userID);
                Assert.False(cat.isLogedIn);
                // Sign out clears isLogedIn and replaces the code, so the old saved code no longer
                // matches.
                Assert.NotEqual(page.ConnectCode, cat.ConnectionCode);
            });
        }

        [Fact]
        public void Sign_in_with_a_wrong_password_shows_the_error_and_frees_the_form()
        {
            int port = LibraryTests.FreePort();
            using var server = ServerWithCat(port);
            Connect(port);
            var model = SignIn("wrong");
            // The text is the server's refusal as the page shows it.
            Harness.Assert(() => model.Message == "Error: Unauthorized!", 15000, "the error");
            Harness.Assert(() => model.Enable, 15000, "the form again");
            // After the refusal the page stays on sign-in.
            Assert.IsType<SignInViewModel>(Application.Current.MainPage);
        }

        [Fact]
        public void Sign_in_of_a_user_signed_in_elsewhere_asks_the_number_then_succeeds()
        {
            int port = LibraryTests.FreePort();
            using var server = ServerWithCat(port, true);
            Connect(port);
            var model = SignIn("secret");
            // GetNumber turns true when the server asks for the number; the second SignIn sends
            // the number cat1 was saved with.
            Harness.Assert(() => model.GetNumber, 15000, "the number prompt");
            Ui(() => { model.Number = "09120000000"; model.SignIn.Execute(null); });
            Harness.WaitPage<MainPageViewModel>();
            Harness.WaitShown("job: LanriRa: @cat1");
        }
    }
}
