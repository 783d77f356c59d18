/*
 * Moves file bytes over a TcpClient either raw or through a byte-shift cipher keyed by a passcode.
 * encCal folds the passcode into a shift of 0 to 255, MakeEnc adds it to each byte and MakeUnEnc
 * subtracts it. The TcpClient senders push offset-tagged FileModel chunks through sendData and
 * wait for the string reply recieveData writes: "T" accepts, "F<n>-" asks for a rewind to offset
 * n. The encrypting sender ends by appending the encrypted passcode, which isPassCodeRight checks
 * and the in-place WriteUnEcrly strips.
 */
using CommunicationLib.Parent;
using CommunicationLibNF.Model;
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CommunicationLibNF.ByteSpreater
{
    public class EncryptingByte
    {
        /// <summary>
        /// Limits BinaryFormatter to FileModel by full type name only, ignoring the assembly name;
        /// any other name throws SerializationException.
        /// </summary>
        private sealed class FileModelBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(FileModel).FullName)
                    return typeof(FileModel);
                throw new SerializationException("Unexpected type: " + typeName);
            }
        }

        /// <summary>
        /// Characters alternately subtract (c+1)*2 and add (c+1)*3, starting with subtraction, then
        /// the total becomes (rst+1)*2, made positive and reduced mod 256. For "ab": -196, then
        /// +297 gives 101, and (101+1)*2 = 204. An empty string gives 2.
        /// </summary>
        public static int encCal(string enc)
        {
            int rst = 0;
            var charcters = enc.ToCharArray();
            bool pm = false;
            foreach (var c in charcters)
            {
                if (pm)
                {
                    rst += (c + 1) * 3;
                }
                else
                {
                    rst -= (c + 1) * 2;
                }
                pm = !pm;
            }

            rst = (rst + 1) * 2;
            if (rst < 0)
                rst *= -1;
            if (rst > 255)
                rst %= 256;
            return rst;
        }

        public static byte[] MakeEnc(byte[] input, int len, int sum)
        {
            byte[] rst = new byte[len];

            for (int i = 0; i < len; i++)
            {
                int value = input[i] + sum;

                // With sum at most 255 one subtraction of 256 is enough: 100 + 204 = 304 becomes
                // 48.
                value = value > 255 ? value - 256 : value;

                rst[i] = (byte)value;
            }

            return rst;
        }

        /// <summary>
        /// Undoes MakeEnc by subtracting the same sum from each of the first len bytes.
        /// </summary>
        public static byte[] MakeUnEnc(byte[] input, int len, int sum)
        {
            byte[] rst = new byte[len];

            for (int i = 0; i < len; i++)
            {
                int value = input[i] - sum;

                value = value > 0 ? value + 256 : value;

                rst[i] = (byte)value;
            }

            return rst;
        }

        /// <summary>
        /// Blocks for the receiver's string reply, since ReceiveTimeout 0 means no read timeout. A
        /// reply containing "T" returns true; otherwise, unless last is set, a piece such as
        /// "F4096" sets offset to 4096 for the caller's rewind. Exceptions and other replies return
        /// false.
        /// </summary>
        static bool sendData(byte[] data, ref long offset, TcpClient tcpClient, bool last = false, int dt = 10)
        {
            tcpClient.ReceiveTimeout = 0;
            try
            {
                FileModel part = new FileModel() { data = data, offset = offset };
                var stream = tcpClient.GetStream();
                new ClassExporterCore<FileModel>(part) { }.writeObjOnStream(stream);
                var msg = (string)new BinaryFormatter() { Binder = new FileModelBinder() }.Deserialize(stream);
                if (!string.IsNullOrEmpty(msg))
                {
                    if (msg.Contains("T"))
                        return true;

                    if (!last)
                    {
                        foreach (var item in msg.Split('-'))
                        {
                            if (item.StartsWith("F"))
                            {
                                offset = long.Parse(item.Substring(1, item.Length - 1));
                                return false;
                            }
                        }

                    }
                }

            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Accepts a FileModel only when its offset equals the expected one, replying "T" and
        /// returning its data; a failed read or mismatch replies "F&lt;offset&gt;-" and returns
        /// null.
        /// </summary>
        static byte[] recieveData(long offset, int maxbuf, TcpClient tcpClient)
        {

            string msg = "F";
            var ns = tcpClient.GetStream();

            FileModel part = null;
            try
            {
                part = (FileModel)new BinaryFormatter() { Binder = new FileModelBinder() }.Deserialize(ns);
            }
            catch
            {
            }
            Thread.Sleep(10);
            if (part != null)
            {
                if (offset == part.offset)
                {
                    msg = "T";
                    new ClassExporterCore<string>(msg).writeObjOnStream(ns);
                    return part.data;
                }
            }
            msg = string.Format("F{0}-", offset);
            new ClassExporterCore<string>(msg).writeObjOnStream(ns);
            return null;
        }

        /// <summary>
        /// Sends fs raw from its current position; buf loses 1024 before sizing the buffer, and the
        /// chunk size starts at 2048.
        /// </summary>
        public static Task WriteUnEcrly(int buf, TcpClient client, Stream fs)
        {
            buf -= 1024;
            byte[] tmp = new byte[buf];

            int rlen = 0;
            int dt = 4;
            int minbf = 2048;
            int minbuf = minbf;
            long offset = fs.Position;
            return Task.Run(() =>
            {
                while (fs.Position < fs.Length && client.Connected)
                {
                    var started = System.DateTime.Now;

                    rlen = fs.Read(tmp, 0, minbuf);

                    byte[] chunk = new byte[rlen];
                    System.Array.Copy(tmp, chunk, rlen);

                    bool sent = sendData(chunk, ref offset, client, false, dt);
                    var elapsed = System.DateTime.Now.Subtract(started).TotalMilliseconds;
                    // Aims at about one second per round trip: 2048 bytes acknowledged in 250 ms
                    // gives 8192, floored at 2048 and capped at buf below.
                    minbuf = (int)((1000.0 / elapsed) * minbuf);
                    if (minbuf < minbf)
                        minbuf = minbf;
                    if (!sent)
                    {
                        // A rejected chunk rewinds fs to the offset the receiver named and halves
                        // the next chunk.
                        fs.Position = offset;
                        Thread.Sleep(50);
                        minbuf /= 2;
                    }
                    else
                        offset = fs.Position;
                    if (minbuf < buf)
                    {
                        dt = 10;
                    }
                    else
                    {
                        minbuf = buf;
                    }
                }

            });

        }

        /// <summary>
        /// Passes fs.Length as the expected offset, so writes must land at the end of fs to stay in
        /// step with the sender. Runs until the connection drops or an exception ends the task.
        /// </summary>
        public static Task RecieveUnEcrly(int buf, long Size, TcpClient client, Stream fs)
        {

            return Task.Run(() =>
            {
                while (client.Connected)
                {
                    try
                    {
                        byte[] data = recieveData(fs.Length, buf, client);

                        if (data != null)
                        {

                            fs.Write(data, 0, data.Length);
                        }
                    }
                    catch
                    {
                        return;
                    }
                }
            });

        }


        /// <summary>
        /// Same adaptive loop with a 256-byte floor, each chunk shifted by MakeEnc. At end of input
        /// the encrypted UTF-8 passcode goes out as a last chunk at the end offset, so the
        /// receiver's file ends with it.
        /// </summary>
        public static Task WriteEcrly(int buf, string enc, TcpClient client, Stream fs)
        {
            buf -= 1024;
            byte[] tmp = new byte[buf];

            int rlen = 0;
            int encSum = encCal(enc);
            int minbf = 256;
            int dt = 10;
            int minbuf = minbf;
            bool res = false;
            bool codeSended = false;
            long offset = fs.Position;
            return Task.Run(() =>
            {

                while (true)
                {
                    try
                    {
                        var started = System.DateTime.Now;
                        rlen = fs.Read(tmp, 0, minbuf);


                        if (rlen == 0)
                        {
                            codeSended = true;
                            byte[] passCode = Encoding.UTF8.GetBytes(enc);
                            res = sendData(MakeEnc(passCode, passCode.Length, encSum), ref offset, client, true, 1);
                        }
                        else
                            res = sendData(MakeEnc(tmp, rlen, encSum), ref offset, client, false, dt);

                        // If the trailer is rejected, fs stays at its end, so the next pass reads
                        // nothing and resends it.
                        if (res && codeSended)
                            return;

                        var elapsed = System.DateTime.Now.Subtract(started).TotalMilliseconds;
                        minbuf = (int)((1000.0 / elapsed) * minbuf);
                        if (minbuf < minbf)
                            minbuf = minbf;

                        if (!res)
                        {
                            fs.Position = offset;
                            Thread.Sleep(50);
                            minbuf /= 2;
                        }
                        else
                            offset = fs.Position;

                        if (minbuf < buf)
                        {
                            dt = 10;
                        }
                        else
                        {
                            minbuf = buf;
                        }
                    }
                    catch
                    {
                        return;
                    }
                }

            });

        }

        /// <summary>
        /// Encrypts fs into ns with no trailer or acknowledgements, closing both streams at end of
        /// input or on any exception.
        /// </summary>
        public static Task WriteEcrly(int buf, string enc, Stream ns, Stream fs)
        {
            byte[] tmp = new byte[buf];

            int rlen = 0;
            int encSum = encCal(enc);
            return Task.Run(() =>
            {

                while (true)
                {
                    try
                    {
                        rlen = fs.Read(tmp, 0, buf);
                        if (rlen == 0)
                        {
                            break;
                        }

                        MemoryStream encrypted = new MemoryStream(MakeEnc(tmp, rlen, encSum));

                        encrypted.CopyTo(ns, buf);
                        Thread.Sleep(5);
                    }
                    catch { break; }
                }
                ns.Close();
                fs.Close();
            });

        }

        /// <summary>
        /// Decrypts fs into ns buffer by buffer and closes both streams when done or on error.
        /// </summary>
        public static Task WriteUnEcrly(int buf, string enc, Stream ns, Stream fs)
        {
            byte[] tmp = new byte[buf];

            int rlen = 0;
            int encSum = encCal(enc);
            return Task.Run(() =>
            {

                while (true)
                {
                    try
                    {
                        rlen = fs.Read(tmp, 0, buf);

                        if (rlen == 0)
                        {
                            break;
                        }

                        MemoryStream decrypted = new MemoryStream(MakeUnEnc(tmp, rlen, encSum));

                        decrypted.CopyTo(ns, buf);
                        Thread.Sleep(5);
                    }
                    catch { break; }
                }
                ns.Close();
                fs.Close();
            });
        }

        /// <summary>
        /// A wrong passcode closes fs and returns null instead of a Task, so callers must check for
        /// null.
        /// </summary>
        public static Task WriteUnEcrly(int buf, string enc, Stream fs)
        {
            if (!isPassCodeRight(fs, enc))
            {
                fs.Close();
                return null;
            }
            byte[] tmp = new byte[buf];

            int rlen = 0;
            int encSum = encCal(enc);
            long offset = 0;
            // isPassCodeRight left the position at the trailer, so it goes back to the start.
            fs.Position = offset;
            return Task.Run(() =>
            {

                while (true)
                {
                    try
                    {
                        if (offset == fs.Length)
                        {
                            break;
                        }
                        rlen = fs.Read(tmp, 0, buf);
                        // Seeking back to where the read began makes the decrypted bytes overwrite
                        // their encrypted source.
                        fs.Position = offset;
                        byte[] data = MakeUnEnc(tmp, rlen, encSum);
                        fs.Write(data, 0, data.Length);

                        offset = fs.Position;
                        Thread.Sleep(5);
                    }
                    catch { break; }
                }
                // The trailer was decrypted with the rest; shortening by the passcode's UTF-8 byte
                // count removes it.
                fs.SetLength(fs.Length - Encoding.UTF8.GetByteCount(enc));

                fs.Close();
            });

        }

        /// <summary>
        /// Decrypts the last UTF-8-byte-count bytes of fs with the passcode's own shift and
        /// compares them to the passcode; any exception yields false.
        /// </summary>
        public static bool isPassCodeRight(Stream fs, string passCode)
        {
            try
            {
                // The passcode is stored at the end as its UTF-8 bytes.
                byte[] data = new byte[Encoding.UTF8.GetByteCount(passCode)];
                fs.Position = fs.Length - data.Length;

                int encSum = encCal(passCode);

                fs.Read(data, 0, data.Length);

                var unEncd = EncryptingByte.MakeUnEnc(data, data.Length, encSum);
                var stored = Encoding.UTF8.GetString(unEncd);

                return stored == passCode;
            }
            catch { }
            return false;
        }

    }
}
