/*
 * Runs calls, voice notes and notifications end to end between two clients. Ann's app in this
 * process acts through its pages, and bob's app in a child host acts through the settings it is
 * started with. Ann's side is checked through the lines HeadlessForms reported (WaitShown), the
 * current MainPage (WaitPage) and label texts. Bob's side is checked through his host's printed
 * lines (WaitLine) and his database rows. One test drives the server's CallRouting directly, with
 * no app.
 */
using CommunicationLib.Model;
using CommunicationLib.TCP;
using LanriRa.Libs.CallLog;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.ViewModels;
using System;
using System.Linq;
using System.Net;
using Xamarin.Forms;
using Xunit;
using XFHeadless;

namespace LanriRa.Tests
{
    /// <summary>
    /// Calls, voice notes and notifications between two signed-in clients through the server:
    /// ann here on her chat with bob, bob in a child host (LANRIRA_TAP taps his call page).
    /// </summary>
    public class CallTests : TwoClients
    {
        /// <summary>
        /// Taps the call button of the chat and returns the call page.
        /// </summary>
        static CallViewModel Call(ChatViewModel chat)
        {
            // The button is found by its exact text "📞". WaitPage then polls for up to 15 s until
            // MainPage is a CallViewModel, and throws on timeout.
            Ui(() => Find.Click(Find.ButtonByText(chat, "📞")));
            return Harness.WaitPage<CallViewModel>();
        }

        /// <summary>
        /// Reads the labels once, without waiting, so callers wrap it in Harness.Assert to poll
        /// until it holds.
        /// </summary>
        static bool Shows(Page page, Func<string, bool> text) => Find.All(page).OfType<Label>().Any(l => l.Text != null && text(l.Text));

        /// <summary>
        /// First throws if no button has this exact text with its own IsVisible set; the visibility
        /// of parent elements is not checked.
        /// </summary>
        static void Tap(Page page, string button) => Ui(() => Find.Click(Find.All(page).OfType<Button>().First(b => b.Text == button && b.IsVisible)));

        [Fact]
        public void A_call_rings_is_accepted_carries_audio_both_ways_and_ends_on_both_sides()
        {
            // The pair becomes an environment setting of bob's host, so a page there that shows
            // "Accept" has it tapped about a second later.
            var chat = Chat(true, ("LANRIRA_TAP", "Accept"));
            var call = Call(chat);
            bob.WaitLine("page: CallViewModel");
            Harness.WaitShown("speaker: call sound OnRinging.mp3");
            bob.WaitLine("tap: Accept");
            Harness.WaitShown("call audio: Start");
            // The stand-in's 320-byte frames, each after its sender's local port (5 digits).
            Harness.WaitShown("speaker: call audio 325 bytes");
            bob.WaitLine("speaker: call audio 325 bytes");
            // The text must be 00:00:ss and not 00:00:00, so at least one second has been counted.
            Harness.Assert(() => Shows(call, t => t.StartsWith("00:00:") && t != "00:00:00"), 15000, "the time counting");
            Tap(call, "End");
            Harness.WaitPage<ChatViewModel>();
            // By the end order: without it bob's audio would stop only after 10 silent reads of 1.3 s.
            bob.WaitLine("call audio: Stop", 8000);
            // With ?. and == true, a missing row counts as not there yet instead of throwing.
            Harness.Assert(() => Row(chat)?.StartsWith("OutgoingCall-00:00:") == true, 15000, "the call row");
        }

        [Fact]
        public void A_declined_call_ends_on_the_caller_and_stays_a_call_at_the_callee()
        {
            var chat = Chat(true, ("LANRIRA_TAP", "Decline"));
            Call(chat);
            bob.WaitLine("tap: Decline");
            Harness.WaitPage<ChatViewModel>();
            Harness.Assert(() => Row(chat) == "Unsuccess OutgoingCall", 15000, "the call row");
            Send(chat, "hi"); // after the caller's missed call update
            Harness.Assert(() => bob.Rows().Any(m => m.Message == "hi"), 15000, "the message after the call");
            // Passes only if the whole 5 s go by with no such row, so this step always takes at
            // least 5 s.
            Assert.False(Harness.WaitFor(() => bob.Rows().Any(m => m.Message == OrderType.UpdateChatinBackRecieve.ToString()), 5000), "the update stored as a message");
            Harness.Assert(() => bob.Rows().Any(m => m.mediaType == MediaType.AudioCall), 5000, "the callee's call row");
        }

        /// <summary>
        /// The server's router for two clients on other addresses, each seen on another port than
        /// its own (as behind a router): the audio goes both ways, and a declined call takes the
        /// route away. Each packet is taken as the server takes it (ConnectionSetup).
        /// </summary>
        [Fact]
        public void A_declined_call_takes_away_the_route_of_ports_learned_from_the_audio()
        {
            // The router is one shared instance, so the test removes the routes it made before it
            // ends.
            var router = CallRouting.getClass();
            var caller = new tcpClientModel { config = ConfigTCP.setConfig(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 41000)), Memory = 5000 };
            var callee = new tcpClientModel { config = ConfigTCP.setConfig(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 42000)), Memory = 6000 };
            // This tries a learned route first and falls back to the lookup by local port, in the
            // order the server uses.
            IPEndPoint Packet(string ip, int port, int localPort) =>
                router.findRoutDic(new IPEndPoint(IPAddress.Parse(ip), port)) ?? router.findRoutDicWithLocalPort(new IPEndPoint(IPAddress.Parse(ip), port), localPort);
            router.SetRoutDic(caller, callee);
            // These arrive from ports other than the configured 41000 and 42000, with local ports
            // equal to the clients' Memory values. From them the router learns each peer's seen
            // endpoint.
            Packet("127.0.0.2", 40000, 5000);
            Packet("127.0.0.3", 50000, 6000);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 50000), Packet("127.0.0.2", 40000, 5000));
            Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 40000), Packet("127.0.0.3", 50000, 6000));
            router.RemoveRoutDic(caller, callee);
            Assert.Null(Packet("127.0.0.2", 40000, 5000));
            Assert.Null(Packet("127.0.0.3", 50000, 6000));
        }

        [Fact]
        public void A_call_to_a_user_still_ringing_is_answered_busy()
        {
            // With no tap setting, bob's call page is never answered, so his side stays ringing.
            var chat = Chat(true);
            var ringing = Call(chat);
            Harness.WaitShown("speaker: call sound OnRinging.mp3");
            Tap(ringing, "End");
            Harness.WaitPage<ChatViewModel>();
            // The second call reaches bob while he is still ringing from the first, so it is
            // answered busy.
            var call = Call(chat);
            Harness.Assert(() => Shows(call, t => t == "User is busy!"), 15000, "busy");
            Harness.WaitShown("speaker: call sound Busy.mp3");
            Harness.WaitPage<ChatViewModel>();
            Harness.Assert(() => Row(chat) == "Unsuccess OutgoingCall: User was Oncall", 15000, "the call row");
        }

        [Fact]
        public void A_voice_note_reaches_a_user_who_was_offline_downloads_and_plays()
        {
            var chat = Chat(false);
            Ui(() => Find.Click(Find.ButtonByText(chat, "🎤")));
            Harness.Assert(() => Model(chat).isVoiceRec, 15000, "recording");
            // Stopping the recording runs Devices' RecFunc, which writes an 8000-byte generated
            // tone and sets VoiceLen.
            Ui(() => Find.Click(Find.ButtonByText(chat, "►")));
            Harness.WaitShown("microphone:");
            // Kept here because the same process later runs as bob, and his row must show this
            // length.
            string length = StateApp.VoiceLen;
            Harness.Assert(() => Harness.OnUi(() => Model(chat).Omessages.FirstOrDefault()?.deliveryType) == DeliveryType.Sent, 30000, "sent");
            // This process's app is stopped and restarted on a fresh folder seeded with bob's
            // saved page, so it takes bob's role.
            Harness.StopApp();
            string dir = Harness.NewDataDir();
            Harness.Seed(dir, bobPage);
            chat = OpenChat(Start(dir, "@bob"), 2);
            Harness.Assert(() => Find.ButtonByText(chat, "Download File") != null, 15000, "the voice note");
            Assert.Equal(length, Row(chat));
            Ui(() => Find.Click(Find.ButtonByText(chat, "Download File")));
            Harness.Assert(() => Find.ButtonByText(chat, "Play") != null, 30000, "downloaded");
            Ui(() => Find.Click(Find.ButtonByText(chat, "Play")));
            Harness.WaitShown("speaker: voice ");
        }

        [Fact]
        public void A_message_that_no_open_page_takes_is_notified()
        {
            // Bob's host reports sleep after each page it shows, so his open chat page does not
            // take the message and a notification is shown instead.
            var chat = Chat(true, ("LANRIRA_SLEEP", "1"));
            bob.WaitLine("app: asleep");
            Send(chat, "hi");
            bob.WaitLine("notify: new message from");
        }
    }
}
