/*
 * Builds request frames for a reader module and turns the replies into version, region, power,
 * antenna and tag records. Most methods put an opcode and its arguments into a byte array and pass
 * it to SendM5eCommand. That method wraps the bytes with buildM5eMessage (0xFF header, length
 * byte, CRC), writes under _commLock, reads and checks the reply, and lets getError turn a nonzero
 * status word into an exception. Many commands instead nest an extended subframe in that payload:
 * 0xAA, a ten-byte ASCII marker, 0xAA, a subcode, arguments, a one-byte sum from AsyncGetSubcrc
 * and a closing 0xBB. Shared fields such as m5eunitype, isPc, m_IsFastId and m_IsTagFocus change
 * how later requests are encoded and how tag records are parsed, so they must be set before the
 * calls that depend on them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LanmeBex;
using Gen2 = LanmeBex.Gen2;
using System.Threading;

namespace ModuleLibrary
{
    //专门处理M5e型开发平台使用命令格式的命令
    internal abstract class m5eCommands
    {
        /// <summary>
        /// Hardware details that change encoding and decoding. Its module field selects the
        /// alternate KR and JP region codes in setRegion and the 12-bit phase decoding in
        /// ParseTagReadData, and getVersion may fill its moduleToString.
        /// </summary>
        internal LanmeBex.Reader.HardwareDetails m5eunitype;
        #region Command response offsets
        /// <summary>
        /// The offset of the length byte in all M5e responses
        /// </summary>
        internal const int LENGTH_RESPONSE_OFFSET = 1;

        /// <summary>
        /// The offset of the opcode byte in all M5e responses
        /// </summary>
        internal const int OPCODE_RESPONSE_OFFSET = 2;

        /// <summary>
        /// The offset of the status word in all M5e responses
        /// </summary>
        internal const int STATUS_RESPONSE_OFFSET = 3;

        /// <summary>
        /// The beginning offset of the arguments, if any, in response to most M5e commands.
        /// </summary>
        internal const int ARGS_RESPONSE_OFFSET = 5;

        /// <summary>
        /// The length of a tag read record <see cref="TagReadData"/> available by default.
        /// </summary>
        internal const int TAG_RECORD_LENGTH = 18;

        /// <summary>
        /// The maximum number of tags listed per message, limited by the one-byte length field.
        /// </summary>
        internal const int MAX_TAGS_PER_MESSAGE = 13;
        #endregion

        /// <summary>
        /// Create a byte stream class specific to the M5e.
        /// </summary>
        internal ByteStream m5e;

        /// <summary>
        /// When set, inventory requests OR 0x10 into the last search-flag byte, and
        /// readTagIdMultiple returns only the single count byte of its reply.
        /// </summary>
        internal bool m_IsTagFocus;
        /// <summary>
        /// When set, inventory requests OR 0x80 into the singulation option byte, and
        /// ParseTagReadData hands each ID to SpecTags.ParseFastIdEPC before its plain copy.
        /// </summary>
        internal bool m_IsFastId;
        /// <summary>
        /// Reset to 0 by AsyncStartReading and set from BackReadOption.FastMode only when
        /// AddModuStatus handles commands 0x11 to 0x13, so it reflects the most recent start
        /// request.
        /// </summary>
        internal byte m_FastMode;
        /// <summary>
        /// Supplies the type byte and the optional configuration bytes that AsyncStartReading sends
        /// when m_IsExFastmode is set.
        /// </summary>
        internal LanmeBex.Ex10FastModeParams ex10params;
        /// <summary>
        /// Any nonzero value adds SearchFlags.NXP_U8_INVMODE to the flags of both inventory request
        /// builders.
        /// </summary>
        internal int m_NxpU8;
        /// <summary>
        /// When set, AsyncStartReading adds SearchFlags.Auto_Stop to its search flags.
        /// </summary>
        internal bool m_IsAutoStop;

        /// <summary>
        /// Extra milliseconds added to TransportTimeout for the reply read of ordinary commands;
        /// with the default TransportTimeout of 3500 the read timeout becomes 3850 ms.
        /// </summary>
        private const int SIMPLE_CMD_FIX_TIMEOUT = 350;
        /// <summary>
        /// Longer reply allowances for bootloader start, firmware boot, flash erase and flash
        /// sector transfers, each added to TransportTimeout in the same way, e.g. 3500 + 4500 =
        /// 8000 ms for an erase.
        /// </summary>
        private const int CMD_BOOTLOADER_TIMEOUT = 3000;
        private const int CMD_BOOTFIRMWARE_TIMEOUT = 2000;
        private const int CMD_ERASEFLASH_TIMEOUT = 4500;
        private const int CMD_WRITEFLASHSECTOR_TIMEOUT = 2000;

        /// <summary>
        /// Bit flags that select which metadata fields come before each ID in a buffered tag
        /// record; ParseTagReadData reads the fields in ascending bit order.
        /// </summary>
        internal const ushort TAG_METADATA_NONE = 0;
        internal const ushort TAG_METADATA_READCOUNT = 1;
        internal const ushort TAG_METADATA_RSSI = 2;
        internal const ushort TAG_METADATA_ANTENNAID = 4;
        internal const ushort TAG_METADATA_FREQUENCY = 8;
        internal const ushort TAG_METADATA_TIMESTAMP = 16;
        internal const ushort TAG_METADATA_PHASE = 32;
        internal const ushort TAG_METADATA_PROTOCOL = 64;
        internal const ushort TAG_EMBEDED_DATA = 128;
        internal const ushort TAG_EMBEDED_CHIPID = 256;
        /// <summary>
        /// 63 covers bits 1 through 32 (read count to phase), 191 adds the embedded data bit 128,
        /// and 447 adds the chip ID bit 256 as well.
        /// </summary>
        internal const ushort TAG_METADATA_ALL_v1_0 = 63;
        internal const ushort TAG_METADATA_ALL_v1_1 = 191;
        internal const ushort TAG_METADATA_ALL_v1_2 = 447;

        internal abstract void Init(string devurl, LanmeBex.ReaderType type);

        public abstract void Open(string source);

        internal ByteStream M5e
        {
            get { return m5e; }
        }
        public void m5ectoLog(string logmess)
        {
        }

        /// <summary>
        /// Set the serial port name.
        /// </summary>
        /// <param name="devurl">Name of new serial port.</param>
        public void setDevUrl(string devurl)
        {
            universalComPort = devurl;
        }

        /// <summary>
        /// Get info for the device URL of this reader instance. This is meaningful only for TCP/IP 
        /// readers.
        /// </summary>
        /// <returns> The device URL.</returns>
        public LanmeBex.ReaderIPInfo getDevAddress()
        {
            // GetUrlAddr fills all five values through ref parameters; the MAC address is attached
            // afterwards because ReaderIPInfo.Create takes only IP, mask, gateway and port.
            string devip = null;
            string devmask = null;
            string devgateway = null;
            byte[] devmac = null;
            int devport = 0;
            m5e.GetUrlAddr(ref devip, ref devmask, ref devgateway, ref devmac, ref devport);
            LanmeBex.ReaderIPInfo readeripinfo = ReaderIPInfo.Create(devip, devmask, devgateway, devport);
            readeripinfo.MACADDR = devmac;
            return readeripinfo;
        }

        /// <summary>
        /// Set the device URL of this reader instance. This is meaningful only for TCP/IP readers
        /// </summary>
        /// <param name="ipinfo">New device address.</param>
        public void setDevAddress(LanmeBex.ReaderIPInfo ipinfo)
        {
            // Passes the five address parts to the stream as they are; nothing is checked here.
            m5e.SetUrlAddr(ipinfo.IP, ipinfo.SUBNET, ipinfo.GATEWAY, ipinfo.MACADDR, ipinfo.Port);
        }

        /// <summary>
        /// 设置串口速率
        /// </summary>
        /// <param name="bps"></param>
        public void setPhySpeed(uint bps)
        {
            // The request is opcode 0x06 followed by the new rate as four bytes, written by
            // ByteConv.FromU32 at offset 1.
            byte[] setPhyReqPacket = new byte[5];

            setPhyReqPacket[0] = 0x06;
            ByteConv.FromU32(setPhyReqPacket, 1, bps);
            byte[] setPhyRspPacket = SendM5eCommand(setPhyReqPacket);

            // The module's reply is read inside SendM5eCommand at the current speed, and the local
            // rate changes only after that call returns; if it throws, universalBaudRate and
            // m5e.PhySpeed keep their old values.
            universalBaudRate = bps;
            m5e.PhySpeed = (int)bps;
        }

        /// <summary>
        ///     Close your connection to the M5e.
        /// </summary>
        public void Close()
        {
            // Only the stream is closed; SendM5eCommand calls m5e.Open on its next use because it
            // checks m5e.IsOpen first.
            m5e.Close();
            IsM5eOpen = false;
        }

        /// <summary>
        /// M5e debug mode control on/off
        /// </summary>
        /// <param name="onOff">on/off command</param>
        public void debugMode(int onOff)
        {
            debug = onOff;
        }

        /// <summary>
        /// Option 0 with an empty mask; KillTag uses it when no filter is given, so nothing follows
        /// the zero option byte that comes after the password.
        /// </summary>
        protected internal SingulationBytes MakeEmptySingulationBytes()
        {
            SingulationBytes empty = new SingulationBytes();
            empty.Option = (byte)0;
            empty.Mask = new byte[0];
            return empty;
        }

        /// <summary>
        /// Option 4 with five zero bytes gives the same bytes the static overload builds for the
        /// EPC bank at address 0 with a bit count of 0: four address bytes plus a zero length byte.
        /// readTagData with a password and no filter uses it.
        /// </summary>
        protected internal SingulationBytes MakeSingulationBytes()
        {
            SingulationBytes sing = new SingulationBytes();
            sing.Option = (byte)4;
            sing.Mask = new byte[5];
            return sing;
        }

        /// <summary>
        /// The mask is a bit-count byte followed by the EPC, with option 1; a 12-byte EPC gives a
        /// count of 96. The count is cast to a byte, so EPCs of 32 bytes or more wrap modulo 256.
        /// </summary>
        protected internal SingulationBytes MakeSingulationBytes(byte[] epc)
        {
            SingulationBytes sing = new SingulationBytes();
            sing.Option = (byte)1;
            List<byte> bytes = new List<byte>();
            byte bitcount = (byte)(epc.Length * 8);
            bytes.Add(bitcount);
            bytes.AddRange(epc);
            sing.Mask = bytes.ToArray();
            return sing;
        }

        /// <summary>
        /// A null filter returns null, which callers treat as no singulation. Otherwise the
        /// filter's bank, address, bit length, data and invert flag are cast and passed to the
        /// static overload.
        /// </summary>
        protected internal SingulationBytes MakeSingulationBytes(LanmeBex.TagFilter tf)
        {
            if (tf == null) return null;
            return MakeSingulationBytes(
                (Gen2.MemBank)tf.FilterBank,
                (uint)tf.FilterAddress,
                tf.FilterLength,
                tf.FilterData,
                tf.IsInvert);
        }

        protected internal SingulationBytes MakeSingulationBytes(Gen2.MemBank bank, uint address, int bitCount, byte[] data)
        {
            return MakeSingulationBytes(bank, address, bitCount, data, false);
        }

        /// <summary>
        /// The option byte is the bank code, plus 0x08 when inverted and 0x20 when the bit count
        /// needs two bytes. The mask is four address bytes, the length, then the filter data cut to
        /// the bytes that cover bitCount. For example USER bank, bitCount 300 and invert give
        /// option 0x03 | 0x08 | 0x20 = 0x2B.
        /// </summary>
        protected internal static SingulationBytes MakeSingulationBytes(Gen2.MemBank bank, uint address, int bitCount, byte[] data, bool invert)
        {
            SingulationBytes sing = new SingulationBytes();
            byte sel = BankToSelectOption(bank);
            if (invert) sel |= 0x08;
            if (bitCount > 255) sel |= 0x20;
            sing.Option = sel;

            List<byte> bytes = new List<byte>();
            bytes.AddRange(ByteConv.EncodeU32(address));
            // Counts above 255 are written high byte first, so 300 (0x12C) becomes 0x01 0x2C;
            // smaller counts take one byte.
            if (bitCount > 255)
            {
                //extended variable bit length filter,length should be absolute value
                bytes.Add((byte)((bitCount & 0xFF00) >> 8));
                bytes.Add((byte)(bitCount & 0xFF));
            }
            else bytes.Add((byte)bitCount);

            // A zero bit count sends no data bytes at all, so data may be empty in that case.
            if (0 < bitCount)
            {
                bytes.AddRange(Truncate(data, ByteConv.BytesPerBits(bitCount)));
            }
            sing.Mask = bytes.ToArray();
            return sing;
        }

        /// <summary>
        /// Only TID, USER and EPC have select codes (2, 3 and 4); any other bank value throws
        /// FAULT_MSG_INVALID_PARAMETER_VALUE before a request is built.
        /// </summary>
        protected static byte BankToSelectOption(Gen2.MemBank bank)
        {
            switch (bank)
            {
                case Gen2.MemBank.TID: return 2;
                case Gen2.MemBank.USER: return 3;
                case Gen2.MemBank.EPC: return 4;
            }
            throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
        }

        /// <summary>
        /// Returns the same array when it is already byteCount long, otherwise a copy of its first
        /// byteCount bytes; an input shorter than byteCount throws ArgumentOutOfRangeException.
        /// </summary>
        private static byte[] Truncate(byte[] inBytes, int byteCount)
        {
            if (byteCount > inBytes.Length) throw new ArgumentOutOfRangeException("byteCount can't be greater than inBytes.Length");
            if (byteCount == inBytes.Length) return inBytes;
            byte[] pvtArray = new byte[byteCount];
            Array.Copy(inBytes, pvtArray, byteCount);
            return pvtArray;
        }

        #region communicate
        ///<summary>
        ///send command to m5e device
        ///</summary>
        ///<param name="list">入口命令</param>
        ///<returns>反回参数</returns>
        private byte[] SendM5eCommand(List<byte> list)
        {
            // Used by commands built as lists; the list is copied into an array and given the
            // ordinary timeout allowance.
            return SendM5eCommand(list.ToArray(), SIMPLE_CMD_FIX_TIMEOUT);
        }

        /// <summary>
        /// Sends one framed request and returns the whole checked reply frame, header through CRC.
        /// The reply is read in three steps: header byte, length byte, then length + 5 more bytes.
        /// A failed read, wrong header, CRC mismatch or opcode mismatch clears the receive buffer
        /// and throws err_IO_By_Accident, and a nonzero status word becomes an exception in
        /// getError.
        /// </summary>
        private byte[] SendM5eCommand(byte[] data, int exetm)//lastting for additional instruction execution time
        {
            // _commLock keeps the request and reply of one exchange from interleaving with another
            // thread's. C# locks are reentrant, which lets testModlive take the same lock again
            // from the failure path below.
            lock (_commLock)
            {
                byte opcode = 0;
                byte[] responses = null;

                // Both branches set readTimeout, so a timeout left by an earlier call, such as the
                // 4000 ms that testModlive sets, is replaced; for exetm 1000 and the default
                // TransportTimeout the read timeout is 4500 ms.
                if (!m5e.IsOpen)
                {
                    m5e.Open();
                    m5e.writeTimeout = TransportTimeout;
                    m5e.readTimeout = TransportTimeout + exetm;
                }
                else m5e.readTimeout = TransportTimeout + exetm;

                // The frame is data.Length + 4 bytes: 0xFF, data.Length - 1, the data, then two
                // CRC bytes. Its byte 2 is data[0], the opcode the reply must echo.
                byte[] requestPacket = buildM5eMessage(data);
                opcode = requestPacket[2];
                #region print
                // serialcommprinter is the per-instance trace callback; the trace covers all
                // data.Length + 4 frame bytes in hex.
                if (serialcommprinter != null)
                {
                    string senter = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "--host to reader:";
                    for (int i = 0; i < (data.Length + 4); i++)
                    {
                        senter += requestPacket[i].ToString("X2");
                        senter += " ";
                    }
                    senter += "\n";
                    serialcommprinter(senter);
                }
                #endregion
                #region mprint
                // A second trace hook on Reader receives the same hex text when it is set.
                if (Reader.ProtocolPrinter != null)
                {
                    string senter = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "--host to reader:";
                    for (int i = 0; i < (data.Length + 4); i++)
                    {
                        senter += requestPacket[i].ToString("X2");
                        senter += " ";
                    }
                    senter += "\n";
                    Reader.ProtocolPrinter(senter);
                }
                #endregion

                // The whole frame goes out in one write; the count equals requestPacket.Length.
                m5e.Write(requestPacket, 0, (data.Length + 4));

                #region debug
                string copyrequestpacket = "";
                System.Diagnostics.Debug.WriteLine(
                           System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "--host to reader:");
                for (int i = 0; i < (data.Length + 4); i++)
                {
                    copyrequestpacket += requestPacket[i].ToString("X2");
                    copyrequestpacket += " ";
                }
                System.Diagnostics.Debug.WriteLine(copyrequestpacket);
                #endregion

                // 262 bytes hold the largest reply: a length byte of 255 plus header, length,
                // opcode, two status bytes and two CRC bytes.
                byte[] pbApplBuf = new byte[255 + 7];
                int iLen = 0;

                try
                {
                    // The first read takes only the header byte, so it can be checked before the
                    // length byte is trusted.
                    iLen += ByteStream.ReadAll(m5e, pbApplBuf, iLen, 1);//03 order byte
                }
                catch
                {
                    System.Diagnostics.Debug.WriteLine("ex header sssssssssssssss1111");
                    for (int i1 = iLen; i1 < (1 + iLen); i1++)
                    {
                        System.Diagnostics.Debug.Write(pbApplBuf[i1].ToString("X2"));
                    }

                    // When no header arrives, the receive buffer is cleared and testModlive sends
                    // a fixed request and waits for its reply; if that probe read fails, its own
                    // exception leaves this method instead of the one thrown below.
                    this.FlushDummyData2Mod();
                    this.testModlive();
                    throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "module wait cmd");//no response from module
                }

                // A first byte other than 0xFF means the stream is out of step. Up to 254 more
                // bytes are read only for debug output, then the method waits 1.5 s and clears the
                // receive buffer before throwing, so the next exchange starts from an empty
                // buffer.
                if (0xff != pbApplBuf[0])
                {
                    System.Diagnostics.Debug.WriteLine("MSG_CRC_ERROR in 0xff:" + pbApplBuf[0].ToString("X2"));
                    try
                    {
                        int len = ByteStream.ReadAll(m5e, pbApplBuf, iLen, 255 - 1);
                        string resthex = "";
                        for (int i1 = iLen; i1 < (len + iLen); i1++)
                        {
                            resthex += pbApplBuf[i1].ToString("X2");
                        }
                        System.Diagnostics.Debug.WriteLine(resthex);
                    }
                    catch
                    {
                        System.Diagnostics.Debug.WriteLine(" no data rest ");
                    }
                    System.Threading.Thread.Sleep(1500);
                    FlushDummyData2Mod();
                    throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "0xff not found");//response packet not start from 0xff
                }

                try
                {
                    iLen += ByteStream.ReadAll(m5e, pbApplBuf, iLen, 1);//data length
                }
                catch
                {
                    System.Diagnostics.Debug.WriteLine("ex1 length sssssssssssssss77777");
                    for (int i1 = iLen; i1 < (1 + iLen); i1++)
                    {
                        System.Diagnostics.Debug.Write(pbApplBuf[i1].ToString("X2"));
                    }
                    this.FlushDummyData2Mod();
                    throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "no data read one step");
                }

                // nRspPkgLen is the full frame size nLen + 7. With nLen 4 the frame is 11 bytes,
                // and the next read fetches the 9 bytes after header and length.
                byte nLen = pbApplBuf[LENGTH_RESPONSE_OFFSET];
                int nRspPkgLen = nLen + 1 + 1 + 1 + 2 + 2;

                try
                {
                    // One call reads the opcode, the two status bytes, the nLen argument bytes and
                    // the two CRC bytes.
                    iLen += ByteStream.ReadAll(m5e, pbApplBuf, iLen, nRspPkgLen - 2);//data length
                }
                catch
                {
                    System.Diagnostics.Debug.WriteLine("ex2 rest sssssssssssssss66666");
                    for (int i1 = iLen; i1 < (nRspPkgLen - 2 + iLen); i1++)
                    {
                        System.Diagnostics.Debug.Write(pbApplBuf[i1].ToString("X2"));
                    }

                    this.FlushDummyData2Mod();
                    throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "no data read two step");
                }

                #region print
                // The reply trace covers pbApplBuf[1] + 7 bytes, the same span as nRspPkgLen.
                if (serialcommprinter != null)
                {
                    string senter = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "--reader to host:";
                    for (int i = 0; i < (pbApplBuf[1] + 7); i++)
                    {
                        senter += pbApplBuf[i].ToString("X2");
                        senter += " ";
                    }
                    senter += "\n";
                    serialcommprinter(senter);
                }
                #endregion
                #region mprint
                if (Reader.ProtocolPrinter != null)
                {
                    string senter = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "--reader to host:";
                    for (int i = 0; i < (pbApplBuf[1] + 7); i++)
                    {
                        senter += pbApplBuf[i].ToString("X2");
                        senter += " ";
                    }
                    senter += "\n";
                    Reader.ProtocolPrinter(senter);
                }
                #endregion
                //check crc
                byte[] crc = new byte[2];
                // The CRC input is everything before the two trailing CRC bytes; calcReturnCRC
                // itself skips the 0xFF header and covers length, opcode, status and arguments.
                byte[] crccheck = new byte[nRspPkgLen - 2];
                Array.Copy(pbApplBuf, 0, crccheck, 0, nRspPkgLen - 2);

                crc = calcReturnCRC(crccheck);
                // The received CRC is compared as a 16-bit value read at nRspPkgLen - 2; on a
                // mismatch the method waits 1.5 s and clears the buffer before throwing.
                if (ByteConv.ToU16(pbApplBuf, nRspPkgLen - 2)!= ByteConv.ToU16(crc, 0))
                {
                    System.Diagnostics.Debug.WriteLine("MSG_CRC_ERROR in returnCRC");
                    System.Threading.Thread.Sleep(1500);
                    FlushDummyData2Mod();
                    throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "crc error");
                }

                #region check opcode
                // A reply whose opcode differs from byte 2 of the request belongs to another
                // exchange; it is rejected after the buffer is cleared.
                if (pbApplBuf[OPCODE_RESPONSE_OFFSET] != opcode)
                {
                    System.Diagnostics.Debug.WriteLine("sssssssssssssss55555:rev " + pbApplBuf[2].ToString("X2") + " not send" + opcode.ToString("X2"));
                    FlushDummyData2Mod();
                    throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "opcode failed");
                }
                #endregion

                string copypbuf = "";
                System.Diagnostics.Debug.WriteLine(
                           System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "--reader to host");
                for (int i = 0; i < (pbApplBuf[1] + 7); i++)
                {
                    copypbuf += pbApplBuf[i].ToString("X2");
                    copypbuf += " ";
                }
                System.Diagnostics.Debug.WriteLine(copypbuf);

                //向上层代码反馈错误码
                getError(ByteConv.ToU16(pbApplBuf, STATUS_RESPONSE_OFFSET));

                // Callers reach this point only after getError has accepted a zero status word.
                // The returned array is the exact frame, without the unused tail of pbApplBuf.
                responses = new byte[nRspPkgLen];
                Array.Copy(pbApplBuf, responses, nRspPkgLen);
                return responses;
            }
        }

        /// <summary>
        /// Default overload with the ordinary timeout allowance.
        /// </summary>
        private byte[] SendM5eCommand(byte[] data)
        {
            return SendM5eCommand(data, SIMPLE_CMD_FIX_TIMEOUT);
        }
        #endregion

        #region api Interface

        /// <summary>
        /// Opcode 0x09 with no arguments; the reply read gets the 3000 ms bootloader allowance on
        /// top of TransportTimeout.
        /// </summary>
        public void startBootloader()//启动引导程序。56000
        {
            byte[] reqcode = new byte[1];
            reqcode[0] = 0x09;

            byte[] rsp = SendM5eCommand(reqcode, CMD_BOOTLOADER_TIMEOUT);
        }

        /// <summary>
        /// Returns the whole reply frame for opcode 0x03, not just its arguments.
        /// </summary>
        public byte[] getVersion_2()
        {
            byte[] commandVersion = new byte[] { 0x03 };
            return SendM5eCommand(commandVersion);
        }

        /// <summary>
        /// enter the factory mode。56001
        /// </summary>
        public void bootFirmware()
        {
            // Opcode 0x04 with no arguments, read with the 2000 ms boot allowance.
            byte[] reqcode = new byte[1];
            reqcode[0] = 0x04;

            byte[] rsp = SendM5eCommand(reqcode, CMD_BOOTFIRMWARE_TIMEOUT);
        }

        /// <summary>
        /// Reads version fields from the arguments of opcode 4. When argument byte 7 is 0x80, a
        /// second request with opcode 5 supplies the hardware field and an optional 8-byte model
        /// name, and ParseVersionResponse then decodes the combined layout.
        /// </summary>
        public VersionInfo getVersion()
        {
            byte[] commandVersion = new byte[] { 4 };

            //Special extended support
            byte[] response = getDataFromM5eResponse(SendM5eCommand(commandVersion));

            if ((response[7]) == 0x80)//s23.so+
            {
                byte[] commandVersion2 = new byte[] { 5 };
                byte[] response2 = SendM5eCommand(commandVersion2);
                // response2 is the whole frame, so frame offset 25 is argument byte 20. Those four
                // bytes replace the hardware field at response offsets 4 to 7, which also changes
                // the model byte that ParseVersionResponse switches on.
                Array.Copy(response2, 25, response, 4, 4);
                byte[] model = new byte[8];
                // The model name is frame bytes 57 to 64. An all-zero name leaves moduleToString
                // unchanged; otherwise trailing zero bytes are dropped before ASCII decoding, so
                // 'A','B',0,0,0,0,0,0 becomes AB.
                Array.Copy(response2, 57, model, 0, 8);
                bool isEmpty = Array.TrueForAll<byte>(model, b => b == 0);
                if (!isEmpty)
                {
                    int nLength = model.Length;
                    while (nLength > 0 && model[nLength - 1] == 0)
                        nLength--;
                    m5eunitype.moduleToString = System.Text.Encoding.ASCII.GetString(model, 0, nLength).TrimEnd();
                }
            }
            return ParseVersionResponse(response);
        }

        /// <summary>
        /// Argument layout: bootloader version at 0-3, hardware version at 4-7 (its first byte
        /// names the model), firmware date at 8-11, firmware version at 12-15 and a 32-bit protocol
        /// mask at 16-19.
        /// </summary>
        protected VersionInfo ParseVersionResponse(byte[] rsp)
        {
            VersionInfo vi = new VersionInfo();

            vi.Bootloader = FourByteVersionToString(rsp, 0);
            vi.Hardware = FourByteVersionToString(rsp, 4);

            // Any model byte not listed gives the model text Unknown.
            switch (rsp[4])
            {
                case 0: vi.Model = "M5e"; break;
                case 1: vi.Model = "M5e Compact"; break;
                case 2: vi.Model = "M5e EU"; break;
                case 3: vi.Model = "M4e"; break;

                case 0xA0: vi.Model = "slr1100"; break;
                case 0xA1: vi.Model = "slr1200"; break;
                case 0xA2: vi.Model = "slr3000"; break;
                case 0xA3: vi.Model = "slr5100"; break;
                case 0xA4: vi.Model = "slr5200"; break;
                case 0xA5: vi.Model = "slr3100"; break;
                case 0xA6: vi.Model = "slr5300"; break;
                case 0xA7: vi.Model = "slr3200"; break;
                default: vi.Model = "Unknown"; break;
            }

            vi.FirmwareDate = FourByteDateToString(rsp, 8);

            vi.Firmware = FourByteVersionToString(rsp, 12);


            // Bit j of the mask adds protocol number j + 1, so 0x12 (bits 1 and 4) would give 2
            // and 5; that exact mask is replaced below by the fixed three-protocol list.
            uint pmask = ByteConv.ToU32(rsp, 16);

            ArrayList protocols = new ArrayList();
            for (int j = 0; j < 32; j++)
            {
                if (0 != (pmask & ((uint)1 << j)))
                {
                    protocols.Add(j + 1);
                }
            }
            vi.SupportedProtocols = (TagProtocol[])(protocols.ToArray(typeof(int)));
            if (0x12 == pmask)
            {
                vi.SupportedProtocols = new TagProtocol[] { TagProtocol.GEN2, TagProtocol.ISO18000_6B, TagProtocol.GB };
            }
            return vi;
        }

        /// <summary>
        /// Formats four bytes as hex. The first two are joined with no separator, then the other
        /// two follow as '/' fields, so 0x12 0x34 0x05 0x06 gives 1234/05/06.
        /// </summary>
        private string FourByteDateToString(byte[] data, int offset)
        {
            string[] fields = FourByteVersionToFourStrings(data, offset);
            return string.Join("/", new string[] { string.Join("", new string[] { fields[0], fields[1] }), fields[2], fields[3] });
        }

        private string[] FourByteVersionToFourStrings(byte[] data, int offset)
        {
            string[] fourStrings = new string[4];
            for (int i = 0; i < 4; i++)
            {
                fourStrings[i] = data[offset + i].ToString("X2");
            }
            return fourStrings;
        }

        /// <summary>
        /// Each byte becomes two hex digits and the four are joined by dots: 0x01 0x02 0x0A 0x00
        /// gives 01.02.0A.00.
        /// </summary>
        private string FourByteVersionToString(byte[] data, int offset)
        {
            return string.Join(".", FourByteVersionToFourStrings(data, offset));
        }

        /// <summary>
        /// Opcode 0x91 with sub-option 0x00, then one byte each for the transmit and receive ports;
        /// values above 255 are truncated by the byte casts.
        /// </summary>
        public void setAntennaPort(int Tx, int Rx)//设置发射天线
        {
            byte[] reqdata = new byte[4];

            reqdata[0] = 0x91;
            reqdata[1] = 0x00;
            reqdata[2] = (byte)Tx;
            reqdata[3] = (byte)Rx;

            SendM5eCommand(reqdata);
        }

        /// <summary>
        /// Sub-option 0x02 passes the caller's antenna bytes as they are after the two header
        /// bytes.
        /// </summary>
        public void setAntennaPort(byte[] ants)
        {
            List<byte> data = new List<byte>();
            data.Add(0x91);
            data.Add(0x02);
            data.AddRange(ants);
            SendM5eCommand(data.ToArray());
        }

        /// <summary>
        /// Sub-option 0x04 sends seven bytes per antenna: ID, read power, write power, and a fixed
        /// 500 in the third 16-bit slot; two antennas make a 16-byte request.
        /// </summary>
        public void setAntennaPort(AntPower[] ants)
        {
            byte[] data = new byte[2 + 7 * ants.Length];

            data[0] = 0x91;
            data[1] = 0x04;

            for (int i = 0; i < ants.Length; i++)
            {
                data[2 + i * 7] = ants[i].AntId;

                ByteConv.FromU16(data, 3 + i * 7, ants[i].ReadPower);
                ByteConv.FromU16(data, 5 + i * 7, ants[i].WritePower);
                ByteConv.FromU16(data, 7 + i * 7, 500);//dwell time has been retired
            }
            SendM5eCommand(data);
        }

        /// <summary>
        /// The protocol value is sent as 16 bits after opcode 0x93; unlike setProtocol(int), this
        /// overload leaves isPc unchanged.
        /// </summary>
        public void setProtocol(TagProtocol proto)
        {
            List<byte> data = new List<byte>();
            data.Add(0x93);
            data.AddRange(ByteConv.EncodeU16((ushort)proto));
            SendM5eCommand(data);
        }

        public void setProtocol(int vlue)
        {
            TagProtocol proto = (TagProtocol)vlue;
            List<byte> data = new List<byte>();
            data.Add(0x93);
            data.AddRange(ByteConv.EncodeU16((ushort)proto));
            SendM5eCommand(data);

            // isPc decides whether ParseTagReadData expects a 2-byte PC word before each ID:
            // ISO18000_6B turns it off and every other protocol turns it on.
            if (proto == TagProtocol.ISO18000_6B)
                isPc = false;
            else
                isPc = true;
        }

        /// <summary>
        /// Opcode 0x92 followed by the 16-bit power value that ByteConv.FromU16 writes at offset 1.
        /// </summary>
        public void setReadTxPower(ushort power)//设置发射功率
        {
            byte[] commandPower = new byte[3];
            commandPower[0] = 0x92;
            ByteConv.FromU16(commandPower, 1, power);
            byte[] rsp = SendM5eCommand(commandPower);
        }

        /// <summary>
        /// Same layout as setReadTxPower, but with opcode 0x94.
        /// </summary>
        public void setWriteTxPower(ushort power)//设置发射功率
        {
            byte[] commandPower = new byte[3];
            commandPower[0] = 0x94;
            ByteConv.FromU16(commandPower, 1, power);
            byte[] rsp = SendM5eCommand(commandPower);
        }

        /// <summary>
        /// Opcode 0x97 with one region code. For KR and JP the listed module types send 0x09 and
        /// 0x0B, and all others send 0x03 and 0x05; ParseRegion maps both codes of each pair back
        /// to the same region. Every other region sends its enum value cast to a byte.
        /// </summary>
        public void setRegion(Region region)//设置频段号
        {
            byte[] pg = new byte[2];
            pg[0] = 0x97;
            byte regionCode = 0x00;
            switch (region)
            {
                case Region.KR:
                    if (m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7200 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7300 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3110
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3200
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3300
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5200 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5300 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5400 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5600)
                        regionCode = 0x09;
                    else regionCode = 0x03;
                    break;

                case Region.JP:
                    if (m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7200 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7300 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3110
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3200
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3300
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5200 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5300 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5400 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5600)
                        regionCode = 0x0B;
                    else regionCode = 0x05;//日本频段
                    break;

                default:
                    regionCode = (byte)region;
                    break;
            }
            pg[1] = regionCode;
            byte[] rsp = SendM5eCommand(pg);
        }

        /// <summary>
        /// Picks the region code the same way as the one-argument overload and adds a third byte
        /// with the low 8 bits of hopmode, so hopmode 0x102 sends 0x02.
        /// </summary>
        public void setRegion(Region region, int hopmode)//设置频段号
        {
            byte[] pg = new byte[3];
            pg[0] = 0x97;
            byte regionCode = 0x00;
            switch (region)
            {
                case Region.KR:
                    if (m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7200
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7300 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3110
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3200
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3300
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5200 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5300 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5400 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5600)
                        regionCode = 0x09;
                    else regionCode = 0x03;
                    break;

                case Region.JP:
                    if (m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7100
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7200
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7300
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3110
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3200
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3300
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5100 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5200 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5300 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5400 || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5600)
                        regionCode = 0x0B;
                    else regionCode = 0x05;//日本频段
                    break;

                default:
                    regionCode = (byte)region;
                    break;
            }
            pg[1] = regionCode;
            pg[2] = (byte)(hopmode & 0xFF);
            byte[] rsp = SendM5eCommand(pg);
        }
        
        /// <summary>
        /// Opcode 0x95, then each frequency as four bytes. Sixty-two entries make a 249-byte
        /// request whose length byte is 248, and more than 62 entries throws Invalid_func_param
        /// before anything is sent.
        /// </summary>
        public void SetFrequencyHopTable(uint[] fres)
        {
            if (fres.Length > 62)
                throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);

            byte[] pg = new byte[1 + fres.Length * 4];
            pg[0] = 0x95;
            for (int i = 0; i < fres.Length; i++)
                ByteConv.FromU32(pg, 1 + i * 4, fres[i]);
            SendM5eCommand(pg);
        }

        /// <summary>
        /// Opcode 0x99 followed by the mode byte.
        /// </summary>
        public void setUserMode(byte usermode)//设置工作模式
        {
            byte[] data = new byte[2];
            data[0] = 0x99;
            data[1] = usermode;
            byte[] rspdata = SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x98 followed by the mode byte.
        /// </summary>
        public void setPowerMode(byte powermode)//设置功耗模式
        {
            byte[] data = new byte[2];
            data[0] = 0x98;
            data[1] = powermode;
            byte[] rspdata = SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x07, the 32-bit password, then the sector number; the reply read gets the 4500
        /// ms erase allowance.
        /// </summary>
        public void EraseFlash(byte sector, uint password)
        {
            List<byte> data = new List<byte>();
            data.Add(0x07);
            data.AddRange(ByteConv.EncodeU32(password));
            data.Add(sector);
            SendM5eCommand(data.ToArray(), CMD_ERASEFLASH_TIMEOUT);
        }

        /// <summary>
        /// Opcode 0x0D, password, 32-bit address, sector, then the raw bytes. The frame's length
        /// byte is 9 + data.Length, so more than 246 data bytes push it past 255 and the byte cast
        /// wraps.
        /// </summary>
        public void WriteFlashSector(byte sector, uint address, byte[] data, uint password)
        {
            List<byte> datum = new List<byte>();
            datum.Add(0x0D);
            datum.AddRange(ByteConv.EncodeU32(password));
            datum.AddRange(ByteConv.EncodeU32(address));
            datum.Add(sector);
            datum.AddRange(data);
            SendM5eCommand(datum.ToArray(), CMD_WRITEFLASHSECTOR_TIMEOUT);
        }

        /// <summary>
        /// Opcode 0x02, address, sector and requested length. The result holds the reply's argument
        /// bytes and is sized by the reply's length byte rather than by readlen.
        /// </summary>
        public byte[] ReadFlashSector(byte sector, uint address, byte readlen)
        {
            List<byte> data = new List<byte>();
            data.Add(0x02);
            data.AddRange(ByteConv.EncodeU32(address));
            data.Add(sector);
            data.Add(readlen);
            byte[] rsp = SendM5eCommand(data.ToArray(), CMD_WRITEFLASHSECTOR_TIMEOUT);
            byte[] sectordata = new byte[rsp[LENGTH_RESPONSE_OFFSET]];
            Array.Copy(rsp, ARGS_RESPONSE_OFFSET, sectordata, 0, rsp[LENGTH_RESPONSE_OFFSET]);
            return sectordata;
        }

        #endregion

        #region inventory api
        /// <summary>
        /// The opcode from ReaderConfig is followed by the 16-bit timeout, and the same timeout
        /// lengthens the reply read. An OpFaidedException, a no-tags status included, is caught and
        /// a one-byte array holding 0 is returned.
        /// </summary>
        public byte[] readTagIdSingle(ushort timeout)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[3];
            command[0] = ReaderConfig.CmdCode_readTagIdSingle;
            ByteConv.FromU16(command, 1, timeout);
            try
            {
                return getDataFromM5eResponse(SendM5eCommand(command, timeout));
            }
            catch (OpFaidedException)
            {
                return response;
            }
        }

        //async inventory
        internal byte AsyncGetSubcrc(List<byte> data, int offset, int len)
        {
            // Sums len bytes starting at offset and keeps the low 8 bits. Every caller passes
            // offset 11, the second 0xAA, so the sum covers that byte, the subcode and all
            // arguments; for the stop request it is 0xAA + 0x49 = 0xF3.
            int cre = 0;
            for (int i = 0; i < len; i++)
                cre += data[i + offset];
            return (byte)(cre & 0xFF);
        }

        internal class AsyncgetTagIDBatchArgs
        {
            public List<TagReadData> taglist = null;
        }

        protected LanmeBex.M5eReader rd_ = null;
        internal bool isSearching = false;

        /// <summary>
        /// Subcode 79 with 0x01, the antenna number, the frequency count, then each frequency as
        /// four bytes; a count above 255 wraps in the byte cast.
        /// </summary>
        internal void SetAntHopFreTab(int ant, int[] fres)
        {
            List<byte> threaddata = new List<byte>();
            threaddata.Add((byte)0xAA);
            threaddata.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            threaddata.Add((byte)0xAA);
            threaddata.Add((byte)79);
            threaddata.Add((byte)0x01);
            threaddata.Add((byte)ant);
            
            threaddata.Add((byte)fres.Length);
            for (int i = 0; i < fres.Length; i++)
                threaddata.AddRange(ByteConv.EncodeU32((uint)fres[i]));

            threaddata.Add(AsyncGetSubcrc(threaddata, 11, threaddata.Count-11));

            threaddata.Add((byte)0xBB);
            SendM5eCommand(threaddata.ToArray(),SIMPLE_CMD_FIX_TIMEOUT);
        }

        /// <summary>
        /// Starts continuous reading with one extended subframe. The fields go in this order:
        /// subcode (plus the fast-mode block when m_IsExFastmode is set), two option bytes, the
        /// singulation option byte, two search-flag bytes, an optional back-read block from
        /// ProcessCommand, password and mask, an optional embedded read command, then the sum and
        /// 0xBB. The reply is read and checked like any other command.
        /// </summary>
        internal void AsyncStartReading(SearchFlags searchflag, int option, SingulationBytes singulation, uint accessPassword, EmbededCmdData[] edata,bool IsMultiFilters,BackReadOption bro)
        {
            // Cleared first so that m_FastMode reflects only the BackReadOption of this start
            // request.
            m_FastMode = 0;
            List<byte> threaddata = new List<byte>();
            threaddata.Add((byte)0xAA);
            threaddata.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            threaddata.Add((byte)0xAA);
            if (m_IsExFastmode)
            {
                threaddata.Add(ReaderConfig.SubCmdCode_AsyncStartReading_EFMode);
                threaddata.Add(ex10params.ex10_type);
                // Fifteen zero bytes follow the ex10 type; when there is no configuration, four
                // zero bytes are sent in its place.
                for (int i = 0; i < 15; i++)
                    threaddata.Add(0);
                if (ex10params.ex10Configuration != null)
                    threaddata.AddRange(ex10params.ex10Configuration);
                else
                {
                    threaddata.Add(0);
                    threaddata.Add(0);
                    threaddata.Add(0);
                    threaddata.Add(0);
                }
            }
            else threaddata.Add(ReaderConfig.SubCmdCode_AsyncStartReading);

            // Bits 8 to 23 of option form the 16-bit option word, with BackReadOption's metadata
            // flags ORed in. For example option 0x0305 gives the word 0x0003 and leaves 0x05 for
            // the flags below.
            ushort wopt = (ushort)(((option >> 8) & 0xffff));
            if (bro != null)
            {

                wopt = (ushort)(((option >> 8) & 0xffff) | bro.FRTMetadata.ToFlags());
            }
            threaddata.Add((byte)((wopt>>8) & 0xff)); 
            threaddata.Add((byte)(wopt & 0xff));

            // The low byte of option becomes the upper byte of the search flags; with a
            // BackReadOption, that byte is FastReadDutyRation with bit 0x80 set instead.
            SearchFlags flags = (SearchFlags)((int)searchflag | (option & 0xFF) << 8);
            if (bro != null)
            {
                flags = (SearchFlags)((int)searchflag | ((bro.FastReadDutyRation | 0x80) << 8));
            }
            bool is_mask = false;
            if (singulation != null)
                is_mask = true;
            byte singbyte = 0;
            // The option byte is the mask's own option, else 0x07 for multiple preloaded filters,
            // else 0x05 when a password is given, else 0x00. The password field below is appended
            // in exactly the cases this byte implies one.
            if (is_mask)
            {
                singbyte = singulation.Option;
            }
            else
            {
                if (IsMultiFilters)
                {
                    singbyte = 0x07;
                }
                else
                {
                    if (accessPassword != 0)
                        singbyte = 0x05;
                    else singbyte = 0x00;
                }
            }
            // A nonzero back-read command adds bit 0x10 to the option byte; ProcessCommand appends
            // the matching block after the flags.
            if (bro != null && bro.cmd != 0)
                singbyte |= 0x10;

            threaddata.Add(singbyte);

            //load pass
            if (edata != null)
            {
                flags |= SearchFlags.EMBEDDED_COMMAND;
            }
            if (m_NxpU8 != 0)
                flags |= SearchFlags.NXP_U8_INVMODE;
            if (m_IsAutoStop)
                flags |= SearchFlags.Auto_Stop;
            threaddata.AddRange(ByteConv.EncodeU16((ushort)flags));
            // After the two flag bytes, index Count - 3 is the option byte. Fast ID sets its bit
            // 0x80, and tag focus sets 0x10 in the last flag byte.
            if (m_IsFastId) threaddata[threaddata.Count - 3] |= 0x80;  //for firware 1021
            if (m_IsTagFocus) threaddata[threaddata.Count-1] |= 0x10;

            // The back-read block is skipped in extended fast mode, even when bro is set.
            if (!m_IsExFastmode)
                ProcessCommand(bro, threaddata);

            if (is_mask)
            {
                threaddata.AddRange(ByteConv.EncodeU32(accessPassword));
                threaddata.AddRange(singulation.Mask);
            }
            else
            {
                if (IsMultiFilters)
                    threaddata.AddRange(ByteConv.EncodeU32(accessPassword));
                else if (accessPassword != 0)
                    threaddata.AddRange(ByteConv.EncodeU32(accessPassword));
            }

            //load embedded cmd
            if ((edata != null) && (edata.Length != 0))
            {
                // The embedded block is the entry count, then a length byte of 3 + 6 per entry
                // that counts the bytes after the read opcode, then the read opcode, a zero 16-bit
                // timeout and a zero format byte. Each entry follows as bank, 32-bit start address
                // and word count, so two entries give length 15.
                threaddata.Add((byte)edata.Length);
                threaddata.Add((byte)(3 + 6 * edata.Length));
                threaddata.Add(ReaderConfig.CmdCode_readTagData);
                threaddata.AddRange(ByteConv.EncodeU16(0));
                threaddata.Add(0);
                for (int i = 0; i < edata.Length; i++)
                {
                    threaddata.Add((byte)edata[i].bank);
                    threaddata.AddRange(ByteConv.EncodeU32(edata[i].startaddr));
                    // bytescnt is halved into words, so an odd byte count loses its last byte.
                    threaddata.Add((byte)(edata[i].bytescnt / 2));
                }
            }

            //sub crc calulate
            threaddata.Add(AsyncGetSubcrc(threaddata, 11, threaddata.Count-11));
            threaddata.Add((byte)0xBB);
            SendM5eCommand(threaddata.ToArray(), SIMPLE_CMD_FIX_TIMEOUT);
        }

        /// <summary>
        /// Appends 0xCC 0x33 and the command byte, then AddModuStatus's status block, then fields
        /// that depend on the command: antenna values for 0x02 and 0x03, a 16-bit ReadTime for
        /// 0x04, special-case fields for 0x11 to 0x13. Nothing is added when bro is null or its
        /// command is 0. An unlisted command throws after the header bytes are already in the list.
        /// </summary>
        private void ProcessCommand(BackReadOption bro, List<byte> list)
        {
            if ((bro) != null && (bro.cmd != 0))
            {
                list.AddRange(new byte[]{ 0xCC, 0x33, bro.cmd });
                
                ushort moduStatus = bro.FRTModuStatus.ToFlags();
                AddModuStatus(list, bro, moduStatus);
                switch (bro.cmd)
                {
                    case 0x11:
                    case 0x12:
                    case 0x13:
                        AddSpecialCaseCommands(list, bro, moduStatus);
                        break;
                    case 0x00:
                    case 0x01:
                        break;
                    case 0x02:
                    case 0x03:
                        AddAntQorTime(list, bro);
                        break;
                    case 0x04:
                        // ReadTime goes high byte first, so 1000 becomes 0x03 0xE8.
                        list.Add((byte)((bro.ReadTime >> 8) & 0xFF));
                        list.Add((byte)(bro.ReadTime & 0xFF));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Unexpected command value");
                }
            }
        }

        /// <summary>
        /// For commands 0x11 to 0x13 it stores FastMode, writes the status command byte and a
        /// ScanId only when it is exactly 7 bytes long. It adds the four status bytes only when the
        /// status command is nonzero. Every other command gets the four bytes unconditionally: two
        /// zero bytes, then moduStatus high byte first.
        /// </summary>
        private void AddModuStatus(List<byte> list, BackReadOption bro, ushort moduStatus)
        {
            if (bro.cmd == 0x11 ||
                            bro.cmd == 0x12 ||
                            bro.cmd == 0x13)
            {
                m_FastMode = bro.FastMode;
                list.Add((byte)bro.FRTModuStatus.ModuStatusCmd);

                if (bro.ScanId != null && bro.ScanId.Length == 7)
                    list.AddRange(bro.ScanId);

                if(bro.FRTModuStatus.ModuStatusCmd != 0)
                {
                    list.Add((byte)0x00);//status.BLF = 0
                    list.Add((byte)0x00);//status.Miller = 0
                    list.Add((byte)((moduStatus >> 8) & 0xFF));
                    list.Add((byte)(moduStatus & 0xFF));
                }
            }
            else 
            {
                list.Add((byte)0x00);//status.BLF = 0
                list.Add((byte)0x00);//status.Miller = 0
                list.Add((byte)((moduStatus >> 8) & 0xFF));
                list.Add((byte)(moduStatus & 0xFF));
            }
        }

        /// <summary>
        /// Each value takes two bytes, high byte first, when the command or the status command is
        /// 0x02, otherwise one byte with its low 8 bits; 300 becomes 0x01 0x2C in the first case
        /// and just 0x2C in the second.
        /// </summary>
        private void AddAntQorTime(List<byte> list, BackReadOption bro)
        {
            foreach (int i in bro.AntQorTime)
            {
                if ((bro.cmd == 0x02) ||
                    (bro.FRTModuStatus.ModuStatusCmd == 0x02))
                {
                    list.Add((byte)((i >> 8) & 0xFF));
                    list.Add((byte)(i & 0xFF));
                }
                else
                {
                    list.Add((byte)(i));
                }
            }
        }

        /// <summary>
        /// Antenna values are written unless the status command is 0 or 1; the 16-bit AutosetModeId
        /// follows, and command 0x13 adds FastMode as the last byte.
        /// </summary>
        private void AddSpecialCaseCommands(List<byte> list, BackReadOption bro, ushort moduStatus)
        {
            if ((bro.FRTModuStatus.ModuStatusCmd != 0x00) && (bro.FRTModuStatus.ModuStatusCmd != 0x01))
            {
                AddAntQorTime(list, bro);
            }
            list.AddRange(ByteConv.EncodeU16((ushort)bro.AutosetModeId));

            if (bro.cmd == 0x13)
            {
                list.Add(bro.FastMode);
            }
        }

        /// <summary>
        /// Sends subcode 74 with power, antenna, region and each frequency as three bytes, and
        /// gives the reply 30 s on top of TransportTimeout. Each 4-byte entry after the first 17
        /// argument bytes holds a 24-bit frequency and a one-byte value; the dictionary maps each
        /// frequency to its value.
        /// </summary>
        internal Dictionary<int, int> GetAntPortsVSWR(int antid, ushort pwr, int[] fres, Region rg)
        {
            List<byte> threaddata = new List<byte>();
            threaddata.Add((byte)0xAA);
            threaddata.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            threaddata.Add((byte)0xAA);
            threaddata.Add((byte)74);
            threaddata.Add((byte)((pwr >> 8) & 0xFF));
            threaddata.Add((byte)(pwr & 0xFF));
            threaddata.Add((byte)(antid & 0XFF));
            threaddata.Add((byte)((int)rg & 0XFF));
            threaddata.Add((byte)(fres.Length & 0xFF));
            for (int i = 0; i < fres.Length; i++)
            {
                // Only the low 24 bits of each frequency are sent, high byte first.
                threaddata.Add((byte)((fres[i] >> 16) & 0xFF));
                threaddata.Add((byte)((fres[i] >> 8) & 0xFF));
                threaddata.Add((byte)((fres[i] >> 0) & 0xFF));
            }
            threaddata.Add(AsyncGetSubcrc(threaddata, 11, threaddata.Count - 11));
            threaddata.Add((byte)0xBB);

            byte[] rspdata = SendM5eCommand(threaddata.ToArray(), 30000);
            Dictionary<int, int> rep = new Dictionary<int, int>();
            int offset = 17;
            // Frame length minus 7 is the argument count, so cnt is the number of whole 4-byte
            // entries after 17 argument bytes: a 35-byte frame has 28 argument bytes and gives 2
            // entries.
            int cnt = (rspdata.Length - 7 - offset) / 4;
            for (int i = 0; i < cnt; i++)
            {
                // Adding 5 turns an argument offset into a frame offset. The value byte sits three
                // bytes after the start of its frequency, and a repeated frequency makes
                // Dictionary.Add throw ArgumentException.
                int freq = rspdata[offset + 5] << 16 | rspdata[offset + 5 + 1] << 8 | rspdata[offset + 5 + 1+1];
                offset += 3;
                rep.Add(freq, (int)rspdata[5+offset++]);
            }

            return rep;
        }

        /// <summary>
        /// Writes the stop subframe (0x59 in extended fast mode, otherwise 0x49) directly, with no
        /// reply frame read and no status check. When isrecv is set, it waits 1.5 s and makes one
        /// read of up to 255 bytes to drain pending data, ignoring any failure. The lock keeps the
        /// stop from landing inside another exchange.
        /// </summary>
        internal void AsyncStopReading(bool isrecv)
        {
            lock (_commLock)
            {
                List<byte> threaddata = new List<byte>();
                threaddata.Add((byte)0xAA);
                threaddata.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
                threaddata.Add((byte)0xAA);
                if (m_IsExFastmode)
                    threaddata.Add(0x59);
                else threaddata.Add(0x49);
                threaddata.Add(AsyncGetSubcrc(threaddata, 11, threaddata.Count-11));
                threaddata.Add((byte)0xBB);
                byte[] senddata = buildM5eMessage(threaddata.ToArray());


                // threaddata.Count + 4 equals senddata.Length, so the whole frame is written.
                m5e.Write(senddata, 0, threaddata.Count+4);

                string sendtrace = "host to reader :"+isrecv.ToString()+" ";
                for (int i = 0; i < senddata.Length; i++)
                {
                    sendtrace += senddata[i].ToString("X2");
                    sendtrace += " ";
                }
                System.Diagnostics.Debug.WriteLine(sendtrace);
                if (isrecv)
                {
                    System.Threading.Thread.Sleep(1500);
                    try
                    {
                        byte[] leftover = new byte[255];
                        m5e.Atom_Read(leftover, 0, 255);
                    }
                    catch { }
                }
            }
        }
        #endregion

        #region api inv 
        
        /// <summary>
        /// Runs a timed inventory and returns how many tags were found. The request carries the
        /// option byte, two search-flag bytes, the 16-bit timeout, password and mask, and
        /// optionally one embedded read list or a secure-read block. A no-tags status and an empty
        /// argument list both return 0; other failures propagate.
        /// </summary>
        internal int readTagIdMultiple(SearchFlags flags, ushort timeout, uint accessPassword, SingulationBytes singulation, EmbededCmdData[] edata, EmdSecureReadData esrd)
        {
            List<byte> data = new List<byte>();

            data.Add(ReaderConfig.CmdCode_readTagIdMultiple);

            //build singulation bytes
            bool is_mask = false;
            if (singulation != null)
            {
                is_mask = true;
            }
            byte singbyte = 0;
            if (is_mask)
            {
                singbyte = singulation.Option;
            }
            else
            {
                if (accessPassword != 0)
                    singbyte = 0x05;
                else singbyte = 0x00;
            }
            //ESRD
            if (null != esrd)
            {
                // Password lookup mode for the secure read sets bit 0x40 of the option byte.
                if (esrd.PwdType == EmdSecureReadData.ESRD_AccessPasswordType.ESRD_Lookup_AccessPassword)
                    singbyte |= 0x40;
            }

            data.Add(singbyte);

            //load pass
            if ((edata != null)||(null!=esrd))
                flags |= SearchFlags.EMBEDDED_COMMAND;
            if (m_NxpU8 != 0)
                flags |= SearchFlags.NXP_U8_INVMODE;
            // The flags already carry EMBEDDED_COMMAND when an embedded read list or a secure-read
            // block is present.
            data.AddRange(ByteConv.EncodeU16((ushort)flags));
            // As in AsyncStartReading, index Count - 3 is the option byte once the two flag bytes
            // are in, so fast ID sets its 0x80 and tag focus sets 0x10 in the last flag byte.
            if (m_IsFastId) data[data.Count-3] |= 0x80;  //for firware 1021
            if (m_IsTagFocus) data[data.Count - 1] |= 0x10;

            //load timeout
            data.AddRange(ByteConv.EncodeU16(timeout));

            if (is_mask)
            {
                data.AddRange(ByteConv.EncodeU32(accessPassword));
                data.AddRange(singulation.Mask);
            }
            else
            {
                if (accessPassword != 0)
                    data.AddRange(ByteConv.EncodeU32(accessPassword));
            }

            //load embedded cmd
            if ( null!= edata )
            {
                data.Add((byte)edata.Length);
                data.Add((byte)(3 + 6 * edata.Length));
                data.Add(ReaderConfig.CmdCode_readTagData);
                data.AddRange(ByteConv.EncodeU16(0));                  //timeout;
                data.Add(0);                                             //Data Format
                for (int i = 0; i < edata.Length; i++)
                {
                    data.Add((byte)edata[i].bank);
                    data.AddRange(ByteConv.EncodeU32(edata[i].startaddr));
                    data.Add((byte)(edata[i].bytescnt / 2));
                }
            }
            else if (null != esrd)
            {
                //ESRD
                data.Add((byte)1);
                // The secure-read block is count 1, then length 9, which counts the bytes after
                // the read opcode: timeout 2, tag type, bank, address 4, block count. The plain
                // embedded list counts its length byte the same way.
                data.Add((byte)9);
                data.Add(ReaderConfig.CmdCode_readTagData);
                data.AddRange(ByteConv.EncodeU16(0));
                data.Add((byte)esrd.TagType);
                data.Add((byte)esrd.Bank);
                data.AddRange(ByteConv.EncodeU32((uint)esrd.Address));
                data.Add((byte)esrd.BlkCnt);
            }



            // The previous read timeout is put back in the finally block, whatever the outcome.
            int oldtmout = m5e.readTimeout;
            m5e.readTimeout = timeout + 1000;

            try
            {
                byte[] inrsp = getDataFromM5eResponse(SendM5eCommand(data.ToArray(), timeout));
                if (inrsp.Length == 0)
                {
                    return 0;
                }

                // Argument bytes 1 and 2 hold reply flags. In tag-focus mode byte 3 is the count.
                // Otherwise flag bit 0x10 means a 32-bit count in bytes 3 to 6 (00 00 01 2C gives
                // 300), and without that bit byte 3 alone is the count.
                ushort rspflag = (ushort)((inrsp[1] << 8) | inrsp[2]);
                if (m_IsTagFocus) return inrsp[3];
                if ( 0x10 == (rspflag & 0x10)) 
                    return (inrsp[3] << 24 | inrsp[4] << 16 | inrsp[5] << 8 | inrsp[6]);
                else return inrsp[3];
            }
            catch (OpFaidedException ex)
            {
                // A no-tags status is a normal zero result; any other OpFaidedException is
                // rethrown.
                if (ex.errcode == Reader_ErrCode.FAULT_NO_TAGS_FOUND)
                    return 0;
                else throw ex;
            }
            finally
            {
                m5e.readTimeout = oldtmout;
            }
        }

        /// <summary>
        /// Converts the filter with MakeSingulationBytes, so a null filter means no singulation.
        /// </summary>
        internal int readTagIdMultiple(SearchFlags flags, ushort timeout, uint accessPassword, TagFilter filt, LanmeBex.EmbededCmdData[] edata, EmdSecureReadData esrd)
        {
            return readTagIdMultiple(flags, timeout, accessPassword, MakeSingulationBytes(filt), edata,esrd);
        }
        /// <summary>
        /// 读取指定的tag数据，下发权限。
        /// </summary>
        /// <param name="timeout">超时时间</param>
        /// <param name="memBank">需要读取的bank区头地址.区头地址为：00h, 01h, 02h, 03h 分别对应tag中 Reserved, EPC, TID, User 的各个区。</param>
        /// <param name="address">需要读取的tag区域中起始读取的word地址</param>
        /// <param name="wordcount">需要读取tag中的数据的word数量</param>
        /// <returns>tag数据。</returns>
        public byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount)
        {
            // The bytes after the opcode are overwritten below: timeout at 1-2, bank at 3, address
            // at 4-7 and word count at 8. The 9-byte request has no option or password field.
            byte[] data = new byte[] { 
                ReaderConfig.CmdCode_readTagData, 
                0x03,
                0xE8,
                0x01,
                0x00,
                0x00,
                0x00,
                0x02,
                0x01
            };

            // index starts at 1 and moves forward by the values that FromU16 and FromU32 return.
            int index = 1;
            index += ByteConv.FromU16(data, index, timeout);
            data[index++] = memBank;
            index += ByteConv.FromU32(data, index, address);
            data[index++] = wordcount;

            return getDataFromM5eResponse(SendM5eCommand(data, timeout));
        }

        /// <summary>
        /// The EPC becomes an option-1 singulation mask.
        /// </summary>
        public byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword, byte[] epc)
        {
            return readTagData(timeout, memBank, address, wordcount, accessPassword, MakeSingulationBytes(epc));
        }
        /// <summary>
        /// Layout: opcode, timeout, option byte, bank, 32-bit word address, word count. Then come
        /// password and mask when singulation is given, or the password alone when it is nonzero.
        /// The first argument byte of the reply is dropped and the rest is returned.
        /// </summary>
        protected byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword, SingulationBytes singulation)
        {
            // TempSerTimeout puts the previous read timeout back when the using block ends.
            using (TempSerTimeout tsTimeout = new TempSerTimeout(m5e, timeout + 1000))
            {
                List<byte> data = new List<byte>();

                data.Add(ReaderConfig.CmdCode_readTagData);
                data.AddRange(ByteConv.EncodeU16(timeout));

                if (singulation != null)
                    data.Add(singulation.Option);
                else
                {
                    if (accessPassword == 0)
                        data.Add(0x00);
                    else
                        data.Add(0x05);
                }

                data.Add(memBank);
                data.AddRange(ByteConv.EncodeU32(address));
                data.Add(wordcount);

                if (singulation != null)
                {
                    data.AddRange(ByteConv.EncodeU32(accessPassword));
                    data.AddRange(singulation.Mask);
                }
                else
                {
                    if (accessPassword != 0)
                        data.AddRange(ByteConv.EncodeU32(accessPassword));
                }


                byte[] rsp = getDataFromM5eResponse(SendM5eCommand(data.ToArray(), timeout));

                // The reply must carry at least one argument byte; that first byte is skipped.
                byte[] response = new byte[rsp.Length - 1];
                Array.Copy(rsp, 1, response, 0, response.Length);
                return response;
            }
        }


        public byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword, TagFilter filt)
        {
            return readTagData(timeout, memBank, address, wordcount, accessPassword, MakeSingulationBytes(filt));
        }

        /// <summary>
        /// With a password and no filter, this passes the all-zero option-4 singulation from
        /// MakeSingulationBytes(), so the password follows option byte 4 rather than 0x05.
        /// </summary>
        public byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword)
        {
            return readTagData(timeout, memBank, address, wordcount, accessPassword, MakeSingulationBytes());
        }

        public byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword, Gen2.MemBank singBank, uint singAddr, byte singBitCount, byte[] singData)
        {
            return readTagData(timeout, memBank, address, wordcount, accessPassword, MakeSingulationBytes(singBank, singAddr, singBitCount, singData));
        }

        #endregion
        #region write api
        /// <summary>
        /// Change just the EPC of a tag, without any Access Password.
        /// </summary>
        /// <param name="timeout">Milliseconds to search/act before giving up.</param>
        /// <param name="EPC">The EPC value to be changed</param>
        public void writeTagEPC(ushort timeout, byte[] EPC)
        {
            // Opcode 0x23, timeout, a zero option byte and a second zero byte, then the new EPC
            // bytes.
            byte[] cmd = new byte[5 + EPC.Length];
            cmd[0] = 0x23;
            ByteConv.FromU16(cmd, 1, timeout);
            cmd[3] = 0;
            cmd[4] = 0;
            Array.Copy(EPC, 0, cmd, 5, EPC.Length);
            byte[] rsp = SendM5eCommand(cmd, timeout);
        }

        /// <summary>
        /// Change just the EPC of a tag, including any needed Access Password and singulation. 
        /// </summary>
        /// <param name="timeout">Milliseconds to search/act before giving up.</param>
        /// <param name="EPC">The EPC value to be changed</param>
        /// <param name="acspwd">Use 0 for no AccessPassword</param>
        /// <param name="flt">Use null for no singulation</param>
        public void writeTagEPC(ushort timeout, byte[] EPC, uint acspwd, TagFilter flt)
        {
            // With a filter: the option byte, the password (even when it is 0), then the mask.
            // Without a filter: two zero bytes when there is no password, or 0x05 and the
            // password. The new EPC comes last in each case.
            List<byte> data = new List<byte>();
            data.Add(0x23);
            data.AddRange(ByteConv.EncodeU16(timeout));

            if (flt != null)                                //Normal case
            {
                // The filter's own option byte is sent, and the password follows it even when it
                // is 0.
                SingulationBytes sing = MakeSingulationBytes(flt);
                data.Add(sing.Option);
                data.AddRange(ByteConv.EncodeU32(acspwd));
                data.AddRange(sing.Mask);
            }
            else
            {
                if (acspwd == 0)                            //No filter & no acspwd
                {
                    data.Add(0);
                    data.Add(0);
                }
                else                                        //acspwd only
                {
                    data.Add(0x05);
                    data.AddRange(ByteConv.EncodeU32(acspwd));
                }
            }
            data.AddRange(EPC);

            SendM5eCommand(data.ToArray(), timeout);
        }

        /// <summary>
        /// Change just the EPC of a tag, including any needed Access Password and singulation. 
        /// Returns the new EPC if requested
        /// </summary>
        /// <param name="timeout">Milliseconds to search/act before giving up.</param>
        /// <param name="EPC">The EPC value to be changed</param>
        /// <param name="acspwd">Use 0 for no AccessPassword</param>
        /// <param name="flt">Use null for no singulation</param>
        /// <param name="IsReturnEPC">whether the written EPC is read back and returned</param>
        public byte[] writeTagEPC(ushort timeout, byte[] EPC, uint acspwd, TagFilter flt, bool IsReturnEPC)
        {
            // IsReturnEPC puts 0x8C before the option byte and appends a read-back request after
            // the EPC. With no filter and no password, the 0x8C takes the place of the first of
            // the two zero bytes.
            List<byte> data = new List<byte>();
            data.Add(0x23);
            data.AddRange(ByteConv.EncodeU16(timeout));

            if (flt != null)                                //Normal case
            {
                SingulationBytes sing = MakeSingulationBytes(flt);
                if (IsReturnEPC)
                    data.Add((byte)0x8C);
                data.Add(sing.Option);
                data.AddRange(ByteConv.EncodeU32(acspwd));
                data.AddRange(sing.Mask);
            }
            else
            {
                if (acspwd == 0)                            //No filter & no acspwd
                {
                    if (IsReturnEPC)
                    {
                        data.Add((byte)0x8C);
                        data.Add(0);
                    }
                    else 
                    {
                        data.Add(0);
                        data.Add(0);
                    }    
                }
                else                                        //acspwd only
                {
                    if (IsReturnEPC) data.Add((byte)0x8C);
                    data.Add(0x05);
                    data.AddRange(ByteConv.EncodeU32(acspwd));
                }
            }
            data.AddRange(EPC);
			if (IsReturnEPC)
            {
                //returns tag EPC when writing
                uint epcAddr = 0x2;
                // The read-back request is bank 0x01, word address 2 and the EPC length in words,
                // so a 12-byte EPC asks for 6 words.
                data.Add((byte)0x01);
                data.AddRange(ByteConv.EncodeU32(epcAddr));
                data.Add((byte)(EPC.Length / 2));
            }
            byte[] rsp = SendM5eCommand(data.ToArray(), timeout);

            if (IsReturnEPC)    //return the new EPC after writing
            {
                // rsp is the whole frame. Starting at offset 7 skips header, length, opcode,
                // status and two argument bytes, and dropping the two CRC bytes leaves Length - 9
                // bytes; a 21-byte frame gives 12.
                byte[] b = new byte[rsp.Length - 9];
                Array.Copy(rsp, 7, b, 0, b.Length);
                System.Console.WriteLine();
                return b;
            }
            else
            { return null;}
        }

        /// <summary>
        /// Opcode 0x24, timeout, option byte, 32-bit address, then bank (address comes before bank
        /// here, unlike readTagData). Then password and mask, or the password alone, then the data
        /// bytes. The reply's arguments are read but not used.
        /// </summary>
        protected void writeTagData(ushort timeout, byte memBank, uint address, byte[] data, uint accessPassword, SingulationBytes singulation)
        {
            using (TempSerTimeout tsTimeout = new TempSerTimeout(m5e, timeout + 1000))
            {
                List<byte> datum = new List<byte>();

                datum.Add(0x24);
                datum.AddRange(ByteConv.EncodeU16(timeout));
                if (singulation != null)
                {
                    datum.Add(singulation.Option);
                }
                else
                {
                    if (accessPassword == 0)
                        datum.Add(0x00);
                    else
                        datum.Add(0x05);
                }

                datum.AddRange(ByteConv.EncodeU32(address));
                datum.Add(memBank);

                if (singulation != null)
                {
                    datum.AddRange(ByteConv.EncodeU32(accessPassword));
                    datum.AddRange(singulation.Mask);
                }
                else
                {
                    if (0 != accessPassword)
                        datum.AddRange(ByteConv.EncodeU32(accessPassword));
                }
                datum.AddRange(data);

                byte[] rsp = getDataFromM5eResponse(SendM5eCommand(datum.ToArray(), timeout));
            }
        }

        private bool IsOdd(int val)
        {
            return (1 == (val & 0x1));
        }


        public void writeTagData(ushort timeout, byte memBank, uint address, byte[] data, uint accessPassword, TagFilter filt)
        {
            writeTagData(timeout, memBank, address, data, accessPassword, MakeSingulationBytes(filt));
        }

        /// <summary>
        /// Write information on UHF tag
        /// </summary>
        /// <param name="timeout">Milliseconds to search/act before giving up.</param>
        /// <param name="memBank">the bank number that is to be written new information.(TID-0x01 EPC-0x02 USER-0x03)</param>
        /// <param name="address">starting world address</param>
        /// <param name="data">The outgoing data which to be written </param>
        /// <param name="accessPassword">The access password of the tag which information is to be written</param>
        /// <param name="singulation">tag filter of which tags the operation to be conducted on </param>
        /// <param name="IsReturnEPC">whether the written data is read back and returned</param>
        public byte[] writeTagData(ushort timeout, byte memBank, uint address, byte[] data, uint accessPassword, SingulationBytes singulation , bool IsReturnEPC)
        {
            // Same as the protected writeTagData, except that IsReturnEPC inserts 0x84 before the
            // option byte and appends a read-back request of bank, address and data.Length / 2
            // words after the data. The result then drops the first two argument bytes of the
            // reply.
            using (TempSerTimeout tsTimeout = new TempSerTimeout(m5e, timeout + 1000))
            {
                List<byte> datum = new List<byte>();

                datum.Add(0x24);
                datum.AddRange(ByteConv.EncodeU16(timeout));
                if (IsReturnEPC) datum.Add((byte)0x84);
                if (singulation != null)
                {
                    datum.Add(singulation.Option);
                }
                else
                {
                    if (accessPassword == 0)
                        datum.Add(0x00);
                    else
                        datum.Add(0x05);
                }

                datum.AddRange(ByteConv.EncodeU32(address));
                datum.Add(memBank);

                if (singulation != null)
                {
                    datum.AddRange(ByteConv.EncodeU32(accessPassword));
                    datum.AddRange(singulation.Mask);
                }
                else
                {
                    if (0 != accessPassword)
                        datum.AddRange(ByteConv.EncodeU32(accessPassword));
                }
                datum.AddRange(data);

                if (IsReturnEPC)    //return the written data after writing
                {
                    datum.Add(memBank);
                    datum.AddRange(ByteConv.EncodeU32(address));
                    // The word count truncates, so 5 data bytes ask to read back 2 words, 4 bytes.
                    datum.Add((byte)(data.Length / 2));
                }
                byte[] rsp = getDataFromM5eResponse(SendM5eCommand(datum.ToArray(), timeout));
                //returning actual written data
                if (IsReturnEPC)
                {
                    byte[] sending = new byte[rsp.Length - 2];
                    Array.Copy(rsp, 2, sending, 0, sending.Length);
                    System.Console.WriteLine();
                    return sending;
                }
                else
                    return null;
            }
        }
        #endregion
        #region high level api Gen2
        /// <summary>
        /// write data to tag
        /// </summary>
        /// <param name="addr">address</param>
        /// <param name="memBank">mem bank</param>
        /// <param name="writeData">data to write</param>
        public void writeTagData(ushort timeout, uint addr, byte memBank, byte[] writeData)
        {
            // No password and no singulation, so the option byte is 0 and only the data follows
            // the bank.
            writeTagData(timeout, memBank, addr, writeData, 0, (SingulationBytes)null);
        }

        public List<TagReadData> getTagIDs(int tagcnt,bool isEmbed)//outer api
        {
            return getTagIDsMultiple(tagcnt,isEmbed);
        }
        public List<TagReadData> getTagIDs(System.DateTime baseTime, int tagcnt, bool isChipId)
        {
            // Every record gets the same base time; the records in the list returned by getTagIDs
            // are changed in place.
            List<TagReadData> taglist = getTagIDs(tagcnt, isChipId);
            foreach (TagReadData i in taglist)
            {
                i.pvtBaseTime = baseTime;
            }
            return taglist;
        }

        public void getTagIDBatch(List<TagReadData> taglist,bool islast, bool isEmbeded)
        {
            // Opcode 0x29 with the metadata flags in bytes 1-2 and a zero in byte 3. The flags are
            // 191 (six metadata fields plus the embedded data block), or 447 when isEmbeded is
            // set, which adds the chip ID field.
            byte[] data = new byte[] { 0x29, 0x00, 0x15, 0x00 };

            ushort flags = 0;
            flags = TAG_METADATA_ALL_v1_1;
            if (isEmbeded) flags = TAG_METADATA_ALL_v1_2;
            ByteConv.FromU16(data, 1, flags);

            byte[] rsp = SendM5eCommand(data);
            // rsp is the whole frame: argument byte 3 (frame offset 8) is the record count, and
            // the records start right after it; each ParseTagReadData call moves rdOffset to the
            // start of the next record.
            int nTagNum = rsp[8];
            int rdOffset = 9;
            for (int i = 0; i < nTagNum; i++)
            {
                taglist.Add(ParseTagReadData(rsp,ref rdOffset,flags));
            }
        }

        /// <summary>
        /// Parses one tag record of a tag buffer response.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="readOffset"></param>
        /// <param name="metadataFlags"></param>
        /// <returns></returns>
        private LanmeBex.TagReadData ParseTagReadData(byte[] response, ref int readOffset, ushort metadataFlags)
        {
            // Reads one record starting at readOffset and leaves readOffset at the next one. The
            // metadata fields come first in flag-bit order, then a 16-bit bit length covering PC,
            // ID and CRC, then those fields; the ID length comes from that bit length and isPc.
            LanmeBex.TagReadData pvtTagRecord = new LanmeBex.TagReadData();

            //metadata field already assigned default value
            if ((metadataFlags & ~TAG_METADATA_ALL_v1_0) != 0 && (metadataFlags & ~TAG_METADATA_ALL_v1_2) != 0) throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);

            // The check above accepts only flags within 447, since bits outside 63 pass only if
            // they are also inside 447. With flags 191 the fixed metadata takes 12 bytes (count,
            // RSSI, antenna, 3 frequency, 4 timestamp, 2 phase) before the embedded data length.
            if ((metadataFlags & TAG_METADATA_READCOUNT) != 0)
                pvtTagRecord.pvtReadCount = response[readOffset++];

            if ((metadataFlags & TAG_METADATA_RSSI) != 0)
                pvtTagRecord.pvtLqi = (sbyte)response[readOffset++];

            if ((metadataFlags & TAG_METADATA_ANTENNAID) != 0)
            {
                // Only the low nibble is the antenna number, and 0 is reported as 16: 0x13 gives 3
                // and 0x20 gives 16.
                pvtTagRecord.pvtAntenna = (response[readOffset] & 0x0f);
                if (pvtTagRecord.pvtAntenna == 0)
                    pvtTagRecord.pvtAntenna = 16;
                readOffset = readOffset + 1;
            }

            if ((metadataFlags & TAG_METADATA_FREQUENCY) != 0)
            {
                // Three bytes, high byte first: 0x0D 0xC0 0x00 gives 901120.
                pvtTagRecord.pvtFrequency = response[readOffset++] << 16;
                pvtTagRecord.pvtFrequency |= response[readOffset++] << 8;
                pvtTagRecord.pvtFrequency |= response[readOffset++];
            }
            if ((metadataFlags & TAG_METADATA_TIMESTAMP) != 0)
            {
                // The timestamp is a 32-bit value, high byte first, kept in pvtReadOffset.
                pvtTagRecord.pvtReadOffset = response[readOffset++] << 24;
                pvtTagRecord.pvtReadOffset |= response[readOffset++] << 16;
                pvtTagRecord.pvtReadOffset |= response[readOffset++] << 8;
                pvtTagRecord.pvtReadOffset |= response[readOffset++];            
            }
            if ((metadataFlags & TAG_METADATA_PHASE) != 0)
            {
                //new phase value: sim7 phase bit 12 13
                if ((m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7100
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7200
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7300
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3100)
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3110 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3200 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3300 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3400 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3500 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3600 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5100 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5200 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5300 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5400 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5500 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5600 == m5eunitype.module)
                {
                    // For the listed module types the phase is 12 bits, the low nibble of the
                    // first byte and all of the second, so 0x12 0x34 gives 0x234; other modules
                    // use the second byte alone.
                    pvtTagRecord.pvtPhase = ((response[readOffset] & 0x0f) << 8) | response[readOffset + 1];
                }
                else
                {
                    pvtTagRecord.pvtPhase = response[readOffset + 1];
                }
                readOffset = readOffset + 2;
            }

            if ((metadataFlags & TAG_EMBEDED_DATA) != 0)//embedded data block
            {
                // The embedded data length is given in bits, so 64 gives 8 bytes. A length of zero
                // leaves BankData unset, but the two length bytes are still consumed.
                int len_ = ((response[readOffset] << 8) | response[readOffset + 1]) / 8;
                readOffset = readOffset + 2;
                if (len_ != 0)
                {
                    pvtTagRecord.BankData = new byte[len_];
                    Array.Copy(response, readOffset, pvtTagRecord.BankData, 0, len_);
                }
                readOffset = readOffset + len_;
            }

            if ((metadataFlags & TAG_EMBEDED_CHIPID) != 0)
            {
                // Two bytes: 0xAA in the first enables the chip ID, which becomes the second byte
                // in hex; any other first byte gives the text disable.
                byte enabled = response[readOffset];
                byte chipid = response[readOffset + 1];
                readOffset = readOffset + 2;
                pvtTagRecord.pvtChipID = enabled == 0xAA ? chipid.ToString("X2") : "disable";
            }

            // pkglength is in bytes and covers PC, ID and CRC, so pkgend marks where the next
            // record starts. 128 bits give 16 bytes: a 12-byte ID when a PC word is present, or 14
            // bytes without one.
            int pkglength = ByteConv.ToU16(response, readOffset) / 8;
            readOffset = readOffset + 2;
            int pkgend = readOffset + pkglength;
            int idlen = 0;
            byte[] epc;
            if (isPc)
            {
                idlen = pkglength - 4;
                epc = new byte[idlen];
                bool isfastid = false;
                // ParseFastIdEPC may replace epc and idlen; when it returns true, the plain copy
                // below is skipped.
                if (m_IsFastId)
                    isfastid = SpecTags.ParseFastIdEPC(response, readOffset, ref epc, ref idlen);
                pvtTagRecord.pvtPC = ByteConv.ToU16(response, readOffset);
                readOffset = readOffset + 2;
                if (!isfastid)
                    Array.Copy(response, readOffset, epc, 0, idlen);
            }
            else
            {
                 idlen = pkglength - 2;
                 epc = new byte[idlen];
                 Array.Copy(response, readOffset, epc, 0, idlen);
            } 
                 
            readOffset = readOffset + idlen;
            // The CRC is read right after the ID, which in the ordinary case is pkgend - 2.
            pvtTagRecord.pvtCRC = ByteConv.ToU16(response, readOffset);

            //new phase value: sim7 phase bit 12 13
            if ((metadataFlags & TAG_METADATA_PHASE) != 0)
            {
                if ((m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7100
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7200
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7300
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7400
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7500
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7600
                    || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3100)
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3110 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3200 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3300 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3400 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3500 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM3600 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5100 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5200 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5300 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5400 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5500 == m5eunitype.module
                    || LanmeBex.Reader.Module_Type.MODOULE_SIM5600 == m5eunitype.module)
                {
                    // For the listed module types the low 12 bits of the CRC field fill bits 16 to
                    // 27 of the phase.
                    pvtTagRecord.pvtPhase = pvtTagRecord.pvtPhase | (((pvtTagRecord.pvtCRC & 0x0fff) << 16));
                }
            }

            pvtTagRecord.pvtTagData = new Gen2.Gen2TagData(epc);
            // Resetting to pkgend keeps the record boundaries right even if a fast-ID parse
            // changed idlen.
            readOffset = pkgend;
            return pvtTagRecord;
        }

        /// <summary>
        /// Fetches batches until at least tagCount records are collected, and the last batch may go
        /// past that count. A tagCount of 0 or less returns an empty list without sending anything.
        /// </summary>
        public List<TagReadData> getTagIDsMultiple(int tagCount, bool isEmbed)
        {
            List<TagReadData> taglist = new List<TagReadData>();

            int count = tagCount;
            while (count > taglist.Count)
            {
                getTagIDBatch(taglist, false, isEmbed);
            }
            return taglist;
        }

        public int getTagsRemaining()
        {
            byte[] cmdGetRemainingTags = new byte[]{ 0x29 };
            byte[] ret = SendM5eCommand(cmdGetRemainingTags);
            // Two 16-bit values at argument offsets 0 and 2 (frame offsets 5 and 7); the result is
            // the second minus the first.
            ushort remainTags = ByteConv.ToU16(ret, ARGS_RESPONSE_OFFSET);
            ushort totaltags = ByteConv.ToU16(ret, 7);
            return totaltags - remainTags;
        }

        #endregion
        #region high level api User
        public byte[] getAvailableProtocols()
        {
            byte[] data = new byte[1];
            byte[] command = new byte[1];
            command[0] = 0x70;
            return getDataFromM5eResponse(SendM5eCommand(command));
        }

        public Region[] getAvailableRegions()
        {
            // Each argument byte is a region code mapped by ParseRegion; an unmapped code throws
            // MSG_FORMAT_ERROR.
            return ParseRegions(getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x71 })));
        }
        #endregion
        #region high level api LowLevel

        /// <summary>
        /// Send a KILL command to the specified EPC. You MUST not provide more than one EPC for 
        /// the target selection in this API. This operation requires a Gen2 Password be set on 
        /// the tag.
        /// </summary>
        /// <param name="timeout">Milliseconds to search/act before giving up.</param>
        /// <param name="password"></param>
        /// <param name="sing"></param>
        protected internal void KillTag(ushort timeout, uint password, SingulationBytes sing)
        {
            // Opcode 0x26, timeout, option byte, password, a zero option byte, then the mask; sing
            // must not be null.
            List<byte> data = new List<byte>();
            data.Add(0x26);
            data.AddRange(ByteConv.EncodeU16(timeout));

            data.Add(sing.Option);
            data.AddRange(ByteConv.EncodeU32(password));
            data.Add(0 /* option */);
            data.AddRange(sing.Mask);

            SendM5eCommand(data.ToArray(), timeout);
        }

        public void KillTag(ushort timeout, uint password, TagFilter filt)
        {
            SingulationBytes sing;
            if (filt != null)
                sing = MakeSingulationBytes(filt);
            else
            {
                sing = MakeEmptySingulationBytes();
            }
            KillTag(timeout, password, sing);
        }

        /// <summary>
        /// A null filter gives null singulation, so option 0 is sent with no mask.
        /// </summary>
        public void LockTag(ushort timeout, uint accessPassword, TagLockAction action, TagFilter target)
        {
            LockTag(timeout, accessPassword, action, MakeSingulationBytes(target));
        }

        protected internal void LockTag(ushort timeout, uint accessPassword, TagLockAction action, SingulationBytes sing)
        {
            // Opcode 0x25, timeout, the option (0 without singulation), password, the 16-bit lock
            // mask and action, then the singulation mask when there is one.
            List<byte> datum = new List<byte>();
            datum.Add(0x25);
            datum.AddRange(ByteConv.EncodeU16(timeout));

            datum.Add(sing == null ? (byte)0 : sing.Option);
            datum.AddRange(ByteConv.EncodeU32(accessPassword));
            datum.AddRange(ByteConv.EncodeU16(action._mask));
            datum.AddRange(ByteConv.EncodeU16(action._action));

            if (sing != null)
            {
                datum.AddRange(sing.Mask);
            }

            SendM5eCommand(datum.ToArray(), timeout);
        }


        //For Higgs 3 Block Permalock
        /// <summary>
        /// Command to perform PERMALOCK for multiple blocks for Higgs3 tag.
        /// </summary>
        /// <param name="target">tag type</param>
        /// <param name="startblk">Starting block address of the block to be locked</param>
        /// <param name="blkrange">Range of blocks from starting block address that is to be PERMALOCKED</param>
        /// <param name="mask">The current permalock status mask of the tag</param>
        /// <param name="pwd">Access password</param>
        /// <param name="tm">Operation timeout</param>
        /// <returns>The permalock status for each state invoked on the tags</returns>
        public byte[] BlockPermaLock(TagFilter target, int startblk, int blkrange, byte[] mask, uint pwd, ushort tm)
        {
            // A given mask needs two bytes per block, so blkrange 3 needs 6 bytes, and a mismatch
            // throws Invalid_func_param. A null mask turns the call into a status read.
            if (null != mask)
            {
                if (mask.Length != (blkrange * 2))
                {
                    throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
            }
            List<byte> data = new List<byte>();
            data.Add(0x2E);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add(0);//option
            SingulationBytes sing = null;
            if (target != null)
            {
                sing = MakeSingulationBytes(target);
                // The option byte here carries bit 0x40. With no target it is 0x40 without a
                // password or 0x45 with one, and the password is sent whenever it is nonzero or a
                // target is given.
                data.Add((byte)(sing.Option | 0x40)); //use password instead of matching
            }
            else
            {
                if (pwd == 0)
                    data.Add(0x40);
                else data.Add(0x45);
            }

            data.Add(0x01);

            if (pwd != 0 || target != null) data.AddRange(ByteConv.EncodeU32(pwd));

            if (target != null)
                data.AddRange(sing.Mask);
            data.Add(0x00);
            // 0x00 reads the lock state (no mask) and 0x01 writes the given mask.
            if (null == mask) data.Add(0x00); else data.Add(0x01);
            data.Add(0x03);

            data.AddRange(ByteConv.EncodeU32((uint)startblk));
            data.Add((byte)blkrange);

            if (null != mask) data.AddRange(mask);

            byte[] permaResponse = null;

            byte[] response = SendM5eCommand(data.ToArray(), tm);

            // The status bits are the blkrange * 2 bytes just before the frame's two CRC bytes, so
            // blkrange 2 copies 4 bytes ending at Length - 2. When a mask was given, null is
            // returned.
            if (null == mask)
            {
                permaResponse = new byte[blkrange * 2];
                Array.Copy(response, response.Length - 2 - (blkrange * 2), permaResponse, 0, (blkrange * 2));
            }
            return permaResponse;
        }

        /// <summary>
        /// Erase a part of tag memory
        /// </summary>
        /// <param name="target">Use null for no singulation</param>
        /// <param name="bank">The bank number of tag.</param>
        /// <param name="wordaddr">The position which the erase operation to start.</param>
        /// <param name="wordcnt">The length of tag memory to be erased</param>
        /// <param name="pwd">Use 0 for no AccessPassword</param>
        /// <param name="tm">Milliseconds to search/act before giving up.</param>
        public void BlockErase_(TagFilter target, int bank, int wordaddr, int wordcnt, uint pwd, ushort tm)
        {
            // Same prefix as BlockPermaLock, then a 32-bit word address, and the bank and word
            // count as single bytes.
            byte wordPtrBitCount = 0x00;
            byte mb = 0x00;
            List<byte> data = new List<byte>();
            data.Add(0x2E);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add(wordPtrBitCount);
            SingulationBytes sing = null;
            if (target != null)
            {
                sing = MakeSingulationBytes(target);
                data.Add((byte)(sing.Option | 0x40)); //use password instead of matching
            }
            else
            {
                if (pwd == 0)
                    data.Add(0x40);
                else data.Add(0x45);
            }
            data.Add(mb);
            if (pwd != 0 || target != null) data.AddRange(ByteConv.EncodeU32(pwd));
            if (target != null)
                data.AddRange(sing.Mask);
            data.AddRange(ByteConv.EncodeU32((uint)wordaddr));
            data.Add((byte)bank);
            data.Add((byte)wordcnt);

            byte[] response = SendM5eCommand(data.ToArray(), tm);
        }
        //SL900A Start-----------------------------------------------------------
        /// <summary>
        /// Configures SE register update mode between autonomous mode and host command mode
        /// </summary>
        /// <param name="type">0: AUTONOMOUS ALL, 1: HOST COMMAND ALL, 2: EXPLICIT UPDATE</param>
        public void Sm7_Se(int type)
        {
            // Subcode 129 with 17, a length of 1 and the type byte.
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)129);
            data.Add((byte)17);
            data.Add(0x01);
            data.Add((byte)type);
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
            data.Add((byte)0xBB);
            SendM5eCommand(data.ToArray());
        }

        /// <summary>
        /// Gets Safety Parameters for SL900A.
        /// </summary>
        /// <param name="target">filter to single the tag which to be operated</param>
        /// <param name="pwd">access password; if not zero, load the pwd to operated tag </param>
        /// <param name="tm">operation timeout setting</param>
        public byte[] Sm7Tag_SafetyParameters(TagFilter target, uint pwd, ushort tm)
        {
            // Subcode 129 with 81, then the timeout, four zero bytes and the option byte. Unlike
            // the other filtered commands, the password is sent only when it is nonzero, even with
            // a target. The whole reply frame is returned.
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)129);
            data.Add((byte)81);
            data.Add(0x01);//length

            data.AddRange(ByteConv.EncodeU16(tm));

            data.Add(0);//mem
            data.Add(0);
            data.Add(0);
            data.Add(0);

            SingulationBytes sing = null;
            if (target != null)
            {
                sing = MakeSingulationBytes(target);
                data.Add((byte)(sing.Option | 0x40)); //use password instead of matching
            }
            else
            {
                if (pwd == 0)
                    data.Add(0x00);
                else data.Add(0x45);
            }

            if (pwd != 0) data.AddRange(ByteConv.EncodeU32(pwd));
            if (target != null)
                data.AddRange(sing.Mask);
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
            data.Add((byte)0xBB);
            return SendM5eCommand(data.ToArray());

        }

        //SL900A End-------------------------------------------------------------

        /// <summary>
        /// Write blocks of information on UHF tag
        /// </summary>
        /// <param name="target">filter on which tags the operation to be conducted</param>
        /// <param name="bank">the bank number of tag.</param>
        /// <param name="address">The position which the write operation to start.</param>
        /// <param name="data">The words to be written</param>
        /// <param name="pwd">the pass word of tag memory..</param>
        /// <param name="tm">Milliseconds to search/act before giving up.</param>
        public void BlockWrite(TagFilter target,Gen2.MemBank bank, int address,ushort[] data,  uint pwd, ushort tm)
        {
            // Opcode 0x2D, timeout, 0, option byte, 0, 0xC7, password (when nonzero or a target is
            // given), mask, 0, bank, 32-bit address, word count, then each word high byte first.
            // Words 0x1234 and 0xABCD become 12 34 AB CD with count 2.
            List<byte> datum = new List<byte>();
            datum.Add(0x2D);
            datum.AddRange(ByteConv.EncodeU16(tm));

            //constructe singulication bytes
            datum.Add(0);

            SingulationBytes sing = null;
            if (target != null)
            { 
                sing = MakeSingulationBytes(target);
                datum.Add((byte)(sing.Option | 0x40)); //use password instead of matching
            }
            else
            {
                if (pwd == 0)
                    datum.Add(0x40);
                else datum.Add(0x45);
            }
            //Option
            datum.Add(0);
            //block write mask
            datum.Add((byte)0xC7);
            if (pwd != 0 || target != null) datum.AddRange(ByteConv.EncodeU32(pwd));
            if (target != null)
                datum.AddRange(sing.Mask);

            datum.Add(0);
            datum.Add((byte)bank);
            datum.AddRange(ByteConv.EncodeU32((uint)address));
            datum.Add((byte)data.Length);

            //The write data has been changed into bytes array.
            byte[] d = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                d[2 * i] = (byte)((data[i] >> 8) & 0xff);
                d[2 * i + 1] = (byte)(data[i] & 0xff);
            }
            datum.AddRange(d);

            SendM5eCommand(datum.ToArray(), tm);
        }
        #endregion
        #region high level api Target

        // IMPINJ VENDOR SPECIFIC COMMAND FUNCTIONS BELOW
        // QT write and QT status (Monza 4, 4D, and 4QT support)
        /// <summary>
        /// 查询QT状态
        /// </summary>
        /// <param name="tm">超时时间</param>
        /// <param name="pwd">访问密码</param>
        /// <param name="bcont">持续bit(true or false)bit=1为持续状态，bit=0为默认值</param>
        /// <param name="payload">QT payload</param>
        /// <param name="filter">查询Tag条件</param>
        /// <returns>返回全部qt状态</returns>
        public ushort IMPINJ_M4_QtCmd(ushort tm, byte[] pwd, byte bcont, ushort payload, TagFilter filter)
        {
            // Without a filter, an all-zero four-byte password selects option 0x40 and is left
            // out; otherwise 0x45 and the password follow. pwd needs at least four bytes when
            // filter is null. The result is the 16-bit value just before the frame's CRC.
            List<byte> data = new List<byte>();
            bool isPwd = true;
            //Header
            data.Add(0x2D);

            //Timeout
            data.AddRange(ByteConv.EncodeU16(tm));

            data.Add(0x08);

            SingulationBytes sing = null;
            if (filter != null)
            {
                sing = MakeSingulationBytes(filter);
                data.Add((byte)(sing.Option | 0x40)); //use password instead of matching
            }
            else
            {
                if (pwd[0] == 0x00 && pwd[1] == 0x00 && pwd[2] == 0x00 && pwd[3] == 0x00)
                {
                    data.Add(0x40);
                    isPwd = false;
                }
                else data.Add(0x45);
            }

            data.Add(0x00);
            data.Add(0x00);

            if (isPwd == true)
                data.AddRange(pwd);

            if (filter != null)
                data.AddRange(sing.Mask);
            data.Add(bcont);
            data.AddRange(ByteConv.EncodeU16(payload));
            byte[] response = SendM5eCommand(data.ToArray(), tm);
            byte[] ReqPayload = new byte[2];
            // Length - 4 and Length - 3 are the last two argument bytes, read high byte first.
            Array.Copy(response, response.Length - 4, ReqPayload, 0, 2);
            return ((ushort)((ReqPayload[0] << 8) | ReqPayload[1]));
        }



        // ALIEN VENDOR SPECIFIC COMMAND FUNCTIONS BELOW

        /// <summary>
        /// Higgs3 block permalock
        /// </summary>
        /// <param name="tm">超时时间</param>
        /// <param name="bitmap">The tag’s bitmap which indicates the blocks to be locked or unlocked.</param>
        /// <param name="pwd">访问密码</param>
        /// <param name="type">0x00 read the lock state, 0x01 lock</param>
        public ushort ALIEN_Higgs3_BlockPermaLock(ushort tm, ushort bitmap, byte[] pwd, byte type)
        {
            // Fixed layout: option 0x01, two subcommand bytes, 0x45, the password, the type byte,
            // then zero offset and mask lengths; type 0x01 appends the 16-bit bitmap. For type
            // 0x00 the result is argument bytes 2 and 3 (frame 7 and 8), otherwise 0.
            List<byte> data = new List<byte>();

            //Header
            data.Add(0x2E);
            data.Add(0x01);//option
            data.Add(0xF4);//Alien Subcommand Code-1
            data.Add(0x00);//Alien Subcommand Code-2
            data.Add(0x45);
            data.Add(0x01);//access password length
            data.AddRange(pwd);
            data.Add(0x00);
            data.Add(type);
            data.Add(0x03);
            data.Add(0x00);//offset bit length

            data.Add(0x00);//offset byte length

            data.Add(0x00);//mask bit length

            data.Add(0x00);//mask byte length
            data.Add(0x01);

            if (type == 0x01)
            {
                data.AddRange(ByteConv.EncodeU16(bitmap));
            }
            byte[] response = SendM5eCommand(data.ToArray(), tm);
            if (type == 0x00)
            {
                return (ushort)((response[7] << 8) | response[8]);
            }
            return (0x00);
        }

        /// <summary>
        /// 锁住读功能。
        /// </summary>
        /// <param name="tm">超时时间</param>
        /// <param name="bitmap">The tag’s bitmap which indicates the blocks to be locked or unlocked.</param>
        /// <param name="pwd">访问密码</param>
        public void ALIEN_Higgs3_BlockReadLock(ushort tm, byte bitmap, byte[] pwd)
        {
            // Opcode 0x2D, timeout, option 0x05, subcommand 0x09, the password, then the bitmap
            // byte.
            List<byte> data = new List<byte>();

            //Header
            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));

            data.Add(0x05);//option
            data.Add(0x09);//Alien Subcommand Code

            data.AddRange(pwd);
            data.Add(bitmap);//0x00000001:0x00000200

            SendM5eCommand(data.ToArray(), tm);
        }



        /// <summary>
        /// 锁住读功能。
        /// </summary>
        /// <param name="tm">超时时间</param>
        /// <param name="bitmap">The tag’s bitmap which indicates the blocks to be locked or unlocked.</param>
        /// <param name="pwd">访问密码</param>
        /// <param name="filter">标签筛选条件</param>
        public void ALIEN_Higgs3_BlockReadLock(ushort tm, byte bitmap, byte[] pwd, TagFilter filter)
        {
            // Filtered form: option 5, then an option byte with 0x40 (combined with the filter's
            // option or alone), a zero byte, subcommand 0x09, the mask, the password and the
            // bitmap.
            List<byte> data = new List<byte>();

            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add(5);   //option field     
            // Begin Filter
            SingulationBytes sing = null;
            if (filter != null)
            {
                sing = MakeSingulationBytes(filter);
                data.Add((byte)(sing.Option | 0x40)); //use password instead of matching
            }
            else data.Add(0x40);
            data.Add((byte)0);//mem
            data.Add(0x9);//subcmd
            if (filter != null)
                data.AddRange(sing.Mask);
            data.AddRange(pwd);
            data.Add(bitmap);
            SendM5eCommand(data.ToArray(), tm);
        }

        // Nxp vendor specific command
        /// <summary>
        /// Ucode G2iLM/S11 specific commands EAS Alarm
        /// Presence of signaling information,PropertyByte Used to inform the reader
        /// Particular condition of the electronic signature, Reserve byte
        /// </summary>
        /// <param name="tm"></param>
        /// <param name="dr"></param>
        /// <param name="mc"></param>
        /// <param name="trex"></param>
        /// <returns></returns>
        public byte[] NXPEASAlarm(ushort tm, byte dr, byte mc, byte trex)
        {
            // Opcode 0x2D, timeout, option 0x02, subcommand 0x04, then the three caller bytes. The
            // result is the eight bytes just before the frame's CRC, Length - 10 through Length -
            // 3.
            List<byte> data = new List<byte>();

            //Header
            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            //option
            data.Add(0x02);
            //Subcommand code
            data.Add(0x04);
            //Presence of signaling information
            data.Add(dr);
            //PropertyByte Used to inform the reader of the particular condition
            data.Add(mc);
            //Reserve byte
            data.Add(trex);
            byte[] response = SendM5eCommand(data.ToArray(), tm);
            //retrieve the return packet
            byte[] EPC = new byte[8];
            Array.Copy(response, response.Length - 10, EPC, 0, 8);
            return EPC;
        }

        // Nxp vendor specific command
        /// <summary>
        /// Ucode G2iLM/S11 specific commands EAS Alarm in invert mode
        /// Presence of signaling information,PropertyByte Used to inform the reader
        /// Particular condition of the electronic signature, Reserve byte
        /// </summary>
        /// <param name="tm"></param>
        /// <param name="dr"></param>
        /// <param name="mc"></param>
        /// <param name="trex"></param>
        /// <returns></returns>
        public byte[] NXPEASAlarmEx(ushort tm, byte dr, byte mc, byte trex)
        {
            // Same as NXPEASAlarm, but 0x40 and a zero byte sit between the option and the
            // subcommand.
            List<byte> data = new List<byte>();

            //Header
            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            //option
            data.Add(0x02);
            //Use invert matching
            data.Add(0x40);
            data.Add(0);
            //Subcommand code
            data.Add(0x04);
            //Presence of signaling information
            data.Add(dr);
            //PropertyByte Used to inform the reader of the particular condition
            data.Add(mc);
            //Reserve byte
            data.Add(trex);
            byte[] response = SendM5eCommand(data.ToArray(), tm);

            //retrieve the return packet
            byte[] EPC = new byte[8];
            Array.Copy(response, response.Length - 10, EPC, 0, 8);
            return EPC;
        }

        //slr1200 firmware supports, multifilter for slr1200 inventory
        public void SetMultiFiters(List<Gen2.Gen2TagFilter> multifilters, ushort selflag)
        {
            // Subcode 76, the 16-bit select flag and the filter count. Each filter follows as a
            // length byte that counts itself, then bank, 32-bit address, bit length and all of its
            // data bytes; a filter with 4 data bytes has a 10-byte body and length byte 11.
            List<byte> fitdata = new List<byte>();
            fitdata.Add((byte)0xAA);
            fitdata.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            fitdata.Add((byte)0xAA);
            fitdata.Add((byte)76);

            fitdata.AddRange(ByteConv.EncodeU16(selflag));

            fitdata.Add((byte)multifilters.Count);
            foreach (Gen2.Gen2TagFilter fit in multifilters)
            {
                List<byte> fitdetail = new List<byte>();
                fitdetail.Add((byte)fit.FilterBank);
                fitdetail.AddRange(ByteConv.EncodeU32((UInt32)fit.FilterAddress));
                fitdetail.Add((byte)fit.FilterLength);
                int datalen = (fit.FilterLength % 8 == 0) ? (fit.FilterLength / 8) : ((fit.FilterLength / 8) + 1);
                fitdetail.AddRange(fit.FilterData);

                List<byte> fitdetaillen = new List<byte>();
                fitdetaillen.Add((byte)(fitdetail.Count + 1));
                fitdetaillen.AddRange(fitdetail);

                fitdata.AddRange(fitdetaillen);
            }

            fitdata.Add(AsyncGetSubcrc(fitdata, 11, fitdata.Count-11));
            fitdata.Add((byte)0xBB);

            SendM5eCommand(fitdata.ToArray(), SIMPLE_CMD_FIX_TIMEOUT);
        }

        // Sets EAS bit in the tag
        /// <summary>
        /// 改变Tag的EAS标志位
        /// </summary>
        /// <param name="tm"></param>
        /// <param name="isset"></param>
        /// <param name="pwd"></param>
        public void NXPChangeEAS(ushort tm, bool isset, byte[] pwd)
        {

            // Opcode 0x2D, timeout, option 0x02, subcommand 0x03, the password, then 0x01 to set
            // or 0x02 to reset.
            List<byte> data = new List<byte>();

            //Header
            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            //option
            data.Add(0x02);
            data.Add(0x03);
            data.AddRange(pwd);
            if (isset)
            {
                //set
                data.Add(0x01);
            }
            else
            {
                //reset
                data.Add(0x02);
            }

            SendM5eCommand(data.ToArray(), tm);
        }

        //Sets EAS bit in the tag, with a filter
        public void NXPChangeEAS(ushort tm, bool isset, byte[] pwd, TagFilter filter)
        {
            // Filtered form: an option byte with 0x40, a zero byte, subcommand 0x03, the mask, the
            // password and the set or reset byte.
            List<byte> data = new List<byte>();

            //Header
            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));

            data.Add(0x02);//option
            //Begin Filter
            SingulationBytes sing = null;
            if (filter != null)
            {
                sing = MakeSingulationBytes(filter);
                data.Add((byte)(sing.Option | 0x40)); //use password instead of matching
            }
            else data.Add(0x40);
            data.Add((byte)0);//mem
            data.Add(0x03);//subcmd
            if (filter != null)
                data.AddRange(sing.Mask);
            data.AddRange(pwd);
            if (isset)
            {
                data.Add(0x01);//set
            }
            else
            {
                data.Add(0x02);//reset
            }

            SendM5eCommand(data.ToArray(), tm);
        }

        public void NXPSetReadProtect(ushort tm, byte[] pwd)
        {
            // Opcode 0x2D, timeout, option 0x02, subcommand 0x01, then the password.
            List<byte> data = new List<byte>();

            //Header
            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            //option
            data.Add(0x02);
            data.Add(0x01);
            data.AddRange(pwd);

            SendM5eCommand(data.ToArray(), tm);
        }

        public void NXPSetReadProtect(ushort tm, byte[] pwd, TagFilter filter)
        {
            // Filtered form of subcommand 0x01: an option byte with 0x40, a zero byte, the
            // subcommand, the mask, then the password.
            List<byte> data = new List<byte>();

            // Header
            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));


            data.Add(0x02);//option

            // Begin Filter
            SingulationBytes sing = null;
            if (filter != null)
            {
                sing = MakeSingulationBytes(filter);
                data.Add((byte)(sing.Option | 0x40)); //use password instead of matching
            }
            else data.Add(0x40);
            data.Add((byte)0);//mem
            data.Add(0x01);//subcmd
            if (filter != null)
                data.AddRange(sing.Mask);
            data.AddRange(pwd);

            SendM5eCommand(data.ToArray(), tm);
        }

        public void NXPResetReadProtect(ushort tm, byte[] pwd)
        {
            // Same layout as NXPSetReadProtect with subcommand 0x02.
            List<byte> data = new List<byte>();

            //Header
            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            //option
            data.Add(0x02);
            //Subcommand code
            data.Add(0x02);
            data.AddRange(pwd);

            SendM5eCommand(data.ToArray(), tm);
        }

        //for ucodeg2ilm
        public void NXPResetReadProtect(ushort tm, byte[] pwd, TagFilter filter)
        {
            // Filtered form of subcommand 0x02, laid out like the filtered NXPSetReadProtect.
            List<byte> data = new List<byte>();

            // Header
            data.Add(0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));

            data.Add(0x02);//option

            // Begin Filter
            SingulationBytes sing = null;
            if (filter != null)
            {
                sing = MakeSingulationBytes(filter);
                data.Add((byte)(sing.Option | 0x40)); //use password instead of matching
            }
            else data.Add(0x40);
            data.Add((byte)0);//mem
            data.Add(0x02);//subcmd
            if (filter != null)
                data.AddRange(sing.Mask);
            data.AddRange(pwd);

            SendM5eCommand(data.ToArray(), tm);
        }

        #endregion
        #region epc1 tag operation
        public void setUserGPIO(byte GPIOnumber, byte GPIOvalue)
        {
            // Opcode 0x96, then the pin number and the value.
            byte[] data = new byte[3];
            data[0] = 0x96;
            data[1] = GPIOnumber;
            data[2] = GPIOvalue;
            byte[] rspdata = SendM5eCommand(data);
        }
        #endregion

        #region high level Info
        public HardwareInfo GetHardwareInfo()
        {
            // Any exception, a nonzero status included, returns an empty HardwareInfo instead of
            // propagating.
            byte[] commandHardwareInfo = new byte[] { 0x10, 0, 0};
            try
            {
                return ParseHardwareInfo(getDataFromM5eResponse(SendM5eCommand(commandHardwareInfo)));
            }
            catch (System.Exception)
            {
                return new HardwareInfo();
            }
        }

        protected HardwareInfo ParseHardwareInfo(byte[] rsp)
        {
            HardwareInfo hw = new HardwareInfo();

            // Entries start at argument offset 2 as tag, length, value, and unknown tags are
            // skipped by their length. For example 0x40, 3, 'A','B','C' sets SerialNumber to ABC.
            int offset = 2;
            while (offset < rsp.Length)
            {
                byte optionField = rsp[offset++];
                int optionLen = rsp[offset++];
                switch (optionField)
                {
                    case 0x10:
                        hw.PartNumber = ByteConv.ToAscii(rsp, offset, optionLen);
                        break;
                    case 0x20:
                        hw.AgileAssemblyRevision = ByteConv.ToAscii(rsp, offset, optionLen);
                        break;
                    case 0x40:
                        hw.SerialNumber = ByteConv.ToAscii(rsp, offset, optionLen);
                        break;
                }
                offset += optionLen;
            }
            return hw;
        }

        internal AntennaConfiguration GetAntennaConfiguration()//查询发射天线号和设置方式
        {
            // Opcode 0x61 with sub-option 0x01.
            byte[] antennaConfiguration = new byte[] { 0x61, 0x01 };
            byte[] rsp = SendM5eCommand(antennaConfiguration);
            AntennaConfiguration ac = new AntennaConfiguration();

            // Frame offsets: transmit port at 5, receive port at 6, then one byte per port set to
            // 1 when terminated; a length byte of 6 gives 4 ports.
            int offset = ARGS_RESPONSE_OFFSET;
            ac.pvtTxAntenna = rsp[offset++];
            ac.pvtRxAntenna = rsp[offset++];
            int numAnts = rsp[LENGTH_RESPONSE_OFFSET] - 2;
            ac.pvtPortTerminated = new bool[numAnts];
            for (int j = 0; j < numAnts; j++)
            {
                ac.pvtPortTerminated[j] = (1 == rsp[offset++]);
            }

            return ac;
        }

        public int[] GetConnectedLogAnts()
        {
            List<int> connectants = new List<int>();

            byte[] setting = new byte[] { 0x61, 0x05 };

            byte[] response = SendM5eCommand(setting);

            // Frame length minus 8 is one less than the argument count, and pairs of (antenna ID,
            // connected flag) start at frame offset 6, so 9 argument bytes give 4 pairs. Only
            // antennas whose flag is 1 are returned.
            for (int i = 0; i < (response.Length - 8) / 2; i++)
            {
                if (response[6 + (i * (2)) + 1] == 1)
                    connectants.Add((int)response[6 + (i * (2))]);
            }
            return connectants.ToArray();
        }

        public AntPower[] GetLogAntConf()
        {
            byte[] antsConf = new byte[] { 0x61, 0x03 };
            byte[] logconfsource = SendM5eCommand(antsConf);
            List<LanmeBex.AntPower> logconf = new List<LanmeBex.AntPower>();
            // Five bytes per antenna from frame offset 6: the ID, then read power and write power,
            // each high byte first; 11 argument bytes give 2 entries.
            for (int i = 0; i < (logconfsource.Length - 8) / 5; i++)
            {
                AntPower ap = new AntPower();
                ap.AntId = logconfsource[6 + (i * 5)];
                ap.ReadPower = (ushort)((logconfsource[6 + (i * 5) + 1] << 8) | logconfsource[6 + (i * 5) + 2]);
                ap.WritePower = (ushort)((logconfsource[6 + (i * 5) + 3] << 8) | logconfsource[6 + (i * 5) + 4]);
                logconf.Add(ap);
            }
            return logconf.ToArray();
        }

        public int[] GetConnectLogAnts()
        {
            byte[] connectAnts = new byte[] { 0x61, 0x05 };
            byte[] allConnectants = SendM5eCommand(connectAnts);

            List<int> retconants = new List<int>();
            // Same pair walk as GetConnectedLogAnts.
            for (int i = 0; i < (allConnectants.Length - 6 - 2) / 2; i++)
            {
                if (allConnectants[6 + (i * (2)) + 1] == 1)
                    retconants.Add((int)allConnectants[6 + (i * (2))]);
            }
            return retconants.ToArray();
        }
        /// <summary>
        /// get the  transmit power of the reader
        /// </summary>
        /// <returns>Max, Min and Cur powers</returns>
        public TxPowerInfo getReadTxPower()
        {
            // Option 1 asks for current, maximum and minimum power.
            return getReadTxPower((byte)1);
        }
        /// <summary>
        /// get the transmit power of the reader
        /// </summary>
        /// <param name="option">
        /// 0: 返回当前实际功率值
        /// 1: 返回用户设置/模块允许的功率范围和当前实际功率
        /// 2: 返回当前实际功率和用户设置功率
        /// 3: 返回用户设置/模块允许的功率范围和当前实际功率和用户设置功率
        /// </param>
        /// <returns></returns>
        public TxPowerInfo getReadTxPower(byte option)
        {
            byte[] data = new byte[] { 0x62, option };
            return ParseTxPowerInfo(getDataFromM5eResponse(SendM5eCommand(data)));
        }

        /// <summary>
        /// The first argument byte echoes the request option. 0 carries only the current value at
        /// 1-2, 1 adds the maximum at 3-4 and the minimum at 5-6, and any other echo throws
        /// MSG_FORMAT_ERROR.
        /// </summary>
        protected TxPowerInfo ParseTxPowerInfo(byte[] rsp)
        {
            TxPowerInfo pc = new TxPowerInfo();

            byte reqType = rsp[0];
            switch (reqType)
            {
                case 0:
                    pc.Cur = ByteConv.ToU16(rsp, 1);
                    break;
                case 1:
                    pc.Cur = ByteConv.ToU16(rsp, 1);
                    pc.Max = ByteConv.ToU16(rsp, 3);
                    pc.Min = ByteConv.ToU16(rsp, 5);
                    break;
                default:
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR); //unexpected format
            }
            return pc;
        }

        public byte[] getCurrentTagProtocol()
        {
            byte[] data = new byte[1];
            byte[] command = new byte[1];
            command[0] = 0x63;
            return getDataFromM5eResponse(SendM5eCommand(command));
        }

        /// <summary>
        /// get the  transmit power of the reader
        /// </summary>
        /// <returns>Max, Min and Cur powers</returns>
        public TxPowerInfo getWriteTxPower()
        {
            return getWriteTxPower((byte)1);
        }
        /// <summary>
        /// get the transmit power of the reader
        /// </summary>
        /// <param name="option">
        /// 0: 返回当前实际功率值
        /// 1: 返回用户设置/模块允许的功率范围和当前实际功率
        /// 2: 返回当前实际功率和用户设置功率
        /// 3: 返回用户设置/模块允许的功率范围和当前实际功率和用户设置功率
        /// </param>
        /// <returns></returns>
        public TxPowerInfo getWriteTxPower(byte option)
        {
            byte[] data = new byte[] { 0x64, option };
            return ParseTxPowerInfo(getDataFromM5eResponse(SendM5eCommand(data)));
        }

        public uint[] getFrequencyHopTable()
        {
            byte[] data = new byte[1];
            byte[] command = new byte[1];
            command[0] = 0x65;
            byte[] response = getDataFromM5eResponse(SendM5eCommand(command));
            List<uint> frequencys = new List<uint>();

            uint freq = 0;
            // The arguments are split into 32-bit values, high byte first; trailing bytes short of
            // four are ignored.
            for (int j = 0; j < (response.Length / (4)); j++)
            {
                freq = (((uint)response[(j * 4)]) << 24)
                    | ((uint)response[(j * 4) + 1] << 16)
                    | ((uint)response[(j * 4) + 2] << 8)
                    | ((uint)response[(j * 4) + 3]);
                frequencys.Add(freq);
            }

            return frequencys.ToArray();
        }

        public byte[] getUserGPIOInputs()
        {
            byte[] data = new byte[1];
            byte[] command = new byte[1];
            command[0] = 0x66;
            return getDataFromM5eResponse(SendM5eCommand(command));
        }

        public Region getCurrentRegion()
        {
            // The first argument byte is the region code; getHopFreMode reads the second byte of
            // the same reply, or returns 0 when only one byte came back.
            return ParseRegion(getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x67 }))[0]);
        }

        public int getHopFreMode()
        {
            byte[] rep = getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x67 }));
            if (rep.Length == 1)
                return 0;
            else return (int)(rep[1]);
        }

        /// <summary>
        /// Codes 9 and 11 map to KR and JP, matching the alternate codes setRegion sends for some
        /// module types; unlisted codes such as 21 throw MSG_FORMAT_ERROR.
        /// </summary>
        private Region ParseRegion(byte b)
        {
            switch (b)
            {
                case 1:
                    return Region.NA;
                case 2:
                    return Region.EU;
                case 3:
                    return Region.KR;
                case 4:
                    return Region.IN;
                case 5:
                    return Region.JP;
                case 6:
                    return Region.PRC;
                case 7:
                    return Region.EU2;
                case 8:
                    return Region.EU3;
                case 0xFF:
                    return Region.OPEN;
                case 10:
                    return Region.PRC2;
                //日本频段
                case 9:
                    return Region.KR;
                case 11:
                    return Region.JP;
                case 12:
                    return Region.CE_HIGH;
                case 13:
                    return Region.HK;
                case 14:
                    return Region.TAIWAN;
                case 15:
                    return Region.MALAYSIA;
                case 16:
                    return Region.SOUTH_AFRICA;
                case 17:
                    return Region.BRAZIL;
                case 18:
                    return Region.THAILAND;
                case 19:
                    return Region.SINGAPORE;
                case 20:
                    return Region.AUSTRALIA;
                case 22:
                    return Region.URUGUAY;
                case 23:
                    return Region.VIETNAM;
                case 24:
                    return Region.ISRAEL;
                case 25:
                    return Region.PHILIPPINES;
                case 26:
                    return Region.INDONESIA;
                case 27:
                    return Region.NEW_ZEALAND;
                case 28:
                    return Region.PERU;
                case 29:
                    return Region.RUSSIA;
                case 30:
                    return Region.CE_LOW_HIGH;
                case 31:
                    return Region.JP2;
                case 32:
                    return Region.JP3;
            }
            throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);//const data not correct
        }

        private Region[] ParseRegions(byte[] bs)
        {
            Region[] regs = new Region[bs.Length];
            for (int i = 0; i < bs.Length; i++)
            {
                regs[i] = ParseRegion(bs[i]);
            }
            return regs;
        }

        public byte[] getUserMode()
        {
            byte[] data = new byte[1];
            byte[] command = new byte[1];
            command[0] = 0x69;
            return getDataFromM5eResponse(SendM5eCommand(command));
        }

        public byte[] getPowerMode()
        {
            byte[] data = new byte[1];
            byte[] command = new byte[1];
            command[0] = 0x68;
            return getDataFromM5eResponse(SendM5eCommand(command));
        }

        /// <summary>
        /// Opcode 0x6B, sub-option 0x05, parameter 0x00; the value is argument byte 2.
        /// </summary>
        public byte getGen2Session()//gen2 session
        {
            return (getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x6B, 0x05, 0x00 })))[2];
        }

        /// <summary>
        /// Same query with parameter 0xA1, the one that setQueryConmand writes.
        /// </summary>
        public byte getQueryConmand()//gen2 Q
        {
            return (getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x6B, 0x05, 0xA1 })))[2];
        }
        public byte[] getCurrentTemperature(byte vaule)
        {
            // A zero argument sends the bare opcode 0x72; any other value is sent as a second
            // byte.
            byte[] data = new byte[vaule == 0 ? 1 : 2];
            data[0] = 0x72;
            if (vaule != 0)
                data[1] = vaule;
            return getDataFromM5eResponse(SendM5eCommand(data));
        }
        /// <summary>
        /// Sends the same 0x10 0 0 request as GetHardwareInfo and formats the first 12 argument
        /// bytes in one of three ways.
        /// </summary>
        public string getReaderDetails()
        {
            byte[] data = new byte[3];
            data[0] = 0x10;
            data[1] = 0x00;
            data[2] = 0x00;

            byte[] pvtArray = getDataFromM5eResponse(SendM5eCommand(data));
            // When bytes 0-2, 4 and 5 are zero and byte 3 is 0x10, 0x30, 0x40 or 0x84, the result
            // is the hex of bytes 3, 6, 7, 10 and 11.
            if (0 == pvtArray[0] && 0 == pvtArray[1] &&
                     0 == pvtArray[2] && 0 == pvtArray[4] &&
                     0 == pvtArray[5] &&
                     (pvtArray[3] == 0x10
                     || pvtArray[3] == 0x30
                     || pvtArray[3] == 0x40
                     || pvtArray[3] == 0x84)
            )
            {
                return (pvtArray[3].ToString("X2") + pvtArray[6].ToString("X2") + pvtArray[7].ToString("X2") +
                        pvtArray[10].ToString("X2") + pvtArray[11].ToString("X2"));
            }
            else
            {
                string Details = "";
                // Otherwise bytes 0-7 are read as decimal digits of year, month and day. A valid
                // calendar date makes the result the decimal values of bytes 2-11; if DateTime
                // rejects them, for example bytes 4 and 5 being 1 and 3 (month 13), the result is
                // the hex of bytes 0-11.
                int century = pvtArray[0] * 10 + pvtArray[1];
                int yearOfCentury = pvtArray[2] * 10 + pvtArray[3];
                int year = century * 100 + yearOfCentury;
                int month = pvtArray[4] * 10 + pvtArray[5];
                int day = pvtArray[6] * 10 + pvtArray[7];
                try
                {
                    DateTime time = new DateTime(year, month, day);
                    for (int i = 2; i < 12; i++)
                    {
                        Details += pvtArray[i].ToString("");
                    }
                    return Details;
                }
                catch
                {
                    for (int i = 0; i < 12; i++)
                    {
                        Details += pvtArray[i].ToString("X2");
                    }
                    return Details;
                }
            }
        }
        #endregion

        #region NXPU8Search
        /// <summary>
        /// Sends an NXP U8 inventory request and converts the returned packet into TagReadData.
        /// Returns null when the module reports an error or no matching record.
        /// </summary>
        public LanmeBex.TagReadData NXPU8(int _time, string epcTxt, string EPCBox, string TidBox, string UserBox, string RangeBox, TagFilter target, uint accessPassword)
        {
            // Builds a subframe from the marker, the bytes of EncodeU16(0xAA5A) and a zero. It
            // adds payload length 7, the scan time, search mode 0, antenna 1 and two bytes packed
            // from sixteen binary digits, then the usual option, password and mask fields.
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech")); 
            data.AddRange(LanmeBex.ByteConv.EncodeU16(0xAA5A));
            data.Add((byte)0);

            data.Add((byte)7);//payload length
            data.AddRange(ByteConv.EncodeU16((ushort)_time)); //scan time
            // epcTxt must be exactly five characters; anything else throws before the request is
            // sent.
            if (epcTxt.Length != 5)
            {
                //Invalid data length.
                throw new OpFaidedException(Reader_ErrCode.Invalid_func_param, "EPC输入框内容长度必须是5");
            }
            data.Add((byte)0); //Searchmode
            data.Add((byte)1); //antenna

            //add payload
            byte[] CompData = new byte[16];
            // Positions 0-4 are zero, 5 comes from EPCBox, 6-10 from epcTxt, 11-12 from TidBox, 13
            // from UserBox and 14-15 from RangeBox, each a single decimal digit.
            for (int i = 0; i < 5; i++)
            {
                CompData[i] = 0;
            }
            CompData[5] = (byte)System.Convert.ToInt32(EPCBox);

            for (int i = 0; i < epcTxt.Length; i++)
            {
                CompData[i + 6] = (byte)System.Convert.ToInt32(epcTxt.Substring(i, 1));
            }
            CompData[11] = (byte)System.Convert.ToInt32(TidBox.Substring(0, 1));
            CompData[12] = (byte)System.Convert.ToInt32(TidBox.Substring(1, 1));
            CompData[13] = (byte)System.Convert.ToInt32(UserBox.Substring(0, 1));
            CompData[14] = (byte)System.Convert.ToInt32(RangeBox.Substring(0, 1));
            CompData[15] = (byte)System.Convert.ToInt32(RangeBox.Substring(1, 1));

            //字符转成数组
            string MaskValueStr = "";
            for (int i = 0; i < CompData.Length; i++)
            {
                MaskValueStr += CompData[i].ToString();
            }

            // The sixteen digits are read as two 8-bit binary strings, so each must be 0 or 1.
            // EPCBox 1, epcTxt 10101, TidBox 10, UserBox 1 and RangeBox 01 give 0000011010110101,
            // which becomes 0x06 and 0xB5; a digit of 2 or more makes Convert.ToByte throw.
            byte[] temp = new byte[2];
            for (int i = 0; i < 2; i++)
            {
                string st = MaskValueStr.Substring(i * 8, 8);
                temp[i] = System.Convert.ToByte(st, 2);
            }
            data.Add(temp[0]);
            data.Add(temp[1]);

            //Singulation
            SingulationBytes sing = MakeSingulationBytes(target);
            if (sing != null)
            {
                data.Add(sing.Option);
            }
            else
            {
                if (accessPassword == 0)
                    data.Add(0x00);
                else data.Add(0x05);
            }
            if (sing != null)
            {
                data.AddRange(ByteConv.EncodeU32(accessPassword));
                data.AddRange(sing.Mask);
            }
            else
            {
                if (accessPassword != 0)
                {
                    data.AddRange(ByteConv.EncodeU32(accessPassword));
                }
            }

            //sub crc calulate
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
            data.Add((byte)0xBB);

            byte[] response = SendM5eCommand(data.ToArray(), 1000);

            if (response[0] != 0xFF)
                Console.WriteLine("NO FF");

            // Tag fields are read only after a zero status at frame bytes 3-4 and a record ID of 7
            // at bytes 17-18.
            int status = ((response[3] << 8) | response[4]);
            if (0 != status)
            {
                return null;
            }

            int ID = ((response[17] << 8) | response[18]);
            if (7 != ID)
            {
                return null;
            }
            //Tag data    
            TagReadData pvtTagRecord = new TagReadData();
            // Tag fields: RSSI at 19, 24-bit frequency at 20-22, 12-bit phase at 23-24, and at 25
            // a byte length covering PC, ID and CRC. The PC is at 26-27 and the ID starts at 28,
            // so a length of 16 gives a 12-byte ID.
            pvtTagRecord.pvtLqi = (sbyte)response[19];
            pvtTagRecord.pvtFrequency = response[20] << 16;
            pvtTagRecord.pvtFrequency |= response[21] << 8;
            pvtTagRecord.pvtFrequency |= response[22];
            pvtTagRecord.pvtPhase = ((response[23] & 0x0f) << 8) | response[24];
            byte[] idBuf = new byte[response[25] - 4];
            pvtTagRecord.pvtPC = (ushort)((response[26]<<8)|response[27]);
            Array.Copy(response, 28, idBuf, 0, idBuf.Length);
            pvtTagRecord.pvtTagData = new TagData(idBuf);

            return pvtTagRecord;
        }
        #endregion
        #region get target
        /// <summary>
        /// Opcode 0x9A with a 16-bit option word.
        /// </summary>
        public void setReaderConfiguration(ushort option)
        {
            byte[] data = new byte[3];
            data[0] = 0x9A;
            ByteConv.FromU16(data, 1, option);
            byte[] rspdata = SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x6A with sub-option 0x01 and the key; the value is argument byte 2 (frame offset
        /// 7).
        /// </summary>
        public byte getReaderConfiguration(byte key)
        {
            byte[] data = new byte[3];
            data[0] = 0x6A;
            data[1] = 0x01;
            data[2] = key;
            byte[] rspdata = SendM5eCommand(data);
            return rspdata[7];
        }

        /// <summary>
        /// Opcode 0x65 with sub-option 0x02; the value is a 32-bit integer at frame bytes 6-9, high
        /// byte first.
        /// </summary>
        public int getRfHopAntTime()
        {
            byte[] data = new byte[2];
            data[0] = 0x65;
            data[1] = 0x02;
            byte[] rspdata = SendM5eCommand(data);
            return ((rspdata[6] << 24) | (rspdata[7] << 16) | (rspdata[8] << 8) | rspdata[9]);
        }

        /// <summary>
        /// Same as getRfHopAntTime with sub-option 0x01.
        /// </summary>
        public int getRfHopAntTime01()
        {
            byte[] data = new byte[2];
            data[0] = 0x65;
            data[1] = 0x01;
            byte[] rspdata = SendM5eCommand(data);
            return ((rspdata[6] << 24) | (rspdata[7] << 16) | (rspdata[8] << 8) | rspdata[9]);
        }

        /// <summary>
        /// Opcode 0x95 with sub-option 0x02 and the value high byte first, the form getRfHopAntTime
        /// reads back.
        /// </summary>
        public void setRfHopAntTime(int tm)
        {
            byte[] data = new byte[6];
            data[0] = 0x95;
            data[1] = 0x02;
            data[2] = (byte)((tm >> 24) & 0xFF);
            data[3] = (byte)((tm >> 16) & 0xFF);
            data[4] = (byte)((tm >> 8) & 0xFF);
            data[5] = (byte)(tm & 0xFF);
            SendM5eCommand(data);
        }

        /// <summary>
        /// Same as setRfHopAntTime with sub-option 0x01.
        /// </summary>
        public void setRfHopAntTime01(int tm)
        {
            byte[] data = new byte[6];
            data[0] = 0x95;
            data[1] = 0x01;
            data[2] = (byte)((tm >> 24) & 0xFF);
            data[3] = (byte)((tm >> 16) & 0xFF);
            data[4] = (byte)((tm >> 8) & 0xFF);
            data[5] = (byte)(tm & 0xFF);
            SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x9A with sub-option 0x01, then the key and the value.
        /// </summary>
        public void setReaderConfiguration(byte key, byte val)
        {
            byte[] data = new byte[4];
            data[0] = 0x9A;
            data[1] = 0x01;
            data[2] = key;
            data[3] = val;
            SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x9B, sub-option 0x05, parameter 0xA1; getQueryConmand reads it back.
        /// </summary>
        public void setQueryConmand(byte value)
        {
            SendM5eCommand(new byte[] { 0x9B, 0x05, 0xA1, value });
        }

        /// <summary>
        /// Same parameter path as setQueryConmand with parameter 0x00, which getGen2Session reads
        /// back.
        /// </summary>
        public void setGen2Session(byte value)
        {
            SendM5eCommand(new byte[] { 0x9B, 0x05, 0x00, value });
        }
        /// <summary>
        /// Subcode 91 with 0x01, the enable byte, the threshold as its two's-complement byte (-60
        /// becomes 0xC4) and a zero; getRssiSingulation reads the values back.
        /// </summary>
        public void setRssiSingulation(byte isa, sbyte value)
        {            
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)91);

            data.Add(0x01);      
            data.Add(isa);           
            data.Add((byte)value);
            data.Add(0x00);

            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            SendM5eCommand(data.ToArray());

        }

        /// <summary>
        /// Opcode 0x95 with sub-option 0x11 and two 16-bit values.
        /// </summary>
        public void setDutyRatio(ushort value1, ushort value2)
        {
            List<byte> data = new List<byte>();
            data.Add(0x95);
            data.Add(0x11);
      
            data.AddRange(ByteConv.EncodeU16(value1));
            data.AddRange(ByteConv.EncodeU16(value2));

            SendM5eCommand(data);

        }

        /// <summary>
        /// Values whose high byte is 0xFF send only their low byte, and others send both bytes:
        /// 0xFF03 sends 0x03 and 0x0103 sends 0x01 0x03. getGen2Mvalue reverses this by frame
        /// length.
        /// </summary>
        public void setGen2Mvalue(int val)
        {

            Gen2.Gen2Modes gd = (Gen2.Gen2Modes)(ushort)val;
            ushort val_ = (ushort)gd;
            byte[] data = null;

            if (((byte)((val_ >> 8) & 0xFF)) == 0xFF)
                data = new byte[] { 0x9B, 0x05, 0x02, (byte)((val_ >> 0) & 0xFF) };
            else
                data = new byte[] { 0x9B, 0x05, 0x02, (byte)((val_ >> 8) & 0xFF), (byte)((val_ >> 0) & 0xFF) };
            SendM5eCommand(data);
        }

        /// <summary>
        /// A 10-byte frame carries one value byte, read back as 0xFF00 | that byte; an 11-byte
        /// frame carries two bytes, high byte first.
        /// </summary>
        public int getGen2Mvalue()
        {
            byte[] data = SendM5eCommand(new byte[] { 0x6B, 0x05, 0x02 });
            int val = (int)data[7];
            if (data.Length == 10)
                val = 0xFF00 | (int)data[7];
            else if (data.Length == 11)
                val = (int)data[7] << 8 | (int)data[8];
            return val;
        }

        /// <summary>
        /// Subcode 92 with 0, 1, 1, then 0xAA to enable or 0x00 to disable; SendM5eCommand checks
        /// the reply, and the method returns 0.
        /// </summary>
        public object setGen2xChipId(bool isEnabled)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)92);
            data.Add((byte)0);
            data.Add((byte)1);
            data.Add(1);
            if (isEnabled)
                data.Add((byte)0xAA);
            else
                data.Add((byte)0x00);
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            return 0;
        }
        /// <summary>
        /// Same subcode with 0 where the set flag goes; frame byte 20 equal to 0xAA means enabled.
        /// </summary>
        public bool getGen2xChipId()
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)92);
            data.Add((byte)0);
            data.Add((byte)1);
            data.Add(0);
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            return (rsp[20] == 0xAA);
        }
        /// <summary>
        /// Subcode 0x40 0xB2 with length 1 and 0xAA or 0x00; returns 0 once the reply passes the
        /// checks.
        /// </summary>
        public object SetIsAntennaSequenceEnabled(bool isEnabled)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)0x40);
            data.Add((byte)0xB2);
            data.Add((byte)1);
            if (isEnabled)
                data.Add((byte)0xAA);
            else
                data.Add((byte)0x00);
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            return 0;
        }
        /// <summary>
        /// Query form of the same subcode with two zero bytes; frame byte 20 equal to 0xAA means
        /// enabled.
        /// </summary>
        public bool GetIsAntennaSequenceEnabled()
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)0x40);
            data.Add((byte)0xB2);
            data.Add((byte)0);
            data.Add((byte)0);
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            return (rsp[20] == 0xAA);
        }

        /// <summary>
        /// Subcode 0x40 with 179, length 1, a byte 1, then 0xAA or 0x00; returns whether frame byte
        /// 20 is 0xAA.
        /// </summary>
        public object SetBoost(bool isEnabled)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)0x40);
            data.Add((byte)179);
            data.Add((byte)1);
            data.Add(1);
            if (isEnabled)
                data.Add((byte)0xAA);
            else
                data.Add((byte)0x00);
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            return (rsp[20] == 0xAA);
        }
        /// <summary>
        /// Same subcode as SetBoost, but without the byte 1 before the flag.
        /// </summary>
        public object SetModuleSaveBoost(bool isEnabled)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)0x40);
            data.Add((byte)179);
            data.Add((byte)1);
            if (isEnabled)
                data.Add((byte)0xAA);
            else
                data.Add((byte)0x00);
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            return (rsp[20] == 0xAA);
        }
        /// <summary>
        /// Query with two zero bytes; GetModuleSaveBoost sends only one.
        /// </summary>
        public bool GetBoost()
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)0x40);
            data.Add((byte)179);
            data.Add((byte)0);
            data.Add((byte)0);
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            return (rsp[20] == 0xAA);
        }
        public bool GetModuleSaveBoost()
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)0x40);
            data.Add((byte)179);
            data.Add((byte)0x00);
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            return (rsp[20] == 0xAA);
        }

        /// <summary>
        /// Subcode 0x40 with 180. A positive value sends 0xAA and the 16-bit value, and zero sends
        /// three zero bytes.
        /// </summary>
        public object SetForeignMaxPower(ushort value)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)0x40);
            data.Add((byte)180);
            data.Add((byte)1);
            if (value > 0)
            {
                data.Add((byte)0xAA);
                data.AddRange(ByteConv.EncodeU16(value));
            }
            else
            {
                data.Add((byte)0x00);
                data.Add((byte)0x00);
                data.Add((byte)0x00);
            }
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            return 0;
        }

        /// <summary>
        /// Returns frame bytes 19-22 when byte 17 echoes 180, otherwise four zero bytes.
        /// </summary>
        public byte[] GetForeignMaxPower()
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)0x40);
            data.Add((byte)180);

            data.Add((byte)0);//length
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray());
            byte[] pwd = new byte[4];
            if (rsp[17] == 0xB4)
            {
                Array.Copy(rsp, 19, pwd, 0, 4);
            }
            return pwd;
        }

        /// <summary>
        /// The enable flag is frame byte 18 and the signed threshold is byte 19.
        /// </summary>
        public TagRssiFilter getRssiSingulation()
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)91);

            data.Add(0);//length

            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data);

            LanmeBex.TagRssiFilter f = new LanmeBex.TagRssiFilter();
            f.enabled = rsp[18];
            f.value = (sbyte)rsp[19];
            return f;
        }

        /// <summary>
        /// Subcode 0x40 0xB5 with length 1 and the type byte; returns 0 once the reply passes the
        /// checks.
        /// </summary>
        public int setOPENType(int type)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add(0x40);
            data.Add(0xB5);
            data.Add((byte)1);
            data.Add((byte)type);
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);
            byte[] rsp = SendM5eCommand(data);

            return 0;
        }

        /// <summary>
        /// Returns frame byte 19 when byte 17 echoes 0xB5, otherwise 0.
        /// </summary>
        public int getOPENType()
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add(0x40);
            data.Add(0xB5);
            data.Add(0x00); //length
            data.Add(AsyncGetSubcrc(data, 11, data.Count-11));
            data.Add((byte)0xBB);

            byte[] rsp = SendM5eCommand(data);
            int type = 0;
            if (rsp[17] == 0xB5)
            {
                type = rsp[19];
            }
            return type;
        }

        /// <summary>
        /// A 10-byte frame with a zero value byte reads as -1, the dynamic setting that
        /// setGen2QValue writes; otherwise bytes 7 and 8 form the value, high byte first.
        /// </summary>
        public int getGen2QValue()
        {
            byte[] data = SendM5eCommand(new byte[] { 0x6B, 0x05, 0x12 });
            if ((data[7] == 0x00) && (data.Length == 10))//firmware 1.2.8
                return -1;
            else return (int)data[7] << 8 | (int)data[8];
        }

        /// <summary>
        /// Opcode 0x6C 0x00 with the wanted flags. From argument offset 2 the reply is read as
        /// blocks: a flag byte, a length or count byte, then data.
        /// </summary>
        public LanmeBex.ReaderStatistics CmdGetReaderStatistics(ReaderStatisticsFlag statsFlag)
        {
            List<byte> data = new List<byte>();
            data.Add(0x6C);
            data.Add(0x00);
            data.Add((byte)statsFlag);
            byte[] response;
            response = getDataFromM5eResponse(SendM5eCommand(data));

            LanmeBex.ReaderStatistics pvtStats = new LanmeBex.ReaderStatistics();

            int rdOffset = 2;
            int numPorts = 0;
            List<uint> portRfOnTimes = new List<uint>();
            List<byte> noiseFloors = new List<byte>();
            List<byte> noiseFloorTxOns = new List<byte>();
            while (rdOffset < response.Length - 2)
            {
                // Flags are tested in the order RF on time, noise floor, noise floor with
                // transmitter on; a block with none of these bits ends the loop.
                if ((response[rdOffset] & (int)ReaderStatisticsFlag.RF_ON_TIME) != 0)
                {
                    rdOffset++;
                    // This length byte counts bytes at four per port, so 8 gives two 32-bit
                    // values.
                    numPorts = (response[rdOffset++] / 4); // each Rf on time is an uint
                    for (int i = 0; i < numPorts; i++)
                    {
                        portRfOnTimes.Add(ByteConv.ToU32(response, rdOffset));
                        rdOffset += 4;
                    }
                    pvtStats.rfOnTime = portRfOnTimes.ToArray();
                    pvtStats.numPorts = numPorts;
                }
                else if ((response[rdOffset] & (int)ReaderStatisticsFlag.NOISE_FLOOR) != 0)
                {
                    rdOffset++;
                    // Here the byte is the port count itself, one byte per port.
                    numPorts = response[rdOffset++];
                    for (int i = 0; i < numPorts; i++)
                    {
                        noiseFloors.Add(response[rdOffset++]);
                    }
                    pvtStats.noiseFloor = noiseFloors.ToArray();
                    pvtStats.numPorts = numPorts;
                }
                else if ((response[rdOffset] & (int)ReaderStatisticsFlag.NOISE_FLOOR_TX_ON) != 0)
                {
                    rdOffset++;
                    numPorts = response[rdOffset++];
                    for (int i = 0; i < numPorts; i++)
                    {
                        noiseFloorTxOns.Add(response[rdOffset++]);
                    }
                    pvtStats.noiseFloorTxOn = noiseFloorTxOns.ToArray();
                    pvtStats.numPorts = numPorts;
                }
                else
                    break;
            }
            return pvtStats;
        }
        #endregion
        #region Gen2 Settings
        /// <summary>
        /// Retrieve the current Gen2 Target value, that is, retrieve the state of the 
        /// inventory search flags for Gen2. Return {A, B, AB, BA}.
        /// </summary>
        /// <returns>{A, B, AB, BA}</returns>
        public Gen2.Target getGen2Target()
        {
            byte[] getReq = new byte[] 
            { 
                0x6B, 
                0x05,
                0x01
            };

            byte[] response = SendM5eCommand(getReq);

            // Frame bytes 7 and 8 are the toggle flag, then the value. Toggle 1 gives A for 0 and
            // B otherwise; toggle 0 gives AB for 0 and BA otherwise.
            if (response[7] == 0x01)//Toggle
            {
                if (response[8] == 0x00)
                    return Gen2.Target.A;
                else return Gen2.Target.B;
            }
            else //Not Toggle
            {
                if (response[8] == 0x00)//AB
                    return Gen2.Target.AB;
                else return Gen2.Target.BA;
            }
        }

        /// <summary>
        /// Set the Gen2 Target value, that is, set the inventory search flags for 
        /// Gen2, to a specific value: {A, B, AB, or BA}.
        /// </summary>
        /// <param name="tt">{A, B, AB, BA}</param>
        public void setGen2Target(Gen2.Target tt)
        {
            // Encodes the target as the same toggle and value pair that getGen2Target decodes.
            byte[] setReq = new byte[5];
            setReq[0] = 0x9B;
            setReq[1] = 0x05;
            setReq[2] = 0x01;

            if ((tt == Gen2.Target.A) || (tt == Gen2.Target.B))
            {
                setReq[3] = 0x01;//toggle
                if (tt == Gen2.Target.A)
                    setReq[4] = 0x00;
                else setReq[4] = 0x01;
            }
            else
            {
                setReq[3] = 0x00;//not toggle
                if (tt == Gen2.Target.AB)
                    setReq[4] = 0x00;
                else setReq[4] = 0x01;
            }

            SendM5eCommand(setReq);
        }

        /// <summary>
        /// Set the system's Gen2 Q setting. Gen2 protocol specification. Send -1 to set
        /// Q value for dynamic adjustment.
        /// </summary>
        /// <param name="val_">-1 for dynamically adjsut Q. 0-15 for fixed Q value</param>
        public void setGen2QValue(int val_)
        {
            // -1 sends a single 0x00, which getGen2QValue reads back as -1; other values go as two
            // bytes, high byte first, so 4 becomes 0x00 0x04.
            List<byte> data = new List<byte> { 0x9B, 0x05, 0x12 };
            if (val_ == -1) //Firmware 1.2.8 FIX
            {
                data.Add(0x00);
                SendM5eCommand(data);
            }
            else
            {
                ushort val = (ushort)val_;
                data.Add((byte)(val >> 8));
                data.Add((byte)(val & 0xFF));
                SendM5eCommand(data);
            }
        }
        #endregion
        //for carrier testing
        public void setOperatingFrequency(uint frequency)
        {
            // Opcode 0xC1 with a 32-bit frequency.
            byte[] data = new byte[5];
            data[0] = 0xc1;
            ByteConv.FromU32(data, 1, frequency);
            byte[] rspdata = SendM5eCommand(data);

        }
        public void transmitCWSignal()
        {
            // Opcode 0xC3 with 0x01; turnCWOff sends 0x00 and turnPRBSOn sends 0x02.
            byte[] data = new byte[2];
            data[0] = 0xc3;
            data[1] = 0x01;
            byte[] rspdata = SendM5eCommand(data);
        }

        //for carrier testing
        public void slr_transmitCWSignal(int onoff, int phyant, int pwr, int frequency)
        {
            // A nonzero onoff first sends two setup subframes, then the 0x31 switch frame: subcode
            // 4 with 12 for antenna and power, and subcode 0x27 with a zero word and the
            // frequency. Zero sends only the switch frame. data is cleared between frames, so each
            // starts empty.
            List<byte> data = new List<byte>();
            if (onoff != 0)
            {
                data.Add((byte)0xAA);
                data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));           
                data.Add((byte)0xAA);
                data.Add((byte)4);
                data.Add((byte)12);
                data.AddRange(ByteConv.EncodeU32((uint)phyant));
                data.AddRange(ByteConv.EncodeU32((uint)pwr));
                data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
                data.Add((byte)0xBB);
                SendM5eCommand(data.ToArray(),SIMPLE_CMD_FIX_TIMEOUT);
                data.Clear();
                data.Add((byte)0xAA);
                data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));            
                data.Add((byte)0xAA);
                data.Add((byte)0x27);
                data.AddRange(ByteConv.EncodeU32((uint)0));
                data.AddRange(ByteConv.EncodeU32((uint)frequency));

                data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
                data.Add((byte)0xBB);
                SendM5eCommand(data.ToArray(), SIMPLE_CMD_FIX_TIMEOUT);

                data.Clear();
            }       
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)0x31);
            data.Add((byte)(onoff));
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
            data.Add((byte)0xBB);

            SendM5eCommand(data.ToArray(),SIMPLE_CMD_FIX_TIMEOUT);
        }

        /// <summary>
        /// Sends subcode 4 with 0xE7 and fixed arguments, prints the reply to the console, and
        /// returns a name from frame bytes 17-48. The frame must be at least 49 bytes with zero
        /// status. An all-zero name, a non-printable byte before the first zero, or an empty result
        /// gives an empty string.
        /// </summary>
        public string ChipInformation()
        {

            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(Encoding.ASCII.GetBytes("Moduletech"));
            data.Add((byte)0xAA);
            data.Add((byte)4);
            data.Add((byte)0xE7);
            data.Add((byte)0);
            data.Add((byte)0);
            data.Add((byte)0);
            data.Add((byte)0x23);
            data.Add((byte)0);
            data.Add((byte)0);
            data.Add((byte)0);
            data.Add((byte)0);
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
            data.Add(0xBB);
            byte[] rsp = SendM5eCommand(data.ToArray(),SIMPLE_CMD_FIX_TIMEOUT);

            for (int i = 0; i < rsp.Length;i++)
            {
                Console.Write(rsp[i].ToString("X2")+" ");
            }

            if (rsp != null && rsp.Length >= 49
                && rsp[0] == 0xFF && rsp[3] == 0x00 && rsp[4] == 0x00)
            {
                byte[] name = new byte[32];
                Array.Copy(rsp, 17, name, 0, 32);

                bool isEmpty = true;
                for (int i = 0; i < name.Length; i++)
                {
                    if (name[i] != 0)
                    {
                        isEmpty = false;
                        break;
                    }
                }

                if (isEmpty)
                    return "";

                //Find the effective length
                int nLength = name.Length;
                // The name ends at the first zero byte; any byte outside 32 to 126 before it
                // rejects the whole name.
                for (int i = 0; i < name.Length; i++)
                {
                    byte b = name[i];
                    if (b == 0)
                    {
                        nLength = i;
                        break;
                    }
                    if (b < 32 || b > 126)//Not a visible ascii char
                    {
                        return "";
                    }
                }

                //Remove the end whitespaces
                while (nLength > 0 && name[nLength - 1] == 0)
                    nLength--;

                if (nLength == 0)
                    return "";
                else
                    return System.Text.Encoding.ASCII.GetString(name, 0, nLength).TrimEnd();
            }
            return "";
        }

        /// <summary>
        /// Sends the same frame as the fixed-frequency step of slr_transmitCWSignal.
        /// </summary>
        public void FixedFrequency(int frequency)
        {
            List<byte> data = new List<byte>();
            data.Clear();
           
            data.Add((byte)0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech")); 
            data.Add((byte)0xAA);
            data.Add((byte)0x27);
            data.AddRange(ByteConv.EncodeU32((uint)0));
            data.AddRange(ByteConv.EncodeU32((uint)frequency));

            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
            data.Add((byte)0xBB);
            SendM5eCommand(data.ToArray(),SIMPLE_CMD_FIX_TIMEOUT);
        }

        public void turnCWOff()
        {
            byte[] data = new byte[2];
            data[0] = 0xc3;
            data[1] = 0x00;
            byte[] rspdata = SendM5eCommand(data);
        }

        /// <summary>
        /// Request operational random data stream.Pseudo Random Bit Sequence Generator.
        /// </summary>
        /// <param name="timeout">time out</param>
        public void turnPRBSOn(ushort timeout)
        {
            // Opcode 0xC3 with sub-option 0x02 and the 16-bit timeout, which also lengthens the
            // reply read.
            byte[] data = new byte[4];
            data[0] = 0xc3;
            data[1] = 0x02;
            ByteConv.FromU16(data, 2, timeout);
            byte[] rspdata = SendM5eCommand(data, timeout);
        }

        /// <summary>
        /// Sends a raw command to the module and returns the data field of its response.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] EncryptData(byte[] data)
        {
            // data[0] is sent as the opcode and the rest as arguments; only the reply's argument
            // bytes are returned.
            return getDataFromM5eResponse(SendM5eCommand(data));
        }

        #region protocol
        /// <summary>
        /// Return a correctly formatted M5e message, given contents. Adds
        /// the required CRC addition to all requests.
        /// </summary>
        /// <param name="data">Data bytes to be sent to module.</param>
        /// <returns>A correctly fraught M5e request CRC and all.</returns>
        internal static byte[] buildM5eMessage(byte[] data)
        {
            // The frame is 0xFF, data.Length - 1 (the count after the opcode), the data, then the
            // CRC; a one-byte request 0x03 becomes FF 00 03 followed by two CRC bytes.
            byte[] req = new byte[2 + data.Length + 2];
            req[0] = (byte) 255; /* SerialTransportM5e.SOH */
            req[1] = (byte)(data.Length - 1);
            Array.Copy(data, 0, req, 2 , data.Length);
            Array.Copy(calcCRC(req), 0, req, data.Length + 2, 2);
            return req;
        }

        private byte[] getDataFromM5eResponse(byte[] response)
        {
            // Copies the arguments: for length byte N, the N bytes starting at offset 5.
            byte[] p = new byte[response[LENGTH_RESPONSE_OFFSET]];
            Array.Copy(response, ARGS_RESPONSE_OFFSET, p, 0, (int)response[LENGTH_RESPONSE_OFFSET]);
            return p;
        }
        #endregion

        #region CRC
        //MSG_CRC_INIT = 0xffff
        //MSG_CCITT_CRC_POLY = 0x1021
        /// <summary>
        /// pre-shifted CRC calculation
        /// </summary>
        /// <param name="command">data packet which needs the parity bit</param>
        /// <returns>calculated parity bit</returns>
        internal static byte[] calcCRC(byte[] command)
        {
            // Runs calcCRC8 from 0xFFFF over the length byte, the opcode and the command[1] bytes
            // after them; the header at index 0 is left out. BitConverter's bytes are reversed so
            // that the high byte comes first on a little-endian host.
            UInt16 crc = calcCRC8(MSG_CRC_INIT, command[1]);
            crc = calcCRC8(crc, command[2]);
            byte[] sendBuffer = new byte[2];
            if (command[1] != 0)
            {
                for (int i = 0; i < command[1]; i++)
                {
                    crc = calcCRC8(crc, command[3 + i]);
                }
            }
            sendBuffer = BitConverter.GetBytes(crc);
            Array.Reverse(sendBuffer); //increase bytes
            return sendBuffer; //return calculated parity bit
        }

        internal static byte[] calcReturnCRC(byte[] command)
        {
            // For replies the loop covers command[1] + 2 bytes after the opcode: the two status
            // bytes plus the arguments.
            UInt16 crc = calcCRC8(MSG_CRC_INIT, command[1]);
            crc = calcCRC8(crc, command[2]);
            byte[] sendBuffer = new byte[2];
            for (int i = 0; i < command[1] + 2; i++)
            {
                crc = calcCRC8(crc, command[3 + i]);
            }
            sendBuffer = BitConverter.GetBytes(crc);
            Array.Reverse(sendBuffer); //increase bytes
            return sendBuffer; //return calculated parity bit
        }

        /// <summary>
        /// One byte step of the same register update that calcCRC8 performs. For each data bit from
        /// the top, the register shifts left and takes the data bit into bit 0; the polynomial is
        /// XORed in when the bit shifted out was set.
        /// </summary>
        internal static void CRC_calcCrc8_C(ref ushort crcReg, ushort poly, ushort u8Data)
        {
            ushort i, j, k;
            ushort u8Tmp = 0x80;
            for (i = 0; i < 8; i++)
            {
                j = (ushort)(crcReg & 0x8000);
                crcReg = (ushort)(crcReg << 1);
                k = (ushort)(((u8Data & u8Tmp) == u8Tmp) ? 1 : 0);
                crcReg = (ushort)(crcReg | k);

                if (j != 0)
                {
                    crcReg = (ushort)(crcReg ^ poly);
                }
                u8Tmp = (ushort)(u8Tmp >> 1);
            }
        }

        /// <summary>
        /// Skips index 0 and runs bytes 1 through msglen - 1 through CRC_calcCrc8_C; the result is
        /// returned high byte first.
        /// </summary>
        internal static byte[] CalcCRC_C(byte[] msgbuf, int msglen)
        {
            ushort crc = MSG_CRC_INIT;
            for (ushort i = 1; i < msglen; i++)
                CRC_calcCrc8_C(ref crc, MSG_CCITT_CRC_POLY, msgbuf[i]);
            byte[] crcary = new byte[2];
            crcary[0] = (byte)((crc & 0xFF00) >> 8);
            crcary[1] = (byte)(crc & 0x00FF);
            return crcary;
        }

        internal static ushort MSG_CRC_INIT = 0xFFFF;
        internal static ushort MSG_CCITT_CRC_POLY = 0x1021;
        /// <summary>
        /// When the stream is open, clears its receive buffer so leftover bytes of a failed
        /// exchange are not read as the next reply.
        /// </summary>
        internal void FlushDummyData2Mod()
        {
            System.Diagnostics.Debug.WriteLine("sssssssssssssss22222");
            if (m5e.IsOpen)
            {
                byte[] data = new byte[255];
                data[0] = 0xff;
                data[1] = 250;
                data[2] = 0x00;
                for (int i = 3; i < 255; i++)
                    data[i] = 0;
                m5e.ClearRecvBuffer();
                System.Diagnostics.Debug.WriteLine("sssssssssssssss33333");
            }
            return;
        }
        /// <summary>
        /// Writes a fixed five-byte request (header, zero length, opcode 0x03 and two fixed CRC
        /// bytes), sets a 4000 ms read timeout, then reads a 5-byte prefix and rse[1] + 2 more
        /// bytes. It takes _commLock, which is reentrant when called from inside SendM5eCommand.
        /// </summary>
        internal void testModlive()
        {
            lock (_commLock)
            {
                byte[] rse = new byte[50];
                byte[] cmd = new byte[] { 0xff, 0x00, 0x03, 0x1D, 0x0C }; //msgReadVersion
                System.Diagnostics.Debug.WriteLine("sssssssssssssss44444");
                m5e.Write(cmd, 0, cmd.Length);
                m5e.readTimeout = 4000;

                ByteStream.ReadAll(m5e, rse, 0, 5);
                System.Diagnostics.Debug.WriteLine(
                                string.Format("ReadAll-1  {0}-{1}-{2}-{3}-{4}", rse[0], rse[1], rse[2], rse[3], rse[4]));
                ByteStream.ReadAll(m5e, rse, 5, rse[1] + 2);
                System.Diagnostics.Debug.WriteLine("ReadAll-2");

            }
        }
        /// <summary>
        /// 求校验位
        /// </summary>
        /// <param name="beginner">初始值</param>
        /// <param name="ch">需要求校验的字符</param>
        /// <returns>校验位</returns>
        internal static ushort calcCRC8(ushort beginner, byte ch)
        {
            // Processes ch one bit at a time, most significant first. Bit 15 of the register is
            // saved, the register shifts left, the data bit enters at bit 0, and
            // MSG_CCITT_CRC_POLY is XORed in when the saved bit was 1, the same step
            // CRC_calcCrc8_C performs.
            byte[] rs;

            byte leader;
            byte bitmask = 0;

            bitmask = 0x80;

            byte temp = 0x00;

            bool[] convert = new bool[16];
            for (int i = 0; i < 8; i++)
            {
                rs = BitConverter.GetBytes(beginner);

                // Reverse the endianness....
                Array.Reverse(rs);


                System.Collections.BitArray ba = new System.Collections.BitArray(rs);


                for (int j = 0; j < ba.Count; j++)
                {
                    convert[j] = ba[j];
                }
                Array.Reverse(convert, 0, 8);
                Array.Reverse(convert, 8, 8);
                for (int j = 0; j < ba.Count; j++)
                {
                    ba[j] = convert[j];
                }

                // After the byte reversals, ba[0] holds bit 15 of beginner as it was before the
                // shift.
                leader = Convert.ToByte(BitConverter.GetBytes(ba.Get(0))[0]);

                beginner <<= 1;

                temp = (byte)(ch & bitmask);
                if (temp != 0) beginner += 0x1;

                if (leader != 0) beginner ^= MSG_CCITT_CRC_POLY;

                bitmask >>= 1;

            }

            return beginner;
        }
        #endregion
        #region error

        /// <summary>
        /// Process for errors from the hardware to the host.
        /// Included all error codes.
        /// If the value of "error" is 0, the operation of the hardware is correct.
        /// If the value of "error" is not 0, the operation of the hardware is incorrect.
        /// </summary>
        private void getError(ushort error)
        {
            // SendM5eCommand calls this with the reply's status word, so a nonzero status reaches
            // callers as an exception. Protocol, parameter and tag errors throw OpFaidedException,
            // the five codes listed under MODULE throw HardwareAlertException, and any unlisted
            // code throws ModuleException.
            switch ((Reader_ErrCode)error)
            {
                case 0:
                    //success
                    break;
                case Reader_ErrCode.FAULT_MSG_WRONG_NUMBER_OF_DATA:
                case Reader_ErrCode.FAULT_INVALID_OPCODE:
                case Reader_ErrCode.FAULT_UNIMPLEMENTED_OPCODE:
                case Reader_ErrCode.FAULT_MSG_INVALID_FREQ_RECEIVED:
                case Reader_ErrCode.FAULT_UNIMPLEMENTED_FEATURE:
                case Reader_ErrCode.FAULT_INVALID_BAUD_RATE:
                case Reader_ErrCode.FAULT_BL_INVALID_IMAGE_CRC:
                case Reader_ErrCode.FAULT_BL_INVALID_APP_END_ADDR:
                case Reader_ErrCode.FAULT_NO_PROTOCOL_DEFINED:
                case Reader_ErrCode.FAULT_INVALID_PROTOCOL_SPECIFIED:
                case Reader_ErrCode.FAULT_NOT_IMPLEMENTED_FOR_THIS_PROTOCOL:
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_WRITE_DATA:
                case Reader_ErrCode.FAULT_TAG_ID_BUFFER_NOT_ENOUGH_TAGS_AVAILABLE:
                case Reader_ErrCode.FAULT_TAG_ID_BUFFER_FULL:
                case Reader_ErrCode.FAULT_TAG_ID_BUFFER_REPEATED_TAG_ID:
                case Reader_ErrCode.FAULT_TAG_ID_BUFFER_NUM_TAG_TOO_LARGE:
                    throw new OpFaidedException((Reader_ErrCode)error);

                case Reader_ErrCode.FAULT_MSG_POWER_TOO_HIGH:
                case Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE:
                case Reader_ErrCode.FAULT_MSG_POWER_TOO_LOW:
                case Reader_ErrCode.FAULT_NO_TAGS_FOUND:
                case Reader_ErrCode.FAULT_WRITE_PASSED_LOCK_FAILED:
                case Reader_ErrCode.FAULT_PROTOCOL_NO_DATA_READ:
                case Reader_ErrCode.FAULT_AFE_NOT_ON:
                case Reader_ErrCode.FAULT_PROTOCOL_WRITE_FAILED:
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_ADDRESS:
                case Reader_ErrCode.FAULT_GENERAL_TAG_ERROR:
                case Reader_ErrCode.FAULT_DATA_TOO_LARGE:
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_KILL_PASSWORD:    //OP ERROR
                case Reader_ErrCode.FAULT_PROTOCOL_KILL_FAILED:                 //OP ERROR
                case Reader_ErrCode.FAULT_PROTOCOL_BIT_DECODING_FAILED:         //OP ERROR
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_EPC:                 //OP ERROR
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_NUM_DATA:            //OP ERROR
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_OTHER_ERROR:            //OP ERROR gen2 not specific error
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_OVERRUN_BAD_PC:  //OP ERROR gen2 not specific error
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED:          //OP ERROR gen2 not specific error
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_INSUFFICIENT_POWER:     //OP ERROR gen2 not specific error
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_NON_SPECIFIC_ERROR:     //OP ERROR gen2 not specific error
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_UNKNOWN_ERROR:          //OP ERROR gen2 not specific error
                case Reader_ErrCode.FAULT_SYSTEM_UNKNOWN_ERROR:
                    throw new OpFaidedException((Reader_ErrCode)error);

                // MODULE
                case Reader_ErrCode.FAULT_AHAL_INVALID_FREQ:
                case Reader_ErrCode.FAULT_AHAL_CHANNEL_OCCUPIED:
                case Reader_ErrCode.FAULT_AHAL_TRANSMITTER_ON:
                case Reader_ErrCode.FAULT_ANTENNA_NOT_CONNECTED:
                case Reader_ErrCode.FAULT_TEMPERATURE_EXCEED_LIMITS:
                    throw new HardwareAlertException((Reader_ErrCode)error);

                case Reader_ErrCode.FAULT_HIGH_RETURN_LOSS:
                    throw new OpFaidedException((Reader_ErrCode)error);

                default:
                    throw new ModuleException("模块未知异常", (Reader_ErrCode)error);
            }
        }
        #endregion

        /// <summary>
        /// Guards each framed exchange in SendM5eCommand as well as AsyncStopReading and
        /// testModlive.
        /// </summary>
        internal readonly object _commLock = new object();
        /// <summary>
        /// Base timeout in milliseconds; SendM5eCommand uses it for writes and adds each command's
        /// allowance to it for reads.
        /// </summary>
        internal int TransportTimeout = 3500;
        /// <summary>
        /// Optional trace callback that receives hex dumps of both directions.
        /// </summary>
        internal LanmeBex.Reader.SerialCommOutput serialcommprinter = null;
        private string universalComPort = "COM1";
        private uint universalBaudRate = 9600;
        internal byte[] SaveConfig = null;
        /// <summary>
        /// Switches AsyncStartReading to the extended fast-mode subcode and AsyncStopReading to
        /// 0x59.
        /// </summary>
        internal bool m_IsExFastmode = false;
        /// <summary>
        /// Cleared by Close.
        /// </summary>
        protected bool IsM5eOpen = false;
        private int debug = 0;
        /// <summary>
        /// True when tag records carry a PC word before the ID; setProtocol(int) updates it.
        /// </summary>
        public bool isPc = true;

        /// <summary>
        /// Saves the stream's read timeout, applies a new one, and restores the saved value on
        /// disposal. Dispose is an explicit interface member, so it runs through a using block or
        /// an IDisposable cast.
        /// </summary>
        internal class TempSerTimeout : IDisposable
        {
            private ByteStream SerPort;
            private int OldTimeout;

            public TempSerTimeout(ByteStream port, int timeout)
            {
                SerPort = port;
                OldTimeout = SerPort.readTimeout;
                SerPort.readTimeout = timeout;
            }

            void IDisposable.Dispose()
            {
                SerPort.readTimeout = OldTimeout;
            }
        }

        /// <summary>
        /// Option is the byte placed in a request's singulation slot; Mask holds the bytes written
        /// after the password, such as address, bit length and filter data.
        /// </summary>
        protected internal class SingulationBytes
        {
            public byte Option;
            public byte[] Mask;
        }

        /// <summary>
        /// Bit values that CmdGetReaderStatistics sends as the requested flags and tests against
        /// each block's flag byte.
        /// </summary>
        public enum ReaderStatisticsFlag : int
        {
            RF_ON_TIME = 1,
            NOISE_FLOOR = 2,
            NOISE_FLOOR_TX_ON = 8,
        }
    }

}
