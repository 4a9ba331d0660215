/*
 * Byte links to a reader behind one abstract base: a serial port, a TCP socket, and a TCP variant
 * for the ARM7 board that reads and writes its network address through the board's custom
 * parameters. Each subclass supplies Open, Write and Atom_Read; the base builds Read and ReadAll
 * on top, where Atom_Read must return at least one byte or throw TimeoutException. Any member a
 * subclass does not override either does nothing or throws err_Not_Support_Op, which is all the
 * USB HID class offers. The timeouts set through readTimeout govern how long each Atom_Read may
 * wait.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using LanmeBex;

namespace ModuleLibrary
{
    /// <summary>
    /// The byte link to a reader: a serial port, a TCP connection or a USB HID device.
    /// </summary>
    internal abstract class ByteStream
    {
        /// <summary>
        /// comN, comN:baud, $name, usb..., or the host of a TCP reader
        /// </summary>
        public string SourUrl { get; set; }
        public virtual int readTimeout { get; set; }
        public virtual int writeTimeout { get; set; }
        public virtual int PhySpeed { get; set; }
        public virtual bool IsOpen { get { return false; } }
        public virtual int BytesToread { get { return 0; } }

        public virtual void Open()
        {
            // The base has no transport, so opening, writing and reading throw err_Not_Support_Op
            // unless overridden.
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public virtual void Close() { }

        public virtual void Write(byte[] buf, int off, int count)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Returns the bytes available, at least one; throws TimeoutException when none arrives within readTimeout.
        /// </summary>
        public virtual int Atom_Read(byte[] buf, int off, int count)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Waits for count bytes while they keep arriving within readTimeout; returns how many came.
        /// </summary>
        public int Read(byte[] buf, int off, int count)
        {
            int got = 0;
            while (got < count)
            {
                try
                {
                    got += Atom_Read(buf, off + got, count - got);
                }
                catch (TimeoutException)
                {
                    // A timeout before any byte arrives goes to the caller; after some bytes it
                    // ends the read short and returns what came.
                    if (got == 0)
                        throw;
                    break;
                }
            }
            return got;
        }

        public virtual void ClearRecvBuffer() { }

        public virtual void SetPort(int port) { }
        public virtual void SetReconnectCnt(int cnt) { }
        public virtual void SetConnectTimeout(int ms) { }

        public virtual void GetUrlAddr(ref string ip, ref string subnet, ref string gateway, ref byte[] mac, ref int port)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public virtual void SetUrlAddr(string ip, string subnet, string gateway, byte[] mac, int port)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Reads exactly count bytes; throws when they do not arrive within readTimeout.
        /// </summary>
        public static int ReadAll(ByteStream bs, byte[] buf, int off, int count)
        {
            int got = 0;
            // Each Read returns at least one byte or throws, so the loop always advances; a short
            // Read just leads to another call, which throws once the link goes quiet.
            while (got < count)
                got += bs.Read(buf, off + got, count - got);
            // Since the loop only exits with got equal to count, count is the number of bytes
            // read.
            return count;
        }
    }

    /// <summary>
    /// A serial port: comN or comN:baud (the name as the system knows it), or $name.
    /// </summary>
    internal class SerialByteStream : ByteStream
    {
        private SerialPort port = new SerialPort();

        public override int readTimeout
        {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        public override int writeTimeout
        {
            get { return port.WriteTimeout; }
            set { port.WriteTimeout = value; }
        }

        public override int PhySpeed
        {
            get { return port.BaudRate; }
            set { port.BaudRate = value; }
        }

        public override bool IsOpen { get { return port.IsOpen; } }
        public override int BytesToread { get { return port.BytesToRead; } }

        public override void Open()
        {
            // Leading '$' signs are stripped and an optional ":baud" split off: "$COM3:115200"
            // opens COM3 at 115200 baud.
            string name = SourUrl.TrimStart('$');
            if (name.Contains(":"))
            {
                port.BaudRate = int.Parse(name.Substring(name.IndexOf(':') + 1));
                name = name.Substring(0, name.IndexOf(':'));
            }
            port.PortName = name;
            port.Open();
        }

        public override void Close()
        {
            port.Close();
        }

        public override void Write(byte[] buf, int off, int count)
        {
            port.Write(buf, off, count);
        }

        public override int Atom_Read(byte[] buf, int off, int count)
        {
            // SerialPort.Read throws TimeoutException after ReadTimeout, which is what
            // ByteStream.Read relies on.
            return port.Read(buf, off, count);
        }

        public override void ClearRecvBuffer()
        {
            port.DiscardInBuffer();
        }
    }

    /// <summary>
    /// A USB HID link. The project holds no HID report format, so it answers "not supported".
    /// </summary>
    internal class UsbHidBytesStream : ByteStream
    {
    }

    /// <summary>
    /// A module behind a serial-to-TCP adapter: the host of SourUrl, port 8080 unless SetPort says otherwise.
    /// </summary>
    internal class SerialOverTcpByteStream : ByteStream
    {
        private Socket sock;
        private int port = 8080;
        private int reconnectCnt = 1;
        private int connectTimeout = 3000;
        /// <summary>
        /// Kept here because the socket does not exist before Open; Open copies them onto each new
        /// socket.
        /// </summary>
        private int readTimeout_ = 2000;
        private int writeTimeout_ = 2000;

        public override int readTimeout
        {
            get { return readTimeout_; }
            // Stored for later sockets and applied at once to a socket already open.
            set { readTimeout_ = value; if (sock != null) sock.ReceiveTimeout = value; }
        }

        public override int writeTimeout
        {
            get { return writeTimeout_; }
            set { writeTimeout_ = value; if (sock != null) sock.SendTimeout = value; }
        }

        public override bool IsOpen { get { return sock != null && sock.Connected; } }
        public override int BytesToread { get { return sock == null ? 0 : sock.Available; } }

        public override void SetPort(int port) { this.port = port; }
        public override void SetReconnectCnt(int cnt) { reconnectCnt = cnt; }
        public override void SetConnectTimeout(int ms) { connectTimeout = ms; }

        public override void Open()
        {
            // Any earlier socket is dropped first so a reopen starts from a fresh connection.
            Close();
            // Tries up to reconnectCnt times; with the default 1, or any value below 2, a single
            // failed attempt throws.
            for (int i = 1; ; i++)
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    // The connect is bounded by connectTimeout; a connect still pending when the
                    // wait ends counts as a timeout.
                    if (!s.ConnectAsync(SourUrl, port).Wait(connectTimeout))
                        throw new TimeoutException("connect to " + SourUrl + ":" + port);
                    // Frames are small, so Nagle batching is turned off to send each write
                    // immediately.
                    s.NoDelay = true;
                    s.ReceiveTimeout = readTimeout_;
                    s.SendTimeout = writeTimeout_;
                    sock = s;
                    return;
                }
                catch (Exception)
                {
                    // The failed socket is closed before a retry, and the last failure is rethrown
                    // as it stands.
                    s.Close();
                    if (i >= reconnectCnt)
                        throw;
                }
            }
        }

        public override void Close()
        {
            if (sock != null)
                sock.Close();
            sock = null;
        }

        public override void Write(byte[] buf, int off, int count)
        {
            try
            {
                // Send can accept fewer bytes than asked, so the loop repeats until all of count
                // is sent.
                while (count > 0)
                {
                    int n = sock.Send(buf, off, count, SocketFlags.None);
                    off += n;
                    count -= n;
                }
            }
            catch (SocketException se)
            {
                throw new IOException(se.Message, se);
            }
        }

        public override int Atom_Read(byte[] buf, int off, int count)
        {
            int n;
            try
            {
                n = sock.Receive(buf, off, count, SocketFlags.None);
            }
            catch (SocketException se)
            {
                // A socket receive timeout becomes TimeoutException so ByteStream.Read treats it
                // like a serial timeout; other socket errors become IOException.
                if (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock)
                    throw new TimeoutException(se.Message, se);
                throw new IOException(se.Message, se);
            }
            // Receive returns 0 when the peer has closed the connection, which is reported as an
            // IOException rather than an empty read.
            if (n == 0)
                throw new IOException("connection closed", new SocketException((int)SocketError.ConnectionReset));
            return n;
        }

        public override void ClearRecvBuffer()
        {
            byte[] buf = new byte[1024];
            // Drains only the bytes already received, without waiting for more to arrive.
            while (sock != null && sock.Available > 0)
                sock.Receive(buf);
        }
    }

    /// <summary>
    /// The TCP link to an ARM7 mainboard, which carries the board's ASCII commands and the module's frames.
    /// </summary>
    internal class ARM7SerialOverTcpByteStream : SerialOverTcpByteStream
    {
        public bool IsConnect { get { return IsOpen; } }

        /// <summary>
        /// The board's network address, from its custom parameter block.
        /// </summary>
        public override void GetUrlAddr(ref string ip, ref string subnet, ref string gateway, ref byte[] mac, ref int port)
        {
            // Each call fetches the board's custom parameters afresh from SourUrl.
            ReaderIPInfo info = Reader.GetA7CustomParams(SourUrl).IPInfo;
            ip = info.IP;
            subnet = info.SUBNET;
            gateway = info.GATEWAY;
            mac = info.MACADDR;
            // The port is reported as 8080 whatever port the link was opened on.
            port = 8080;
        }

        public override void SetUrlAddr(string ip, string subnet, string gateway, byte[] mac, int port)
        {
            // Read-modify-write: the board's current parameters are fetched, only the IP block is
            // replaced, and the whole block is written back.
            Reader.A7CustomParams p = Reader.GetA7CustomParams(SourUrl);
            p.IPInfo = ReaderIPInfo.Create(ip, subnet, gateway, port);
            // The MAC is set after Create, so it replaces whatever MAC Create put in the new IP
            // block.
            p.IPInfo.MACADDR = mac;
            Reader.SetA7CustomParams(SourUrl, p);
        }
    }
}
