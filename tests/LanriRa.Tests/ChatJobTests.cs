/*
 * Drives a chat between two signed-in clients. Ann runs here with her real pages, bob runs in a
 * child host steered by LANRIRA_TAP and LANRIRA_TYPE settings, and Server() starts the server. The
 * results are read from ann's page models, from bob's stored rows through Messages, and from the
 * orders seen on ConnectionResaults or MessageProccess.FrontUpdate. Some tests send hand-built
 * OrderDataModel orders on ann's link through ClientConnect, to test the server's own rules apart
 * from anything the pages send. Harness.Assert polls with a timeout, because the results come from
 * the server and bob's host rather than from the test's own call.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBViewModel;
using LanriRa.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using XFHeadless;

namespace LanriRa.Tests
{
    /// <summary>
    /// The main page, the search and the chat between two signed-in clients: ann here, bob in a
    /// child host (LANRIRA_TAP "Open" opens his chat with ann, LANRIRA_TYPE types in it).
    /// </summary>
    public class ChatJobTests : TwoClients
    {
        /// <summary>
        /// What a child host's chats hold: each message with its delivery mark.
        /// </summary>
        static Dictionary<string, DeliveryType> Messages(Host host) => host.Rows().ToDictionary(m => m.Message, m => m.deliveryType);

        /// <summary>
        /// peopleChat, on the main page's binding context, is the list the page shows. Each entry's
        /// LastMessage is its preview, as in "bob: hello " with a trailing space.
        /// </summary>
        static List<PersonAppModel> Chats(MainPageViewModel main) => ((MainPageModel)main.BindingContext).peopleChat;

        [Fact]
        public void The_main_page_lists_a_chat_when_its_message_arrives_and_opens_it_and_the_search()
        {
            Server();
            var main = Start(annDir, "@ann");
            Assert.Empty(Chats(main));
            Bob("hello"); // written offline: sent when he connects
            // The preview is the sender's name, a colon, the text and a trailing space.
            Harness.Assert(() => Chats(main).Any(c => c.LastMessage == "bob: hello "), 20000, "the chat");
            // 3 is bob's id on ann's side. Bob's row turns Seen only after ann has opened the
            // chat.
            var chat = OpenChat(main, 3);
            Harness.Assert(() => Row(chat) == "hello", 15000, "the message");
            Harness.Assert(() => Messages(bob).GetValueOrDefault("hello") == DeliveryType.Seen, 15000, "seen on bob's side");
            // Back is run through the page model's command rather than a button, and the test then
            // waits for the main page.
            Ui(() => Model(chat).Back.Execute(null));
            main = Harness.WaitPage<MainPageViewModel>();
            Ui(() => Find.Click(Find.ButtonByText(main, "Search User")));
            Harness.WaitPage<FindUserViewModel>();
        }

        [Fact]
        public void The_main_page_that_comes_back_from_the_background_shows_the_message_that_came_meanwhile()
        {
            Server();
            var chat = OpenChat(Start(annDir, "@ann"), 3);
            Ui(() => Model(chat).Back.Execute(null));
            var main = Harness.WaitPage<MainPageViewModel>();
            bool state = false; // bob's typing, after his message: dropped too while asleep
            // The handler notes whether any incoming order is a UserState order; a null data makes
            // the ?. comparison false.
            Action<IClientEvent, IdataModelCore> line = (e, data) => state |= data?.ConvertToIdataModel().dataReader.getModel().OrderType == OrderType.UserState;
            ConnectionResaults.getClass().NewMessageResault += line;
            // SendSleep puts the app into the background, so bob's message and his typing come in
            // while ann is asleep.
            Ui(() => Xamarin.Forms.Application.Current.SendSleep());
            Bob("hello", ("LANRIRA_TAP", "Open"), ("LANRIRA_TYPE", "hey"));
            // The notification line shows that the message arrived while the app was asleep.
            Harness.WaitShown("notify: new message from");
            Harness.Assert(() => state, 15000, "bob's state");
            ConnectionResaults.getClass().NewMessageResault -= line;
            Thread.Sleep(500); // the order is handled on a task of its own, after the line's event
            // After resume, the main page must show what came in while the app slept, with bob's
            // message as the chat's preview.
            Ui(() => Xamarin.Forms.Application.Current.SendResume());
            Harness.Assert(() => Chats(main).Any(c => c.LastMessage == "bob: hello "), 15000, "the chat");
        }

        [Fact]
        public void Find_users_needs_four_characters_leaves_out_who_blocked_the_user_and_starts_the_chat()
        {
            // Besides ann and bob, the server holds carl1 and carla; carla's BlockList of "2"
            // holds ann's id, so a search by ann must leave her out.
            Server(true, new Person { UserName = "carl1", isServer = true }, new Person { UserName = "carla", isServer = true, BlockList = "2" });
            var main = Start(annDir, "@ann");
            Ui(() => Find.Click(Find.ButtonByText(main, "Search User")));
            var find = (FindUserModel)Harness.WaitPage<FindUserViewModel>().BindingContext;
            bool refused = false;
            // Watches every order that reaches the front; an Allusers reply whose goodOrBad field
            // is "F" is the server's refusal.
            MessageProccess.FrontUpdate += o => refused |= o.OrderType == OrderType.Allusers && o.Order[OrderType.goodOrBad] == "F";
            Ui(() => { find.Username = "car"; find.Search.Execute(null); });
            // With three characters the page sets no message at all.
            Assert.Null(find.Message);
            var order = new OrderDataModel(OrderType.Allusers); // the page sends none: the server's own rule
            order.setData(OrderType.userId, "2");
            order.setData(OrderType.keyword, "car");
            // The order goes straight out on ann's link with the keyword "car", so the refusal has
            // to come from the server.
            ClientConnect.getClass().SendOrder(order);
            Harness.Assert(() => refused, 15000, "the refusal");
            Ui(() => { find.Username = "carl"; find.Search.Execute(null); });
            // "carl" matches both carl1 and carla, but carla blocked user 2, so only carl1 comes
            // back.
            Harness.Assert(() => find.peopleChat.Count > 0, 15000, "the users found");
            Assert.Equal(new[] { "carl1" }, find.peopleChat.Select(p => p.person.UserName));
            // 4 is carl1's server id, which the chat command takes; the last line shows the
            // contact was stored locally under that id.
            Ui(() => find.Chat.Execute(4));
            var chat = Harness.WaitPage<ChatViewModel>();
            Assert.Equal("carl1", Model(chat).User.person.UserName);
            Assert.Equal("carl1", new Person().readByserverid(4).UserName);
        }

        [Fact]
        public void A_message_reaches_bob_in_his_chat_and_its_mark_goes_sent_delivered_seen_in_order()
        {
            Server();
            Bob("hello", ("LANRIRA_TAP", "Open"));
            bob.WaitLine("page: ChatViewModel");
            var chat = OpenChat(Start(annDir, "@ann"), 3);
            // Bob's message arrives first, so the chat already holds a row before ann sends hers.
            Harness.Assert(() => Row(chat) == "hello", 20000, "bob's message");
            var marks = new List<string>();
            MessageAppModel hi = null;
            Ui(() =>
            {
                Model(chat).Message = "hi";
                Model(chat).Send.Execute(null);
                // After the new row: each mark the bubble shows, in order.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    // Omessages holds the newest row at index 0, here the one that Send just
                    // added.
                    hi = Model(chat).Omessages[0];
                    // A mark is added only when it differs from the last one, so change events for
                    // other properties add nothing.
                    hi.PropertyChanged += (s, e) => { if (marks.LastOrDefault() != hi.Delivery) marks.Add(hi.Delivery); };
                });
            });
            // This overload builds the message only if the wait fails, and then it lists the marks
            // seen so far.
            Harness.Assert(() => marks.Contains("Seen"), 20000, () => "seen, now " + string.Join(",", marks));
            // Sent, delivered, seen, none back (a bubble re-read after both marks shows Seen at once).
            Assert.Equal(new[] { "waiting", "Deliverd", "Seen" }.Where(marks.Contains), marks);
            Harness.Assert(() => Messages(bob).ContainsKey("hi"), 15000, "the message on bob's side");
            Ui(() => Model(chat).Back.Execute(null));
            var main = Harness.WaitPage<MainPageViewModel>();
            // The preview reads "me: hi (Seen)", and Single shows that the chat is listed once.
            Assert.Equal("me: hi (Seen)", Chats(main).Single().LastMessage);
        }

        [Fact]
        public void A_message_to_a_user_who_is_offline_waits_on_the_server_and_arrives_when_he_connects()
        {
            // With false, bob is not running yet; the later Bob() call starts him.
            var chat = Chat(false);
            Send(chat, "hi");
            // OnUi reads the row on the UI thread; Sent means the server holds the message but bob
            // has not yet received it.
            Harness.Assert(() => Harness.OnUi(() => Model(chat).Omessages.FirstOrDefault()?.deliveryType) == DeliveryType.Sent, 15000, "sent");
            Bob();
            Harness.Assert(() => Messages(bob).ContainsKey("hi"), 20000, "the message on bob's side");
            // Once bob's host holds the row, ann's mark moves on to Deliverd.
            Harness.Assert(() => Harness.OnUi(() => Model(chat).Omessages[0].deliveryType) == DeliveryType.Deliverd, 15000, "delivered");
        }

        [Fact]
        public void A_reply_quotes_the_message_on_both_sides_and_its_tap_scrolls_to_it()
        {
            Server();
            Bob("hello");
            var chat = OpenChat(Start(annDir, "@ann"), 3);
            Harness.Assert(() => Row(chat) == "hello", 20000, "bob's message");
            // The reply command and the later scroll both take this MessageCode.
            Guid hello = Model(chat).Omessages[0].MessageCode;
            Ui(() => Model(chat).replyCom.Execute(hello));
            // replyCom puts the quoted text into RepMes before anything is sent.
            Assert.Equal("hello", Model(chat).RepMes);
            Send(chat, "yes");
            Harness.Assert(() => Row(chat) == "yes", 15000, "the reply");
            var reply = Model(chat).Omessages[0];
            Assert.Equal("hello", reply.Reply);
            // ReplyMes is false again once the reply has been sent.
            Assert.False(Model(chat).ReplyMes);
            Harness.Assert(() => Messages(bob).Keys.Any(m => m.Contains("yes")), 15000, "the reply on bob's side");
            // Bob's row holds the reply as a single string; ReplyModel.toModel splits it into the
            // main text and the quoted text.
            var onBob = ReplyModel.toModel(Messages(bob).Keys.Single(m => m.Contains("yes")));
            Assert.Equal(("yes", "hello"), (onBob.MainMessage, onBob.RepMessage));
            Guid scrolled = Guid.Empty;
            var page = Model(chat).scrollTo;
            // The wrapper records the code that is asked for and still calls the page's own
            // scroll; RepClick with the reply's RepCode must ask for hello's MessageCode.
            Model(chat).scrollTo = code => { scrolled = code; page(code); };
            Ui(() => Model(chat).RepClick.Execute(reply.RepCode));
            Assert.Equal(hello, scrolled);
        }

        [Fact]
        public void Typing_in_bobs_chat_shows_in_anns_chat_header()
        {
            Server();
            var chat = OpenChat(Start(annDir, "@ann"), 3);
            Bob("hello", ("LANRIRA_TAP", "Open"), ("LANRIRA_TYPE", "hey"));
            // The "type: hey" line marks when bob's typing began; ann's header must show
            // "typing..." and then drop it.
            bob.WaitLine("type: hey");
            Harness.Assert(() => Model(chat).State == "typing...", 10000, "typing");
            Harness.Assert(() => Model(chat).State != "typing...", 10000, "typing ended");
        }

        [Fact]
        public void A_state_that_names_another_user_as_its_sender_is_not_relayed()
        {
            var chat = Chat(false);
            var order = new OrderDataModel(OrderType.UserState); // on ann's link, bob named as the one typing to her
            order.setData(OrderType.ByU, "3");
            order.setData(OrderType.ToU, "2");
            // The state travels as the text of the enum's number.
            order.setData(OrderType.UserState, ((int)UserState.isTyping).ToString());
            ClientConnect.getClass().SendOrder(order);
            // WaitFor is false if "typing..." never shows within 5 seconds, so the test passes
            // only if the server drops a state whose ByU is not ann.
            Assert.False(Harness.WaitFor(() => Model(chat).State == "typing...", 5000), "a typing that bob did not send");
        }

        [Fact]
        public void The_chat_header_shows_online_or_when_the_user_was_last_online()
        {
            var chat = Chat(true);
            // Chat(true) has bob running, so the header shows Online.
            Harness.Assert(() => Model(chat).State == "Online", 15000, "online");
            // Disposing bob's host takes him offline, and on reopening the chat the header must
            // show his last seen time.
            bob.Dispose();
            Ui(() => Model(chat).Back.Execute(null));
            chat = OpenChat(Harness.WaitPage<MainPageViewModel>(), 3);
            // Today's day, a dot, the short month name and a space, formatted in the current
            // culture.
            string now = DateTime.Now.ToString("dd.MMM ");
            Harness.Assert(() => Model(chat).State.StartsWith(now), 15000, () => "the last seen time, now " + Model(chat).State);
        }

        [Fact]
        public void A_message_from_an_unknown_user_makes_a_contact_that_gets_its_name()
        {
            // Server(false) is used in the tests where ann holds no usable contact for bob.
            Server(false);
            var main = Start(annDir, "@ann");
            Bob("hello");
            Harness.Assert(() => Chats(main).Any(c => c.person.UserName == "bob"), 20000, "the name");
            // The contact is stored under bob's server id, 3, with the name the server sent.
            Assert.Equal("bob", new Person().readByserverid(3).UserName);
        }

        [Fact]
        public void The_server_answers_on_after_a_question_on_a_user_it_does_not_hold()
        {
            Server();
            Start(annDir, "@ann");
            bool named = false;
            MessageProccess.FrontUpdate += o => named |= o.OrderType == OrderType.User;
            foreach (string id in new[] { "9", "3" }) // as a contact's name is asked for
            {
                var order = new OrderDataModel(OrderType.User);
                order.setData(OrderType.otherId, "2");
                order.setData(OrderType.userId, id);
                ClientConnect.getClass().SendOrder(order);
                // Id 9 is not a user on the server; the pause lets that question be handled before
                // the question on 3 follows.
                Thread.Sleep(1000);
            }
            // A User reply after the unknown id shows the server kept answering.
            Harness.Assert(() => named, 15000, "bob's name");
        }

        [Fact]
        public void A_placeholder_contact_is_named_on_connect()
        {
            Server(false);
            // A placeholder contact for id 3 is stored in ann's data before her app starts.
            Harness.InData(annDir, () => new Person().MakeFake(3).Wait());
            Start(annDir, "@ann");
            // The test does nothing after starting, so the connect alone has to fill in the name.
            Harness.Assert(() => new Person().readByserverid(3).UserName == "bob", 15000, "the name");
        }
    }
}
