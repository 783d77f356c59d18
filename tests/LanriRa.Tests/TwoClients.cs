using CommunicationLib.Model;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.ViewModels;
using System;
using System.Linq;
using XFHeadless;

namespace LanriRa.Tests
{
    /// <summary>
    /// Two signed-in clients through a server in a child host: ann here, through her real pages,
    /// bob in a child host or, once ann has stopped, here.
    /// </summary>
    public abstract class TwoClients : IDisposable
    {
        public void Dispose()
        {
            Harness.StopApp();
            bob?.Dispose();
            server?.Dispose();
        }

        protected static void Ui(Action a) => HeadlessForms.Ui.Invoke(a).Wait();

        protected Host server, bob;
        protected LastPage bobPage;
        protected string annDir;

        /// <summary>
        /// The server holds ann (2) and bob (3), both signed in; ann's data folder is made, with
        /// bob known when annKnowsBob. Other users of the server follow them (4, 5...).
        /// </summary>
        protected void Server(bool annKnowsBob = true, params Person[] others)
        {
            int port = LibraryTests.FreePort();
            Guid annCode = Guid.NewGuid(), bobCode = Guid.NewGuid();
            server = new Host(Harness.ServerPage(port), () =>
            {
                new Person { UserName = "ann", ConnectionCode = annCode, isServer = true, isLogedIn = true }.Add(true).Wait();
                new Person { UserName = "bob", ConnectionCode = bobCode, isServer = true, isLogedIn = true }.Add(true).Wait();
                foreach (var other in others)
                    other.Add(true).Wait();
            });
            server.WaitLine("page: ServerViewModel");
            bobPage = Harness.ClientPage("client", port, 3, "bob", bobCode);
            annDir = Harness.NewDataDir();
            Harness.Seed(annDir, Harness.ClientPage("client", port, 2, "ann", annCode));
            if (annKnowsBob)
                Harness.InData(annDir, () => new Person { serverID = 3, UserName = "bob" }.Add(true).Wait());
        }

        /// <summary>
        /// Starts bob in a child host; with a text, bob knows ann and holds that message to her,
        /// not sent yet (he wrote it offline).
        /// </summary>
        protected void Bob(string unsent = null, params (string, string)[] settings)
        {
            bob = new Host(bobPage, unsent == null ? null : (Action)(() =>
            {
                new Person { serverID = 2, UserName = "ann" }.Add(true).Wait();
                new RecievedMessage
                {
                    ID = Guid.NewGuid(), Message = unsent, fk_userReciever_rm_id = new Person().readByserverid(2).ID, RecieveTime = DateTime.UtcNow,
                    deliveryType = DeliveryType.NotRecieved, sendType = SendType.Sended, Seen = true, MessageType = ConnectionType.Database, mediaType = MediaType.Text
                }.Add().Wait();
            }), settings);
            bob.WaitLine("job: LanriRa: @bob");
        }

        /// <summary>
        /// Starts ann here and waits for her main page, signed in.
        /// </summary>
        protected static MainPageViewModel Start(string dir, string job)
        {
            Harness.StartApp(dir);
            var main = Harness.WaitPage<MainPageViewModel>();
            Harness.WaitShown("job: LanriRa: " + job);
            return main;
        }

        /// <summary>
        /// Opens the chat with a user from the main page's row.
        /// </summary>
        protected static ChatViewModel OpenChat(MainPageViewModel main, int serverID)
        {
            Harness.Assert(() => new Person().readByserverid(serverID) != null, 15000, "the user");
            Ui(() => ((MainPageModel)main.BindingContext).Chat.Execute(new Person().readByserverid(serverID).ID));
            return Harness.WaitPage<ChatViewModel>();
        }

        /// <summary>
        /// Returns ann's chat page with bob; bob runs when online.
        /// </summary>
        protected ChatViewModel Chat(bool bobOnline, params (string, string)[] bobSettings)
        {
            Server();
            if (bobOnline)
                Bob(null, bobSettings);
            return OpenChat(Start(annDir, "@ann"), 3);
        }

        protected static ChatModel Model(ChatViewModel chat) => (ChatModel)chat.BindingContext;

        protected static void Send(ChatViewModel chat, string text) => Ui(() => { Model(chat).Message = text; Model(chat).Send.Execute(null); });

        /// <summary>
        /// The newest row of the chat.
        /// </summary>
        protected static string Row(ChatViewModel chat) => Harness.OnUi(() => Model(chat).Omessages.FirstOrDefault()?.Message);
    }
}
