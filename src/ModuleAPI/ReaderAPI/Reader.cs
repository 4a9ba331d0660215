/*
 * Builds and drives connections to tag readers. Static factories probe the device with
 * HardWareDetector, pick a concrete Reader subclass from the board, module and antenna count, then
 * call its InitMrdr and Getbytestream__ and record the path, region and type for later reconnects.
 * Each public operation calls an internal method that subclasses implement and passes any
 * OpFaidedException to CheckExcepion, which counts repeated faults, may reopen the reader and
 * replay the settings kept in SettingDic, and then always throws. Settings live in a lazily built
 * dictionary of Setting entries whose filters compute or check values. StartReading launches a
 * background thread running AsynReading, which polls tags, runs the GPI and GPO trigger logic and
 * raises the read, trigger and exception events until StopReading or a failure ends it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanmeBex;
using ModuleLibrary;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace LanmeBex
{
    /// <summary>
    /// Public members follow one pattern: a public method calls an internal counterpart with
    /// trailing underscores that a subclass overrides, and any OpFaidedException it throws is
    /// handed to CheckExcepion, while other exception types pass straight to the caller. Virtual
    /// counterparts that a subclass does not override throw err_Not_Support_Op, which CheckExcepion
    /// rethrows unchanged.
    /// </summary>
    public abstract class Reader : IDisposable
    {
            protected TRDPool m_trdpool = null;
        /// <summary>
        /// StartReading replaces this with a new empty list each time background reading starts, so
        /// entries from an earlier session do not carry over.
        /// </summary>
        public List<ModuleReadData> listMRD= new List<ModuleReadData>();        //读标签缓存
        protected Thread m_backreadth = null;           //后台读线程
        protected volatile bool m_IsAsyncReading = false;   //是否正在后台读
        protected volatile bool m_IsAsyncBackThRunning = false;      //后台读线程是否正常运行
        protected int m_AsyncReadError = 0;             //读标签发生错误,如果为0 则正常
        /// <summary>
        /// Raised synchronously on the background read thread from AsynReading, once per non-empty
        /// batch, so handlers run on that thread and a slow handler delays the next poll.
        /// </summary>
        public event EventHandler<TagsReadEventArgs> TagsRead = null;
        /// <summary>
        /// Raised after AsynReading catches a failure; the handler is invoked on a separately
        /// started thread through ExpThreadFunc, after the read flag has already been cleared.
        /// </summary>
        public event EventHandler<ReadExceptionEventArgs> ReadException = null;
        /// <summary>
        /// Raised from the read thread when the live GPI states match a configured trigger; the
        /// TriggerId in the event data tells which trigger state list matched.
        /// </summary>
        public event EventHandler<GpiTriggerEventArgs> GpiTrigger = null;
        /// <summary>
        /// Raised from the read thread when GPI-triggered reading opens or closes an inventory
        /// window, with the reason being a GPI match or the read timeout.
        /// </summary>
        public event EventHandler<GpiTriggerBoundaryEventArgs> GpiTriggerBoundary = null;

        public static SerialCommOutput ProtocolPrinter;
        /// <summary>
        /// Hardware description for this reader, filled by the factory methods from the device
        /// probe and exposed read-only through HwDetails.
        /// </summary>
        internal HardwareDetails hwdtls_;
        /// <summary>
        /// Antenna count declared by the caller of Create with antsnum; the constructor's -1 turns
        /// off the antenna checks in ParamSet.
        /// </summary>
        internal int SpecAntsCnt;
        /// <summary>
        /// Stream used by the raw exchange methods (SendandRev, getResp, ReadBytes, WriteBytes and
        /// the instance BoardEECommand); it stays null when the private Create could not obtain
        /// one.
        /// </summary>
        internal ByteStream bs;

        public string flag = "";
        /// <summary>
        /// Background thread created by StartReading; StopReading drops the reference once the
        /// thread has finished.
        /// </summary>
        private Thread TagReadThread = null;
       
        /// <summary>
        /// Loop flag for AsynReading: StartReading sets it and the loop runs while it is true;
        /// StopReading, a caught read failure, or a tag whose pvtProtocolId is -1 clears it.
        /// </summary>
        public bool IsAsynRead= false;
        /// <summary>
        /// Set by the read thread on entry and cleared on exit; StopReading polls it to learn when
        /// the thread is done.
        /// </summary>
        private bool IsReadThreadRunning = false;
        /// <summary>
        /// Copied from BackReadOption in StartReading; when true the loop uses the module-side
        /// AsyncStartReading, AsyncGetTags and AsyncStopReading calls instead of timed Read calls.
        /// </summary>
        private bool IsFastRead = false;

        internal VswrQueryParam curVswrQueryp = null;

        /// <summary>
        /// 后台读线程ID，如果停止读过程中发生异常，switch会尝试其他方法停止读过程，sl也会通过timeout控制读超时，
        /// 但有时读过程会全而继续，直到被远端主机关闭，不想采用这类逻辑，所以判断如果当前是读线程，且IsAsynRead为
        /// false，则直接返回，已经完成停止读操作
        /// </summary>
        private int BackReadingThreadId = -1;

        private ExpThreadData expTrdData = null;

        /// <summary>
        /// Carries hardware details already probed by Create(uri, region, antsnum) into the private
        /// Create, so that overload does not probe the device a second time.
        /// </summary>
        public class CreateParamsv
        {
            public HardwareDetails hd;
        }
        /// <summary>
        /// Input for ex10init: HarderVer03 and HarderVer05 must be hexadecimal text, and MaxPower
        /// and MinPower are packed together into one register value; Custom is not read by
        /// ex10init.
        /// </summary>
        public class ex10Model {
            /// <summary>
            /// 版本号
            /// </summary>
            public string RegionCode { get; set; }
            /// <summary>
            /// 配置名称
            /// </summary>
            public string RegionName { get; set; }
            /// <summary>
            /// 名称
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// 软件版本
            /// </summary>
            public string HarderVer03 { get; set; }
            /// <summary>
            /// 硬件版本
            /// </summary>
            public string HarderVer05 { get; set; }
            public int MaxPower { get; set; }
            public int MinPower { get; set; }
            public List<Customs> Custom { get; set; }
            public class Customs
            {
                public string Address { get; set; }
                public string Value { get; set; }
            }
        }
        /// <summary>
        /// Writes three OEM registers in turn (address 0x01 from HarderVer03, 0x60 from
        /// HarderVer05, 0x61 from the packed power pair) and reads each back to compare, so a
        /// failed step stops the sequence with the earlier registers already written. Every
        /// exchange goes through SendandRev with a 2000 ms timeout, which also applies the reply
        /// header, opcode, CRC and status checks.
        /// </summary>
        public void ex10init(ex10Model model)
        {
            var r2k = new R2000_calibration();
            R2000_calibration.R2000cmd cmd = 0;
            R2000_calibration.OEM_DATA oemdata = null;
            var pstr = model.HarderVer03;
            // Parsed as hex without a prefix, e.g. "1A2B" gives 0x1A2B; text that is not hex
            // throws FormatException before anything is sent.
            var ifparam = Int32.Parse(pstr, System.Globalization.NumberStyles.HexNumber);
            ushort adAddr = 0x01;
            cmd = R2000_calibration.R2000cmd.OEMwrite;
            oemdata = new R2000_calibration.OEM_DATA(adAddr, ifparam);
            try
            {
                byte[] sendcmd = null;
                // The write request carries the address/value pair serialized by ToByteData; the
                // reply is not inspected beyond the checks inside getResp.
                sendcmd = r2k.GetSendCmd(cmd, oemdata.ToByteData());
                byte[] recdata = SendandRev(sendcmd, 2000);
                //数据读写
                int txint = 0x00;
                cmd = R2000_calibration.R2000cmd.OEMread;
                oemdata = new R2000_calibration.OEM_DATA(adAddr, txint);
                // The readback request uses the same address with value 0 and is serialized by
                // writeToByteData, a different layout from the write request.
                sendcmd = r2k.GetSendCmd(cmd, oemdata.writeToByteData());
                recdata = SendandRev(sendcmd, 2000);
                // The register data sits between a 17-byte prefix and 2 trailing bytes of the
                // reply: a 27-byte reply yields 8 bytes copied from offset 17. A reply shorter
                // than 19 bytes makes the array length negative, which throws.
                byte[] tm = new byte[recdata.Length - 19];
                Array.Copy(recdata, 17, tm, 0, tm.Length);
                R2000_calibration.OEM_DATA tmoem1 = new R2000_calibration.OEM_DATA(tm);
                R2000_calibration.OEM_DATA.Adpair[] addrpair1 = tmoem1.GetAddr();
                // Only the first address/value pair of the readback is compared; a mismatch throws
                // a plain Exception whose message names the register address in decimal (1, 96 or
                // 97).
                if (addrpair1[0].val != ifparam)
                {
                    throw new Exception(String.Format("{0}校验失败", adAddr));
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            pstr = model.HarderVer05;
            // Second register: the same write-then-verify sequence at address 0x60, with the value
            // parsed from HarderVer05 as hex.
            var ifparam2 = Int32.Parse(model.HarderVer05, System.Globalization.NumberStyles.HexNumber);
            adAddr = 0x60;
            cmd = R2000_calibration.R2000cmd.OEMwrite;
            oemdata = new R2000_calibration.OEM_DATA(adAddr, ifparam2);
            try
            {
                byte[] sendcmd = null;
                sendcmd = r2k.GetSendCmd(cmd, oemdata.ToByteData());
                byte[] recdata = SendandRev(sendcmd, 2000);
                //数据读写
                int txint = 0x00;
                cmd = R2000_calibration.R2000cmd.OEMread;
                oemdata = new R2000_calibration.OEM_DATA(adAddr, txint);
                sendcmd = r2k.GetSendCmd(cmd, oemdata.writeToByteData());
                recdata = SendandRev(sendcmd, 2000);
                byte[] tm = new byte[recdata.Length - 19];
                Array.Copy(recdata, 17, tm, 0, tm.Length);
                R2000_calibration.OEM_DATA tmoem1 = new R2000_calibration.OEM_DATA(tm);
                R2000_calibration.OEM_DATA.Adpair[] addrpair1 = tmoem1.GetAddr();
                if (addrpair1[0].val != ifparam2)
                {
                    throw new Exception(String.Format("{0}校验失败", adAddr));
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            //最大发射功率dBm
            byte[] maxbytes = BitConverter.GetBytes((short)model.MaxPower);
            // Casting to short keeps only the low 16 bits; BitConverter follows host byte order,
            // so on little-endian hosts the pair is reversed to put the most significant byte
            // first in the hex text on every host.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(maxbytes);
            //最小发射功率dBm
            pstr = maxbytes[0].ToString("X2") + maxbytes[1].ToString("X2");
            // The minimum power goes through the same short cast and big-endian ordering as the
            // maximum.
            maxbytes = BitConverter.GetBytes((short)model.MinPower);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(maxbytes);
            pstr += maxbytes[0].ToString("X2") + maxbytes[1].ToString("X2");
            // The maximum fills the upper 16 bits and the minimum the lower: MaxPower 33 and
            // MinPower 5 give "0021" + "0005", parsed as 0x00210005.
            ifparam = Int32.Parse(pstr, System.Globalization.NumberStyles.HexNumber);
            adAddr = 0x61;
            cmd = R2000_calibration.R2000cmd.OEMwrite;
            oemdata = new R2000_calibration.OEM_DATA(adAddr, ifparam);
            try
            {
                byte[] sendcmd = null;
                sendcmd = r2k.GetSendCmd(cmd, oemdata.ToByteData());
                byte[] recdata = SendandRev(sendcmd, 2000);
                //数据读写
                int txint = 0x00;
                cmd = R2000_calibration.R2000cmd.OEMread;
                oemdata = new R2000_calibration.OEM_DATA(adAddr, txint);
                sendcmd = r2k.GetSendCmd(cmd, oemdata.writeToByteData());
                recdata = SendandRev(sendcmd, 2000);
                byte[] tm = new byte[recdata.Length - 19];
                Array.Copy(recdata, 17, tm, 0, tm.Length);
                R2000_calibration.OEM_DATA tmoem1 = new R2000_calibration.OEM_DATA(tm);
                R2000_calibration.OEM_DATA.Adpair[] addrpair1 = tmoem1.GetAddr();
                if (addrpair1[0].val != ifparam)
                {
                    throw new Exception(String.Format("{0}校验失败", adAddr));
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Starts with no board, no module and a two-antenna logical type until a factory
        /// overwrites hwdtls_; SpecAntsCnt -1 disables the antenna checks in ParamSet.
        /// </summary>
        internal Reader()
        {
            hwdtls_.board = MaindBoard_Type.MAINBOARD_NONE;
            hwdtls_.module = Module_Type.MODOULE_NONE;
            hwdtls_.logictype = ReaderType.MT_TWOANTS;
            SpecAntsCnt = -1;
        }

        public HardwareDetails HwDetails
        {
            get { return hwdtls_; }
        }

        #region A7专属方法
        /// <summary>
        /// Reads a network module's stored network, power, trigger, region, hop table and user
        /// parameters with one request and parses the reply by fixed offsets, so the field order
        /// here must stay in step with SetA7CustomParams. The stream is closed on both success and
        /// failure.
        /// </summary>
        public static A7CustomParams GetA7CustomParams(string uriString)
        {
            // Request frame: the five characters I, O, G, E, T, a command byte of 1 and a 16-bit
            // length of zero, so no payload follows.
            byte[] cmds = new byte[] { (byte)'I', (byte)'O', (byte)'G', (byte)'E', (byte)'T' };
            List<byte> writedata = new List<byte>();
            writedata.AddRange(cmds);
            writedata.Add((byte)1);
            writedata.Add((byte)0);
            writedata.Add((byte)0);
            ByteStream bs = new ARM7SerialOverTcpByteStream();
            try
            {
                bs.SourUrl = uriString;
                bs.Open();
                // Set after Open, so this timeout governs the reads below and not the connect.
                bs.readTimeout = 2000;
                byte[] rbuf = new byte[4080];

                bs.Write(writedata.ToArray(), 0, writedata.Count);

                // Six-byte reply header: a 0xFF marker, the big-endian payload length in bytes 1
                // and 2, command byte 1 echoed in byte 3, and a status code in bytes 4 and 5.
                bs.Read(rbuf, 0, 6);
                if (rbuf[0] != 0xFF)
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                if (rbuf[3] != 1)
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                // A non-zero status becomes an OpFaidedException carrying that code as a
                // Reader_ErrCode.
                if (rbuf[4] != 0 || rbuf[5] != 0)
                    throw new OpFaidedException((Reader_ErrCode)ByteConv.ToU16(rbuf, 4));

                // Big-endian length: bytes 0x01 0x2C give 300 payload bytes; anything over the
                // 4080-byte buffer is rejected as a format error.
                int len = (rbuf[1] << 8) | rbuf[2];
                if (len > rbuf.Length)
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                // The payload is read over the start of rbuf, so the offsets below count from the
                // first payload byte, not from the header.
                ByteStream.ReadAll(bs, rbuf, 0, len);
                // The stream is closed as soon as the payload is in memory; parsing then works
                // only from the buffer.
                bs.Close();

                A7CustomParams Params = new A7CustomParams();
                byte[] ip = new byte[4];
                byte[] subnet = new byte[4];
                byte[] gateway = new byte[4];
                byte[] mac = new byte[6];
                // Fixed layout: 4-byte IP, subnet and gateway and a 6-byte MAC (18 bytes), then
                // four read/write power pairs of two 16-bit values (16 bytes), so pos is 34 when
                // the session byte is read.
                int pos = 0;
                System.Array.Copy(rbuf, pos, ip, 0, 4); pos += 4;
                System.Array.Copy(rbuf, pos, subnet, 0, 4); pos += 4;
                System.Array.Copy(rbuf, pos, gateway, 0, 4); pos += 4;
                System.Array.Copy(rbuf, pos, mac, 0, 6); pos += 6;
                Params.IPInfo = ReaderIPInfo.Create(ip, subnet, gateway, mac);
                Params.Pwrs = new AntPower[4];
                // Antenna ids 1 to 4 are assigned in the order the power pairs appear.
                for (int i = 0; i < 4; i++)
                {
                    Params.Pwrs[i].AntId = (byte)(i + 1);
                    Params.Pwrs[i].ReadPower = ByteConv.ToU16(rbuf, pos); pos += 2;
                    Params.Pwrs[i].WritePower = ByteConv.ToU16(rbuf, pos); pos += 2;
                }
                Params.Gen2Session = (Gen2.Session)rbuf[pos++];
                // Only the value 1 enables antenna checking; any other byte reads as false.
                Params.IsChkAnt = (rbuf[pos++] == 1 ? true : false);
                Params.ReadDur = ByteConv.ToU16(rbuf, pos); pos += 2;
                Params.ReadInterval = ByteConv.ToU32(rbuf, pos); pos += 4;
                Params.InitGpoState = rbuf[pos++];
                Params.GpiTrigger = rbuf[pos++];
                // Variable-length list: one count byte followed by one byte per antenna number.
                Params.InvAnts = new int[rbuf[pos++]];
                for (int i = 0; i < Params.InvAnts.Length; i++)
                {
                    Params.InvAnts[i] = rbuf[pos++];
                }
                // The initial cast is always replaced by the chain below, which maps wire codes 1,
                // 2, 7, 8, 3, 6, 10 and 0xFF to regions and anything else to UNSPEC;
                // SetA7CustomParams writes the same codes.
                Params.Rg = (Region)(rbuf[pos]);
                if (rbuf[pos] == 1)
                    Params.Rg = Region.NA;
                else if (rbuf[pos] == 2)
                    Params.Rg = Region.EU;
                else if (rbuf[pos] == 7)
                    Params.Rg = Region.EU2;
                else if (rbuf[pos] == 8)
                    Params.Rg = Region.EU3;
                else if (rbuf[pos] == 3)
                    Params.Rg = Region.KR;
                else if (rbuf[pos] == 6)
                    Params.Rg = Region.PRC;
                else if (rbuf[pos] == 10)
                    Params.Rg = Region.PRC2;
                else if (rbuf[pos] == 0xFF)
                    Params.Rg = Region.OPEN;
                else
                    Params.Rg = Region.UNSPEC;
                // Steps past the region byte; the hop table follows as a count byte and that many
                // 32-bit entries.
                pos++;
                Params.HopTab = new uint[rbuf[pos++]];
                for (int i = 0; i < Params.HopTab.Length; i++)
                {
                    Params.HopTab[i] = ByteConv.ToU32(rbuf, pos);
                    pos += 4;
                }
                // Each user parameter is a type byte, a name length byte, the UTF-8 name, a 16-bit
                // value length and the value bytes.
                Params.UDParams = new UserDefinedParam[rbuf[pos++]];
                for (int i = 0; i < Params.UDParams.Length; i++)
                {
                    Params.UDParams[i] = new UserDefinedParam();
                    Params.UDParams[i].PType = (UserDefinedParam.ParamType)(rbuf[pos++]);
                    byte[] tmpnamebytes = new byte[rbuf[pos++]];
                    System.Array.Copy(rbuf, pos, tmpnamebytes, 0, tmpnamebytes.Length); pos += tmpnamebytes.Length;
                    Params.UDParams[i].Name = UTF8Encoding.UTF8.GetString(tmpnamebytes);
                    Params.UDParams[i].Val = new byte[ByteConv.ToU16(rbuf, pos)]; pos += 2;
                    System.Array.Copy(rbuf, pos, Params.UDParams[i].Val, 0, Params.UDParams[i].Val.Length); pos += Params.UDParams[i].Val.Length;
                }

                return Params;
            }
            catch (Exception ex)
            {
                // Closes the stream before rethrowing so a protocol or parse failure does not
                // leave the connection open.
                bs.Close();
                throw ex;
            }
        }

        /// <summary>
        /// Encodes the layout GetA7CustomParams parses and sends it as command byte 2. Unlike the
        /// read path it opens a plain TCP connection to port 8080 of uriString instead of a
        /// ByteStream, so uriString must be a host name or address.
        /// </summary>
        public static void SetA7CustomParams(string uriString, A7CustomParams Params)
        {
            List<byte> payload = new List<byte>();
            List<byte> iparray = new List<byte>();

            //ipdata
            iparray.AddRange(ReaderIPInfo.IPtoBytes(Params.IPInfo.IP));
            iparray.AddRange(ReaderIPInfo.IPtoBytes(Params.IPInfo.SUBNET));
            iparray.AddRange(ReaderIPInfo.IPtoBytes(Params.IPInfo.GATEWAY));
            // The network block holds IP, subnet, gateway and MAC in that order and is counted
            // into the length field together with the payload.
            iparray.AddRange(Params.IPInfo.MACADDR);

            // Four power pairs are encoded, each as read power then write power, matching the 16
            // bytes the read path parses.
            for (int i = 0; i < 4; i++)
            {
                payload.AddRange(ByteConv.EncodeU16(Params.Pwrs[i].ReadPower));
                payload.AddRange(ByteConv.EncodeU16(Params.Pwrs[i].WritePower));
            }
            payload.Add((byte)Params.Gen2Session);
            // Antenna checking goes out as 1 or 0, the same values the read path accepts.
            if (Params.IsChkAnt)
                payload.Add(1);
            else
                payload.Add(0);
            payload.AddRange(ByteConv.EncodeU16(Params.ReadDur));
            payload.AddRange(ByteConv.EncodeU32(Params.ReadInterval));
            payload.Add(Params.InitGpoState);
            payload.Add(Params.GpiTrigger);
            // Counts are written as single bytes, so the count matches the entries after it only
            // for lists of up to 255; the same limit holds for the hop table, the user parameters
            // and each name length.
            payload.Add((byte)Params.InvAnts.Length);
            foreach (int i in Params.InvAnts)
            {
                payload.Add((byte)i);
            }
            // Region codes mirror the mapping in GetA7CustomParams; UNSPEC or any other region
            // throws Invalid_parameter before anything is sent.
            switch (Params.Rg)
            {
                case Region.NA:
                    payload.Add(1);
                    break;
                case Region.EU:
                    payload.Add(2);
                    break;
                case Region.EU2:
                    payload.Add(7);
                    break;
                case Region.EU3:
                    payload.Add(8);
                    break;
                case Region.KR:
                    payload.Add(3);
                    break;
                case Region.PRC:
                    payload.Add(6);
                    break;
                case Region.PRC2:
                    payload.Add(10);
                    break;
                case Region.OPEN:
                    payload.Add(0xff);
                    break;
                default:
                    throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
            }
            payload.Add((byte)Params.HopTab.Length);
            foreach (uint i in Params.HopTab)
            {
                payload.AddRange(ByteConv.EncodeU32(i));
            }

            payload.Add((byte)(Params.UDParams.Length));
            foreach (UserDefinedParam i in Params.UDParams)
            {
                payload.Add((byte)i.PType);
                byte[] nb = UTF8Encoding.UTF8.GetBytes(i.Name);
                payload.Add((byte)nb.Length);
                payload.AddRange(nb);
                // Value lengths are a 16-bit field, so a value may describe up to 65535 bytes.
                payload.AddRange(ByteConv.EncodeU16((ushort)i.Val.Length));
                payload.AddRange(i.Val);
            }

            List<byte> frame = new List<byte>();
            byte[] cmds = new byte[] { (byte)'I', (byte)'O', (byte)'G', (byte)'E', (byte)'T' };
            frame.AddRange(cmds);
            // Command byte 2 distinguishes this write request from the read request, which uses 1.
            frame.Add((byte)2);

            // The length covers the network block plus payload, not the five-character prefix, the
            // command byte or the length field itself: 18 network bytes and a 40-byte payload give
            // 58.
            int length = iparray.Count + payload.Count;
            frame.AddRange(ByteConv.EncodeU16((ushort)length));
            frame.AddRange(iparray);
            frame.AddRange(payload);
            try
            {
                byte[] rbuf = new byte[6];

                using TcpClient client = new TcpClient(uriString, 8080);
                using NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 2000; //time to wait time 2sec

                stream.Write(frame.ToArray(), 0, frame.Count); //send data
                stream.Read(rbuf, 0, 6); //recvice data
                stream.Close();
                client.Close();
                // Only the status bytes of the six-byte reply are checked; a non-zero code is
                // thrown as OpFaidedException.
                if (rbuf[4] != 0 || rbuf[5] != 0)
                    throw new OpFaidedException((Reader_ErrCode)ByteConv.ToU16(rbuf, 4));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 创建一个Reader对象（该方法会检测硬件类型与参数匹配）
        /// </summary>
        /// <param name="uriString">设备URI</param>
        /// <param name="region">初始通讯频率</param>
        /// <param name="antsnum">设备天线端口个数</param>
        /// <returns>一个Reader对象，通过该对象可以进行标签操作</returns>
        public static Reader Create(string uriString, Region region, int antsnum)
        {
            // Probes the device once, maps its board and module together with the requested
            // antenna count to a ReaderType, and passes the probed details to the private Create
            // so they are not fetched again. Unsupported antenna counts throw Invalid_func_param
            // and unknown hardware throws err_unknown_rdr_type.
            HardwareDetails hw = new HardwareDetails();
            Reader rd = null;
            CreateParamsv cp = new CreateParamsv();
            hw.board = MaindBoard_Type.MAINBOARD_NONE;
            hw.module = Module_Type.MODOULE_NONE;
            hw.logictype = ReaderType.MT_A7_TWOANTS;
            // rt keeps this value in any branch below that does not assign one.
            ReaderType rt = ReaderType.MT_A7_TWOANTS;

            // The probe result replaces the defaults set just above.
            hw = HardWareDetector.GetHwVer(uriString);
            // A device reporting no module and no self-checked antennas cannot be classified.
            if (hw.module == Module_Type.MODOULE_NONE && hw.selfcheckants == 0)
                throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
            // && binds tighter than ||, so this matches an A7_CUSTOM logical type, or an
            // integrated serial board without a module; such readers are returned without calling
            // InitMrdr, holding only the probed details.
            if (hw.logictype == ReaderType.A7_CUSTOM || hw.board == MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL && hw.module == Module_Type.MODOULE_NONE)
            {
                rd = new ARM7M5eReader();
                rd.hwdtls_ = hw;
                return rd;
            }
            // cp hands the probe result to the private Create.
            cp.hd = hw;
            // ARM7 and WiFi boards map to the A7 family of logical types.
            if (hw.board == MaindBoard_Type.MAINBOARD_ARM7 || hw.board == MaindBoard_Type.MAINBOARD_WIFI)
            {
                if (hw.module == Module_Type.MODOULE_M5E || hw.module == Module_Type.MODOULE_M5E_PRC)
                {
                    // For these modules 1 or 2 antennas select the two-port type and 4 or 16 the
                    // four-port type; any other count throws.
                    if (antsnum == 2 || antsnum == 1)
                        rt = ReaderType.MT_A7_TWOANTS;
                    else if (antsnum == 4 || antsnum == 16)
                        rt = ReaderType.MT_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_M6E || hw.module == Module_Type.MODOULE_M6E_PRC)
                {
                    if (antsnum == 4 || antsnum == 1)
                        rt = ReaderType.M6_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_M6E_MICRO)
                {
                    if (antsnum == 2 || antsnum == 1)
                        rt = ReaderType.M6_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_M5E_C)
                {
                    rt = ReaderType.MT_A7_TWOANTS;
                }
                else if (hw.module == Module_Type.MODOULE_R902_MT100)
                {
                    if (antsnum == 1)
                        rt = ReaderType.MT100_A7;
                    else if (antsnum == 2)
                        rt = ReaderType.MT100_A7_TWOANTS;
                    else if (antsnum == 4)
                        rt = ReaderType.MT100_A7_FOURANTS;

                }
                else if (hw.module == Module_Type.MODOULE_SLR1100)
                {
                    if (antsnum == 4 || antsnum == 1)
                        rt = ReaderType.MT_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_SLR5900)
                {
                    if (antsnum < 1 || antsnum > 16)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rt = ReaderType.MT_A7_FOURANTS;
                }
                else if (hw.module == Module_Type.MODOULE_SLR5800)
                {
                    if (antsnum < 1 || antsnum > 8)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rt = ReaderType.MT_A7_FOURANTS;
                }
                else if (hw.module == Module_Type.MODOULE_SLR6000)
                {
                    if (antsnum < 1 || antsnum > 8)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rt = ReaderType.MT_A7_FOURANTS;
                }
                else if (hw.module == Module_Type.MODOULE_SLR6100)
                {
                    if (antsnum < 1 || antsnum > 16)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rt = ReaderType.MT_A7_FOURANTS;
                }
                else if ((uint)hw.module > 0x0F || hw.module == Module_Type.MODOULE_NONE)
                {
                    // Reached only after the named modules above, several of which are also above
                    // 0x0F; accepts antsnum 1 or the count found by the antenna self-check.
                    if (hw.selfcheckants == antsnum || antsnum == 1)
                        rt = ReaderType.MT_A7_TWOANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else
                {
                    if (hw.logictype == ReaderType.A7_CUSTOM)
                        return null;
                    throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
                }
            }
            else if (hw.board == MaindBoard_Type.MAINBOARD_SERIAL || hw.board == MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL)
            {
                // Serial and integrated serial boards; an integrated serial board arrives here
                // only with a module, because the no-module case returned earlier.
                if (hw.module == Module_Type.MODOULE_M5E || hw.module == Module_Type.MODOULE_M5E_PRC)
                {
                    if (antsnum == 2 || antsnum == 1)
                        rt = ReaderType.MT_TWOANTS;
                    else if (antsnum == 4)
                        rt = ReaderType.MT_FOURANTS;
                    else if (antsnum == 3)
                        rt = ReaderType.MT_THREEANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_SLR1100)
                {
                    if (antsnum == 4 || antsnum == 1 || antsnum == 16)
                        rt = ReaderType.MT_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_SLR5900)
                {
                    if (antsnum < 1 || antsnum > 16)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rt = ReaderType.MT_FOURANTS;
                }
                else if (hw.module == Module_Type.MODOULE_SLR5800)
                {
                    if (antsnum < 1 || antsnum > 8)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rt = ReaderType.MT_FOURANTS;
                }
                else if (hw.module == Module_Type.MODOULE_SLR6000)
                {
                    if (antsnum < 1 || antsnum > 8)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rt = ReaderType.MT_FOURANTS;
                }
                else if (hw.module == Module_Type.MODOULE_SLR6100)
                {
                    if (antsnum < 1 || antsnum > 16)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rt = ReaderType.MT_FOURANTS;
                }
                else if (hw.module == Module_Type.MODOULE_M5E_C)
                {
                    if (antsnum == 1)
                        rt = ReaderType.MT_ONEANT;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_M6E || hw.module == Module_Type.MODOULE_M6E_PRC)
                {
                    if (antsnum == 4 || antsnum == 1)
                        rt = ReaderType.M6_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_M6E_MICRO)
                {
                    if (antsnum == 2 || antsnum == 1)
                        rt = ReaderType.M6_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_R902_MT100)
                {
                    if (antsnum == 1)
                        rt = ReaderType.MT100;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hw.module == Module_Type.MODOULE_R902_MT200)
                {
                    if (antsnum == 1)
                        rt = ReaderType.MT200;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if ((uint)hw.module > 0x0F || hw.module == Module_Type.MODOULE_NONE)
                {
                    if (hw.selfcheckants == antsnum || antsnum == 1)
                        rt = ReaderType.MT_ONEANT;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else
                    throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
            }
            else if (hw.board == MaindBoard_Type.MAINBOARD_ARM9 || hw.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI || hw.board == MaindBoard_Type.MAINBOARD_ARM9_V2 || hw.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2)
            {
                // ARM9 boards of every revision use the four-antenna SL type whatever antsnum is.
                rt = ReaderType.SL_FOURANTS;
            }
            else
                throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);

            // Constructs, connects and records path, region and type; on failure the private
            // Create disconnects before rethrowing.
            rd = Create(uriString, region, rt, cp);

            // No branch above yields MT_A7_16ANTS, so the probed details, tagged with the chosen
            // logical type and keeping the module name filled in during init, replace what
            // InitMrdr left in hwdtls_.
            if (rt != ReaderType.MT_A7_16ANTS)
            { hw.logictype = rt; hw.moduleToString = rd.hwdtls_.moduleToString; rd.hwdtls_ = hw; }
            // Non-ARM9 readers get two post-connect settings; each failure disconnects before
            // rethrowing so no connection is left open.
            if (rd.hwdtls_.board != MaindBoard_Type.MAINBOARD_ARM9 && rd.hwdtls_.board != MaindBoard_Type.MAINBOARD_ARM9_WIFI && hw.board != MaindBoard_Type.MAINBOARD_ARM9_V2 && hw.board != MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2)
            {
                if (rd.hwdtls_.module == Module_Type.MODOULE_M5E_PRC || rd.hwdtls_.module == Module_Type.MODOULE_M6E_PRC)
                {
                    try
                    {
                        // PRC module variants are switched to the PRC region whatever region was
                        // requested.
                        rd.ParamSet__("Region", Region.PRC);
                    }
                    catch (Exception ex)
                    {
                        rd.Disconnect();
                        throw ex;
                    }
                }
                // The uniqueness settings are skipped for the R902 and R2000 modules.
                if (rd.hwdtls_.module != Module_Type.MODOULE_R902_MT100 && rd.hwdtls_.module != Module_Type.MODOULE_R902_MT200 && rd.hwdtls_.module != Module_Type.MODOULE_R2000)
                {
                    try
                    {
                        // Sets tag uniqueness by embedded data on and by antenna off.
                        rd.ParamSet__("IsTagDataUniqueByEmddata", true);
                        rd.ParamSet__("IsTagDataUniqueByAnt", false);
                    }
                    catch (Exception ex)
                    {
                        rd.Disconnect();
                        throw ex;
                    }
                }
            }
            // From here on ParamSet rejects TagopAntenna values and read plans that exceed this
            // count.
            rd.SpecAntsCnt = antsnum;
            return rd;
        }

        /// <summary>
        /// 创建一个Reader对象
        /// </summary>
        /// <param name="uriString">设备URI</param>
        /// <param name="region">初始通讯频率</param>
        /// <param name="type">设备天线端口个数</param>
        /// <returns>一个Reader对象，通过该对象可以进行标签操作</returns>
        public static Reader Create(string uriString, Region region, ReaderType type)
        {
            // Probes the device itself, picks the subclass from the explicit type, connects, then
            // for most types sets default antenna powers; unlike the private Create, a
            // Getbytestream__ failure here aborts creation.
            Reader rd = null;
            ReaderType rt = type;
            HardwareDetails hd = HardWareDetector.GetHwVer(uriString);
            if (type == ReaderType.MT_FOURANTS || type == ReaderType.MT_ONEANT || type == ReaderType.MT_THREEANTS || type == ReaderType.MT_TWOANTS)
                rd = new NeportM5eReader();
            else if (type == ReaderType.MT_A7_FOURANTS || type == ReaderType.MT_A7_TWOANTS)
                rd = new ARM7M5eReader();
            else if (type == ReaderType.SL_FOURANTS)
                rd = new SLReader();
            else if (type == ReaderType.M6_A7_FOURANTS)
            {
                rd = new M6eReader();
            }
            else if (type == ReaderType.M56_A7_FOURANTS)
            {
                // The M56 type is resolved by the probed module; any module other than the two
                // listed leaves rd null and ends in err_unknown_rdr_type.
                if (hd.module == Module_Type.MODOULE_M5E)
                {
                    rd = new ARM7M5eReader();
                    rt = ReaderType.MT_A7_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_M6E)
                {
                    rd = new M6eReader();
                    rt = ReaderType.M6_A7_FOURANTS;
                }
            }
            else if (type == ReaderType.MT100)
            {
                rd = new R902Reader();
            }
            else if (type == ReaderType.MT200)
            {
                rd = new R902Reader();
            }
            else if (type == ReaderType.MT100_A7 || type == ReaderType.MT100_A7_TWOANTS || type == ReaderType.MT100_A7_FOURANTS)
            {
                rd = new R902Reader.ARM7R902Reader();
            }
            if (rd == null)
                throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
            try
            {
                rd.hwdtls_ = hd;
                // Opens the device through the subclass, with the region passed in.
                rd.InitMrdr(uriString, region, rt);
                rd.bs = rd.Getbytestream__();
                // Path, region and type are kept so ReOpenReader and ReOpenReader_NoPower can
                // reconnect with the same arguments.
                rd.path_init = uriString;
                rd.rg_init = region;
                rd.type_init = rt;
                // The test uses the requested type, so SL and MT100 readers keep the power
                // settings they come up with.
                if (type != ReaderType.SL_FOURANTS && type != ReaderType.MT100)
                {
                    var lphr = new List<AntPower>();
                    // RfPowerMax is stored as a boxed int, so it is unboxed as int before
                    // narrowing to ushort.
                    ushort maxpower = (ushort)(int)rd.ParamGet__("RfPowerMax");
                    int antnums = ((int[])rd.ParamGet__("AntennaPorts")).Length;
                    for(int i = 0;i < antnums;i++)
                    {
                        // Each antenna gets two thirds of the maximum for read and write power,
                        // dividing first: a maximum of 3000 gives 2000, and 3100 gives 1033 * 2 =
                        // 2066.
                        lphr.Add(new AntPower((byte)(i+1), (ushort)(maxpower / 3 * 2), (ushort)(maxpower / 3 * 2)));
                    }                        
                    rd.ParamSet__("AntPowerConf", lphr.ToArray());
                }
                // Single-antenna serial readers start with GPO 1 and 2 driven low.
                if(type==ReaderType.MT_ONEANT)
                {
                    rd.GPOSet(1, false);
                    rd.GPOSet(2, false);
                }
                return rd;
            }
            catch (Exception ex)
            {
                // Any failure after construction disconnects the half-initialized reader before
                // rethrowing.
                rd.Disconnect();
                throw ex;
            }
        }

        /// <summary>
        /// 创建一个Reader对象
        /// </summary>
        /// <param name="uriString">设备URI</param>
        /// <param name="region">初始通讯频率</param>
        /// <param name="type">设备类型</param>
        /// <returns>一个Reader对象，通过该对象可以进行标签操作</returns>
        private static Reader Create(string uriString, Region region, ReaderType type, CreateParamsv cp)
        {
            // Same type-to-subclass mapping as the public overload, but uses the hardware details
            // the caller already probed and applies no default antenna powers.
            Reader rd = null;
            ReaderType rt = type;
            if (type == ReaderType.MT_FOURANTS || type == ReaderType.MT_ONEANT || type == ReaderType.MT_THREEANTS || type == ReaderType.MT_TWOANTS)
                rd = new NeportM5eReader();
            else if (type == ReaderType.MT_A7_FOURANTS || type == ReaderType.MT_A7_TWOANTS)
                rd = new ARM7M5eReader();
            else if (type == ReaderType.SL_FOURANTS)
                rd = new SLReader();
            else if (type == ReaderType.M6_A7_FOURANTS)
            {
                rd = new M6eReader();
            }
            else if (type == ReaderType.M56_A7_FOURANTS)
            {
                HardwareDetails hd = HardWareDetector.GetHwVer(uriString);
                if (hd.module == Module_Type.MODOULE_M5E)
                {
                    rd = new ARM7M5eReader();
                    rt = ReaderType.MT_A7_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_M6E)
                {
                    rd = new M6eReader();
                    rt = ReaderType.M6_A7_FOURANTS;
                }
            }
            else if (type == ReaderType.MT100)
            {
                rd = new R902Reader();
            }
            else if (type == ReaderType.MT200)
            {
                rd = new R902Reader();
            }
            else if (type == ReaderType.MT100_A7 || type == ReaderType.MT100_A7_TWOANTS || type == ReaderType.MT100_A7_FOURANTS)
            {
                rd = new R902Reader.ARM7R902Reader();
            }
            if (rd == null)
                throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
            try
            {
                rd.hwdtls_ = cp.hd;
                rd.InitMrdr(uriString, region, rt);
                try
                {
                    // A reader that provides no stream is still returned with bs left null;
                    // ReadBytes then returns 0 and WriteBytes does nothing.
                    rd.bs = rd.Getbytestream__();
                }
                catch (Exception ex)
                {
                }
                rd.path_init = uriString;
                rd.rg_init = region;
                rd.type_init = rt;
                if (type == ReaderType.MT_ONEANT)
                {
                    rd.GPOSet(1, false);
                    rd.GPOSet(2, false);
                }
                return rd;
            }
            catch (Exception ex)
            {
                rd.Disconnect();
                throw ex;
            }
        }

        private static bool IsIPAddress(string uri)
        {
            bool rtb = true;
            string sb = uri;
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if ((c < '0' || c > '9') && c != '.')
                {
                    rtb = false;
                    break;
                }
            }
            return rtb;
        }


        /// <summary>
        /// Maps probed board and module to the integer serial type used by Create(uri, int, hd): 0
        /// for the listed M5e/M6e modules, 1 for the ARM7 module, 4 for ARM9 boards, 5 for R902
        /// modules, 6 for other or unknown modules. Boards not handled here, such as WiFi or
        /// integrated serial, throw bt_can_not_reader.
        /// </summary>
        private static Reader Create(HardwareDetails unitype, string uriString)
        {
            int type = -1;

            bool isIpAddress=IsIPAddress(uriString);

            if (unitype.board == MaindBoard_Type.MAINBOARD_SERIAL)
            {
                // On a serial board, codes above 0x0F take the generic type 6; the R902 codes 1
                // and 2 are below that, so the order of those two tests does not change the
                // result.
                if (unitype.module == Module_Type.MODOULE_M5E || unitype.module == Module_Type.MODOULE_M5E_C || unitype.module == Module_Type.MODOULE_M5E_PRC || unitype.module == Module_Type.MODOULE_M6E || unitype.module == Module_Type.MODOULE_M6E_PRC
                    || unitype.module == Module_Type.MODOULE_M6E_MICRO
                    )
                    type = 0;
                else if ((uint)unitype.module > 0x0F)
                    type = 6;
                else if (unitype.module == Module_Type.MODOULE_R902_MT100 || unitype.module == Module_Type.MODOULE_R902_MT200)//R902
                    type = 5;
                else if (unitype.module == Module_Type.MODOULE_NONE)
                    type = 6;
            }
            else if (unitype.board == MaindBoard_Type.MAINBOARD_ARM7)
            {
                // The ARM7 module value is set by GetSoftVersion and FirmwareLoadEx to select
                // serial type 1.
                if (unitype.module == Module_Type.MODOULE_ARM7)
                    type = 1;
                else
                {
                    // Network or USB addresses send a listed M5e/M6e module to type 0 and
                    // everything else, R902 included, to type 6; only other addresses let R902
                    // reach type 5.
                    if (isIpAddress||uriString.ToLower().IndexOf("usb") != -1)
                    {
                        if (unitype.module == Module_Type.MODOULE_NONE)
                            type = 6;
                        else
                        {
                            if (unitype.module == Module_Type.MODOULE_M5E || unitype.module == Module_Type.MODOULE_M5E_C || unitype.module == Module_Type.MODOULE_M5E_PRC || unitype.module == Module_Type.MODOULE_M6E || unitype.module == Module_Type.MODOULE_M6E_PRC
                                || unitype.module == Module_Type.MODOULE_M6E_MICRO
                                )
                                type = 0;
                            else
                                type = 6;
                        }
                    }
                    else
                    {
                        if (unitype.module == Module_Type.MODOULE_M5E || unitype.module == Module_Type.MODOULE_M5E_C || unitype.module == Module_Type.MODOULE_M5E_PRC || unitype.module == Module_Type.MODOULE_M6E || unitype.module == Module_Type.MODOULE_M6E_PRC
                            || unitype.module == Module_Type.MODOULE_M6E_MICRO
                            )
                            type = 0;
                        else if (unitype.module == Module_Type.MODOULE_R902_MT100 || unitype.module == Module_Type.MODOULE_R902_MT200)//R902
                            type = 5;
                        else
                            type = 6;
                    }
                }
            }
            else if (unitype.board == MaindBoard_Type.MAINBOARD_ARM9 || unitype.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI || unitype.board == MaindBoard_Type.MAINBOARD_ARM9_V2 || unitype.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2)
            {
                // Every ARM9 board revision maps to serial type 4, the SL reader.
                type = 4;
            }
            if (type == -1)
                throw new OpFaidedException(Reader_ErrCode.bt_can_not_reader);

            return Create(uriString, type, unitype);
        }

        /// <summary>
        /// Connects through the v2 probe with the ARM7 module forced on ARM7 boards, reads
        /// SoftwareVersion and disconnects; on failure a created reader is disconnected before the
        /// exception is rethrown.
        /// </summary>
        public static string GetSoftVersion(string uriString)
        {
            string sw = "none";
            Reader rd = null;

            HardwareDetails hd = HardWareDetector.GetHwVer_v2(uriString);
            try
            {
                if (hd.board == MaindBoard_Type.MAINBOARD_ARM7)
                    hd.module = Module_Type.MODOULE_ARM7;
                // On an ARM7 board the forced module makes Create(hd, uri) choose serial type 1,
                // an ARM7M5eReader.
                rd = Reader.Create(hd, uriString);
                sw = (string)rd.ParamGet("SoftwareVersion");
                rd.Disconnect();
            }
            catch (Exception ex)
            {
                if (rd != null)
                    rd.Disconnect();
                throw ex;
            }
            return sw;
        }

        /// <summary>
        /// Chooses how to flash by board: integrated serial boards load through IntegratedReader at
        /// 115200 baud; others get a Reader from Create(hd, uri), load, wait 2 s and, for networked
        /// ARM9 boards or the ARM7 module, set BootFirmware before disconnecting.
        /// </summary>
        public static void FirmwareLoadEx(string uriString, string firmwarefile, FirmwareUpdate uiupdate)
        {
            Reader rd = null;
            HardwareDetails hw = HardWareDetector.GetHwVer_v2(uriString);
            byte[] vall = null;
            //All it does is see if the 1st 5 bytes of the file match the hardcoded maf header signature
            try
            {
                using (FileStream fileStream = new FileStream(firmwarefile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    vall = new byte[5];
                    // A file shorter than five bytes leaves the rest of vall zero, so the
                    // signature test below does not match.
                    int iRead = fileStream.Read(vall, 0, 5);
                }
            }
            catch (Exception ex)
            {
                // Open or read failures are rethrown as InvalidOperationException with the
                // original as inner exception, before any firmware is sent.
                throw new InvalidOperationException("无法读取固件文件头", ex);
            }
            // A matching five-byte signature switches the module to ARM7; on an ARM7 board that
            // makes Create(hd, uri) choose serial type 1.
            if (vall[0] == 0xFD && vall[1] == 0x19 && vall[2] == 0x78 && vall[3] == 0x01 && vall[4] == 0x26)
                hw.module = Module_Type.MODOULE_ARM7;
            if (hw.board == MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL)
            {
                IntegratedReader Dev = IntegratedReader.Create(uriString, 115200);
                Dev.FirmwareLoad(firmwarefile, uiupdate);
            }
            else
            {
                bool isNet = IsIPAddress(uriString);
                try
                {
                    rd = Reader.Create(hw, uriString);
                    rd.FirmwareLoad(firmwarefile, uiupdate);
                    // Waits 2 s after loading before the optional BootFirmware setting.
                    Thread.Sleep(2000);
                    if (((hw.board == MaindBoard_Type.MAINBOARD_ARM9 || hw.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI || hw.board == MaindBoard_Type.MAINBOARD_ARM9_V2 || hw.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2)
                        && isNet)||(hw.board == MaindBoard_Type.MAINBOARD_ARM7 && hw.module == Module_Type.MODOULE_ARM7))
                        rd.ParamSet("BootFirmware", true);
                    rd.Disconnect();
                }
                catch (Exception ex)
                {
                    if (rd != null)
                        rd.Disconnect();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Same flashing flow as FirmwareLoadEx, but the file must start with a fixed 10-byte
        /// header, and the module type is never changed from the file.
        /// </summary>
        public static void MoteFirmwareLoadEx(string uriString, string firmwarefile, FirmwareUpdate uiupdate)
        {
            Reader rd = null;
            HardwareDetails hw = HardWareDetector.GetHwVer_v2(uriString);
            byte[] vall = null;
            try
            {
                using (FileStream fileStream = new FileStream(firmwarefile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (BinaryReader binReader = new BinaryReader(fileStream))
                    {
                        var readdata = binReader.ReadBytes(10);
                        byte[] cmp = { 0x4D, 0x6F, 0x64, 0x75, 0x6C, 0x65, 0x74, 0x65, 0x63, 0x68 };
                        // A file shorter than 10 bytes fails at once; otherwise the first
                        // differing byte ends the comparison.
                        bool headerMatches = (readdata.Length == 10);
                        for (int i = 0; i < readdata.Length; i++)
                        {
                            if (!headerMatches)
                                break;
                            if (readdata[i] != cmp[i])
                                headerMatches = false;
                        }
                        // This throw sits inside the outer try, so callers see the outer
                        // InvalidOperationException with this one as its inner exception.
                        if (!headerMatches)
                            throw new InvalidOperationException("文件头错误");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法读取固件文件头", ex);
            }

            if (hw.board == MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL)
            {
                IntegratedReader Dev = IntegratedReader.Create(uriString, 115200);
                Dev.FirmwareLoad(firmwarefile, uiupdate);
            }
            else
            {
                bool isNet = IsIPAddress(uriString);
                try
                {
                    rd = Reader.Create(hw, uriString);
                    rd.FirmwareLoad(firmwarefile, uiupdate);
                    Thread.Sleep(2000);
                    if (((hw.board == MaindBoard_Type.MAINBOARD_ARM9 || hw.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI || hw.board == MaindBoard_Type.MAINBOARD_ARM9_V2 || hw.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2)
                        && isNet)||(hw.board == MaindBoard_Type.MAINBOARD_ARM7 && hw.module == Module_Type.MODOULE_ARM7))
                        rd.ParamSet("BootFirmware", true);
                    rd.Disconnect();
                }
                catch (Exception ex)
                {
                    if (rd != null)
                        rd.Disconnect();
                    throw ex;
                }
            }
        }


        /// <summary>
        /// Runs three loads on one ARM7BootLoaderCommands connection: a helper file with the flag
        /// true, the given file with false, then a second helper with true, each with a 29000
        /// timeout, pausing 2.5 s, 2 s and finally 10 s. Both helper files are expected in the same
        /// directory as btfile.
        /// </summary>
        public static void BootloaderLoad(string rdraddr, string btfile, FirmwareUpdate uiupdate)
        {
            ARM7BootLoaderCommands app = new ARM7BootLoaderCommands(rdraddr);

            // Rebuilds btfile's directory with a trailing separator: "fw/x/boot.maf" on a '/'
            // system gives "fw/x/"; a bare file name gives "", so the helpers are looked up
            // relative to the working directory.
            string[] ss = btfile.Split(Path.DirectorySeparatorChar);
            string s1 = "";
            for (int i = 0; i < ss.Length - 1; i++)
            {
                s1 += ss[i] + Path.DirectorySeparatorChar;
            }
            app.FirmwareLoad(s1 + "m5e_cbt_1.0.0.0.maf", uiupdate, true, 29000);
            Thread.Sleep(2500);
            app.Close();

            app.FirmwareLoad(btfile, uiupdate, false, 29000);
            Thread.Sleep(2000);
            app.Close();


            app.FirmwareLoad(s1 + "m5e_wbt_1.0.0.0.maf", uiupdate, true, 29000);
            app.Close();
            Thread.Sleep(10000);
        }

        /// <summary>
        /// 创建一个Reader对象
        /// </summary>
        /// <param name="uriString">设备URI</param>
        /// <param name="serialtype">连接类型（使用R902设置200）</param>
        /// <returns>一个Reader对象，通过该对象可以进行标签操作</returns>
        public static Reader Create(string uriString, int serialtype)
        {
            // Probes the device and hands the result to the private overload, which picks the
            // subclass from serialtype alone.
            HardwareDetails unitype = HardWareDetector.GetHwVer(uriString);
            return Create(uriString, serialtype, unitype);
        }

        /// <summary>
        /// Serial type codes: 0 and 6 give NeportM5eReader, 1 ARM7M5eReader, 2 M6eReader, 4
        /// SLReader, 5 R902Reader; 3 or any other value returns null without connecting. Only types
        /// 2 and 6 keep the probed details, and this path uses the InitMrdr overload without a
        /// region and records no path, region or type for reconnects.
        /// </summary>
        private static Reader Create(string uriString, int serialtype, HardwareDetails unitype)
        {
            Reader rd = null;
            try
            {
                ReaderType type = ReaderType.MT_ONEANT;
                if (serialtype == 0)
                {
                    rd = new NeportM5eReader();
                    type = ReaderType.MT_TWOANTS;
                }
                else if (serialtype == 1)
                {
                    rd = new ARM7M5eReader();
                    type = ReaderType.MT_A7_TWOANTS;
                }
                else if (serialtype == 2)
                {
                    rd = new M6eReader();
                    rd.hwdtls_ = unitype;
                    type = ReaderType.M6_A7_FOURANTS;
                }
                else if (serialtype == 3)
                {

                }
                else if (serialtype == 4)
                {
                    rd = new SLReader();
                    type = ReaderType.SL_FOURANTS;
                }
                else if (serialtype == 5)
                {
                    rd = new R902Reader();
                    type = ReaderType.MT100;
                }
                else if (serialtype == 6)
                {
                    rd = new NeportM5eReader();
                    rd.hwdtls_ = unitype;
                    // Type 6 takes its logical type from the probed module through GetReaderType.
                    type = GetReaderType(unitype);
                }
                if (rd != null)
                {
                    // Here a Getbytestream__ failure is not swallowed; it reaches the catch below,
                    // which disconnects.
                    rd.InitMrdr(uriString, type);
                    rd.bs = rd.Getbytestream__();
                }
                return rd;
            }
            catch (Exception ex)
            {
                rd.Disconnect();
                throw ex;
            }
        }

        /// <summary>
        /// Maps module codes to logical types: M5E to MT_ONEANT, each named SLR module to its UpFw_
        /// type with SLR5300 sharing UpFw_SLR5100, and the listed SIM test modules plus every
        /// unlisted module to UpFw_E710.
        /// </summary>
        private static ReaderType GetReaderType(HardwareDetails unitype)
        {
            ReaderType type = ReaderType.MT_ONEANT;
            switch (unitype.module)
            {
                case Module_Type.MODOULE_M5E:
                    type = ReaderType.MT_ONEANT;
                    break;
                case Module_Type.MODOULE_SLR1100:
                    type = ReaderType.UpFw_SLR1100;
                    break;
                case Module_Type.MODOULE_SLR5900:
                    type = ReaderType.UpFw_SLR5900;
                    break;
                case Module_Type.MODOULE_SLR5800:
                    type = ReaderType.UpFw_SLR5800;
                    break;
                case Module_Type.MODOULE_SLR1200:
                    type = ReaderType.UpFw_SLR1200;
                    break;
                case Module_Type.MODOULE_SLR3000:
                    type = ReaderType.UpFw_SLR3000;
                    break;
                case Module_Type.MODOULE_SLR3100:
                    type = ReaderType.UpFw_SLR3100;
                    break;
                case Module_Type.MODOULE_SLR5100:
                    type = ReaderType.UpFw_SLR5100;
                    break;
                case Module_Type.MODOULE_SLR5200:
                    type = ReaderType.UpFw_SLR5200;
                    break;
                case Module_Type.MODOULE_SLR3200:
                    type = ReaderType.UpFw_SLR3200;
                    break;
                //sim
                case Module_Type.MODOULE_SIM7100:
                case Module_Type.MODOULE_SIM7200:
                case Module_Type.MODOULE_SIM7300:
                case Module_Type.MODOULE_SIM7400:
                case Module_Type.MODOULE_SIM7500:
                case Module_Type.MODOULE_SIM7600:
                case Module_Type.MODOULE_SIM5100:
                case Module_Type.MODOULE_SIM5200:
                case Module_Type.MODOULE_SIM5300:
                case Module_Type.MODOULE_SIM5400:
                case Module_Type.MODOULE_SIM5500:
                case Module_Type.MODOULE_SIM5600:
                case Module_Type.MODOULE_SIM3100:
                case Module_Type.MODOULE_SIM3110:
                case Module_Type.MODOULE_SIM3200:
                case Module_Type.MODOULE_SIM3300:
                case Module_Type.MODOULE_SIM3400:
                case Module_Type.MODOULE_SIM3500:
                case Module_Type.MODOULE_SIM3600:
                    type = ReaderType.UpFw_E710;
                    break;
                case Module_Type.MODOULE_SLR6000:
                    type = ReaderType.UpFw_SLR6000;
                    break;
                case Module_Type.MODOULE_SLR6100:
                    type = ReaderType.UpFw_SLR6100;
                    break;
                case Module_Type.MODOULE_SLR5300:
                    type = ReaderType.UpFw_SLR5100;
                    break;
                default:
                    type = ReaderType.UpFw_E710;
                    break;
            }
            return type;
        }

        #endregion

        /// <summary>
        /// Why a GpiTriggerBoundary event fired: a GPI state match or the read timeout.
        /// </summary>
        public enum GpiTriggerBoundaryReasonType
        {
            GpiTriggerBoundaryReason_None = 0,
            GpiTriggerBoundaryReason_ByGpi = 1,
            GpiTriggerBoundaryReason_ByTimeout = 2,
        }

        /// <summary>
        /// Whether a GpiTriggerBoundary event marks the start or the end of a GPI-triggered
        /// inventory window.
        /// </summary>
        public enum GpiTriggerBoundaryType
        {
            GPITriggerBoundary_None = 0,
            GPITriggerBoundary_StartInventory = 1,
            GPITriggerBoundary_StopInventory = 2,
        }

        /// <summary>
        /// Event data for GpiTriggerBoundary, fixed at construction.
        /// </summary>
        public class GpiTriggerBoundaryEventArgs : EventArgs
        {
            private GpiTriggerBoundaryReasonType _reason;
            private GpiTriggerBoundaryType _btype;
            
            internal GpiTriggerBoundaryEventArgs(GpiTriggerBoundaryType btype, GpiTriggerBoundaryReasonType reason)
            {
                _reason = reason;
                _btype = btype;
            }

            public GpiTriggerBoundaryReasonType Reason
            {
                get
                {
                    return _reason;
                }
            }
            public GpiTriggerBoundaryType BoundaryType
            {
                get
                {
                    return _btype;
                }
            }
        }

        /// <summary>
        /// Event data for GpiTrigger: the GPI states read at the moment of the match and the
        /// trigger id, 1 for Trigger1State and 2 for Trigger2State.
        /// </summary>
        public class GpiTriggerEventArgs : EventArgs
        {
            private GPIState[] _gstates = null;
            private int _triid;

            public GPIState[] GpiStates
            {
                get
                {
                    return _gstates;
                }
            }

            public int TriggerId
            {
                get
                {
                    return _triid;
                }
            }

            internal GpiTriggerEventArgs(GPIState[] gstates,int triid)
            {
                this._gstates = gstates;
                this._triid = triid;
            }
        }

        /// <summary>
        /// Event data for TagsRead; it holds the batch array returned by the read call itself.
        /// </summary>
        public class TagsReadEventArgs : EventArgs
        {
            private TagReadData[] _tags = null;

            public TagReadData[] Tags
            {
                get
                {
                    return _tags;
                }
            }
            internal TagsReadEventArgs(TagReadData[] tags)
            {
                this._tags = tags;
            }
        }
        /// <summary>
        /// Event data for ReadException, holding the exception caught by the read loop.
        /// </summary>
        public class ReadExceptionEventArgs : EventArgs
        {
            private Exception _Excep = null;
            public Exception ReaderException
            {
                get
                {
                    return _Excep;
                }
            }

            internal ReadExceptionEventArgs(Exception Excep)
            {
                this._Excep = Excep;
            }
        }

        /// <summary>
        /// Bundles sender, arguments and a snapshot of the handler so ExpThreadFunc can raise
        /// ReadException on its own thread.
        /// </summary>
        private class ExpThreadData
        {
            internal Reader rdr_ ;
            internal ReadExceptionEventArgs eargs_;
            internal EventHandler<ReadExceptionEventArgs> hander_;
        }

        /// <summary>
        /// Calls the handler captured when the failure occurred, so subscribers added afterwards
        /// are not called for it.
        /// </summary>
        private void ExpThreadFunc(object arg)
        {
            ExpThreadData ed = (ExpThreadData)arg;
            ed.hander_(ed.rdr_, ed.eargs_);
        }

        /// <summary>
        /// True when every pin listed in liGpiStates has the same state in biGpiStates, which is
        /// indexed by GpiId - 1 and so must list pins in order from 1; an empty list matches. A
        /// trigger of {pin 2 high} against current {pin 1 low, pin 2 high} returns true.
        /// </summary>
        private bool GpiTriContains(GPIState[] liGpiStates, GPIState[] biGpiStates)
        {
            foreach (GPIState gs in liGpiStates)
            {
                if (biGpiStates[gs.GpiId - 1].State != gs.State)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// States of the GPI-triggered loop: waiting for a start trigger, waiting for the stop
        /// trigger, or reading until the timeout.
        /// </summary>
        private enum BackReadGpiTriState
        {
            BackReadGpi_WaitStart = 0x00,
            BackReadGpi_WaitStop = 0x01,
            BackReadGpi_WaitTimeout = 0x02,
        }

        /// <summary>
        /// 异步读线程
        /// </summary>
        private void AsynReading()
        {
            // Runs on the thread made by StartReading. Each pass ages GPO pulses, advances the GPI
            // trigger state machine, reads a batch (fast-read poll or timed Read), re-arms GPO
            // pulses and raises TagsRead, then sleeps AsynInterval ms; any exception ends the loop
            // and is reported through ReadException.
            IsReadThreadRunning = true;
            bool IsGpiBackRead = false;//是否GPI触发

            bool IsGpiTriStop = false;
            bool IsTriMultiple = false;
            int CurBeginTriId = 0;
            DateTime StartDt = DateTime.Now;
            BackReadGpiTriState backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitStart;

            // Trigger and option settings are read once here, so ParamSet changes made while the
            // thread runs take effect only at the next StartReading.
            GPOTrigger[] TriggerConf = (GPOTrigger[])ParamGet("BackReadGPOTrigger");
            GPITrigger GpiTriggerConf = (GPITrigger)ParamGet("BackReadGPITrigger");
            BackReadOption op = (BackReadOption)ParamGet("BackReadOption");
            // A configured GPI trigger means tags are read only inside trigger windows; the
            // Tri1Start_Tri2Stop type ends a window with a second trigger instead of a timeout.
            if (GpiTriggerConf != null)
            {
                IsGpiBackRead = true;
                if (GpiTriggerConf.TriggerType == GPITriggerType.GPITrigger_Tri1Start_Tri2Stop)
                    IsTriMultiple = true;
            }

            // Recorded so StopReading can tell whether it is being called from this thread, for
            // instance inside a TagsRead handler.
            BackReadingThreadId = Thread.CurrentThread.ManagedThreadId;
            while (IsAsynRead)
            {
                TagReadData[] t = null;//新读到标签

                try
                {
                    //--------------当前有GPI触发设定，组织触发逻辑----------------//
                    if (TriggerConf != null && TriggerConf.Length != 0)
                    {
                        // GPO pulse timeout: an active GPO whose last tag batch is at least
                        // TriggerTimeOFDuration ms old is driven to the opposite of
                        // TriggerGpoStatus and marked inactive.
                        DateTime now = DateTime.Now;
                        for (int i = 0; i < TriggerConf.Length; i++)
                        {
                            TimeSpan ts = now - TriggerConf[i].TriggerStartTime;
                            if (TriggerConf[i].GpoStatus && ts.TotalMilliseconds >= TriggerConf[i].TriggerTimeOFDuration)
                            {
                                TriggerConf[i].GpoStatus = false;
                                GPOSet(TriggerConf[i].TriggerGpo, !TriggerConf[i].TriggerGpoStatus);
                            }
                        }
                    }

                    //--------------当前是GpiBackRead，组织GpiBackRead的逻辑----------------//
                    if (IsGpiBackRead)
                    {
                        // When no start trigger matches, continue skips both the read and the
                        // sleep, so the GPI pins are polled back to back until one matches.
                        bool IsReadOpen = true;//是否打开读开关本次
                        bool IsNotReadClose = true;//是否关闭读开关
                        // Waiting for a start: Trigger1State is tested first, and only the
                        // Tri1OrTri2Start_TimeoutStop type also accepts Trigger2State;
                        // CurBeginTriId records which one opened the window.
                        if (backReadGpiTriState == BackReadGpiTriState.BackReadGpi_WaitStart)
                        {
                            GPIState[] gpiStates = GPIGet__();
                            IsReadOpen = GpiTriContains(GpiTriggerConf.Trigger1State, gpiStates);
                            if (IsReadOpen)
                            {
                                CurBeginTriId = 1;
                                if (GpiTrigger != null)
                                    GpiTrigger(this, new GpiTriggerEventArgs(gpiStates, 1));
                            }
                            else if (GpiTriggerConf.TriggerType == GPITriggerType.GPITrigger_Tri1OrTri2Start_TimeoutStop)
                            {
                                IsReadOpen = GpiTriContains(GpiTriggerConf.Trigger2State, gpiStates);
                                if (IsReadOpen)
                                {
                                    CurBeginTriId = 2;
                                    if (GpiTrigger != null)
                                        GpiTrigger(this, new GpiTriggerEventArgs(gpiStates, 2));
                                }
                            }
                            // On a start: raise the boundary event, start the module's fast read
                            // (StartReading leaves it off when a GPI trigger is set), then either
                            // wait for the stop trigger or begin timing the window.
                            if (IsReadOpen)
                            {
                                if (GpiTriggerBoundary != null)
                                    GpiTriggerBoundary(this, new GpiTriggerBoundaryEventArgs(GpiTriggerBoundaryType.GPITriggerBoundary_StartInventory, GpiTriggerBoundaryReasonType.GpiTriggerBoundaryReason_ByGpi));

                                if (IsFastRead)
                                    AsyncStartReading__(AsyncFastReadOption);
                                if (IsTriMultiple)
                                    backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitStop;
                                else
                                {
                                    StartDt = DateTime.Now;
                                    backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitTimeout;
                                }
                            }
                            else
                                continue;
                        }
                        else if (backReadGpiTriState == BackReadGpiTriState.BackReadGpi_WaitStop)
                        {
                            // Waiting for the stop: a Trigger2State match closes the window, stops
                            // fast reading and raises the stop boundary; with no match the pass
                            // goes on to read tags.
                            GPIState[] gpiStates = GPIGet__();
                            IsNotReadClose = !GpiTriContains(GpiTriggerConf.Trigger2State, gpiStates);
                            if (!IsNotReadClose)
                            {
                                if (GpiTrigger != null)
                                    GpiTrigger(this, new GpiTriggerEventArgs(gpiStates, 2));
                                backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitStart;
                                if (IsFastRead)
                                    AsyncStopReading__();
                                if (GpiTriggerBoundary != null)
                                    GpiTriggerBoundary(this, new GpiTriggerBoundaryEventArgs(GpiTriggerBoundaryType.GPITriggerBoundary_StopInventory, GpiTriggerBoundaryReasonType.GpiTriggerBoundaryReason_ByGpi));
                                continue;
                            }
                        }
                        else if (backReadGpiTriState == BackReadGpiTriState.BackReadGpi_WaitTimeout)
                        {
                            // In the either-trigger mode, seeing the other trigger's state while
                            // the window is open only raises GpiTrigger with id 3 - CurBeginTriId
                            // (1 becomes 2, 2 becomes 1); it neither extends nor ends the window.
                            if (GpiTriggerConf.TriggerType == GPITriggerType.GPITrigger_Tri1OrTri2Start_TimeoutStop)
                            {
                                GPIState[] checkGpiStates = null;
                                if (CurBeginTriId == 1)
                                    checkGpiStates = GpiTriggerConf.Trigger2State;
                                else if (CurBeginTriId == 2)
                                    checkGpiStates = GpiTriggerConf.Trigger1State;
                                GPIState[] gpiStates = GPIGet__();
                                if (GpiTriContains(checkGpiStates, gpiStates))
                                {
                                    if (GpiTrigger != null)
                                        GpiTrigger(this, new GpiTriggerEventArgs(gpiStates, 3 - CurBeginTriId));
                                }
                            }
                            // ReadTimeout is in seconds and compared strictly: with ReadTimeout 5
                            // the window closes on the first pass more than 5 s after it opened.
                            TimeSpan ts = DateTime.Now - StartDt;
                            if (ts.TotalSeconds > GpiTriggerConf.ReadTimeout)
                            {
                                backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitStart;
                                if (IsFastRead)
                                    AsyncStopReading__();
                                if (GpiTriggerBoundary != null)
                                    GpiTriggerBoundary(this, new GpiTriggerBoundaryEventArgs(GpiTriggerBoundaryType.GPITriggerBoundary_StopInventory, GpiTriggerBoundaryReasonType.GpiTriggerBoundaryReason_ByTimeout));
                                continue;
                            }
                        }
                    }

                    // Fast mode collects the tags the module buffered since the last poll;
                    // otherwise Read blocks for AsynReadDur ms.
                    if (IsFastRead)
                        t = AsyncGetTags();
                    else
                        t = Read(AsynReadDur);
                    // A null or empty batch skips the GPO and event handling but still sleeps.
                    if (t != null && t.Length != 0)
                    {
                        if (TriggerConf != null && TriggerConf.Length != 0 && t.Length != 0)
                        {
                            // A batch with tags turns each GPO trigger on if it was off and
                            // restarts its timer, so the output stays set until
                            // TriggerTimeOFDuration ms pass without tags.
                            for (int i = 0; i < TriggerConf.Length; i++)
                            {
                                if (TriggerConf[i].GpoStatus)
                                {
                                    TriggerConf[i].TriggerStartTime = DateTime.Now;
                                }
                                else
                                {
                                    TriggerConf[i].GpoStatus = true;
                                    GPOSet(TriggerConf[i].TriggerGpo, TriggerConf[i].TriggerGpoStatus);
                                    TriggerConf[i].TriggerStartTime = DateTime.Now;
                                }
                            }
                        }

                        // The handler runs on this thread before the loop continues.
                        if (TagsRead != null)
                            TagsRead(this, new TagsReadEventArgs(t));
                        // A handler may have called StopReading; then the batch is not examined
                        // further.
                        if (!IsAsynRead) break;
                        for (int i = 0; i < t.Length; i++)
                        {
                            // A tag whose pvtProtocolId is -1 ends the loop after this batch, once
                            // the sleep below has run.
                            if (t[i].pvtProtocolId == -1)
                                IsAsynRead = false;
                        }
                    }
                    // StartReading sets this to 50 ms in fast mode.
                    Thread.Sleep(AsynInterval);
                }
                catch (Exception ex)
                {
                    // If a stop was already requested the loop just exits; otherwise fast reading
                    // is stopped after a 500 ms pause with its own errors ignored, the read flag
                    // is cleared and ReadException is raised on a new thread.
                    System.Console.WriteLine("AsynReading ex:" + ex);
                    if (!IsAsynRead) break;
                    if (IsFastRead)
                    {
                        Thread.Sleep(500);
                        try { AsyncStopReading__(); }
                        catch { }
                    }

                    IsAsynRead = false;
                    if (ReadException != null)
                    {
                        ExpThreadData ted = new ExpThreadData();
                        ted.eargs_ = new ReadExceptionEventArgs(ex);
                        ted.rdr_ = this;
                        ted.hander_ = ReadException;
                        Thread thd = new Thread(new ParameterizedThreadStart(ExpThreadFunc));
                        thd.Start(ted);
                    }
                    break;
                }
            }
            // The id is reset before the running flag, so once StopReading sees the thread
            // finished, the id no longer matches any thread.
            BackReadingThreadId = -1;
            IsReadThreadRunning = false;
        }

        /// <summary>
        /// Clears the read flag and, from another thread, polls every 20 ms with no time limit
        /// until AsynReading exits, then stops fast reading and drives every configured GPO to the
        /// opposite of its TriggerGpoStatus. Called from the read thread itself, as in a TagsRead
        /// handler, it cannot wait for itself, so it only stops fast reading and lets the loop end
        /// at its next flag check.
        /// </summary>
        public void StopReading()
        {
            // Nothing is done when reading is not active, which includes the case where the loop
            // already stopped itself on an exception.
            if (!IsAsynRead) return;
            IsAsynRead = false;
            if (Thread.CurrentThread.ManagedThreadId == BackReadingThreadId)
            {
                if (IsFastRead)
                    AsyncStopReading__();
            }
            else
            {
                while (true)
                {
                    if (!IsReadThreadRunning)
                        break;
                    Thread.Sleep(20);
                };
                TagReadThread = null;
                if (IsFastRead)
                    AsyncStopReading__();
                // The GPO trigger list is fetched again here to reset every configured output once
                // reading has ended.
                GPOTrigger[] TriggerConf = (GPOTrigger[])ParamGet("BackReadGPOTrigger");
                if (TriggerConf != null && TriggerConf.Length != 0)
                {
                    for (int i = 0; i < TriggerConf.Length; i++)
                    {
                        GPOSet(TriggerConf[i].TriggerGpo, !TriggerConf[i].TriggerGpoStatus);
                    }
                }

            }
        }

        /// <summary>
        /// Checks that no background read is active, that every simple plan in ReadPlan has
        /// antennas and that BackReadOption is set, copies the read timing from it, and starts
        /// AsynReading on a background thread, which does not keep the process alive.
        /// </summary>
        public void StartReading()
        {
            if (IsAsynRead)
                throw new HardwareAlertException(Reader_ErrCode.err_reader_busy);

            ReadPlan drdplan = (ReadPlan)ParamGet("ReadPlan");
            // A missing plan is reported as NO_ANTENNAS, the same code as a plan with an empty
            // antenna list.
            if (drdplan == null)
                throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            if (drdplan is SimpleReadPlan)
            {
                SimpleReadPlan sp = (SimpleReadPlan)drdplan;
                if (sp.Antennas.Length == 0)
                    throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            }
            else if (drdplan is MultiReadPlan)
            {
                MultiReadPlan sp = (MultiReadPlan)drdplan;
                foreach (SimpleReadPlan rp in sp.Plans)
                {
                    if (rp.Antennas.Length == 0)
                        throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
                }
            }
            //BackReadOption
            BackReadOption op = (BackReadOption)ParamGet("BackReadOption");
            if (op == null)
                throw new OpFaidedException(Reader_ErrCode.Missing_Parameter);

            // ReadDuration becomes the length of each Read call and ReadInterval the sleep between
            // passes.
            AsynReadDur = op.ReadDuration;
            AsynInterval = (int)op.ReadInterval;
            IsFastRead = op.IsFastRead;

            listMRD = new List<ModuleReadData>();
            if (IsFastRead)
            {
                // Fast-read option word: metadata flags shifted into bits 8 and up, the duty ratio
                // in the low bits and bit 7 set; flags 0x03 with ratio 0x10 give 0x0300 | 0x10 |
                // 0x80 = 0x0390.
                AsyncFastReadOption = (op.FRTMetadata.ToFlags() << 8) | op.FastReadDutyRation | 0x80;
                GPITrigger gpitri = (GPITrigger)ParamGet("BackReadGPITrigger");
                // Without a GPI trigger the module starts fast reading now; with one, AsynReading
                // starts it when a trigger window opens.
                if (gpitri == null)
                    AsyncStartReading(AsyncFastReadOption);
                // In fast mode no timed Read is made, and the loop polls the buffered tags every
                // 50 ms.
                AsynReadDur = 0;
                AsynInterval = 50;
            }
            IsAsynRead = true;
            // Reset before start; the thread sets it true on entry.
            IsReadThreadRunning = false;
            TagReadThread = new Thread(new ThreadStart(AsynReading));
            TagReadThread.IsBackground = true;
            TagReadThread.Start();
        }

        /// <summary>
        /// 读取固件回调函数
        /// </summary>
        /// <param name="progress">当前进度，如1.5%则值为（float）1.5</param>
        public delegate void FirmwareUpdate(float progress);

        /// <summary>
        /// Flash的块标识
        /// </summary>
        public enum FlashBank
        {
            /// <summary>
            /// app1区
            /// </summary>
            A0 = 0xA0,
            /// <summary>
            /// app2区
            /// </summary>
            A1 = 0xA1,
            /// <summary>
            /// Bootloader
            /// </summary>
            A2 = 0xA2,
            /// <summary>
            /// 配置文件区
            /// </summary>
            A3 = 0xA3,
            /// <summary>
            /// 整个Flash空间
            /// </summary>
            AL = 0x00,
        }

        /// <summary>
        /// Default for readers without a raw stream: throws err_Not_Support_Op, which Create(uri,
        /// region, type) treats as a creation failure and the private Create ignores.
        /// </summary>
        internal virtual ByteStream Getbytestream__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Raw read from bs returning the stream's byte count, or 0 when there is no stream; an
        /// OpFaidedException goes through CheckExcepion and is rethrown.
        /// </summary>
        public int ReadBytes(byte[] buffer, int offset, int count)
        {
            try
            {
                if (bs != null)
                    return bs.Read(buffer, offset, count);
            }
            catch (OpFaidedException ex)
            {
                CheckExcepion(ex);
            }
            return 0;
        }

        /// <summary>
        /// Raw write to bs; with no stream it does nothing.
        /// </summary>
        public void WriteBytes(byte[] buffer, int offset, int count)
        {
            try
            {
                if (bs != null)
                    bs.Write(buffer, offset, count);
            }
            catch (OpFaidedException ex)
            {
                CheckExcepion(ex);
            }
        }

        /// <summary>
        /// 模块类型，前一个字节表示主系列，后一个字节表示子系列，有些模块子系列为0xFF
        /// </summary>
        public enum Module_Type : uint
        {
            /// <summary>
            /// Values come in three widths that ModuleTypeParse tells apart: one-byte codes such as
            /// 0x0e, 16-bit codes such as 0xa000, and full 32-bit codes such as 0xA6000001.
            /// </summary>
            MODOULE_NONE = 0x00000000,
            MODOULE_R902_MT100 = 0x00000001,
            MODOULE_R902_MT200 = 0x00000002,
            MODOULE_M5E = 0x00000003,
            MODOULE_M5E_C = 0x00000004,
            MODOULE_M6E = 0x00000005,
            MODOULE_PR9000 = 0x00000006,
            MODOULE_M5E_PRC = 0x00000007,
            MODOULE_M6E_PRC = 0x00000008,
            MODOULE_R2000 = 0x00000009,
            MODOULE_M6E_MICRO = 0x0000000a,
            MODOULE_SLR1300 = 0x0000000b,
            MODOULE_SLR3200 = 0x0000000c,
            MODOULE_ARM7 = 0x0000000e,

            //sim
            MODOULE_SIM7700 = 0x31200040,
            MODOULE_SIM7700V1 = 0x31000040,
            MODOULE_SIM7700V2 = 0x31000041,

            MODOULE_SIM3700 = 0x33200040,
            MODOULE_SIM3700V1 = 0x33000040,
            MODOULE_SIM3700V2 = 0x33000041,
            MODOULE_SIM3700V3 = 0x33000042,

            MODOULE_SIM5700 = 0x32200040,
            MODOULE_SIM5700V1 = 0x32000040,
            MODOULE_SIM5700V2 = 0x32000041,

            MODOULE_SLR1100 = 0x0000a000,
            MODOULE_SLR1200 = 0x0000a100, //41216
            MODOULE_SLR3000 = 0x0000a200, //41472
            MODOULE_SLR5100 = 0x0000a300,
            MODOULE_SLR5200 = 0x0000a400, //41984
            MODOULE_SLR3100 = 0x0000a500,
            /// <summary>
            /// Written in the 32-bit form, unlike the neighbouring 16-bit SLR codes; GetReaderType
            /// maps it to the SLR5100 upgrade type.
            /// </summary>
            MODOULE_SLR5300 = 0xA6000001,
            MODOULE_SLR5900 = 0x0000a900,
            MODOULE_SLR5800 = 0x0000a800,
            MODOULE_SLR6000 = 0x0000aa00,
            MODOULE_SLR6100 = 0x0000ab00,

            #region simTest板子
            MODOULE_SIM3100 = 0x00003300,
            MODOULE_SIM3110 = 0x00003301,
            MODOULE_SIM3200 = 0x00003302,
            MODOULE_SIM3300 = 0x00003303,
            MODOULE_SIM3400 = 0x00003304,
            MODOULE_SIM3500 = 0x00003310,
            MODOULE_SIM3600 = 0x00003320,

            MODOULE_SIM5100 = 0x00003200,
            MODOULE_SIM5110 = 0x00003201,
            MODOULE_SIM5200 = 0x00003202,
            MODOULE_SIM5300 = 0x00003203,
            MODOULE_SIM5400 = 0x00003204,
            MODOULE_SIM5500 = 0x00003210,
            MODOULE_SIM5600 = 0x00003220,

            MODOULE_SIM7100 = 0x00003100,
            MODOULE_SIM7110 = 0x00003101,
            MODOULE_SIM7200 = 0x00003102,
            MODOULE_SIM7300 = 0x00003103,
            MODOULE_SIM7400 = 0x00003104,
            MODOULE_SIM7500 = 0x00003110,
            MODOULE_SIM7600 = 0x00003120,

            MODOULE_SIM9100 = 0x00003400,
            MODOULE_SIM9200 = 0x00003402,
            MODOULE_SIM9300 = 0x00003403,
            MODOULE_SIM9400 = 0x00003404,
            #endregion

            #region F710\F911
            MODOULE_SFM2100 = 0x0000b100,
            MODOULE_SFM2200 = 0x0000b102,
            MODOULE_SFM2300 = 0x0000b103,
            MODOULE_SFM2400 = 0x0000b104,
            MODOULE_SFM2500 = 0x0000b110,

            MODOULE_FDMA100 = 0x0000b300,
            MODOULE_FDMA200 = 0x0000b302,
            MODOULE_FDMA300 = 0x0000b303,
            MODOULE_FDMA400 = 0x0000b304,
            MODOULE_FDMA500 = 0x0000b310,

            MODOULE_SFM2100V1 = 0xb1000001,
            MODOULE_SFM2200V1 = 0xb1020001,
            MODOULE_SFM2300V1 = 0xb1030001,
            MODOULE_SFM2400V1 = 0xb1040001,
            MODOULE_SFM2500V1 = 0xb1100001,

            MODOULE_FDMA100V1 = 0xb3000001,
            MODOULE_FDMA200V1 = 0xb3020001,
            MODOULE_FDMA300V1 = 0xb3030001,
            MODOULE_FDMA400V1 = 0xb3040001,
            MODOULE_FDMA500V1 = 0xb3100001,
            #endregion

            MODOULE_SQM5100 = 0xa6000200,
            MODOULE_SQM5300 = 0xa6000201,
            MODOULE_SQM5800 = 0xc000,
        }

        /// <summary>
        /// 硬件信息信息
        /// </summary>
        public struct HardwareDetails
        {
            /// <summary>
            /// 模块类型
            /// </summary>
            public Module_Type module;
            /// <summary>
            /// 模块型号，如XX开头为xx型号
            /// </summary>
            public string moduleToString;
            /// <summary>
            /// 模块类型
            /// </summary>
            public MaindBoard_Type board;
            /// <summary>
            /// 逻辑类型
            /// </summary>
            public ReaderType logictype;
            /// <summary>
            /// 天线端口个数，未检测时为0，检查0个端口则为-1
            /// </summary>
            public int selfcheckants;
            public bool IsSelfcheckants;
        }

        /// <summary>
        /// 使用的主板类型
        /// </summary>
        public enum MaindBoard_Type
        {
            /// <summary>
            /// 未知
            /// </summary>
            MAINBOARD_NONE = 0x0,
            /// <summary>
            /// ARM7
            /// </summary>
            MAINBOARD_ARM7 = 0x1,
            /// <summary>
            /// 串口
            /// </summary>
            MAINBOARD_SERIAL = 0x2,
            /// <summary>
            /// ARM7升级
            /// </summary>
            MAINBOARD_WIFI = 0x3,
            /// <summary>
            /// SL
            /// </summary>
            MAINBOARD_ARM9 = 0x4,
            /// <summary>
            /// SL升级
            /// </summary>
            MAINBOARD_ARM9_WIFI = 0x5,
            /// <summary>
            /// ARM集成串口
            /// </summary>
            MAINBOARD_INTEGRATED_SERIAL = 0x6,
            /// <summary>
            /// SL
            /// </summary>
            MAINBOARD_ARM9_V2 = 0x7,
            /// <summary>
            /// SL升级
            /// </summary>
            MAINBOARD_ARM9_WIFI_V2 = 0x8,
        }

        public delegate void SerialCommOutput(String Outmsg);

        /// <summary>
        /// One parameter entry: Type is what a new value must be assignable to, Value the stored
        /// value, Writeable gates ParamSet__, GetFilter computes what a read returns, and SetFilter
        /// checks or replaces a value before it is stored.
        /// </summary>
        internal class Setting
        {
            internal Type Type;
            //原始值
            internal Object Value;
            internal bool Writeable;
            internal SettingFilter GetFilter;
            internal SettingFilter SetFilter;

            internal Setting(Type type, Object value, bool writeable) : this(type, value, writeable, null, null)
            {

            }

            /// <summary>
            /// The two-argument form makes a read-only entry with no filters.
            /// </summary>
            internal Setting(Type type, Object value) : this(type, value, false) { }

            internal Setting(Type type, Object value, bool writeable, SettingFilter getfilter, SettingFilter setfilter)
            {
                Type = type;
                Value = value;
                Writeable = writeable;
                GetFilter = getfilter;
                SetFilter = setfilter;
            }
        }//参数设置的本质是一个Hashtable

        /// <summary>
        /// Built on first access to Params; ParamClear sets it back to null so the next access
        /// rebuilds the base entries.
        /// </summary>
        private Dictionary<string, Setting> _params = null;

        /// <summary>
        /// Last value passed to ParamSet__ for each key, stored before the set filter runs;
        /// ReOpenReader and ReOpenReader_NoPower replay it after reconnecting.
        /// </summary>
        internal Dictionary<string, object> SettingDic = new Dictionary<string, object>();

        #region 发生实际操作的异常情况处理

        /// <summary>
        /// A named user parameter exchanged by the A7 custom-parameter calls; Val holds the raw
        /// bytes, and ValUint, ValString, ValHexString and ValBin are views that read or replace
        /// that same array.
        /// </summary>
        public class UserDefinedParam
        {
            /// <summary>
            /// 用户定义参数类型
            /// </summary>
            public enum ParamType
            {
                /// <summary>
                /// 未知
                /// </summary>
                ParamType_None,
                /// <summary>
                /// 用户定义参数类型数字
                /// </summary>
                ParamType_Num,
                /// <summary>
                /// 用户定义参数类型字符串
                /// </summary>
                ParamType_String,
                /// <summary>
                /// 用户定义参数类型BIN
                /// </summary>
                ParamType_Bin,
            }
            /// <summary>
            /// 用户定义参数对象
            /// </summary>
            /// <returns></returns>
            public string Name { get; set; }
            /// <summary>
            /// 用户定义参数以数字为单位
            /// </summary>
            public uint ValUint
            {
                get
                {
                    // Reads the first four bytes through ByteConv.ToU32; the setter replaces Val
                    // with the four-byte encoding.
                    return ByteConv.ToU32(Val, 0);
                }
                set
                {
                    Val = ByteConv.EncodeU32(value);
                }
            }
            public string ValString
            {
                get
                {
                    // UTF-8 decoding of the whole value; the setter replaces Val with the UTF-8
                    // bytes of the text.
                    return Encoding.UTF8.GetString(Val);
                }
                set
                {
                    Val = Encoding.UTF8.GetBytes(value);
                }
            }
            public string ValHexString
            {
                get
                {
                    // Hex text view of Val through ByteFormat; the setter parses hex text back
                    // into bytes.
                    return ByteFormat.ToHex(Val);
                }
                set
                {
                    Val = ByteFormat.FromHex(value);
                }
            }
            public byte[] ValBin
            {
                get
                {
                    return Val;
                }
                set
                {
                    Val = value;
                }
            }
            public ParamType PType { get; set; }
            public byte[] Val { get; set; }
        }

        /// <summary>
        /// A7模块网络与扩展参数
        /// </summary>
        public class A7CustomParams
        {
            /// <summary>
            /// 网络参数
            /// </summary>
            public ReaderIPInfo IPInfo { get; set; }
            private AntPower[] Pwrs_;
            /// <summary>
            /// 天线功率
            /// </summary>
            public AntPower[] Pwrs
            {
                get { return Pwrs_; }
                // Rejects an empty array or more than four entries with Invalid_parameter; the A7
                // calls read these entries as the antenna power pairs.
                set
                {
                    AntPower[] val = value;
                    if (val.Length == 0 || val.Length > 4)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                    Pwrs_ = val;
                }
            }

            /// <summary>
            /// 通信频率
            /// </summary>
            public Region Rg { get; set; }

            /// <summary>
            /// 自定义跳频表
            /// </summary>
            public uint[] HopTab { get; set; }
            /// <summary>
            /// gen2Session
            /// </summary>
            public Gen2.Session Gen2Session { get; set; }
            /// <summary>
            /// 是否开启天线检测
            /// </summary>
            public bool IsChkAnt { get; set; }
            /// <summary>
            /// 读标签时长
            /// </summary>
            public ushort ReadDur { get; set; }
            /// <summary>
            /// 读标签间隔时长
            /// </summary>
            public uint ReadInterval { get; set; }
            /// <summary>
            /// 模块上电后初始O状态
            /// </summary>
            public byte InitGpoState { get; set; }
            /// <summary>
            /// gpi触发状态
            /// </summary>
            public byte GpiTrigger { get; set; }
            /// <summary>
            /// 读标签天线端口
            /// </summary>
            public int[] InvAnts { get; set; }
            /// <summary>
            /// 用户定义参数列表
            /// </summary>
            /// <returns></returns>
            public UserDefinedParam[] UDParams { get; set; }
        }

        #endregion

        #region 阅读器参数
        
        /// <summary>
        /// Converts hex text two characters per byte, e.g. "0AFF" gives {0x0A, 0xFF}; an odd length
        /// makes the last Substring run past the end and throw, and a non-hex pair throws
        /// FormatException.
        /// </summary>
        internal static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// 读取固件文件6.0后更新为EE编程逻辑
        /// </summary>
        /// <param name="filename">固件文件名（固件文件包括rdrver.inf与实际固件文件，实际固件文件以.maf或.apm结尾）</param>
        /// <param name="uiupdate">更新进度回调函数</param>
        public abstract void FirmwareLoad(string filename, FirmwareUpdate uiupdate);

        #endregion

        #region 与串口设备的交互
        public byte[] readFlash = new byte[] { 0x43, 0x4F, 0x4E, 0x46, 0x49, 0x47, 0x52, 0x58 };
        public byte[] writeFlash = new byte[] { 0x43, 0x4F, 0x4E, 0x46, 0x49, 0x47, 0x57, 0x58 };

        /// <summary>
        /// Reads one reply frame from bs and returns it from the 0xFF marker through the CRC.
        /// Normal frames are 0xFF, a length byte, the opcode, 2 status bytes, data and 2 CRC bytes;
        /// SLReader frames use a 2-byte big-endian length, shifting opcode and status one byte
        /// right. Header, opcode, size or CRC errors wait 1.5 s and clear the receive buffer before
        /// throwing, so leftovers of the bad reply do not spill into the next exchange.
        /// </summary>
        private byte[] getResp(byte opcode)
        {
            bool isSLReader = false;
            if (this is SLReader)
                isSLReader = true;
            byte[] rbuf = new byte[1000];
            int pos = 0;
            // The first five bytes hold the header; up to two stray bytes before the 0xFF marker
            // are tolerated by the search below, which shifts every later offset by headerpos.
            bs.Read(rbuf, pos, 5);
            int headerpos = 0;
            for (int i = 0; i < 3; i++)
            {
                if (rbuf[i] == 0xff)
                {
                    headerpos = i;
                    break;
                }
            }
            if (rbuf[headerpos] != 0xff)
            {
                Thread.Sleep(1500);
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }

            //检测opcode
            int oppos = 2;
            if (isSLReader)
            {
                oppos = 3;
            }
            // The reply must echo the request's opcode, which SendandRev passes in.
            if (rbuf[oppos + headerpos] != opcode)
            {
                Thread.Sleep(1500);
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.opcode_err);
            }

            pos += 5;
            // On serial links, polls every 10 ms up to readTimeout until the length byte plus two
            // more bytes are buffered, so the following read has the frame available.
            if (bs is SerialByteStream)
            {
                int tickcount = Environment.TickCount;
                while (Environment.TickCount - tickcount < bs.readTimeout)
                {
                    if (bs.BytesToread >= rbuf[1 + headerpos] + 2)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }
            }
            int len = rbuf[1 + headerpos];
            if (isSLReader)
                len = ((((int)rbuf[1 + headerpos]) << 8) | ((int)rbuf[2 + headerpos]));
            // Rejects frames that would overrun the 1000-byte buffer; a one-byte length cannot
            // reach it (5 + 255 + 4 bytes at most), but the SL two-byte length can.
            if (pos + len + (isSLReader ? 3 : 2) + headerpos > rbuf.Length)
            {
                Thread.Sleep(1500);
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }
            // Reads the rest of the frame: data plus CRC, plus the extra length byte for SL, plus
            // the headerpos bytes displaced by stray leading bytes.
            if (isSLReader)
                bs.Read(rbuf, pos, len + 3 + headerpos);
            else
                bs.Read(rbuf, pos, len + 2 + headerpos);
            // Frame size is 7 + len, or 8 + len for SL: with len 4 a normal frame is FF 04 op s1
            // s2 d1 d2 d3 d4 c1 c2, 11 bytes.
            byte[] Destbuf = new byte[7 + (isSLReader ? (len + 1) : len)];
            Array.Copy(rbuf, headerpos, Destbuf, 0, Destbuf.Length);

            // Each reply is logged as timestamped hex to Debug, and for an M5eReader also to its
            // command log and serial printer.
            string resp = DateTime.Now.ToString() + ":" + DateTime.Now.Millisecond.ToString() + "--reader to host:";
            for (int i = 0; i < Destbuf.Length; i++)
                resp += " " + Destbuf[i].ToString("X2");
            Debug.WriteLine(resp);
            if (this is M5eReader)
            {
                resp += "\n";
                ((M5eReader)this).PrintCmdLog(resp);
            }

            if (this is M5eReader)
            {
                resp += "\n";
                ((M5eReader)this).Serialcommprinter(resp);
            }
            // The CRC covers everything from the 0xFF marker up to the last two bytes.
            byte[] checkcrc = new byte[2];
            byte[] checkdata = new byte[Destbuf.Length - 2];
            Array.Copy(Destbuf, 0, checkdata, 0, checkdata.Length);
            checkcrc = M5eReader.R2000Command.calcReturnCRC(checkdata);

            if (ByteConv.ToU16(Destbuf, Destbuf.Length - 2) != ByteConv.ToU16(checkcrc, 0))
            {
                Thread.Sleep(1500);
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            }
            // Both status bytes must be zero. SL errors become a plain Exception with the
            // four-digit hex status in the message, so CheckExcepion does not see them; other
            // readers throw OpFaidedException with the status as a big-endian code, e.g. 04 01
            // gives 0x0401.
            if (isSLReader)
            {
                if (Destbuf[4] + Destbuf[5] != 0)
                {
                    throw new Exception("error:" + (((((int)Destbuf[4]) << 8)) | ((int)(Destbuf[5]))).ToString("X4"));
                }
            }
            else
            {
                if (Destbuf[3] + Destbuf[4] != 0)
                {
                    throw new OpFaidedException((Reader_ErrCode)((Destbuf[3]) << 8 | (int)Destbuf[4]));
                }
            }
            return Destbuf;
        }

        /// <summary>
        /// 与硬件交互
        /// </summary>
        /// <param name="data">需要交互的硬件命令，格式遵照接口说明文档</param>
        /// <param name="timeout">超时时间</param>
        /// <returns>返回的具体数据</returns>
        public byte[] SendandRev(byte[] data, int timeout)
        {
            // data must be a complete frame: the opcode used to check the reply is taken from
            // index 2 of the request (3 for SLReader). The request is logged and written, serial
            // links wait up to timeout for five reply bytes, and the stream timeout is swapped for
            // timeout during getResp and restored in finally, even on failure.
            string req = DateTime.Now.ToString() + ":" + DateTime.Now.Millisecond.ToString() + "--host to reader:";
            for (int i = 0; i < data.Length; i++)
                req += " " + data[i].ToString("X2");
            Debug.WriteLine(req);
            if (this is M5eReader)
            {
                req += "\n";
                ((M5eReader)this).PrintCmdLog(req);
            }
            if (this is M5eReader)
            {
                req += "\n";
                ((M5eReader)this).Serialcommprinter(req);
            }
            // A timeout of 0 keeps the stream's current read timeout.
            if (timeout == 0) timeout = bs.readTimeout;
            bs.Write(data, 0, data.Length);
            if (bs is SerialByteStream)
            {
                int tickcount = Environment.TickCount;
                while (Environment.TickCount - tickcount < timeout)
                {
                    if (bs.BytesToread >= 5)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }
            }
            int opcodepos = 2;
            if (this is SLReader)
            {
                opcodepos = 3;
            }
            int tmptimeout = bs.readTimeout;
            bs.readTimeout = timeout;
            try
            {
                return getResp(data[opcodepos]);
            }
            catch (OpFaidedException opf)
            {
                throw opf;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                bs.readTimeout = tmptimeout;
            }
        }
        #endregion

        /// <summary>
        /// Sends a frame like SendandRev but returns just the first five reply bytes, with no
        /// header, opcode, CRC or status check; any rest of the reply stays unread in the stream.
        /// </summary>
        public byte[] SendandRev2(byte[] data, int timeout)
        {
            string req = DateTime.Now.ToString() + ":" + DateTime.Now.Millisecond.ToString() + "--host to reader:";
            for (int i = 0; i < data.Length; i++)
                req += " " + data[i].ToString("X2");
            Debug.WriteLine(req);
            if (this is M5eReader)
            {
                req += "\n";
                ((M5eReader)this).PrintCmdLog(req);
            }
            if (this is M5eReader)
            {
                req += "\n";
                ((M5eReader)this).Serialcommprinter(req);
            }
            if (timeout == 0) timeout = bs.readTimeout;
            bs.Write(data, 0, data.Length);
            if (bs is SerialByteStream)
            {
                int tickcount = Environment.TickCount;
                while (Environment.TickCount - tickcount < timeout)
                {
                    if (bs.BytesToread >= 5)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }
            }
            int tmptimeout = bs.readTimeout;
            bs.readTimeout = timeout;
            try
            {
                byte[] reply = new byte[5];
                bs.Read(reply, 0, 5);
                return reply;
            }
            catch (OpFaidedException opf)
            {
                throw opf;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                bs.readTimeout = tmptimeout;
            }
        }



        /// <summary>
        /// Wrapper for the subclass NXPU8_; like the other wrappers it does not return null on an
        /// OpFaidedException, because CheckExcepion always throws.
        /// </summary>
        public TagReadData NXPU8(int _time, string epcTxt, string EPCBox, string TidBox, string UserBox, string RangeBox, TagFilter target)
        {
            try
            {
                return NXPU8_(_time, epcTxt, EPCBox, TidBox, UserBox, RangeBox, target);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
            
            return null;
        }

        /// <summary>
        /// Finds the enum value for a raw module code in three passes, skipping values up to 0xc0:
        /// an exact match against 32-bit codes, then the code's upper 16 bits against 16-bit codes,
        /// then its top byte against one-byte codes. 0xA6000001 matches MODOULE_SLR5300 exactly and
        /// 0xa9000000 matches MODOULE_SLR5900 by its upper half; a code matching nothing returns
        /// MODOULE_NONE.
        /// </summary>
        public static Module_Type ModuleTypeParse(uint moduleValue)
        {
            Module_Type[] Prts = (Module_Type[])Enum.GetValues(typeof(Module_Type));
            foreach (var ths in Prts)
            {
                uint thsval = (uint)ths;
                if (thsval <= 0xc0)
                    continue;
                if (GetModuleTypeBytes(thsval) != 4)
                    continue;
                if (moduleValue == thsval)
                    return ths;
            }
            foreach (var ths in Prts)
            {
                uint thsval = (uint)ths;
                if (thsval <= 0xc0)
                    continue;
                if (GetModuleTypeBytes(thsval) != 2)
                    continue;
                if (((moduleValue >> 16) & 0xffff) == (thsval & 0xffff))
                    return ths;
            }
            foreach (var ths in Prts)
            {
                uint thsval = (uint)ths;
                if (thsval <= 0xc0)
                    continue;
                if (GetModuleTypeBytes(thsval) != 1)
                    continue;
                if (((moduleValue >> 24) & 0xff) == (thsval & 0xff))
                    return ths;
            }
            return Module_Type.MODOULE_NONE;
        }

        /// <summary>
        /// Counts a value's width: only the low byte set gives 1 (0x0e), only the low 16 bits gives
        /// 2 (0xa000), anything wider gives 4 (0xA6000001); zero also gives 4.
        /// </summary>
        private static int GetModuleTypeBytes(uint value)
        {
            if ((value & 0xffffff00) == 0 && (value & 0xff) != 0)
                return 1;
            else if ((value & 0xffff0000) == 0 && (value & 0xffff) != 0)
                return 2;
            else
                return 4;
        }

        /// <summary>
        /// Lazily creates the parameter table with the base entries for background reading:
        /// ParamList (read-only, computed), BackReadOption, BackReadGPOTrigger and
        /// BackReadGPITrigger; further keys are registered through ParamAdd.
        /// </summary>
        internal Dictionary<string, Setting> Params
        {
            get
            {
                if (_params == null)
                {
                    _params = new Dictionary<string, Setting>();

                    //R902/M5E/M6e
                    ParamAdd("ParamList", new Setting(typeof(string[]), null, false, delegate (Object val)
                    {
                        // Computed on every read, so the list reflects all keys registered at that
                        // moment.
                        string[] o = new string[Params.Count];
                        Params.Keys.CopyTo(o, 0);
                        return o;
                    }, null));
                    //R902/M5E/M6e
                    ParamAdd("BackReadOption", new Setting(typeof(BackReadOption), null, true, null, null));
                    ParamAdd("BackReadGPOTrigger", new Setting(typeof(GPOTrigger[]), null, true, null, delegate (Object val)
                    {
                        GPOTrigger[] op = (GPOTrigger[])val;
                        if (op == null) return val;
                        return val;
                    }));
                    ParamAdd("BackReadGPITrigger", new Setting(typeof(GPITrigger), null, true, null, delegate (Object val)
                    {
                        // Validates a GPI trigger before it is stored; null is accepted and turns
                        // GPI-triggered reading off.
                        int gpiports = -1;
                        GPITrigger op = (GPITrigger)val;
                        if (op == null) return val;
                        if (op.Trigger1State == null) throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                        // Tri1Start_Tri2Stop needs a stop trigger; the two timeout types need
                        // ReadTimeout of at least 1 second; any other type is rejected.
                        if (op.TriggerType == GPITriggerType.GPITrigger_Tri1Start_Tri2Stop)
                        {
                            if (op.Trigger2State == null) throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                        }
                        else if (op.TriggerType == GPITriggerType.GPITrigger_Tri1Start_TimeoutStop || op.TriggerType == GPITriggerType.GPITrigger_Tri1OrTri2Start_TimeoutStop)
                        {
                            if (op.ReadTimeout < 1) throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                        }
                        else
                            throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                        // Readers of the listed types get four GPI pins and all others two, judged
                        // by the type recorded at creation.
                        if (type_init == ReaderType.SL_FOURANTS || type_init == ReaderType.M6_A7_FOURANTS || type_init == ReaderType.MT_A7_FOURANTS || type_init == ReaderType.MT_FOURANTS || type_init == ReaderType.MT_A7_TWOANTS)
                            gpiports = 4;
                        else
                            gpiports = 2;
                        // Each trigger list may name at most that many pins, each id between 1 and
                        // the pin count: on a two-pin reader a state for GpiId 3 is rejected.
                        if (op.Trigger1State.Length > gpiports)
                            throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                        foreach (GPIState gpis in op.Trigger1State)
                        {
                            if (gpis.GpiId < 1 || gpis.GpiId > gpiports)
                                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                        }
                        if (op.Trigger2State != null)
                        {
                            if (op.Trigger2State.Length > gpiports)
                                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                            foreach (GPIState gpis in op.Trigger2State)
                            {
                                if (gpis.GpiId < 1 || gpis.GpiId > gpiports)
                                    throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                            }
                        }
                        return val;
                    }));
                }
                return _params;
            }
        }

        /// <summary>
        /// 验证参数key是否有效
        /// </summary>
        protected void ValidateParameterKey(string key)
        {
            // Unknown keys throw INVALID_READER_PARAMKEY; both get and set check this first.
            if (!Params.ContainsKey(key))
            {
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMKEY);
            }
        }
        internal delegate Object SettingFilter(Object value);
        /// <summary>
        /// Registers a key; Dictionary.Add throws ArgumentException if the key already exists.
        /// </summary>
        internal void ParamAdd(string key, Setting handler)
        {
            Params.Add(key, handler);
        }

        /// <summary>
        /// Drops the table so the next Params access rebuilds only the base entries with their
        /// default values.
        /// </summary>
        protected void ParamClear()
        {
            _params = null;
        }
        /// <summary>
        /// Returns the get filter's result when there is one; otherwise a clone of an ICloneable
        /// value (a shallow copy for arrays), so callers cannot replace entries of the stored
        /// array, or else the stored value as is.
        /// </summary>
        internal virtual Object ParamGet__(string key)
        {
            ValidateParameterKey(key);
            Setting p = Params[key];
            Object o = p.Value;
            if (p.GetFilter != null)
            {
                o = p.GetFilter(o);
            }
            else if (o is ICloneable)
            {
                o = ((ICloneable)o).Clone();
            }
            return o;
        }
        public Object ParamGet(string key)
        {
            try
            {
                return ParamGet__(key);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
            
            return null;
        }
        /// <summary>
        /// Checks that the key exists and is writable and that a non-null value is assignable to
        /// the declared type (null passes for any key), runs the set filter, stores its result, and
        /// records the unfiltered value in SettingDic for replay. A string for BackReadOption
        /// throws INVALID_READER_PARAMETER.
        /// </summary>
        internal virtual void ParamSet__(string key, Object value)
        {
            ValidateParameterKey(key);
            Setting p = Params[key];
            if (!p.Writeable)
            {
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            }
            if (value != null && !p.Type.IsAssignableFrom(value.GetType()))
            {
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            }
            Object v;
            v = value;
            if (p.SetFilter != null)
                v = p.SetFilter(v);
            p.Value = v;
            if (SettingDic.ContainsKey(key))
                SettingDic[key] = value;
            else
                SettingDic.Add(key, value);
        }

        /// <summary>
        /// With SpecAntsCnt 4, a plan with antennas {1, 2, 5} is rejected because 5 exceeds the
        /// count, as is any plan listing more than four antennas.
        /// </summary>
        private void CheckSimpleReadPlan(SimpleReadPlan sp)
        {
            if (sp.Antennas.Length > SpecAntsCnt)
                throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
            for (int m = 0; m < sp.Antennas.Length; m++)
            {
                if (sp.Antennas[m] > SpecAntsCnt)
                    throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
            }
        }


        /// <summary>
        /// Adds the declared-antenna checks from Create(uri, region, antsnum) before ParamSet__:
        /// TagopAntenna must unbox as int and not exceed SpecAntsCnt, and ReadPlan must be a
        /// SimpleReadPlan or a MultiReadPlan made only of simple plans within that count. The
        /// reconnect replay goes through here, so these checks apply again.
        /// </summary>
        public void ParamSet(string key, Object value)
        {
            if (SpecAntsCnt != -1)
            {
                if (key == "TagopAntenna")
                {
                    int v = (int)value;
                    if (v > SpecAntsCnt)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (key == "ReadPlan")
                {
                    if ((value as SimpleReadPlan) != null)
                        CheckSimpleReadPlan((SimpleReadPlan)value);
                    else if ((value as MultiReadPlan) != null)
                    {
                        MultiReadPlan mp = (MultiReadPlan)value;
                        for (int i = 0; i < mp.Plans.Length; i++)
                        {
                            if ((mp.Plans[i] as SimpleReadPlan) != null)
                                CheckSimpleReadPlan((SimpleReadPlan)mp.Plans[i]);
                            else
                                throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                        }
                    }
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
            }

            try
            {
                ParamSet__(key, value);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }


        /// <summary>
        /// 获取特定引脚上的值
        /// </summary>
        /// <param name="pin">读取引脚的值</param>
        /// <returns>具体引脚上的值，true为高，false为低</returns>
        public bool GPIGet(int pin)
        {
            try
            {
                return GPIGet__(pin);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
            
            return false;
        }

        /// <summary>
        /// The base throws err_Not_Support_Op; GPI-triggered background reading calls this on every
        /// pass and needs an override returning states ordered by pin, since GpiTriContains indexes
        /// them by GpiId - 1.
        /// </summary>
        internal virtual GPIState[] GPIGet__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
        /// <summary>
        /// 获取GP1和GP2管脚状态
        /// </summary>
        /// <returns>返回GPIState数组，GPIState包含管脚标识与管脚状态</returns>
        public GPIState[] GPIGet()
        {
            try
            {
                return GPIGet__();
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
            return null;
        }

        /// <summary>
        /// 设置特定引脚上的值
        /// </summary>
        /// <param name="pin">具体引脚</param>
        /// <param name="state">true为高，false为低</param>
        public void GPOSet(int pin, bool state)
        {
            try
            {
                GPOSet__(pin, state);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }

        /// <summary>
        /// kill标签操作，让标签失效
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="password">密码，一般为0</param>
        public void KillTag(TagFilter target, uint password)
        {
            try
            {
                KillTag__(target, password);
                

            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }

        /// <summary>
        /// 锁住标签操作
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="action">目标锁枚举</param>
        public void LockTag(TagFilter target, TagLockAction action)
        {
            try
            {
                LockTag__(target, action);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }

        /// <summary>
        /// 异步读取标签数量
        /// </summary>
        /// <returns>返回每一秒中读取标签的数量</returns>
        public int ReadTagCount(int milliseconds)
        {
            try
            {
                return ReadTagCount__(milliseconds);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
            return 0;
        }

        public void ResetTagCount()
        {
            try
            {
                ResetTagCount__();
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }

        /// <summary>
        /// ISO180006B标签读操作
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="bank">ISO180006B规定的标签中存储区之一</param>
        /// <param name="byteAddress">读取标签的偏移量，以字节为单位</param>
        /// <param name="byteCount">读取字数量，以字节为单位</param>
        /// <returns>返回具体字节数据</returns>
        public byte[] ReadTagMemBytes(TagFilter target, ISO180006b.MemBank bank, int byteAddress, int byteCount)
        {
            try
            {
                return ReadTagMemBytes__(target, bank, byteAddress, byteCount);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }

            return null;
        }

        /// <summary>
        /// Gen2标签读操作
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="bank">Gen2规定的标签中存储区之一</param>
        /// <param name="wordAddress">读取标签的偏移量，以字（short）为单位</param>
        /// <param name="wordCount">读取字数量，以字（short）为单位</param>
        /// <returns>返回具体字节数据</returns>
        public ushort[] ReadTagMemWords(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            try
            {
                return ReadTagMemWords__(target, bank, wordAddress, wordCount);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
            
            return null;
        }

        /// <summary>
        /// Sends the EE command over this reader's own stream; errors here are not routed through
        /// CheckExcepion.
        /// </summary>
        public virtual byte[] BoardEECommand(int cmdid, int timeout, byte[] content)
        {
                return ARM7BootLoaderCommands.Hc32f460_EE_Commond(bs, timeout, cmdid, content);
        }



        /// <summary>
        /// Opens a temporary stream from the address text: "com..." gives a serial stream at the
        /// speed after the colon (115200 when absent, so "COM3" becomes "com3:115200"), "usb..." a
        /// HID stream, anything else a TCP stream. The stream is closed in finally whether the
        /// command succeeds or not.
        /// </summary>
        public static byte[] BoardEECommand(string addr, int cmdid, int timeout, byte[] content)
        {
            ByteStream stream = null;
            addr = addr.ToLower();
            if (addr.StartsWith("com"))
            {
                if (!addr.Contains(":"))
                    addr += ":115200";
                stream = new SerialByteStream();
                stream.PhySpeed = int.Parse(addr.Split(new char[] { ':' })[1]);
            }
            else if (addr.StartsWith("usb"))
                stream = new UsbHidBytesStream();
            else
                stream = new ARM7SerialOverTcpByteStream();
            stream.SourUrl = addr;
            try
            {
                // Connection attempts are limited to 3 s and one reconnect.
                stream.SetConnectTimeout(3000);
                stream.SetReconnectCnt(1);
                stream.Open();
                return ARM7BootLoaderCommands.Hc32f460_EE_Commond(stream, timeout, cmdid, content);
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// 读取标签某存储区标签某区域的温度以华氏度为单位,软件要提前屏蔽掉设置访问密码
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="bank">Gen2规定的标签中存储区之一</param>
        /// <param name="wordAddress">读取标签的偏移量，以字（short）为单位</param>
        /// <param name="wordCount">读取字数量，以字（short）为单位</param>
        ///  <param name="alltime">完整读温度所有数据时间</param>
        /// <param name="timeselwait">读取标签温度选通线等待时间（不知道多少不变）</param>
        /// <param name="timereadwait">读取标签温度时间</param>
        /// <param name="metaflag">是否读取meta数据</param>
        /// <returns>返回具体温数据类</returns>
        public R2000_calibration.Tagtemperture_DATA ReadTagTemperture(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount,int alltime,int timeselwait,int timereadwait,ushort metaflag)
        {
                try
                {
                    return ReadTagTemperture__(target, bank, wordAddress, wordCount, alltime, timeselwait, timereadwait, metaflag);
                }
                catch (OpFaidedException opf)
                {
                    CheckExcepion(opf);
                }

                return null;
        }

        /// <summary>
        ///读取标签点亮LED，软件要提前屏蔽掉设置访问密码
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="timeout">操作时长</param>
        /// <param name="metaflag">是否读取meta数据</param>
        /// <returns>返回读取状态</returns>
        public R2000_calibration.TagLED_DATA ReadTagLED(TagFilter target, int timeout, ushort metaflag)
        {
                try
                {
                    return ReadTagLED__(target, timeout, metaflag);
                }
                catch (OpFaidedException opf)
                {
                    CheckExcepion(opf);
                }

                return null;
        }

        /// <summary>
        /// Gen2标签写EPC操作
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="epc">要写入的EPC</param>
        public byte[] WriteTag(TagFilter target, TagData epc, bool IsReturnEPC)
        {
            try
            {
                return WriteTag__(target, epc, IsReturnEPC);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
                return null;
            }
        }

        /// <summary>
        /// Gen2标签写EPC操作
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="epc">要写入的EPC</param>
        public void WriteTag(TagFilter target, TagData epc)
        {
            try
            {
                WriteTag__(target, epc);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }


        /// <summary>
        /// Unsupported by default; Gen2OpBlockPermaLock routes the resulting error through
        /// CheckExcepion.
        /// </summary>
        internal virtual byte[] Gen2OpBlockPermaLock_(TagFilter target, int startblk, int blkrange, byte[] mask)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Gen2标签块擦写操作endBlockPermaLock
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="startblk">块操作起始字的地址</param>
        /// <param name="blkrange">块操作长度</param>
        /// <param name="mask">操作掩码，长度为OpBlkRange/8，如00000101</param>
        public byte[] Gen2OpBlockPermaLock(TagFilter target, int startblk, int blkrange, byte[] mask)
        {
            byte[] res = null;
            try
            {
                return res = Gen2OpBlockPermaLock_(target, startblk, blkrange, mask);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
                return res;
            }
        }

        /// <summary>
        /// ISO180006B标签写操作
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="bank">ISO180006B规定的标签中存储区之一</param>
        /// <param name="address">写入标签的偏移量</param>
        /// <param name="data">写入的数据，写入数据的长度必须8的倍数</param>
        public void WriteTagMemBytes(TagFilter target, ISO180006b.MemBank bank, int address, byte[] data)
        {
            try
            {
                WriteTagMemBytes__(target, bank, address, data);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }

        /// <summary>
        /// Gen2标签写操作
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="bank">Gen2规定的标签中存储区之一</param>
        /// <param name="address">写入标签的偏移量以字（short）为单位</param>
        /// <param name="data">写入的数据，以字（short）为单位</param>
        public byte[] WriteTagMemWords(TagFilter target, Gen2.MemBank bank, int address, ushort[] data, bool IsReturnEPC)
        {
            try
            {
                return WriteTagMemWords__(target, bank, address, data, IsReturnEPC);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
                return null;
            }
        }

        /// <summary>
        /// Gen2标签写操作
        /// </summary>
        /// <param name="target">特定的标签过滤器，过滤规则停止了使用</param>
        /// <param name="bank">Gen2规定的标签中存储区之一</param>
        /// <param name="address">写入标签的偏移量以字（short）为单位</param>
        /// <param name="data">写入的数据，以字（short）为单位</param>
        public void WriteTagMemWords(TagFilter target, Gen2.MemBank bank, int address, ushort[] data)
        {
            try
            {
                WriteTagMemWords__(target, bank, address, data);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }

        /// <summary>
        /// 模块复位
        /// </summary>
        internal abstract void ResetModule();
        #region [ 内部函数 ]

        /// <summary>
        /// Assumes SupportedProtocols is non-empty; an empty array throws IndexOutOfRangeException.
        /// </summary>
        protected TagProtocol GetFirstSupportedProtocol()
        {
            TagProtocol[] supportedProtocols = (TagProtocol[])ParamGet__("SupportedProtocols");
            return supportedProtocols[0];
        }

        /// <summary>
        /// 验证天线
        /// </summary>
        protected int ValidateAntenna(int reqAnt)
        {
            return ValidateParameter<int>(reqAnt, (int[])ParamGet__("AntennaPorts"), "Invalid antenna");
        }

        /// <summary>
        /// 验证协议
        /// </summary>
        protected TagProtocol ValidateProtocol(TagProtocol req)
        {
            return ValidateParameter<TagProtocol>(req, (TagProtocol[])ParamGet__("SupportedProtocols"), "Unsupported protocol");
        }

        /// <summary>
        /// 验证参数
        /// </summary>
        protected T ValidateParameter<T>(T req, T[] valids, string errmsg)
        {
            Array.Sort<T>(valids);
            return req;
        }
        #endregion

        private class ReadCollector
        {
            public List<TagReadData> readList = new List<TagReadData>();
            public void HandleRead(TagReadData read)
            {
                readList.Add(read);
            }
        }

        /// <summary>
        /// Counts errors against a time window: dts holds one timestamp per recorded error, and
        /// IsTrigger must be called before each AddErr. With (3, 60) the first two errors are
        /// recorded, and at the third IsTrigger returns true if the first is under 60 s old,
        /// otherwise the count restarts at zero. Once true it stays true, since nothing more is
        /// added, until the first timestamp ages past the window.
        /// </summary>
        private class ErrCntJudge
        {
            private DateTime[] dts;
            private int maxdursec;
            private int index;
            public ErrCntJudge(int maxerrcnt, int dursec)
            {
                dts = new DateTime[maxerrcnt];
                index = 0;
                maxdursec = dursec;
            }
            public void AddErr()
            {
                dts[index++] = DateTime.Now;
            }
            public void ChangeParam(int maxerrcnt, int dursec)
            {
                dts = new DateTime[maxerrcnt];
                maxdursec = dursec;
                index = 0;
            }
            /// <summary>
            /// Only index length - 1 can trigger, and it compares against the oldest stored
            /// timestamp, dts[0].
            /// </summary>
            public bool IsTrigger(DateTime dt)
            {
                if (index == dts.Length - 2)
                    Debug.WriteLine("---====++++1111111111111------------:" + DateTime.Now.ToString());
                if (index == dts.Length - 1)
                {
                    if ((dt - dts[0]).TotalSeconds < maxdursec)
                    {
                        return true;
                    }
                    else
                    {
                        index = 0;
                        return false;
                    }
                }
                else
                    return false;
            }
        }

        private ErrCntJudge HRLErrJudge = new ErrCntJudge(3, 60);//60秒内出现三次则不处理
        private ErrCntJudge RSTErrJudge = new ErrCntJudge(2, 3600);//3600秒内出现两次则不处理
        private ErrCntJudge Switch2BTErrJudge = new ErrCntJudge(10, 3600);//3600秒内出现十次则不处理
        private ErrCntJudge IOErrJudge = new ErrCntJudge(10, 60);//60秒内出现十次则不处理
        #region 发生实际操作的异常情况处理
        /// <summary>
        /// Translates device error codes and always ends by throwing. need_reset_module_err resets
        /// and reopens the reader, raising err_Too_Many_Restart on the second within an hour;
        /// return loss and tag memory failures become FAULT_HIGH_RETURN_LOSS, alerting on the third
        /// in 60 s; antenna and temperature codes alert at once; IO accidents alert on the tenth in
        /// 60 s; FAULT_AFE_NOT_ON reopens without reset, alerting on the tenth in an hour. A
        /// successful reopen still rethrows, so the failed operation is not retried here.
        /// </summary>
        private void CheckExcepion(OpFaidedException exp)
        {
            Debug.WriteLine("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa Reader_ErrCode:" + exp.ErrCode.ToString());
            if (exp.errcode == Reader_ErrCode.need_reset_module_err)
            {
                Debug.WriteLine("exp.errcode == Reader_ErrCode.need_reset_module_err");

                if (RSTErrJudge.IsTrigger(DateTime.Now))
                    throw new HardwareAlertException(Reader_ErrCode.err_Too_Many_Restart);

                try
                {
                    Debug.WriteLine("ready to call reopenreader");
                    ReOpenReader();
                }
                catch
                {
                    // A failed reopen replaces the original error with reset_module_err and is not
                    // counted.
                    throw new HardwareAlertException(Reader_ErrCode.reset_module_err);
                }
                RSTErrJudge.AddErr();
            }
            else if (exp.errcode == Reader_ErrCode.FAULT_HIGH_RETURN_LOSS || exp.errcode == Reader_ErrCode.Failure_to_read_the_tag_memory)
            {
                if (HRLErrJudge.IsTrigger(DateTime.Now))
                    throw new HardwareAlertException(Reader_ErrCode.FAULT_HIGH_RETURN_LOSS);
                HRLErrJudge.AddErr();
                // The original exception object is rethrown below with its code rewritten, so
                // callers see one code for both faults.
                exp.errcode = Reader_ErrCode.FAULT_HIGH_RETURN_LOSS;
            }
            else if (exp.errcode == Reader_ErrCode.FAULT_ANTENNA_NOT_CONNECTED || exp.errcode == Reader_ErrCode.Read_TypeC_Tag_ID_Multiple_in_Operation)
            {
                throw new HardwareAlertException(Reader_ErrCode.FAULT_ANTENNA_NOT_CONNECTED);
            }
            else if (exp.errcode == Reader_ErrCode.FAULT_TEMPERATURE_EXCEED_LIMITS || exp.errcode == Reader_ErrCode.bt_board_temp_high)
            {
                throw new HardwareAlertException(Reader_ErrCode.FAULT_TEMPERATURE_EXCEED_LIMITS);
            }
            else if (exp.errcode == Reader_ErrCode.err_IO_By_Accident)
            {
                if (IOErrJudge.IsTrigger(DateTime.Now))
                    throw new HardwareAlertException(Reader_ErrCode.hardware_io_alert_err);
                IOErrJudge.AddErr();
            }
            else if (exp.errcode == Reader_ErrCode.FAULT_AFE_NOT_ON)
            {
                Debug.WriteLine("exp.errcode == Reader_ErrCode.FAULT_AFE_NOT_ON");
                if (Switch2BTErrJudge.IsTrigger(DateTime.Now))
                    throw new HardwareAlertException(Reader_ErrCode.TM_mod_BackTo_Bootloader_TooMany);
                try
                {
                    ReOpenReader_NoPower();
                }
                catch
                {
                    throw new HardwareAlertException(Reader_ErrCode.FAULT_AFE_NOT_ON);
                }
                Switch2BTErrJudge.AddErr();
            }
            throw exp;
        }

        /// <summary>
        /// Reconnects without a module reset: disconnect, wait 100 ms, InitMrdr with the recorded
        /// path, region and type, then replay each recorded setting through ParamSet.
        /// </summary>
        private void ReOpenReader_NoPower()
        {
            Disconnect();
            System.Threading.Thread.Sleep(100);
            InitMrdr(path_init, rg_init, type_init);
            // Settings are copied first because ParamSet writes back into SettingDic, and changing
            // a dictionary while enumerating it throws InvalidOperationException.
            Dictionary<string, object> tmpdic = new Dictionary<string, object>();
            foreach (string key in SettingDic.Keys)
            {
                tmpdic.Add(key, SettingDic[key]);
            }
            foreach (string key in tmpdic.Keys)
            {
                ParamSet(key, tmpdic[key]);
            }
        }




        /// <summary>
        /// Full recovery: reads GPI 1, resets the module, disconnects, waits 4 s, reconnects with
        /// the recorded arguments and replays settings; any failure on the way surfaces from
        /// CheckExcepion as reset_module_err.
        /// </summary>
        private void ReOpenReader()
        {
            GPIGet__(1);
            Debug.WriteLine("GPIGet__(1)------------------------------------------");
            ResetModule();
            Debug.WriteLine("ResetModule();------------------------------------------");
            Disconnect();
            System.Threading.Thread.Sleep(4000);
            InitMrdr(path_init, rg_init, type_init);

            Debug.WriteLine("InitMrdr(path_init, rg_init, type_init);------------------------------------------");
            Dictionary<string, object> tmpdic = new Dictionary<string, object>();
            foreach (string key in SettingDic.Keys)
            {
                tmpdic.Add(key, SettingDic[key]);
            }
            foreach (string key in tmpdic.Keys)
            {
                Debug.WriteLine("set key " + key.ToString());
                ParamSet(key, tmpdic[key]);
            }
        }

        #endregion
        #region IDispose Members

        /// <summary>
        /// Implemented explicitly, so Dispose is reached through IDisposable or a using statement,
        /// and it only disconnects.
        /// </summary>
        void IDisposable.Dispose()
        {
            Disconnect();
        }

        #endregion
        #region 阅读器接口
        /// <summary>
        /// 初始化阅读器
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="type">阅读器类型</param>
        internal abstract void InitMrdr(string path, ReaderType type);

        /// <summary>
        /// 初始化阅读器
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="type">阅读器类型</param>
        /// <param name="region">频率</param>
        internal abstract void InitMrdr(string path, Region region, ReaderType type);

        /// <summary>
        /// Set only by the Create overloads that take a region; Address exposes the path.
        /// </summary>
        private String path_init;
        private Region rg_init;
        private ReaderType type_init;

        public string Address
        {
            get { return path_init; }
        }
        /// <summary>
        /// Milliseconds each background Read call lasts; 0 in fast mode.
        /// </summary>
        private ushort AsynReadDur = 0;
        private int AsynInterval = 0;
        /// <summary>
        /// Option word built in StartReading and passed to AsyncStartReading__ when reading starts
        /// or a GPI trigger window opens.
        /// </summary>
        private int AsyncFastReadOption = 0;
        /// <summary>
        /// 释放资源
        /// </summary>
        public abstract void Disconnect();

        internal abstract TagReadData[] Read__(int milliseconds);
        /// <summary>
        /// Timed blocking read, also used by AsynReading when fast reading is off.
        /// </summary>
        public TagReadData[] Read(int milliseconds)
        {
            try
            {
                return Read__(milliseconds);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }

            return null;
        }

        /// <summary>
        /// Device operations each subclass must implement; the public wrappers call them and route
        /// OpFaidedException through CheckExcepion.
        /// </summary>
        internal abstract bool GPIGet__(int pin);
        internal abstract void GPOSet__(int pin, bool state);
        internal abstract void KillTag__(TagFilter target, uint password);
        internal abstract void LockTag__(TagFilter target, TagLockAction action);
        internal abstract int ReadTagCount__(int milliseconds);
        internal abstract void ResetTagCount__();
        internal abstract byte[] ReadTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int byteAddress, int byteCount);
        internal abstract ushort[] ReadTagMemWords__(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount);
        internal abstract R2000_calibration.Tagtemperture_DATA ReadTagTemperture__(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount, int alltime, int timeselwait, int timereadwait, ushort metaflag);
        internal abstract R2000_calibration.TagLED_DATA ReadTagLED__(TagFilter target, int timeout, ushort metaflag);
        internal abstract byte[] WriteTag__(TagFilter target, TagData epc, bool IsReturnEPC);
        internal abstract void WriteTag__(TagFilter target, TagData epc);
        internal abstract void WriteTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int address, byte[] data);
        internal abstract byte[] WriteTagMemWords__(TagFilter target, Gen2.MemBank bank, int address, ushort[] data, bool IsReturnEPC);
        internal abstract void WriteTagMemWords__(TagFilter target, Gen2.MemBank bank, int address, ushort[] data);
        internal abstract TagReadData NXPU8_(int _time, string epcTxt, string EPCBox, string TidBox, string UserBox, string RangeBox, TagFilter target);

        #endregion
        #region PSAM
        /// <summary>
        /// Default throws err_Not_Support_Op, which CheckExcepion rethrows unchanged.
        /// </summary>
        internal virtual byte[] PsamTransceiver__(int slotid, byte[] cos)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// PSAM透明传输
        /// </summary>
        /// <param name="slotid">psam卡插槽</param>
        /// <param name="cos">发送指令</param>
        /// <returns>具体响应数据</returns>
        public byte[] PsamTransceiver(int slotid, byte[] cos)
        {
            try
            {
                return PsamTransceiver__(slotid, cos);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }

            return null;
        }
        #endregion


        /// <summary>
        /// Required of every subclass, unlike the targeted CustomCmd__ overload below, which is
        /// virtual and unsupported by default.
        /// </summary>
        internal abstract LanmeBex.CustomCmd.CustomResult CustomCmd__(LanmeBex.CustomCmd.CustomCmdType type, LanmeBex.CustomCmd.CustomPara para);

        public LanmeBex.CustomCmd.CustomResult CustomCmd(LanmeBex.CustomCmd.CustomCmdType type, LanmeBex.CustomCmd.CustomPara para)
        {
            try
            {
                return CustomCmd__(type, para);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }

            return null;
        }

        /// <summary>
        /// Unsupported unless a subclass overrides it; BlockErase routes the error through
        /// CheckExcepion.
        /// </summary>
        internal virtual void BlockErase_(TagFilter target, int bank, int wordaddr, int wordcnt)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
        /// <summary>
        /// 擦除标签某一bank指定连续区域，用多少个字节擦除多少个字节（有限制不能多擦）
        /// </summary>
        /// <param name="target">过滤器</param>
        /// <param name="bank">区域</param>
        /// <param name="wordaddr">偏移量</param>
        /// <param name="wordcnt">擦除字节数</param>
        public void BlockErase(TagFilter target, int bank, int wordaddr, int wordcnt)
        {
            try
            {
                BlockErase_(target, bank, wordaddr, wordcnt);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }



        internal virtual void EraseDataOnReader_()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public void EraseDataOnReader()
        {
            try
            {
                EraseDataOnReader_();
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }
        internal virtual byte[] ReadDataOnReader_(int address, byte readlen)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// 模块主存中读取数据
        /// </summary>
        /// <param name="address">数据的偏移地址</param>
        /// <param name="readlen">期望读数据长度</param>
        /// <returns>需要具体的数据</returns>
        public byte[] ReadDataOnReader(int address, byte readlen)
        {
            try
            {
                return ReadDataOnReader_(address, readlen);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
            return null;
        }

        internal virtual void SaveDataToReader_(int address, byte[] data)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// 将数据保存到模块主存中,最大1k，一般不用
        /// </summary>
        /// <param name="address">保存位置的偏移地址</param>
        /// <param name="data">需要保存的数据</param>
        public void SaveDataToReader(int address, byte[] data)
        {
            try
            {
                SaveDataToReader_(address, data);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }
        /// <summary>
        /// Starts module-side continuous reading with the option word packed in StartReading;
        /// fast-read mode needs overrides of this, AsyncGetTags__ and AsyncStopReading__, since all
        /// three throw by default.
        /// </summary>
        internal virtual void AsyncStartReading__(int option)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
        /// <summary>
        /// 开始异步读标签，如果不想采用这个逻辑，可以直接按需自行实现
        /// </summary>
        /// <param name="option"></param>
        public void AsyncStartReading(int option)
        {
            try
            {
                AsyncStartReading__(option);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }

        internal virtual TagReadData[] AsyncGetTags__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Returns the buffered tags; on an OpFaidedException CheckExcepion throws, so an error
        /// never shows up here as a null result.
        /// </summary>
        public TagReadData[] AsyncGetTags()
        {
            TagReadData[] r = null;
            try
            {
                r = AsyncGetTags__();
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }

            return r;
        }


        internal virtual void AsyncStopReading__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Public stop for module-side reading; StopReading and AsynReading call the internal form
        /// directly.
        /// </summary>
        public void AsyncStopReading()
        {
            try
            {
                AsyncStopReading__();
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
        }

        #region M6e setting
        internal virtual TagReadData ReadSingle_(ushort timeout)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Single read with a timeout, unsupported unless a subclass overrides ReadSingle_.
        /// </summary>
        public TagReadData ReadSingle(ushort timeout)
        {
            TagReadData r = null;
            try
            {
                r = ReadSingle_(timeout);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }
            return r;
        }
        #endregion

        internal virtual LanmeBex.CustomCmd.CustomResult CustomCmd__(TagFilter target, LanmeBex.CustomCmd.CustomCmdType type, LanmeBex.CustomCmd.CustomPara para)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Custom command aimed at tags that match the filter, with the same error routing as the
        /// untargeted overload.
        /// </summary>
        public LanmeBex.CustomCmd.CustomResult CustomCmd(TagFilter target, LanmeBex.CustomCmd.CustomCmdType type, LanmeBex.CustomCmd.CustomPara para)
        {
            try
            {
                return CustomCmd__(target, type, para);
            }
            catch (OpFaidedException opf)
            {
                CheckExcepion(opf);
            }

            return null;
        }


    }
}
