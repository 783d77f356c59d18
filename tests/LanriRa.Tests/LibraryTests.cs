/*
 * Exercises the communication library directly over 127.0.0.1. connect() sets up one listener and
 * one client in this process, and records what the server side receives in serverGot and its
 * null-message drops in serverDropped. Tests send orders, logged messages and files through the
 * singletons TCPclientConnect, TCPListener and Log. The event handlers they add are always removed
 * in finally, because those singletons outlive each test. Further tests cover packet framing,
 * refusal of foreign payload types, and a UDP round trip. The assembly attribute turns off
 * parallel runs, so no two tests in this assembly share the singletons at once.
 */
using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using CommunicationLib.UDP;
using CommunicationLibNF.ByteSpreater;
using CommunicationLibNF.UDP;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanriRa.Tests
{
    /// <summary>
    /// The library's own rules over 127.0.0.1: one listener and one client in this process.
    /// </summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// The same client singleton serves both the client side and the accepted server side.
        /// </summary>
        readonly ITCPclient tcp = TCPclientConnect.getClientClass();
        /// <summary>
        /// Filled from the server side's receive callback; BlockingCollection lets tests wait with
        /// a timeout instead of sleeping.
        /// </summary>
        readonly BlockingCollection<IdataModelCore> serverGot = new BlockingCollection<IdataModelCore>();
        readonly BlockingCollection<bool> serverDropped = new BlockingCollection<bool>();
        ITCPListenerModel listener;
        /// <summary>
        /// Both are assigned by connect(); serverSide is set on the listener's accept callback, not
        /// on the test thread.
        /// </summary>
        ITCPClientModel serverSide, client;

        /// <summary>
        /// A free port below the range that the system gives to outgoing links (32768 and up), so
        /// that no link takes it before a host listens on it.
        /// </summary>
        public static int FreePort()
        {
            while (true)
            {
                // Next(20000, 32000) yields 20000 to 31999, below the range the system hands out
                // to outgoing links.
                int port = Random.Shared.Next(20000, 32000);
                try
                {
                    // Binding and releasing the port shows that nobody listens on it right now; a
                    // SocketException means it is taken, and the loop tries another.
                    var l = new TcpListener(IPAddress.Loopback, port);
                    l.Start();
                    l.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        async Task connect()
        {
            int port = FreePort();
            var accepted = new ManualResetEventSlim();
            listener = TCPListener.getListenerClass().setNewListener(ConfigTCP.setConfig("127.0.0.1", port));
            Assert.True(TCPListener.getListenerClass().startListen(listener, (s, e) =>
            {
                // The accepted socket becomes the library's client model. A null payload means the
                // link dropped; anything else is a received message.
                serverSide = tcp.setClientwithClient((TcpClient)s, (d, ev) =>
                {
                    if (d == null) serverDropped.Add(true); else serverGot.Add((IdataModelCore)d);
                });
                // Set only after serverSide has been assigned, so tests never read it as null.
                accepted.Set();
            }));
            // ConnectionType.File is chosen so that the test can check it arrives at the peer.
            client = tcp.setClientwithConfig(ConfigTCP.setConfig("127.0.0.1", port, eventType.Client, ConnectionType.File));
            Assert.True(await tcp.Connect(client, (d, e) => { }));
            // Connect returning does not mean the accept callback has run; this wait covers that.
            Assert.True(accepted.Wait(5000));
        }

        static bool waitFor(Func<bool> cond, int ms = 10000)
        {
            // Polls every 20 ms, and checks once more after the deadline so a late success still
            // counts.
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!cond() && DateTime.Now < until) Thread.Sleep(20);
            return cond();
        }

        public void Dispose()
        {
            // Closes both ends and the listener, so the next test's singletons start with no link
            // of this one.
            tcp.Disconnect(client);
            tcp.Disconnect(serverSide);
            if (listener != null) TCPListener.getListenerClass().stopListen(listener);
        }

        [Fact]
        public async Task An_order_arrives_with_its_keys_and_the_connection_info_marks_the_peer()
        {
            await connect();
            var order = new OrderDataModel(OrderType.Message);
            order.setData(OrderType.textMessage, "hello");
            order.setData(OrderType.userTo, "7");
            // The order travels as bytes tagged as the Order data type.
            Assert.True(tcp.sendMessage(client, order.ClassExporter.getDataModelByte(dataType.Order)));

            Assert.True(serverGot.TryTake(out var got, 5000));
            // The received core is converted and read back into an order model with its keys.
            IOrderModelReturn model = got.ConvertToIdataModel().dataReader.getModel();
            Assert.Equal(OrderType.Message, model.OrderType);
            Assert.Equal("hello", model.Order[OrderType.textMessage]);
            Assert.Equal("7", model.Order[OrderType.userTo]);
            // ConnectionInfo came first: the server side knows the peer's code, link type and port.
            Assert.Equal(tcp.ConnectionCode, serverSide.ConnectionCode);
            Assert.Equal(ConnectionType.File, serverSide.config.ConnectionType);
            // The server side's Memory holds the port of the client's local end, as this assertion
            // expects.
            Assert.Equal(((IPEndPoint)client.tcpClient.Client.LocalEndPoint).Port, serverSide.Memory);
        }

        [Fact]
        public async Task A_logged_message_is_acknowledged_once_and_its_log_completes()
        {
            await connect();
            var done = new BlockingCollection<ILogModel<OrderDataModel>>();
            Guid code = Guid.NewGuid();
            // Log events fire for every link, so only this code from the client side counts.
            Action<object, ILogModel<OrderDataModel>> onLog = (s, l) => { if (l.Data.Code == code && s == client) done.Add(l); };
            Log.Getlogclass().Event.LogUpdate += onLog;
            try
            {
                var data = new OrderDataModel(OrderType.Message).ClassExporter.getDataModelByte(dataType.Order);
                // A fixed code makes the resend below recognisable as a repeat; ForceLog makes the
                // send logged.
                data.Code = code;
                data.ForceLog = true;
                Assert.True(tcp.sendMessage(client, data));
                Assert.True(done.TryTake(out var log, 5000));
                Assert.Equal(LogState.Done, log.State);
                // ParseExact throws, failing the test, unless the receiver stamped the time in
                // this exact format.
                DateTime.ParseExact(log.readData(true).getModel().Order[OrderType.RecieveTime], "yyyy-MM-dd HH:mm:ss.ff", null);
                // A repeat is acknowledged again but reaches the application only once.
                Assert.True(tcp.sendMessage(client, data));
                Assert.True(done.TryTake(out _, 5000));
                // The first delivery must arrive, and nothing more may come within 500 ms.
                Assert.True(serverGot.TryTake(out _, 1000));
                Assert.False(serverGot.TryTake(out _, 500));
            }
            finally { Log.Getlogclass().Event.LogUpdate -= onLog; }
        }

        [Fact]
        public async Task Closing_one_side_raises_the_null_message_on_the_other()
        {
            await connect();
            tcp.Disconnect(client);
            // The server side gets the null message after the client closes its end.
            Assert.True(serverDropped.TryTake(out _, 5000));
            // The dropped server side must also leave the client list, which may take a moment.
            Assert.True(waitFor(() => !tcp.getClients().Contains(serverSide)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task An_announced_file_arrives_whole_and_resumes_from_a_partial_copy(bool partial)
        {
            await connect();
            string dir = Directory.CreateTempSubdirectory().FullName;
            // i * 7 % 251 repeats every 251 bytes (i = 36 gives 252 % 251 = 1), so data resumed at
            // a wrong offset would not match.
            byte[] body = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 251)).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "source.bin"), body);
            string target = Path.Combine(dir, "copy.bin");
            // With partial set, the first 120000 bytes are already there, and the transfer must
            // resume after them.
            if (partial) File.WriteAllBytes(target, body.Take(120000).ToArray());
            SendFile(dir, target, body.Length);
            Assert.Equal(body, File.ReadAllBytes(target));
        }

        /// <summary>
        /// Announces source.bin of dir from the client; the server side saves it as target, and
        /// the call returns once it has arrived.
        /// </summary>
        void SendFile(string dir, string target, long length, string passCode = "")
        {
            Guid code = Guid.NewGuid();
            var received = new ManualResetEventSlim();
            Action<object, ILogModel<OrderDataModel>> onAnnounce = (s, l) =>
            {
                // When the server side logs the announcement as FilePrepairing, the handler gives
                // it the target path; that starts the receive.
                if (s == serverSide && l.State == LogState.FilePrepairing && l.Data.Code == code)
                    Log.Getlogclass().SaveFile(target, code, serverSide);
            };
            Action<object, IlogFileModel<OrderDataModel>> onFile = (s, l) =>
            {
                // Done from the server side means the whole file has arrived.
                if (s == serverSide && l.State == LogState.Done) received.Set();
            };
            ILog log = Log.Getlogclass();
            log.Event.LogUpdate += onAnnounce;
            log.Event.LogFileUpdate += onFile;
            try
            {
                // With the default empty passCode the copy arrives plain, as the first file test
                // checks.
                log.preparingFile(client, FileType.File, Path.Combine(dir, "source.bin"), "", length, code, passCode);
                Assert.True(received.Wait(30000));
            }
            finally
            {
                log.Event.LogUpdate -= onAnnounce;
                log.Event.LogFileUpdate -= onFile;
            }
        }

        [Fact]
        public async Task A_file_locked_with_a_passcode_of_any_letters_arrives_and_unlocks_with_it()
        {
            await connect();
            // A passcode with non-ASCII letters, to check that locking and unlocking agree on its
            // bytes.
            string dir = Directory.CreateTempSubdirectory().FullName, passCode = "Åsa-ключ";
            byte[] body = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 % 251)).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "source.bin"), body);
            SendFile(dir, Path.Combine(dir, "copy.bin"), body.Length, passCode);
            // A locked file is saved under the target name plus the lockformat suffix.
            string locked = Path.Combine(dir, "copy.bin" + StaticValues.lockformat);
            // Unlocks in place through a read-write stream with a 65536-byte (1 << 16) buffer.
            Task unlocking = EncryptingByte.WriteUnEcrly(1 << 16, passCode, new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            Assert.NotNull(unlocking);
            await unlocking;
            // After the unlock, the locked file holds the original bytes.
            Assert.Equal(body, File.ReadAllBytes(locked));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task A_transfer_canceled_on_either_side_is_logged_canceled_there(bool atSender)
        {
            await connect();
            string dir = Directory.CreateTempSubdirectory().FullName;
            // 40000000 zero bytes, so the body is still in transit when the cancel fires.
            File.WriteAllBytes(Path.Combine(dir, "source.bin"), new byte[40000000]);
            Guid code = Guid.NewGuid();
            // atSender picks which end cancels and must then log Canceled.
            ITCPClientModel side = atSender ? client : serverSide;
            var canceled = new ManualResetEventSlim();
            Action<object, ILogModel<OrderDataModel>> onAnnounce = (s, l) =>
            {
                if (s == serverSide && l.State == LogState.FilePrepairing && l.Data.Code == code)
                    Log.Getlogclass().SaveFile(Path.Combine(dir, "copy.bin"), code, serverSide);
            };
            Action<object, IlogFileModel<OrderDataModel>> onFile = (s, l) =>
            {
                // Only file events of the chosen side count.
                if (s != side) return;
                if (l.State == LogState.Canceled) canceled.Set();
                else if (side.Memory == CommunicationLib.TransferMemory.Transfering) side.cancellation.Cancel(); // the body is under way
            };
            ILog log = Log.Getlogclass();
            log.Event.LogUpdate += onAnnounce;
            log.Event.LogFileUpdate += onFile;
            try
            {
                log.preparingFile(client, FileType.File, Path.Combine(dir, "source.bin"), "", 40000000, code);
                Assert.True(canceled.Wait(30000));
            }
            finally
            {
                log.Event.LogUpdate -= onAnnounce;
                log.Event.LogFileUpdate -= onFile;
                // The temporary folder and its 40 MB source are removed even when the wait fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task Connecting_all_clients_waits_for_them_and_stopping_all_listeners_stops_each()
        {
            // Two listeners on separate free ports, created but not yet listening.
            var listeners = new[] { FreePort(), FreePort() }.Select(p => TCPListener.getListenerClass().setNewListener(ConfigTCP.setConfig("127.0.0.1", p))).ToList();
            // Each client is only configured here; ConnectAll connects all of them.
            var clients = listeners.Select(l => tcp.setClientwithConfig(ConfigTCP.setConfig("127.0.0.1", l.config.port, eventType.Client, ConnectionType.File))).ToList();
            try
            {
                listeners.ForEach(l => Assert.True(TCPListener.getListenerClass().startListen(l, (s, e) => { })));
                // Each result that ConnectAll returns must be true.
                Assert.All(tcp.ConnectAll((d, e) => { }), Assert.True);
                Assert.All(clients, c => Assert.True(c.isConnected));
                TCPListener.getListenerClass().stopListenAll();
                // stopListenAll must clear isListen on every listener.
                Assert.All(listeners, l => Assert.False(l.isListen));
            }
            finally { clients.ForEach(c => tcp.Disconnect(c)); listeners.ForEach(l => TCPListener.getListenerClass().stopListen(l)); }
        }

        [Fact]
        public void Framing_keeps_a_packet_split_across_reads_and_seeks_the_start_only_within_the_length()
        {
            // Packets start with byte 1 and end with byte 2.
            byte[] start = { 1 }, end = { 2 };
            // One read holds a whole packet (1, 10, 11, 2) and the start of the next (1, 20).
            var source = new List<byte[]> { new byte[] { 1, 10, 11, 2, 1, 20 } };
            // The packet comes back without its end byte, and the unfinished tail stays in source
            // through ref.
            Assert.Equal(new[] { new byte[] { 1, 10, 11 } }, Spreate.getPacks(ref source, start, end, true));
            source.Add(new byte[] { 21, 2 });
            // The second read completes the tail into one packet.
            Assert.Equal(new[] { new byte[] { 1, 20, 21 } }, Spreate.getPacks(ref source, start, end, true));
            // A reused buffer: only its first two bytes are this read's, and they hold no start.
            Assert.Null(Spreate.LocateByte(new byte[] { 5, 6, 1, 8 }, 2, start, false));
        }

        [Serializable]
        public class Note { public string Text = "hi"; }

        [Fact]
        public void A_payload_of_a_type_outside_the_protocol_is_refused()
        {
            // Serializes a type that the protocol does not know.
            byte[] bytes = new ClassExporterCore<Note>(new Note()).getByte();
            // Decoding refuses it with null instead of returning an object.
            Assert.Null(DataModelImporterCore<object>.setWithByte(bytes, bytes.Length));
        }

        [Fact]
        public void A_datagram_goes_round_and_a_silent_socket_reports_empty_then_null()
        {
            var udp = UDPConnection.getClientClass();
            int pa = FreePort(), pb = FreePort();
            var a = udp.setClientwithConfig(ConfigUDP.setConfig("127.0.0.1", pb), pa);
            // Each socket sends to the other's port.
            var b = udp.setClientwithConfig(ConfigUDP.setConfig("127.0.0.1", pa), pb);
            var atA = new BlockingCollection<byte[]>();
            var atB = new BlockingCollection<byte[]>();
            try
            {
                // a's callback turns a null read into the marker { 255 }, so the test can tell
                // null from an empty read.
                udp.Start(a, (d, e) => atA.Add((byte[])d ?? new byte[] { 255 }), 3, 1000);
                // b echoes each non-empty datagram, reversed, to the sender's endpoint.
                udp.Start(b, (d, e) => { if (d is byte[] x && x.Length > 0) udp.sendMessage(b, x.Reverse().ToArray(), e.From.EndPoint); }, 100, 0);
                udp.sendMessage(a, new byte[] { 1, 2, 3 });
                byte[] back;
                do Assert.True(atA.TryTake(out back, 3000)); while (back.Length == 0); // a slow machine may time a read out before the reply
                Assert.Equal(new byte[] { 3, 2, 1 }, back);
                // After the reply a hears nothing more, so it reports an empty read.
                Assert.True(atA.TryTake(out var empty, 3000));
                Assert.Empty(empty);
                Assert.True(atA.TryTake(out _, 3000));
                // The last report is null, seen here as the { 255 } marker.
                Assert.True(atA.TryTake(out var last, 3000));
                Assert.Equal(new byte[] { 255 }, last);
                // After reporting null, a stops running by itself.
                Assert.True(waitFor(() => !a.isRuning));
            }
            finally { udp.Stop(a); udp.Stop(b); }
        }
    }
}
