/*
 * Drives the client's main page through the headless Xamarin.Forms harness against a server
 * running in a child `Host`, covering two flows. The first edits the profile after a password
 * prompt and checks the new credentials on the server. The second blocks and unblocks a known user
 * and checks the server's SQLite file directly for each message. Prompt and action-sheet answers
 * are swapped per step, so each answer must be set before the click or command that raises the
 * dialog.
 */
using Dapper;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBViewModel;
using LanriRa.ViewModels;
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using XFHeadless;
using static LanriRa.Tests.ClientJobTests;

namespace LanriRa.Tests
{
    /// <summary>
    /// The signed-in client's profile edit and blocks, from its main page against a server in a
    /// child host.
    /// </summary>
    public class ProfileBlockTests : IDisposable
    {
        /// <summary>
        /// The harness defaults are captured when the test instance is built, so `Dispose` can put
        /// them back after a test has overridden them.
        /// </summary>
        readonly Func<PromptArguments, string> prompt = HeadlessForms.PromptAnswer;
        readonly Func<ActionSheetArguments, string> sheet = HeadlessForms.SheetAnswer;

        public void Dispose()
        {
            // The app is stopped before the answers are restored, so no dialog raised while
            // stopping is answered by the default.
            Harness.StopApp();
            HeadlessForms.PromptAnswer = prompt;
            HeadlessForms.SheetAnswer = sheet;
        }

        [Fact]
        public void Edit_profile_refuses_a_wrong_password_and_after_the_edit_the_new_one_signs_in()
        {
            int port = LibraryTests.FreePort();
            using var server = ServerWithCat(port);
            Connect(port);
            SignIn("secret");
            var main = Harness.WaitPage<MainPageViewModel>();
            Harness.WaitShown("job: LanriRa: @cat1");
            // The Edit Profile button asks for the current password through a prompt, and this
            // answer must not match the seeded "secret".
            HeadlessForms.PromptAnswer = a => "wrong";
            Ui(() => { Find.Click(Find.ButtonByText(main, "Edit Profile")); });
            Harness.WaitShown("alert: Error! | Password is incorrect");
            HeadlessForms.PromptAnswer = a => "secret";
            Ui(() => { Find.Click(Find.ButtonByText(main, "Edit Profile")); });
            // With the right password the sign-up page opens in edit mode, prefilled from the
            // signed-in user.
            var edit = (SignUpModel)Harness.WaitPage<SignUpViewModel>().BindingContext;
            Assert.Equal("09120000000", edit.Number);
            Ui(() => { edit.Number = "09121111111"; edit.Password = edit.REPassword = "newpw"; edit.SignUp.Execute(null); });
            main = Harness.WaitPage<MainPageViewModel>();
            Ui(() => { Find.Click(Find.ButtonByText(main, "Sign Out")); });
            Connect(port, false);
            SignIn("newpw");
            Harness.WaitPage<MainPageViewModel>();
            // The user is read inside the server's data folder, so the new number and password are
            // checked where the server keeps them.
            Harness.InData(server.DataDir, () => Assert.Equal("09121111111", new Person { UserName = "cat1", Password = "newpw", isServer = true }.exitsUser().Number));
        }

        static bool OnServer(Host server, Guid message)
        {
            // The server's own database file is queried, bypassing the client, to see whether a
            // message really arrived.
            using var db = new SQLiteConnection("Data Source=" + Path.Combine(server.DataDir, "nhData.db"));
            // The Guid is matched in its default string form, and any count above zero means the
            // message is stored.
            return db.ExecuteScalar<long>("select count(*) from Message where ID = @id", new { id = message.ToString() }) > 0;
        }

        [Fact]
        public void A_block_stops_the_pairs_messages_an_unblock_lets_the_next_through_and_the_list_shows_them()
        {
            int port = LibraryTests.FreePort();
            using var server = new Host(Harness.ServerPage(port), () =>
            {
                foreach (var name in new[] { "cat1", "dog1" })
                    new Person { UserName = name, Password = "secret", Number = "09120000000", isServer = true }.SaveNewPerson().Wait();
            });
            // The server page line signals that both seeded users are saved and the server is
            // listening.
            server.WaitLine("page: ServerViewModel");
            Connect(port);
            var dog = new Person().addRecievedPerson(new Person { ID = 3, UserName = "dog1", Sex = Sex.Male }).Result; // known here, as a found user is
            SignIn("secret");
            var main = Harness.WaitPage<MainPageViewModel>();
            var model = (MainPageModel)main.BindingContext;
            Harness.WaitShown("job: LanriRa: @cat1");
            var client = ClientConnect.getClass();

            HeadlessForms.SheetAnswer = a => "Block";
            Ui(() => { model.Block.Execute(dog.serverID); });
            Harness.WaitShown("alert: Block List | dog1");
            var one = SendRecieveMessage.sendMessage("one", dog.serverID, client.lastPage.userID, dog.ID, client);
            // The client must see the message as Sent, meaning the server acknowledged it.
            Harness.Assert(() => new RecievedMessage().ReadCode(one.ID)?.deliveryType == DeliveryType.Sent, 15000, "the server has the blocked message");
            // The server must still not have stored the message after three seconds, so the block
            // drops it after the acknowledgement.
            Assert.False(Harness.WaitFor(() => OnServer(server, one.ID), 3000));
            Ui(() => { Find.Click(Find.ButtonByText(main, "Block List")); });
            // Opening Block List shows the same alert again, so exactly two alerts naming dog1 are
            // expected.
            Harness.Assert(() => HeadlessForms.Shown.Count(l => l.Contains("alert: Block List | dog1")) == 2, 15000, "the list again");
            HeadlessForms.SheetAnswer = a => "Unblock";
            Ui(() => { model.Block.Execute(dog.serverID); });
            // After the unblock, the alert no longer names dog1.
            Harness.WaitShown("alert: Block List |  -> ");
            var two = SendRecieveMessage.sendMessage("two", dog.serverID, client.lastPage.userID, dog.ID, client);
            // Unlike message one, the message sent after the unblock must reach the server's
            // table.
            Harness.Assert(() => OnServer(server, two.ID), 15000, "the message after the unblock on the server");
        }
    }
}
