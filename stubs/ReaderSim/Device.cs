// Stand-in for an RFID reader device: an ARM7 mainboard carrying a UHF module (or, with Board = "serial",
// a bare module behind a serial-to-TCP adapter). No reader can be had here, so this plays the device on a
// loopback address, TCP port 8080, the way the SDK speaks to it (../../shared/DEVICE.md). It is not the SDK.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ReaderSim
{
    /// <summary>
    /// A failed module command: the reply carries this status word.
    /// </summary>
    public class SimError : Exception
    {
        public readonly ushort Status;
        public SimError(ushort status) : base("status " + status.ToString("X4")) { Status = status; }
    }

    /// <summary>
    /// The device: its state, shared by every connection, and its listener.
    /// </summary>
    public partial class Device : IDisposable
    {
        public const ushort NoTagsFound = 0x0400, InvalidParameter = 0x0105, Unimplemented = 0x0101, MemoryLocked = 0x0424,
            WrongKillPassword = 0x040C;
        static readonly byte[] Signature = Encoding.ASCII.GetBytes("Moduletech");

        /// <summary>"arm7": an ARM7 mainboard; "serial": a module behind a serial adapter, silent on the board's commands.</summary>
        public string Board = "arm7";
        /// <summary>Module model byte of the version reply (00 = M5e).</summary>
        public byte Model = 0x00;
        /// <summary>Antenna ports: 1, 2, 4, 8, 16 or 32.</summary>
        public int Ports = 2;
        public readonly List<SimTag> Tags = new List<SimTag>();
        /// <summary>GPI levels, bit 0 = GPI1.</summary>
        public byte Gpi;
        public readonly bool[] Gpo = new bool[6];
        /// <summary>Bytes of the ARM7 board's custom parameter block (IOGET 01/02); Start puts the board's
        /// address in it (mask 255.255.255.0, gateway .1), region NA, no antennas, hop table or user params.</summary>
        public byte[] A7Block = new byte[48];

        internal readonly object Lock = new object();
        internal readonly Dictionary<byte, Func<Session, byte[], byte[]>> Ops = new Dictionary<byte, Func<Session, byte[], byte[]>>();
        internal readonly Dictionary<byte, Func<Session, byte[], byte[]>> Subs = new Dictionary<byte, Func<Session, byte[], byte[]>>();
        /// <summary>Settings behind vendor sub-code 0x40, by their own code (args[0]).</summary>
        internal readonly Dictionary<byte, Func<Session, byte[], byte[]>> Sub40 = new Dictionary<byte, Func<Session, byte[], byte[]>>();
        internal readonly Dictionary<string, Func<Session, byte[], byte[]>> Ascii = new Dictionary<string, Func<Session, byte[], byte[]>>();
        internal readonly Dictionary<string, Func<List<byte>, int>> AsciiLength = new Dictionary<string, Func<List<byte>, int>>();

        private TcpListener listener;
        private readonly List<Session> sessions = new List<Session>();

        /// <summary>Connections open now.</summary>
        public int Connections
        {
            get { lock (sessions) return sessions.Count; }
        }

        public Device(IEnumerable<string> epcs = null)
        {
            if (epcs == null)
                epcs = new[] { "E20000000000000000000001", "E20000000000000000000002", "E20000000000000000000003" };
            foreach (string epc in epcs)
                Tags.Add(new SimTag(Convert.FromHexString(epc), Tags.Count));
            Subs[0x40] = (s, a) =>
            {
                Func<Session, byte[], byte[]> h;
                if (a.Length == 0 || !Sub40.TryGetValue(a[0], out h))
                    throw new SimError(Unimplemented);
                return h(s, a);
            };
            RegisterModule();
            RegisterBoard();
            RegisterStreaming();
            RegisterTagOps();
            RegisterParams();
            RegisterStorage();
            RegisterCalibration();
            RegisterFirmware();
            RegisterSerial();
        }

        partial void RegisterStreaming();
        partial void RegisterTagOps();
        partial void RegisterParams();
        partial void RegisterStorage();
        partial void RegisterCalibration();
        partial void RegisterFirmware();
        partial void RegisterSerial();

        public void Start(string ip, int port = 8080)
        {
            byte[] addr = IPAddress.Parse(ip).GetAddressBytes();
            Concat(addr, new byte[] { 255, 255, 255, 0 }, addr[..3], new byte[] { 1, 0x02, 0, 0, 0, 0, addr[3] }).CopyTo(A7Block, 0);
            A7Block[45] = 0x01;
            listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (sessions)
                foreach (Session s in sessions.ToArray())
                    s.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        internal void Closed(Session s)
        {
            lock (sessions)
                sessions.Remove(s);
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Session s = new Session(this, listener.AcceptSocket());
                    lock (sessions)
                        sessions.Add(s);
                    new Thread(s.Run) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        #region frames
        /// <summary>
        /// CRC-16 of the module's frames: poly 0x1021, init 0xFFFF, over every byte after the FF header.
        /// </summary>
        public static ushort Crc(IList<byte> bytes, int off, int count)
        {
            int crc = 0xFFFF;
            for (int i = off; i < off + count; i++)
                for (int bit = 7; bit >= 0; bit--)
                {
                    int top = crc >> 15;
                    crc = ((crc << 1) & 0xFFFF) | ((bytes[i] >> bit) & 1);
                    if (top != 0)
                        crc ^= 0x1021;
                }
            return (ushort)crc;
        }

        /// <summary>
        /// A reply frame: FF N OP status data CRC.
        /// </summary>
        public static byte[] Reply(byte op, byte[] data, ushort status = 0)
        {
            List<byte> f = new List<byte> { 0xFF, (byte)data.Length, op, (byte)(status >> 8), (byte)status };
            f.AddRange(data);
            ushort crc = Crc(f, 1, f.Count - 1);
            f.Add((byte)(crc >> 8));
            f.Add((byte)crc);
            return f.ToArray();
        }

        /// <summary>
        /// A vendor-envelope reply: "Moduletech" AA SUB and the reply's own bytes.
        /// </summary>
        public static byte[] VendorReply(byte sub, byte[] args)
        {
            List<byte> d = new List<byte>(Signature) { 0xAA, sub };
            d.AddRange(args);
            return Reply(0xAA, d.ToArray());
        }

        public static ushort U16(byte[] b, int off)
        {
            return (ushort)((b[off] << 8) | b[off + 1]);
        }

        public static uint U32(byte[] b, int off)
        {
            return ((uint)U16(b, off) << 16) | U16(b, off + 2);
        }

        public static byte[] BE16(int v)
        {
            return new[] { (byte)(v >> 8), (byte)v };
        }

        public static byte[] BE32(uint v)
        {
            return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>
        /// Answers one frame; a handler's SimError, or an opcode nobody handles, gives a status-only reply.
        /// </summary>
        internal byte[] HandleFrame(Session s, byte[] frame)
        {
            byte op = frame[2];
            byte[] payload = new byte[frame[1]];
            Array.Copy(frame, 3, payload, 0, payload.Length);
            try
            {
                lock (Lock)
                {
                    if (op == 0xAA)
                        return HandleVendor(s, payload);
                    Func<Session, byte[], byte[]> h;
                    if (!Ops.TryGetValue(op, out h))
                        throw new SimError(Unimplemented);
                    return h(s, payload);
                }
            }
            catch (SimError e)
            {
                return Reply(op, new byte[0], e.Status);
            }
        }

        /// <summary>
        /// The 0xAA envelope: signature ("Moduletech", or the 8-byte "Lanmebex"), AA, SUB, args, sub-CRC, BB.
        /// </summary>
        private byte[] HandleVendor(Session s, byte[] payload)
        {
            int mark = Encoding.ASCII.GetString(payload, 0, Math.Min(10, payload.Length)) == "Moduletech" ? 10 : 8;
            if (payload.Length < mark + 2 || payload[mark] != 0xAA)
                throw new SimError(InvalidParameter);
            byte sub = payload[mark + 1];
            int end = payload.Length >= mark + 4 && payload[payload.Length - 1] == 0xBB ? payload.Length - 2 : payload.Length;
            byte[] args = new byte[Math.Max(0, end - mark - 2)];
            Array.Copy(payload, mark + 2, args, 0, args.Length);
            Func<Session, byte[], byte[]> h;
            if (!Subs.TryGetValue(sub, out h))
                throw new SimError(Unimplemented);
            byte[] r = h(s, args);
            return r == null ? null : VendorReply(sub, r);
        }
        #endregion

        #region tag selection
        /// <summary>
        /// Reads the option's password and mask from a request, as m5eCommands writes them: option low bits
        /// 0 = none, 5 = password, 1 = password + EPC mask, 2/3/4 = password + TID/USER/EPC mask.
        /// </summary>
        internal static Select ReadSelect(byte option, byte[] p, ref int pos)
        {
            Select sel = new Select();
            int kind = option & 7;
            if (kind == 0)
                return sel;
            sel.Password = U32(p, pos);
            pos += 4;
            if (kind == 5 || kind > 5)
                return sel;
            if (kind == 1)
            {
                sel.Bank = 1;
                sel.BitAddr = 32;
            }
            else
            {
                sel.Bank = kind == 2 ? 2 : kind == 3 ? 3 : 1;
                sel.BitAddr = U32(p, pos);
                pos += 4;
            }
            if ((option & 0x20) != 0)
            {
                sel.BitLen = U16(p, pos);
                pos += 2;
            }
            else
                sel.BitLen = p[pos++];
            sel.Data = new byte[(sel.BitLen + 7) / 8];
            Array.Copy(p, pos, sel.Data, 0, sel.Data.Length);
            pos += sel.Data.Length;
            sel.Invert = (option & 0x08) != 0;
            return sel;
        }

        /// <summary>
        /// The first live tag the selection matches; no tag gives NO_TAGS_FOUND.
        /// </summary>
        internal SimTag Target(Select sel)
        {
            foreach (SimTag t in Tags)
                if (!t.Killed && sel.Matches(t))
                    return t;
            throw new SimError(NoTagsFound);
        }
        #endregion
    }

    /// <summary>
    /// A mask on a tag's memory bank (bit address and length), with the access password sent beside it.
    /// </summary>
    public class Select
    {
        public uint Password;
        public int Bank = -1;
        public uint BitAddr;
        public int BitLen;
        public byte[] Data;
        public bool Invert;

        public bool Matches(SimTag t)
        {
            if (Bank < 0)
                return true;
            ushort[] bank = t.Bank(Bank);
            bool match = true;
            for (int i = 0; i < BitLen && match; i++)
            {
                long bit = BitAddr + i;
                if (bit / 16 >= bank.Length)
                    match = false;
                else
                {
                    int tagBit = (bank[bit / 16] >> (15 - (int)(bit % 16))) & 1;
                    int maskBit = (Data[i / 8] >> (7 - i % 8)) & 1;
                    match = tagBit == maskBit;
                }
            }
            return match != Invert;
        }
    }

    /// <summary>
    /// One connection. It splits the byte stream into module frames (FF ...) and, on an ARM7 board, the
    /// board's ASCII commands, and writes each reply in one piece.
    /// </summary>
    internal class Session
    {
        internal readonly Device Dev;
        private readonly Socket sock;
        private readonly object sendLock = new object();
        private readonly List<byte> buf = new List<byte>();

        internal Session(Device dev, Socket sock)
        {
            Dev = dev;
            this.sock = sock;
            sock.NoDelay = true;
        }

        internal void Close()
        {
            try { sock.Close(); } catch (Exception) { }
        }

        internal void Send(byte[] data)
        {
            if (data == null)
                return;
            lock (sendLock)
                sock.Send(data);
        }

        /// <summary>
        /// Receives into the buffer; false when nothing came within timeoutMs.
        /// </summary>
        private bool Receive(int timeoutMs)
        {
            byte[] tmp = new byte[4096];
            sock.ReceiveTimeout = timeoutMs;
            try
            {
                int n = sock.Receive(tmp);
                if (n == 0)
                    throw new ObjectDisposedException("connection");
                for (int i = 0; i < n; i++)
                    buf.Add(tmp[i]);
                return true;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
            {
                return false;
            }
        }

        internal void Run()
        {
            try
            {
                while (true)
                {
                    int need = Step();
                    if (need == 0)
                        continue;
                    bool plainIoget = buf.Count == 5 && Encoding.ASCII.GetString(buf.ToArray()) == "IOGET";
                    if (!Receive(buf.Count == 0 ? 0 : plainIoget ? 30 : 200))
                    {
                        if (plainIoget)
                            Answer("IOGET", 5);
                        else
                            buf.Clear();
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                OnClose();
                Close();
                Dev.Closed(this);
            }
        }

        /// <summary>
        /// Handles what the buffer holds; returns 0 after progress, else 1 when more bytes are needed.
        /// </summary>
        private int Step()
        {
            if (buf.Count == 0)
                return 1;
            if (buf[0] == 0xFF)
            {
                if (buf.Count < 2)
                    return 1;
                if (buf[1] == 0xFF)
                {
                    buf.RemoveAt(0);
                    return 0;
                }
                int total = buf[1] + 5;
                if (buf.Count < total)
                    return 1;
                if (Device.Crc(buf, 1, total - 3) != ((buf[total - 2] << 8) | buf[total - 1]))
                {
                    buf.RemoveAt(0);
                    return 0;
                }
                byte[] frame = buf.GetRange(0, total).ToArray();
                buf.RemoveRange(0, total);
                Send(Dev.HandleFrame(this, frame));
                return 0;
            }
            if (Dev.Board == "arm7")
            {
                string text = Encoding.ASCII.GetString(buf.ToArray(), 0, Math.Min(buf.Count, 8));
                foreach (string name in Dev.Ascii.Keys)
                {
                    if (text.StartsWith(name))
                    {
                        int len = Dev.AsciiLength[name](buf);
                        if (len < 0 || buf.Count < len)
                            return 1;
                        Answer(name, len);
                        return 0;
                    }
                    if (name.StartsWith(text))
                        return 1;
                }
            }
            buf.RemoveAt(0);
            return 0;
        }

        private void Answer(string name, int len)
        {
            byte[] cmd = buf.GetRange(0, len).ToArray();
            buf.RemoveRange(0, len);
            byte[] reply;
            lock (Dev.Lock)
                reply = Dev.Ascii[name](this, cmd);
            Send(reply);
        }

        /// <summary>
        /// Per-connection work to end with the connection (streaming).
        /// </summary>
        internal Action OnClose = delegate { };
    }
}
