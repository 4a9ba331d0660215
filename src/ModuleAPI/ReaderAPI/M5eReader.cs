using ModuleLibrary;
using LanmeBex;
using LanmeBex.CustomCmd;
using LanmeBex.Gen2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace LanmeBex
{
    /// <summary>
    /// Antenna lookups and module calls throughout assume that pvtM5e is assigned and that
    /// tabAntsByGPO has an entry for every antenna number in use. SendInitCommands is the only
    /// abstract hook, and ResetReader calls it last.
    /// </summary>
    abstract class M5eReader : Reader
    {
        #region SaveConf
        /// <summary>
        /// Splits an outgoing payload into frames of up to 234 bytes, each led by a two-byte
        /// big-endian marker, and rebuilds an incoming payload from successive responses. As the
        /// EncryptData parameter uses it, an instance works in one direction only. Sending uses the
        /// data constructor plus To_CmdData. Receiving uses the empty constructor plus AddByteData
        /// and From_ByteData.
        /// </summary>
        public class M5eEncryptionData
        {
            /// <summary>
            /// Frame markers: OneFrame leads a payload that fits in one frame. A longer payload
            /// gets StartFrame, then MidFrame for each inner frame, then EndFrame. On receipt,
            /// OneFrame or EndFrame marks the final piece.
            /// </summary>
            public static ushort OneFrame = 0x00FF;
            public static ushort StartFrame = 0x0000;
            public static ushort MidFrame = 0x0F0F;
            public static ushort EndFrame = 0xFFFF;
            public bool IsRevd { get { return isreved; } }
            /// <summary>
            /// Payload bytes per frame, not counting the two-byte marker, so a full frame is 236
            /// bytes long.
            /// </summary>
            int datamaxlen = 234;
            /// <summary>
            /// When sending, this holds the frames in transmit order. When receiving, it holds a
            /// single entry at index 0 to which each response payload is appended.
            /// </summary>
            List<byte[]> listFrame = new List<byte[]>();
            /// <summary>
            /// Set once AddByteData has seen a final marker; later responses are then ignored.
            /// </summary>
            bool isreved = false;

            public M5eEncryptionData()
            { }
            public M5eEncryptionData(byte[] data)
            {
                // A payload of exactly 234 bytes still fits here and gives one 236-byte frame
                // headed by OneFrame.
                if (data.Length <= datamaxlen)
                {
                    byte[] head = new byte[2];
                    // The marker is written high byte first; the mask and shift split the 16-bit
                    // value into its two halves.
                    head[0] = (byte)(((uint)(OneFrame & 0xFF00)) >> 8);
                    head[1] = (byte)(OneFrame & 0x00FF);
                    List<byte> listdata = new List<byte>(); listdata.AddRange(head); listdata.AddRange(data);
                    listFrame.Add(listdata.ToArray());
                }
                else
                {
                    // Ceiling division: 500 bytes gives 500 / 234 = 2 with remainder 32, so three
                    // frames carry 234, 234 and 32 bytes.
                    int subcount = data.Length % datamaxlen == 0 ? data.Length / datamaxlen : data.Length / datamaxlen + 1;
                    for (int i = 0; i < subcount; i++)
                    {
                        byte[] head = new byte[2];
                        // This branch only runs with at least two frames, so the first frame
                        // always gets StartFrame and the last EndFrame; a two-frame payload has no
                        // MidFrame.
                        if (i == 0)
                        {
                            head[0] = (byte)(((uint)(StartFrame & 0xFF00)) >> 8);
                            head[1] = (byte)(StartFrame & 0x00FF);
                        }
                        else if (i > 0 && i < subcount - 1)
                        {
                            head[0] = (byte)(((uint)(MidFrame & 0xFF00)) >> 8);
                            head[1] = (byte)(MidFrame & 0x00FF);
                        }
                        else if (i == subcount - 1)
                        {
                            head[0] = (byte)(((uint)(EndFrame & 0xFF00)) >> 8);
                            head[1] = (byte)(EndFrame & 0x00FF);
                        }
                        List<byte> listdata = new List<byte>(); listdata.AddRange(head);
                        byte[] subdata;
                        // A full frame takes 234 bytes from offset i * 234. The last frame takes
                        // what is left, which is never zero because the frame count is a ceiling.
                        if (data.Length - i * datamaxlen >= datamaxlen)
                        {
                            subdata = new byte[datamaxlen];
                            Array.Copy(data, i * datamaxlen, subdata, 0, datamaxlen);
                        }
                        else
                        {
                            subdata = new byte[data.Length - i * datamaxlen];
                            Array.Copy(data, i * datamaxlen, subdata, 0, subdata.Length);
                        }
                        listdata.AddRange(subdata);
                        listFrame.Add(listdata.ToArray());
                    }
                }
            }
            /// <summary>
            /// Adds one response to the rebuilt payload. The first 14 bytes of each response are
            /// dropped as header and the rest is joined onto the single stored entry. The marker is
            /// read at offset 12, the two bytes just before the payload, and OneFrame or EndFrame
            /// sets IsRevd, after which further calls do nothing.
            /// </summary>
            public void AddByteData(byte[] data)
            {
                if (!isreved)
                {
                    // A null or too-short response throws a format error instead of being skipped,
                    // and that exception also ends the receive loop in the EncryptData getter.
                    if (data == null || data.Length < 14)
                        throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
                    byte[] subdata = new byte[data.Length - 14];
                    Array.Copy(data, 14, subdata, 0, subdata.Length);
                    List<byte> listdata = new List<byte>();
                    // Rebuilds the single stored entry as the old bytes plus the new payload, so
                    // listFrame never holds more than one entry on the receive side.
                    if (listFrame.Count > 0)
                        listdata.AddRange(listFrame[0]);
                    listdata.AddRange(subdata);
                    listFrame.Clear();
                    listFrame.Add(listdata.ToArray());
                    uint header = (uint)ByteConv.ToU16(data, 12);
                    if (header == OneFrame || header == EndFrame)
                        isreved = true;
                }
            }
            /// <summary>
            /// Returns the rebuilt payload without removing it, or null if no response has been
            /// added yet.
            /// </summary>
            public byte[] From_ByteData()
            {
                if (listFrame.Count > 0)
                    return listFrame[0];
                else
                    return null;
            }
            /// <summary>
            /// Hands out the frames in order, removing each one; null signals the end and stops the
            /// sending loop in the EncryptData setter.
            /// </summary>
            public byte[] To_CmdData()
            {
                if (listFrame.Count > 0)
                {
                    byte[] data = listFrame[0];
                    listFrame.RemoveAt(0);
                    return data;
                }
                else
                    return null;
            }
        }
        #endregion

        /// <summary>
        /// Sub-command codes placed inside Build_ToSubOp_Cmds frames, high byte first. DATA_SAVE is
        /// sent before a firmware load; the other two are used by the EncryptData parameter.
        /// </summary>
        public enum SLBSUBCmdCodeE
        {
            DATA_SAVE = 0xAA40,
            DATA_ENCRYPT = 0xAA41,
            DATA_DECRYPT = 0xAA42,
        }

        /// <summary>
        /// Called last by ResetReader, after the parameter table exists, with the command object
        /// and the stored region.
        /// </summary>
        protected abstract void SendInitCommands(m5eCommands m5e, Region region);
        /// <summary>
        /// Module command object. Getbytestream__, Serialcommprinter, PrintCmdLog and Disconnect
        /// check it for null. The parameter delegates, searches and tag operations call into it
        /// directly.
        /// </summary>
        protected m5eCommands pvtM5e = null;
        protected byte pvtAntennaMask = 0xFF;
        protected ModuleLibrary.HardwareInfo HwInfo;
        /// <summary>
        /// Region handed to SendInitCommands by ResetReader.
        /// </summary>
        internal Region _region;
        /// <summary>
        /// Filled by ProbeHardware. The bootloader, hardware, firmware, timestamp and
        /// supported-protocol parameters read it when queried.
        /// </summary>
        protected VersionInfo Version = null;
        /// <summary>
        /// Trailer byte placed after the checksum in every frame built by Build_ToSubOp_Cmds.
        /// </summary>
        byte Subendcode = 0xBB;
        internal ReaderType Type_;

        /// <summary>
        /// Saved-parameter helper behind the ModuleSave_ parameters, most of which first ask it
        /// whether the current module is supported; Disconnect disposes it.
        /// </summary>
        internal ModuleLibrary.ModuleSaveParams Msp;
        /// <summary>
        /// Time of the last heartbeat, tag or module message seen by AsyncParseMsgBuffer;
        /// DoBackRead measures the heartbeat timeout from it.
        /// </summary>
        DateTime hbstart;
        DateTime dtwstart1;
        
        class AutoSearch
        {
            public int swithantid;
            public int chan1antid;
            public int chan2antid;
            public AutoSearch(int wid, int c1id, int c2id)
            {
                swithantid = wid;
                chan1antid = c1id;
                chan2antid = c2id;
            }
        }
        /// <summary>
        /// Describes how one user antenna number is reached. It is either a logical antenna id the
        /// module switches to directly or, when LogAntid is -1, a module channel plus a GPO pin id
        /// and the level to drive it to. SwitchAnt applies it.
        /// </summary>
        protected class AntByGPO
        {
            public byte GPOid;
            public byte GPOState;
            public int Chanid;
            public bool isConnect;
            public int LogAntid;
            public AntByGPO(int cid, byte gid, byte gs, int logid)
            {
                GPOid = gid;
                GPOState = gs;
                Chanid = cid;
                isConnect = false;
                LogAntid = logid;
            }
        }
        
        /// <summary>
        /// Antennas of the last PrepForSearch, plus the kind of the last antenna change: -1 before
        /// any, 1 after a search, 2 after SwitchAnt. SwitchAnt reads both so it does not resend a
        /// port the module already uses.
        /// </summary>
        protected List<int> lastSearchAnts = new List<int>();
        protected int lastReaderOpType = -1;
        /// <summary>
        /// Both flags are cleared on every async start.
        /// </summary>
        bool istocheckrevstop = false;
        bool isrevstoprep = false;
        int sendstopcmdtime = 0;
        System.Threading.Mutex Mutex_stop = new System.Threading.Mutex();
        /// <summary>
        /// Held around each read-and-parse step of the background reader thread.
        /// </summary>
        readonly object _lockDoBackRead = new object();
        /// <summary>
        /// Set by the first heartbeat message of an async read. Once set, DoBackRead ends the read
        /// if heartbeats stop. Cleared at every async start.
        /// </summary>
        bool IsRecvHeartBeat = false;
        /// <summary>
        /// Set by the async parser when a GPI reply arrives, with the state byte kept in
        /// AsyncGPIState; IsAsyncRecvGPOSet is the matching flag for a GPO-set reply.
        /// </summary>
        protected bool IsAsyncRecvGPIGet = false;
        protected byte AsyncGPIState = 0x00;
        protected bool IsAsyncRecvGPOSet = false;
        /// <summary>
        /// Maps user antenna numbers to their routing. ConnectedAntennas and PrepForTagop treat the
        /// keys as the run 1..Count, so the keys must be contiguous from 1.
        /// </summary>
        protected Dictionary<int, AntByGPO> tabAntsByGPO = new Dictionary<int, AntByGPO>();
        /// <summary>
        /// True while MultiTagFilters holds a non-null array; passed on to the LED tag command.
        /// </summary>
        internal bool m_IsMultiSelectors;
        /// <summary>
        /// Last channel, GPO levels and logical antenna sent by SwitchAnt. The value -1 means
        /// unknown and forces the next send. All four go back to -1 if a switch fails.
        /// </summary>
        protected Int32 lastChanid = -1, lastGPO1state = -1, lastGPO2state = -1, lastLogAnt = -1;

        /// <summary>
        /// Built on first use and then reused. Each entry pairs the ModuleLibrary.Region and Region
        /// members of the same name, so a region missing here can be neither set nor reported
        /// through the Region parameter.
        /// </summary>
        static Dictionary<ModuleLibrary.Region, Region> _mapM5eToTmRegion;
        private static Dictionary<ModuleLibrary.Region, Region> MapM5eToTmRegion
        {
            get
            {
                if (_mapM5eToTmRegion == null)
                {
                    Dictionary<ModuleLibrary.Region, Region> map = new Dictionary<ModuleLibrary.Region, Region>();
                    map.Add(ModuleLibrary.Region.EU, Region.EU);
                    map.Add(ModuleLibrary.Region.EU2, Region.EU2);
                    map.Add(ModuleLibrary.Region.EU3, Region.EU3);
                    map.Add(ModuleLibrary.Region.IN, Region.IN);
                    map.Add(ModuleLibrary.Region.JP, Region.JP);
                    map.Add(ModuleLibrary.Region.JP2, Region.JP2);
                    map.Add(ModuleLibrary.Region.JP3, Region.JP3);
                    map.Add(ModuleLibrary.Region.KR, Region.KR);
                    map.Add(ModuleLibrary.Region.NA, Region.NA);
                    map.Add(ModuleLibrary.Region.OPEN, Region.OPEN);
                    map.Add(ModuleLibrary.Region.PRC, Region.PRC);
                    map.Add(ModuleLibrary.Region.PRC2, Region.PRC2);
                    map.Add(ModuleLibrary.Region.CE_HIGH, Region.CE_HIGH);
                    map.Add(ModuleLibrary.Region.HK, Region.HK);
                    map.Add(ModuleLibrary.Region.TAIWAN, Region.TAIWAN);
                    map.Add(ModuleLibrary.Region.MALAYSIA, Region.MALAYSIA);
                    map.Add(ModuleLibrary.Region.SOUTH_AFRICA, Region.SOUTH_AFRICA);
                    map.Add(ModuleLibrary.Region.BRAZIL, Region.BRAZIL);
                    map.Add(ModuleLibrary.Region.THAILAND, Region.THAILAND);
                    map.Add(ModuleLibrary.Region.SINGAPORE, Region.SINGAPORE);
                    map.Add(ModuleLibrary.Region.AUSTRALIA, Region.AUSTRALIA);
                    map.Add(ModuleLibrary.Region.URUGUAY, Region.URUGUAY);
                    map.Add(ModuleLibrary.Region.VIETNAM, Region.VIETNAM);
                    map.Add(ModuleLibrary.Region.ISRAEL, Region.ISRAEL);
                    map.Add(ModuleLibrary.Region.PHILIPPINES, Region.PHILIPPINES);
                    map.Add(ModuleLibrary.Region.INDONESIA, Region.INDONESIA);
                    map.Add(ModuleLibrary.Region.NEW_ZEALAND, Region.NEW_ZEALAND);
                    map.Add(ModuleLibrary.Region.PERU, Region.PERU);
                    map.Add(ModuleLibrary.Region.RUSSIA, Region.RUSSIA);
                    map.Add(ModuleLibrary.Region.CE_LOW_HIGH, Region.CE_LOW_HIGH);
                    _mapM5eToTmRegion = map;
                }
                return _mapM5eToTmRegion;
            }
        }

        static Dictionary<Region, ModuleLibrary.Region> _mapTmToM5eRegion;
        /// <summary>
        /// Inverse of the map above, built from it on first use. The forward map must stay
        /// one-to-one, or Dictionary.Add throws on a repeated value.
        /// </summary>
        private static Dictionary<Region, ModuleLibrary.Region> MapTmToM5eRegion
        {
            get
            {
                if (_mapTmToM5eRegion == null)
                {
                    Dictionary<Region, ModuleLibrary.Region> map = new Dictionary<Region, ModuleLibrary.Region>();
                    foreach (KeyValuePair<ModuleLibrary.Region, Region> kv in MapM5eToTmRegion)
                    {
                        map.Add(kv.Value, kv.Key);
                    }
                    _mapTmToM5eRegion = map;
                }
                return _mapTmToM5eRegion;
            }
        }
        /// <summary>
        /// A region without an entry raises FAULT_MSG_INVALID_PARAMETER_VALUE instead of falling
        /// back to a default.
        /// </summary>
        public static ModuleLibrary.Region RegionToM5e(Region tmreg)
        {
            if (MapTmToM5eRegion.ContainsKey(tmreg))
            {
                return MapTmToM5eRegion[tmreg];
            }
            else
            {
                throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }
        public static Region RegionToTM(ModuleLibrary.Region m5ereg)
        {
            if (MapM5eToTmRegion.ContainsKey(m5ereg))
            {
                return MapM5eToTmRegion[m5ereg];
            }
            else
            {
                throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }
        /// <summary>
        /// Converts element by element; one unmapped region aborts the whole conversion with the
        /// RegionToTM exception.
        /// </summary>
        private Region[] RegionsToTM(ModuleLibrary.Region[] inreg)
        {
            Region[] map = new Region[inreg.Length];
            for (int i = 0; i < inreg.Length; i++)
            {
                map[i] = RegionToTM(inreg[i]);
            }
            return map;
        }

        internal string path_;
        internal M5eReader() { }
        
        /// <summary>
        /// Returns the command object's byte stream. Before pvtM5e exists, an ARM7M5eReader
        /// supplies its own stream and any other subclass gets null.
        /// </summary>
        internal override ModuleLibrary.ByteStream Getbytestream__()
        {
            if (pvtM5e != null)
                return pvtM5e.m5e;
            else
            {
                if (this is ARM7M5eReader)
                {
                    return (this as ARM7M5eReader).Getbytestream__arm7();
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Passes a message to the callback installed through the SerialCommMsgDebuger parameter.
        /// Without a command object or a callback, the message is dropped.
        /// </summary>
        public void Serialcommprinter(string msgstr)
        {
            if (pvtM5e != null && pvtM5e.serialcommprinter != null)
            {
                pvtM5e.serialcommprinter(msgstr);
            }
        }
        public void PrintCmdLog(string cmdstr)
        {
            if (pvtM5e != null)
                pvtM5e.m5ectoLog(cmdstr);
        }

        /// <summary>
        /// The order matters. ProbeHardware fills Version, which several parameter getters read;
        /// InitParams then rebuilds the parameter table; only after that do the subclass init
        /// commands run.
        /// </summary>
        protected void ResetReader()
        {
            ProbeHardware();
            InitParams();
            SendInitCommands(this.pvtM5e, this._region);
        }

        /// <summary>
        /// The listed module types get a 20 ms pause before the version query; all others are
        /// queried at once. The result replaces Version.
        /// </summary>
        protected void ProbeHardware()
        {
            if (pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR1100
                || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR1200
                || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SFM2100
                 || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR3000
                || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR5100
                || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR5200
                || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR5300
                 || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_NONE)
                Thread.Sleep(20);

            Version = pvtM5e.getVersion();
        }

        /// <summary>
        /// Replaces a null revision, part or serial string with the placeholder from
        /// SanitizeHwInfoString and returns the same object.
        /// </summary>
        ModuleLibrary.HardwareInfo SanitizeHWInfo(ModuleLibrary.HardwareInfo hwi)
        {
            hwi.AgileAssemblyRevision = SanitizeHwInfoString(hwi.AgileAssemblyRevision);
            hwi.PartNumber = SanitizeHwInfoString(hwi.PartNumber);
            hwi.SerialNumber = SanitizeHwInfoString(hwi.SerialNumber);
            return hwi;
        }

        string SanitizeHwInfoString(string str)
        {
            if (str == null)
            {
                return "<unknown>";
            }
            return str;
        }
        /// <summary>
        /// Clears and rebuilds the parameter table. Each entry gets a type, a default value, a flag
        /// and two optional delegates: one runs on a read, the other receives a new value, and most
        /// of the latter push that value to the module and return it. Entries with neither delegate
        /// are plain stored values that other code reads through ParamGet__.
        /// </summary>
        void InitParams()
        {
            ParamClear();

            // Plain stored filter. Searches, tag operations and Sm7TagSafetyParameters read it
            // directly.
            ParamAdd("Singulation",
            new Setting(typeof(TagFilter), null, true, null, null));
            // On write, checks every filter, then sends them six at a time with a flag word:
            // 0xFFFF for a single batch, 0x0000 for the first of several, 0xFF00 for inner batches
            // and 0x00FF for the last. Fourteen filters go as indices 0-5 with 0x0000, 6-11 with
            // 0xFF00 and 12-13 with 0x00FF. An empty array sends one empty batch marked 0xFFFF.
            ParamAdd("MultiTagFilters",
            new Setting(typeof(Gen2.Gen2TagFilter[]), null, true, null,
                new SettingFilter
                (
                    delegate(object val)
                    {
                        Gen2.Gen2TagFilter[] msel = (Gen2.Gen2TagFilter[])val;
                        if (msel != null)
                        {
                            foreach (Gen2.Gen2TagFilter m in msel)
                            {
                                // FilterBank must be 1 to 3 and FilterLength 1 to 255. One bad
                                // filter rejects the whole array before anything is sent.
                                if (m.FilterBank < 1 || m.FilterBank > 3) throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                                if (m.FilterLength < 1 || m.FilterLength > 255) throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                            }
                            if (msel.Length <= 6)
                            {
                                List<Gen2.Gen2TagFilter> l = new List<Gen2.Gen2TagFilter>();
                                l.AddRange(msel);
                                pvtM5e.SetMultiFiters(l, 0xFFFF);
                            }
                            else
                            {
                                List<Gen2.Gen2TagFilter> l = new List<Gen2.Gen2TagFilter>();
                                for (int i = 0; i < 6; i++)
                                    l.Add(msel[i]);
                                pvtM5e.SetMultiFiters(l, 0x0000);
                                // Seven to twelve filters need only a first and a last batch, the
                                // second holding indices 6 onward marked 0x00FF.
                                if (msel.Length <= 12)
                                {
                                    l.Clear();
                                    for (int i = 6; i < msel.Length; i++)
                                        l.Add(msel[i]);
                                    pvtM5e.SetMultiFiters(l, 0x00FF);
                                }
                                else
                                {
                                    // Ceiling of Length / 6. Batch j covers indices j*6 to j*6+5,
                                    // and the last batch takes the remainder up to Length.
                                    int subcount = msel.Length / 6;
                                    if (msel.Length % 6 > 0) subcount++;
                                    for (int j = 1; j < subcount; j++)
                                    {
                                        if (j == subcount - 1)
                                        {
                                            l.Clear();
                                            for (int i = j * 6; i < msel.Length; i++)
                                                l.Add(msel[i]);
                                            pvtM5e.SetMultiFiters(l, 0x00FF);
                                        }
                                        else
                                        {
                                            l.Clear();
                                            for (int i = j * 6; i < (j + 1) * 6; i++)
                                                l.Add(msel[i]);
                                            pvtM5e.SetMultiFiters(l, 0xFF00);
                                        }
                                    }
                                }
                            }
                            // A non-null array marks multiple selectors as active. Writing null
                            // clears the flag without sending anything to the module.
                            m_IsMultiSelectors = true;
                        }
                        else
                            m_IsMultiSelectors = false;
                        
                        return val;
                    }
                )));
            // Stored password read by every tag operation; a null write is replaced by 0.
            ParamAdd("AccessPassword",
            new Setting(typeof(uint), (uint)0, true, null,
                new SettingFilter
                (
                    delegate(object val)
                    {
                        if (val == null) { val = 0; }
                        return val;
                    }
                )));
            // Stored tag-operation timeout, passed to the module as a UInt16 with each tag
            // command; the default is 1000.
            ParamAdd("OpTimeout",
            new Setting(typeof(UInt16), (UInt16)1000, true, null, null));

            // Reads and writes the module's network address directly; the setter returns null.
            ParamAdd("IPAddress",
                new Setting(typeof(ReaderIPInfo), null, true,
                    delegate(object val)
                    {
                        return this.pvtM5e.getDevAddress();
                    },
                    delegate(object val)
                    {
                        ReaderIPInfo ipInfo = (ReaderIPInfo)val;
                        this.pvtM5e.setDevAddress(ipInfo);
                        return null;
                    }
        ));

            // This and the other Version-based values reflect the last ProbeHardware, not a fresh
            // query.
            ParamAdd("BootloaderVersion",
            new Setting(typeof(String), null, false,
                 delegate(object val)
                 {
                     return Version.Bootloader;
                 },
                 null));

            // Converts the module's list of connected logical antennas into user numbers by
            // checking keys 1..Count of tabAntsByGPO. With user 1 mapped to logical 2 and user 2
            // to logical 1, a module report of [1] gives [2].
            ParamAdd("ConnectedAntennas",
            new Setting(typeof(int[]), null, false,
                 delegate(object val)
                 {
                     int[] logantids = this.pvtM5e.GetConnectLogAnts();
                     List<int> logantconnected = new List<int>();
                     for (int i = 1; i <= this.tabAntsByGPO.Count; i++)
                     {
                         foreach (int j in logantids)
                         {
                             if (j == this.tabAntsByGPO[i].LogAntid)
                             {
                                 logantconnected.Add(i);
                                 break;
                             }
                         }
                     }
                     return logantconnected.ToArray();
                 },
                 null));

            // The write unboxes the value as int and then narrows it to a byte, so it must be an
            // int or an enum whose underlying type is int.
            ParamAdd("Gen2Session",
            new Setting(typeof(Gen2.Session), null, true,
                 delegate(object val)
                 {
                     return (Gen2.Session)(this.pvtM5e.getGen2Session());
                 },
                 delegate(object val)
                 {
                     this.pvtM5e.setGen2Session((byte)(int)val);
                     return val;

                 }));


            // Passed through with no checks; the unboxing needs the value to be a boxed byte.
            ParamAdd("QueryConmand",
            new Setting(typeof(byte), null, true,
                 delegate(object val)
                 {
                     return this.pvtM5e.getQueryConmand();
                 },
                 delegate(object val)
                 {
                     this.pvtM5e.setQueryConmand((byte)(val));
                     return val;
                 }));

            // Antenna hop times are passed through unchanged in both directions, as is the second
            // hop-time value below.
            ParamAdd("HopAntTime",
            new Setting(typeof(int), null, true,
                 delegate(object val)
                 {                    
                     return this.pvtM5e.getRfHopAntTime();
                 },
                 delegate(object val)
                 {
                     this.pvtM5e.setRfHopAntTime((int)(val));
                     return val;
                 }));

            ParamAdd("HopAntTime01",
            new Setting(typeof(int), null, true,
                 delegate(object val)
                 {
                     return this.pvtM5e.getRfHopAntTime01();
                 },
                 delegate(object val)
                 {
                     this.pvtM5e.setRfHopAntTime01((int)(val));
                     return val;
                 }));

            // Fixed lists; the module is not queried.
            ParamAdd("GpiList",
            new Setting(typeof(Int32[]), null, false,
                 delegate(object val) { return new Int32[] { 1, 2 }; },
                 null));

            ParamAdd("GpoList",
            new Setting(typeof(Int32[]), null, false,
                 delegate(object val) { return new Int32[] { 1, 2 }; },
                 null));

            ParamAdd("HardwareVersion",
            new Setting(typeof(String), null, false,
                 delegate(object val)
                 { return Version.Hardware; },
                 null));

            // Sends a raw query on the stream on every read; see MainboardSoftVersion.
            ParamAdd("MainboardSoftwareVersion",
            new Setting(typeof(String), null, false,
                 delegate(object val)
                 { return MainboardSoftVersion(); },
                 null));

            // Stored embedded-read list. Searches pass it to the module with each inventory, and
            // Read__ may instead run it per tag.
            ParamAdd("EmbededCmdOfInventory",
            new Setting(typeof(EmbededCmdData[]), null, true, null, null));

            // Defaults to a plan with no antennas, so a search run before ReadPlan is set fails in
            // PrepForSearch with NO_ANTENNAS.
            ParamAdd("ReadPlan",
            new Setting(typeof(ReadPlan), new SimpleReadPlan(new Int32[0]),
                    true, null, null));

            // Both directions convert through the region maps; an unmapped region in either
            // direction throws.
            ParamAdd("Region",
            new Setting(typeof(Region), null, true,
                 delegate(object val)
                 {                    
                     return RegionToTM(this.pvtM5e.getCurrentRegion());
                 },
                 delegate(object val) { this.pvtM5e.setRegion(RegionToM5e((Region)val)); return val; }));

                        // A read returns Cur from the power query, and a write narrows the Int32
                        // to UInt16 before sending. RfPowerMax and RfPowerMin read Max and Min
                        // from the same query.
                        ParamAdd("ReadTxPower",
                        new Setting(typeof(Int32), null, true,
                             delegate(object val)
                             {
                                 return (Int32)(this.pvtM5e.getReadTxPower().Cur);
                             },
                             delegate(object val) { this.pvtM5e.setReadTxPower((UInt16)(Int32)val); return val; }));

                        ParamAdd("RfPowerMax",
                        new Setting(typeof(Int32), null, false,
                             delegate(object val)
                             {
                                 return (Int32)(this.pvtM5e.getReadTxPower().Max);
                             },
                             null));

                        ParamAdd("RfPowerMin",
                        new Setting(typeof(Int32), null, false,
                             delegate(object val)
                             {
                                 return (Int32)(this.pvtM5e.getReadTxPower().Min);
                             },
                             null));

                        // Stored secure-read settings. When set, the searches derive the inventory
                        // password from them.
                        ParamAdd("EmdSecureDataOfInventory",
                        new Setting(typeof(EmdSecureReadData), null, true, null, null));

                        ParamAdd("SoftwareTimestamp",
                        new Setting(typeof(string), null, false,
                             delegate(object val) { return Version.FirmwareDate; },
                             null));

                        ParamAdd("SoftwareVersion",
                        new Setting(typeof(string), null, false,
                             delegate(object val) { return Version.Firmware; },
                             null));

                        // Converts each protocol listed in Version; one that the translator does
                        // not know makes the read throw.
                        ParamAdd("SupportedProtocols",
                        new Setting(typeof(TagProtocol[]), null, false,
                             delegate(object val) { return Array.ConvertAll(Version.SupportedProtocols, TranslateProtocol); },
                             null));

                        // Queries the module's region list and converts it; a region missing from
                        // the maps makes the read throw.
                        ParamAdd("SupportedRegions",
                        new Setting(typeof(Region[]), null, false,
                             delegate(object val) { return RegionsToTM(this.pvtM5e.getAvailableRegions()); },
                             null));

                        ParamAdd("TagopAntenna",
                        new Setting(typeof(Int32), null, true, null, null));

                        // Defaults to the first supported protocol. On read, the second byte of
                        // the module reply is the protocol code, and a reply shorter than two
                        // bytes or a zero code reports GEN2. The write maps GEN2, ISO180006B and
                        // GB to their module codes, sends nothing for any other protocol, and
                        // returns null.
                        ParamAdd("TagopProtocol",
                        new Setting(typeof(TagProtocol), GetFirstSupportedProtocol(), true,
                             delegate(object val)
                             {
                                 byte[] res = pvtM5e.getCurrentTagProtocol();
                                 if (res.Length < 2 || res[1] == 0x00)
                                 {
                                     return TagProtocol.GEN2;
                                 }
                                 else
                                 {
                                     // Code 3, the code the setter sends for ISO180006B, also
                                     // clears the command object's isPc flag.
                                     if (res[1] == 0x03)
                                     {
                                         pvtM5e.isPc = false;
                                     }
                                     return TranslateProtocol((ModuleLibrary.TagProtocol)res[1]);
                                 }
                             },
                             delegate(object val)
                             {
                                 if (TagProtocol.GEN2 == (TagProtocol)val)
                                     pvtM5e.setProtocol(5);
                                 else if (TagProtocol.ISO180006B == (TagProtocol)val)
                                     pvtM5e.setProtocol(3);
                                 else if (TagProtocol.GB == (TagProtocol)val)
                                     pvtM5e.setProtocol(16);
                                 return null;
                             }));

                        // Same pattern as ReadTxPower, for the write power.
                        ParamAdd("WriteTxPower",
                        new Setting(typeof(Int32), null, true,
                             delegate(object val)
                             {
                                 return (Int32)(this.pvtM5e.getWriteTxPower().Cur);
                             },
                             delegate(object val) { this.pvtM5e.setWriteTxPower((UInt16)(Int32)val); return val; }));

                        ParamAdd("gen2tagEncoding",
                        new Setting(typeof(Int32), null, true,
                             delegate(object val)
                             {
                                 return this.pvtM5e.getGen2Mvalue();
                             },
                             delegate(object val) { this.pvtM5e.setGen2Mvalue((Int32)val); return val; }
                             ));

                        ParamAdd("gen2xChipId",
                        new Setting(typeof(Boolean), null, true,
                             delegate(object val)
                             {
                                 return this.pvtM5e.getGen2xChipId();
                             },
                             delegate(object val) { this.pvtM5e.setGen2xChipId((bool)val); return val; }
                             ));

                        ParamAdd("IsAntennaSequenceEnabled",
                        new Setting(typeof(Boolean), null, true,
                             delegate(object val)
                             {
                                 return this.pvtM5e.GetIsAntennaSequenceEnabled();
                             },
                             delegate(object val) { this.pvtM5e.SetIsAntennaSequenceEnabled((bool)val); return val; }
                             ));

                        ParamAdd("Boost",
                        new Setting(typeof(Boolean), null, true,
                             delegate(object val)
                             {
                                 return this.pvtM5e.GetBoost();
                             },
                             delegate(object val) { this.pvtM5e.SetBoost((bool)val); return val; }
                             ));

                        ParamAdd("ModuleSave_Boost",//ModuleSave
                        new Setting(typeof(Boolean), null, true,
                             delegate(object val)
                             {
                                 return this.pvtM5e.GetModuleSaveBoost();
                             },
                             delegate(object val) { this.pvtM5e.SetModuleSaveBoost((bool)val); return val; }
                             ));
                        
                        ParamAdd("ForeignMaxPower",
                        new Setting(typeof(ushort), null, true,
                             delegate(object val)
                             {
                                 return this.pvtM5e.GetForeignMaxPower();
                             },
                             delegate(object val) { this.pvtM5e.SetForeignMaxPower((ushort)val); return val; }
                             ));

                        // Int value passed through in both directions, like the flags and values
                        // around it.
                        ParamAdd("OPENType",
                        new Setting(typeof(Int32), null, true,
                             delegate(object val)
                             {
                                 return pvtM5e.getOPENType();
                             },
                             delegate(object val) { this.pvtM5e.setOPENType((int)val); return val; }
                             ));

                        // Read by WriteTagMemWords__ to choose word writes or block writes, or to
                        // reject BLOCK_FALLBACK.
                        ParamAdd("Gen2WriteMode",
                        new Setting(typeof(Gen2.WriteMode), Gen2.WriteMode.WORD_ONLY, true, null, null));
                        ParamAdd("Gen2Target",
                        new Setting(typeof(Gen2.Target), null, true,
                             delegate(object val)
                             {
                                 return (this.pvtM5e.getGen2Target());
                             },
                             delegate(object val) { this.pvtM5e.setGen2Target((Gen2.Target)val); return val; }
                             ));

                        // The write sends the filter's enabled flag and value; the read returns
                        // the module's current setting.
                        ParamAdd("RssiSingulation",
            new Setting(typeof(TagRssiFilter), null, true,
                 delegate(object val)
                 {
                     return pvtM5e.getRssiSingulation();
                 },
                 delegate(object val) 
                 {
                     TagRssiFilter rf = (TagRssiFilter)(val);
                     pvtM5e.setRssiSingulation(rf.enabled, rf.value);
                     return val;
                 }));

                        ParamAdd("Sm7TagSeOpen",
            new Setting(typeof(Int32), null, true,
                null,
                delegate(object val)
                {
                    pvtM5e.Sm7_Se((Int32)val);
                    return val;
                }));

                        // Read-only action: a read runs a command with the current Singulation,
                        // AccessPassword and OpTimeout, which must hold a TagFilter, a UInt32 and
                        // a UInt16, or the casts throw.
                        ParamAdd("Sm7TagSafetyParameters",
            new Setting(typeof(Int32), null, true,
                 delegate(object val)
                {
                    return pvtM5e.Sm7Tag_SafetyParameters((TagFilter)ParamGet__("Singulation"),
                        (UInt32)ParamGet__("AccessPassword"), (UInt16)ParamGet__("OpTimeout"));
                },
                null)
                );

                        // Write-only; sends the continuous and reference times of the given ratio.
                        ParamAdd("DutyRatio",
            new Setting(typeof(DutyRatio), null, true, null,
                 delegate(object val)
                 {
                     DutyRatio ratio = (DutyRatio)(val);
                     pvtM5e.setDutyRatio(ratio.continuousTime, ratio.referenceTime);
                     return val;
                 }
            ));

                        // Installs the callback that Serialcommprinter forwards to.
                        ParamAdd("SerialCommMsgDebuger",
            new Setting(typeof(Reader.SerialCommOutput), null, true, null,
                 delegate(object val)
                 {
                     pvtM5e.serialcommprinter = (Reader.SerialCommOutput)val;
                     return val;
                 }
                 ));

                        ParamAdd("ReaderStatistics",
                        new Setting(typeof(ReaderStatistics), null, false, 
                            delegate(object val)
                            {
                                return this.pvtM5e.CmdGetReaderStatistics((m5eCommands.ReaderStatisticsFlag)11);
                            },
                            null));
                        // Reader configuration key 8 stores the inverse: 0x00 means true.
                        // AsyncStartReading__ reads this value to set up duplicate handling in the
                        // tag pool.
                        ParamAdd("IsTagDataUniqueByEmddata",
            new Setting(typeof(Boolean), null, true,
                 delegate(object val)
                 {
                     byte value = this.pvtM5e.getReaderConfiguration(8);
                     if (value == 0x00)
                         return true;
                     else
                         return false;
                 },
                 delegate(object val)
                 {
                     byte v = 0x00;
                     if ((bool)val)
                         v = 0x00;
                     else
                         v = 0x01;
                     this.pvtM5e.setReaderConfiguration((byte)8, v);
                     return val;
                 }));

                        // Writing 0 re-applies the current region with no mode, 1 to 3 re-apply it
                        // with that mode, and anything else throws Invalid_parameter. The region
                        // itself stays the same.
                        ParamAdd("HopFrequencyMode",
            new Setting(typeof(int), null, true,
                 delegate(object val)
                 {
                     return pvtM5e.getHopFreMode();
                 },
                 delegate(object val)
                 {
                     int mode = (int)val;
                     if (mode == 0)
                         this.pvtM5e.setRegion(this.pvtM5e.getCurrentRegion());
                     else if (mode == 1 || mode == 2 || mode == 3)
                         this.pvtM5e.setRegion(this.pvtM5e.getCurrentRegion(), mode);
                     else
                         throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                     return val;
                 }));

                        // Same inverted encoding as IsTagDataUniqueByEmddata, under configuration
                        // key 0.
                        ParamAdd("IsTagDataUniqueByAnt",
            new Setting(typeof(Boolean), null, true,
                 delegate(object val)
                 {
                     byte value = this.pvtM5e.getReaderConfiguration(0);
                     if (value == 0x00)
                         return true;
                     else
                         return false;
                 },
                 delegate(object val)
                 {
                     byte v = 0x00;
                     if ((bool)val)
                         v = 0x00;
                     else
                         v = 0x01;
                     this.pvtM5e.setReaderConfiguration((byte)0, v);
                     return val;
                 }));

                        // Key 6 uses the direct encoding: any nonzero byte reads as true, and true
                        // writes 0x01.
                        ParamAdd("IsTagdataRecordHighestRssi",
            new Setting(typeof(Boolean), null, true,
                 delegate(object val)
                 {
                         byte value = this.pvtM5e.getReaderConfiguration(6);
                         if (value == 0x00)
                             return false;
                         else
                             return true;
                     },
                 delegate(object val)
                 {
                         byte v = 0x00;
                         if ((bool)val)
                             v = 0x01;
                         else
                             v = 0x00;
                         this.pvtM5e.setReaderConfiguration((byte)6, v);
                         return val;
                     }));

                        // Write-only test controls; each value goes straight to the module.
                        ParamAdd("setOperatingFrequency",
            new Setting(typeof(UInt32), null, true,
                null, 
                delegate(object val)
                {
                    this.pvtM5e.setOperatingFrequency((UInt32)val);
                    return val;
                }));

                        // The one value is used for both antenna arguments of setAntennaPort.
                        ParamAdd("setRegulatoryOpAnt",
            new Setting(typeof(Int32), null, true,
                null,
                delegate(object val)
                {
                    this.pvtM5e.setAntennaPort((int)val, (int)val);
                    return val;                    
                }));

                        ParamAdd("turnPRBSOn",
            new Setting(typeof(UInt16), null, true,
                null,
                delegate(object val)
                {
                    this.pvtM5e.turnPRBSOn((UInt16)val);
                    return val;                    
                }));

                        ParamAdd("GpoTarget",
            new Setting(typeof(Int32), 0, true, null, null));

                        // Two-step query: a write stores the query parameters and a read runs the
                        // measurement, so a read before any write throws Invalid_parameter. AntId
                        // is converted to the logical antenna, a null Frequencies becomes an empty
                        // array, and the region goes through the region map.
                        ParamAdd("AntPowerVswr",
            new Setting(typeof(VswrQueryParam), null, true,
                 delegate(object val)
                 {
                     if (this.curVswrQueryp == null) throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                     return this.pvtM5e.GetAntPortsVSWR(this.tabAntsByGPO[this.curVswrQueryp.AntId].LogAntid, this.curVswrQueryp.Power, this.curVswrQueryp.Frequencies==null?new int[0]:this.curVswrQueryp.Frequencies, RegionToM5e(this.curVswrQueryp.Rg));
                 },
                 delegate(object val)
                 {
                     this.curVswrQueryp = (VswrQueryParam)val;
                     return val;
                 }));

                        // 1 starts the carrier and 0 stops it. Any other value sends nothing but
                        // is still returned.
                        ParamAdd("transmitCWSignal",
            new Setting(typeof(Int32), null, true, null, 
                 delegate(object val)
                 {
                     int offon = (int)val;
                     if (offon == 1)
                         this.pvtM5e.transmitCWSignal();
                     else if(offon == 0)
                         this.pvtM5e.turnCWOff();
                     return val;
                 }));

                        // Sends all four fields of the option in one call.
                        ParamAdd("slr_transmitCWSignal",
            new Setting(typeof(CWTransmitOption), null, true, null,
                 delegate(object val)
                 {
                     CWTransmitOption co = (CWTransmitOption)val;
                     this.pvtM5e.slr_transmitCWSignal(co.offon, co.antid, co.power, co.frequency);
                     return val;
                 }));

                        ParamAdd("ChipInformation",
            new Setting(typeof(CWTransmitOption), null, true,
                 delegate(object val)
                 {
                     return this.pvtM5e.ChipInformation();
                 },
                 null));

                        ParamAdd("FixedFrequency", 
            new Setting(typeof(Int32), null, true, null,
                delegate(object val)
                {
                    int fretrim = (int)val;
                    this.pvtM5e.FixedFrequency(fretrim);
                    return val;                    
                }));

                        // Q value passed through as an int.
                        ParamAdd("Gen2Qvalue",
            new Setting(typeof(Int32), null, true,
                delegate(object val)
                {
                    return this.pvtM5e.getGen2QValue();
                },
                delegate(object val)
                {
                    int qvalue = (int)val;
                    this.pvtM5e.setGen2QValue(qvalue);
                    return val;
                }));

                        // Key 9: 0x01 reads as true, and 0x00 or any other byte as false; true
                        // writes 0x01.
                        ParamAdd("reportRssiInDbm",
            new Setting(typeof(Boolean), null, true,
                 delegate(object val)
                 {
                     bool rssim = false;
                     int  rts = this.pvtM5e.getReaderConfiguration(9);
                     if (rts == 0x00) rssim = false;
                     else if(rts == 0x01) rssim = true;
                     return rssim;
                 },
                 delegate(object val)
                 {
                     bool rtm = (bool)val;
                     byte rss = 0x00;
                     if (rtm) rss = 0x01;
                     else     rss = 0x00;
                     this.pvtM5e.setReaderConfiguration((byte)9, rss);
                     return val;
                 }));

                        // Key 4 with the same encoding as reportRssiInDbm.
                        ParamAdd("CheckAntConnection",
            new Setting(typeof(Boolean), null, true,
                 delegate(object val)
                 {
                     bool checkon = false;
                     int rts = this.pvtM5e.getReaderConfiguration(4);
                     if (rts == 0x00) checkon = false;
                     else if (rts == 0x01) checkon = true;
                     return checkon;
                 },
                 delegate(object val)
                 {
                     bool rtm = (bool)val;
                     byte checkval = 0x00;
                     if (rtm) checkval = 0x01;
                     else checkval = 0x00;
                     this.pvtM5e.setReaderConfiguration((byte)4, checkval);
                     return val;
                 }));

                        // Reads the per-logical-antenna settings and returns one entry per user
                        // antenna, relabelled with the user number. For SLR5800 and SLR6000 only
                        // the first eight entries are kept. Entry LogAntid - 1 is used, so user
                        // antenna 3 on logical 5 takes index 4.
                        ParamAdd("AntPowerConf",
            new Setting(typeof(AntPower[]), null, true,
                 delegate(object val)
                 {
                     List<AntPower> lst = new List<AntPower>();
                     AntPower[] ars = this.pvtM5e.GetLogAntConf();
                     if (this.hwdtls_.module == Reader.Module_Type.MODOULE_SLR5800 || this.hwdtls_.module == Reader.Module_Type.MODOULE_SLR6000)
                     {
                         AntPower[] ar = new AntPower[8];
                         Array.Copy(ars, ar, 8);
                         ars = ar;
                     }
                     foreach (int ids in this.tabAntsByGPO.Keys)
                     {
                         ars[this.tabAntsByGPO[ids].LogAntid - 1].AntId = (byte)ids;
                         lst.Add(ars[this.tabAntsByGPO[ids].LogAntid - 1]);
                     }
                     return lst.ToArray();
                 },
                 delegate(object val)
                 {
                     // The write changes each AntId from user number to logical id inside the
                     // array passed in, so the caller's array holds logical ids afterwards.
                     AntPower[] ars = (AntPower[])val;
                     for (int i = 0; i < ars.Length; i++)
                     {
                         ars[i].AntId = (byte)(this.tabAntsByGPO[ars[i].AntId].LogAntid);
                     }
                     this.pvtM5e.setAntennaPort(ars);
                     return val;
                 }
            ));

                        // Hop table passed through unchanged in both directions.
                        ParamAdd("FrequencyHopTable",
            new Setting(typeof(UInt32[]), null, true,
                 delegate(object val)
                 {
                     return this.pvtM5e.getFrequencyHopTable();
                 },
                 delegate(object val)
                 {
                     this.pvtM5e.SetFrequencyHopTable((UInt32[])val);
                     return val;
                 }));

                        // AntId is sent as given, without translation through tabAntsByGPO.
                        ParamAdd("SingleAntHopTable",
            new Setting(typeof(SingleAntHopTable), null, true, null,
                 delegate(object val)
                 {
                     SingleAntHopTable sahti = (SingleAntHopTable)val;
                     this.pvtM5e.SetAntHopFreTab(sahti.AntId, sahti.HopFreTable);
                     return val;
                 }));

                        // Returns only the first byte of the module reply.
                        ParamAdd("PowerMode",
            new Setting(typeof(byte), null, true,
                 delegate(object val)
                 {
                     return this.pvtM5e.getPowerMode()[0];
                 },
                 delegate(object val)
                 {
                     this.pvtM5e.setPowerMode((byte)val);
                     return val;
                 }));

                        ParamAdd("Temperature",
            new Setting(typeof(byte), null, true,
                 delegate(object val)
                 {
                     // Reads with argument 0 and returns the first byte of the reply.
                     return this.pvtM5e.getCurrentTemperature((byte)0)[0];
                 },
                 delegate(object val)
                 {
                     this.pvtM5e.getCurrentTemperature((byte)val);
                     return val;
                 }));

                        ParamAdd("ReaderDetails",
            new Setting(typeof(byte[]), null, false,
                 delegate(object val)
                 {
                     return this.pvtM5e.getReaderDetails();
                 },
                 null));

                        // Gets or sets the command object's TransportTimeout directly, with no
                        // module traffic.
                        ParamAdd("TransportTimeout",
            new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {

                     return this.pvtM5e.TransportTimeout;
                 },
                 delegate(object val)
                 {
                     this.pvtM5e.TransportTimeout = (int)val;
                     return val;
                 }));

                        // Only the M5E, M5E_C and M5E_PRC modules use configuration key 2, where
                        // 0x00 means 96 and 0x01 means 496; any other stored byte throws. Other
                        // modules always report 496, and their writes are accepted and ignored.
                        // For the M5E family a write must be exactly 96 or 496.
                        ParamAdd("MaxEPCLength",
            new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (hwdtls_.module != Reader.Module_Type.MODOULE_M5E && hwdtls_.module != Reader.Module_Type.MODOULE_M5E_C
                        && hwdtls_.module != Reader.Module_Type.MODOULE_M5E_PRC)
                     {
                         return 496;
                     }
                     byte revdata = this.pvtM5e.getReaderConfiguration(2);
                     if (revdata == 0x00)
                         return 96;
                     else if (revdata == 0x01)
                         return 496;
                     else
                         throw new OpFaidedException(Reader_ErrCode.FAULT_SYSTEM_UNKNOWN_ERROR);
                 },
                 delegate(object val)
                 {
                     if (hwdtls_.module != Reader.Module_Type.MODOULE_M5E && hwdtls_.module != Reader.Module_Type.MODOULE_M5E_C
                       && hwdtls_.module != Reader.Module_Type.MODOULE_M5E_PRC)
                     {
                         return val;
                     }
                     int dv = (int)val;
                     if (dv == 96)
                         this.pvtM5e.setReaderConfiguration((byte)2, (byte)0x00);
                     else if (dv == 496)
                         this.pvtM5e.setReaderConfiguration((byte)2, (byte)0x01);
                     else
                         throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                     return val;
                 }));



            // Reading this entry loads the saved configuration into the parameters. A serial main
            // board takes the blob held by the command object, and an ARM7 board reads it back
            // from flash through ReadSaveConfigOnReader. The bytes are printed to the console and
            // applied by ParamsSave.BytesToParams. A ModuleException is swallowed, and the read
            // returns its argument.
            ParamAdd("InternalSaveConfiguration",
            new Setting(typeof(ReaderConfiguration), null, true,
                delegate(object val)
                {
                    byte[] data = null;
                    try
                    {
                        if (hwdtls_.board == MaindBoard_Type.MAINBOARD_SERIAL)
                        {
                            Debug.WriteLine("no need bootloader");
                            data = this.pvtM5e.SaveConfig;
                        }
                        else if (hwdtls_.board == MaindBoard_Type.MAINBOARD_ARM7)
                        {
                            data = ReadSaveConfigOnReader(0, (byte)200);
                        }
                        if (data != null)
                        {
                            Console.WriteLine("read:");
                            for (int i = 0; i < data.Length; i++)
                            {
                                Console.Write("{0:X2} ", data[i]);
                            }
                            Console.WriteLine("");
                        }
                        
                        // On any other board type data stays null and is passed on as null.
                        ParamsSave.BytesToParams(this, data);
                    }
                    catch (ModuleLibrary.ModuleException)
                    {
                    }
                    return val;
                },
                null));

                    // SaveConf_Save writes every parameter through ParamsSave, and SaveConf_Erase
                    // writes the form built for PARAMLS.NONE; any other code throws
                    // Invalid_func_param. Both go to flash address 0.
                    ParamAdd("SaveConfiguration",
                new Setting(typeof(ReaderConfiguration), null, true, null,
                    delegate(object val)
                    {
                        try
                        {
                            ReaderConfiguration readerConfiguration = (ReaderConfiguration)val;
                            if (readerConfiguration.ReaderConfCode == ReaderConfiguration.SaveConfCode.SaveConf_Save)
                                SaveConfigOnReader(0, ParamsSave.ParamsTobytes(this, PARAMLS.ALL));
                            else if (readerConfiguration.ReaderConfCode == ReaderConfiguration.SaveConfCode.SaveConf_Erase)
                                SaveConfigOnReader(0, ParamsSave.ParamsTobytes(this, PARAMLS.NONE));
                            else
                                throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                            return val;
                        }
                        catch (ModuleLibrary.ModuleException e)
                        {
                            throw e;
                        }
                    }));

            // A read repeats a DATA_DECRYPT request with no data and feeds each reply to
            // M5eEncryptionData until a final frame marker arrives. The loop has no exit other
            // than that or an exception. The rebuilt payload is returned.
            ParamAdd("EncryptData",
            new Setting(typeof(byte[]), null, true,
                 delegate(object val)
                {
                    M5eEncryptionData md = new M5eEncryptionData();
                    do
                    {
                        List<byte> lb = new List<byte>();
                        lb.AddRange(Build_ToSubOp_Cmds(M5eReader.SLBSUBCmdCodeE.DATA_DECRYPT, null));
                        md.AddByteData(this.pvtM5e.EncryptData(lb.ToArray()));
                    }
                    while (!md.IsRevd) ;
                    return md.From_ByteData();
                },
                 delegate(object val)
                {
                    // A write accepts at most 1400 bytes. That maximum splits into six frames,
                    // five of 234 bytes and one of 230, and each frame is sent as a DATA_ENCRYPT
                    // sub-command.
                    byte[] datas = (byte[])val;
                    if (datas.Length > 1400)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    M5eEncryptionData md = new M5eEncryptionData(datas);
                    while (true)
                    {
                        byte[] cmddata = md.To_CmdData();
                        if (cmddata != null)
                        {
                            List<byte> lb = new List<byte>();
                            lb.AddRange(Build_ToSubOp_Cmds(M5eReader.SLBSUBCmdCodeE.DATA_ENCRYPT, cmddata));
                            this.pvtM5e.EncryptData(lb.ToArray());
                        }
                        else
                            break;
                    }
                    return val;
                }));
            // The ModuleSave_ entries share one pattern: a module that Msp does not support throws
            // err_Not_Support_Op, and a false return from Msp throws OPFAILED.
            ParamAdd("ModuleSave_AutoApp",
            new Setting(typeof(bool), null, true,
                delegate(object val)
                {
                    if (!Msp.issupport(this.hwdtls_.module))
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    return Msp.Get_AutoApp();
                },
                delegate(object val)
                {
                    if (!Msp.issupport(this.hwdtls_.module))
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    if (!Msp.Set_AutoApp((bool)val))
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));
            ParamAdd("ModuleSave_Baudrate",
            new Setting(typeof(Int32), null, true,
                delegate(object val)
                {
                    if (!Msp.issupport(this.hwdtls_.module))
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    return Msp.Get_Baudrate();
                },
                delegate(object val)
                {
                    if (!Msp.issupport(this.hwdtls_.module))
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    if (!Msp.Set_Baudrate((Int32)val))
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));
            // Null or an empty array sets the default flag and sends an empty list; any other
            // array goes with the flag false. This entry has no read delegate.
            ParamAdd("ModuleSave_Ant_port",
                new Setting(typeof(Int32[]), null, true,
                null,
                delegate(object val)
                {
                    bool bdef = false;
                    int[] ants;
                    if (val == null)
                    {
                        bdef = true;
                        ants = new Int32[0];
                    }
                    else
                        ants = (Int32[])val;

                    if (ants.Length < 1)
                        bdef = true;
                    if (!Msp.Set_Ant_Port(ants, bdef))
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));

            // The write takes a flat array of (power, interval, runtime) triples whose length must
            // be a positive multiple of three. [30,10,200,25,10,300] becomes powers [30,25],
            // intervals [10,10] and runtimes [200,300]. Null sends one zero triple with the
            // default flag.
            ParamAdd("ModuleSave_Ant_Power_Time",
                new Setting(typeof(UInt16[]), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_Ant_Power_Time();
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     UInt16[] values, powers, intervals, runtimes;
                     bool bdef = false;
                     if (val == null)
                     {
                         powers = new UInt16[1]; powers[0] = 0;
                         intervals = new UInt16[1]; intervals[0] = 0;
                         runtimes = new UInt16[1]; runtimes[0] = 0;
                         bdef = true;
                     }
                     else
                     {
                         values = (UInt16[])val;

                         if (values.Length < 3 || values.Length % 3 != 0)
                             throw new OpFaidedException(Reader_ErrCode.bt_verify_params_err);
                         powers = new UInt16[values.Length / 3];
                         intervals = new UInt16[values.Length / 3];
                         runtimes = new UInt16[values.Length / 3];
                         for (int i = 0, j = 0; i < values.Length; j++, i += 3)
                         {
                             powers[j] = values[i];
                             intervals[j] = values[i + 1];
                             runtimes[j] = values[i + 2];
                         }
                     }
                     if (!Msp.Set_Ant_Power_Time(powers, intervals, runtimes, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));
            ParamAdd("ModuleSave_Region",
            new Setting(typeof(Region), null, true,
                delegate(object val)
                {
                    if (!Msp.issupport(this.hwdtls_.module))
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    return Msp.Get_Region();
                },
                delegate(object val)
                {
                    if (!Msp.issupport(this.hwdtls_.module))
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    // Null sets the default flag, with Region.NA passed as the region.
                    bool bdef = false;
                    Region rg = Region.NA;
                    if (val == null)
                        bdef = true;
                    else
                        rg = (Region)val;
                    if (!Msp.Set_Region(rg, bdef))
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));
            ParamAdd("ModuleSave_Frenqency",
                new Setting(typeof(Int32[]), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_Frenqency();
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     // Null sets the default flag and passes a null list; any array is sent as
                     // given.
                     bool bdef = true;
                     Int32[] ints = null;
                     if (val != null)
                     {
                         bdef = false;
                         ints = (Int32[])val;
                     }
                     if (!Msp.Set_Frenqency(ints, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));
            
            ParamAdd("ModuleSave_Frenqency_time",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_Frenqency_time();
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     // The value 0x5A requests the default; any other value is sent as a real
                     // setting.
                     bool bdef = true;
                     if ((int)val != 0x5A)
                         bdef = false;
                     if (!Msp.Set_Frenqency_time((int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ProtocolConfig_Gen2_M",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return (int)Msp.Get_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_M);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     // Same 0x5A default convention; the read casts the stored value to int.
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_M, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ProtocolConfig_Gen2_Q",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Q);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Q, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ProtocolConfig_Gen2_Session",
                new Setting(typeof(Gen2.Session), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return (Gen2.Session)Msp.Get_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Session);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     // The remaining protocol entries follow the same 0x5A convention, with the
                     // read cast to the parameter's type.
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Session, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ProtocolConfig_Gen2_Target",
                new Setting(typeof(Gen2.Target), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return (Gen2.Target)Msp.Get_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Target);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Target, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ProtocolConfig_Current_Protocol",
                new Setting(typeof(TagProtocol), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return (TagProtocol)Msp.Get_TagProtocolConfig();
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     // No default convention here; the int value is sent as is.
                     if (!Msp.Set_TagProtocolConfig((int)val))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));
            ParamAdd("ModuleSave_ReaderConfig_Antenna_Identifier",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Antenna_Identifier);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     // The reader configuration entries below share the 0x5A default convention.
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Antenna_Identifier, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ReaderConfig_Check_Antenna_Connection",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Check_Antenna_Connection);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Check_Antenna_Connection, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ReaderConfig_GPIO_Antenna_Switch",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.GPIO_Antenna_Switch);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.GPIO_Antenna_Switch, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ReaderConfig_Maximum_EPC_Length",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Maximum_EPC_Length);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Maximum_EPC_Length, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ReaderConfig_Record_highest_RSSI",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Record_highest_RSSI);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Record_highest_RSSI, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ReaderConfig_TagData_Identifier",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.TagData_Identifier);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.TagData_Identifier, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ReaderConfig_Transmit_Mode",
                new Setting(typeof(Int32), null, true,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Transmit_Mode);
                 },
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     bool bdef = false;
                     if ((int)val == 0x5A)
                         bdef = true;
                     if (!Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Transmit_Mode, (int)val, bdef))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ReaderConfig_default",
                new Setting(typeof(bool), null, true, null,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     // Writing false does nothing. Writing true calls Set_ReaderConfig for
                     // Transmit_Mode with value 0 and the default flag.
                     bool bdef = (bool)val;
                     if (!bdef)
                         return val;
                     if (!Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Transmit_Mode, 0, true))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));

            ParamAdd("ModuleSave_ProtocolConfig_default",
                new Setting(typeof(bool), null, true, null,
                 delegate(object val)
                 {
                     if (!Msp.issupport(this.hwdtls_.module))
                         throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                     // Writing true calls Set_ProtocolConfig for Gen2_M with value 0 and the
                     // default flag; false does nothing.
                     bool bdef = (bool)val;
                     if (!bdef)
                         return val;
                     if (!Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_M, 0, true))
                         throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                     return val;
                 }));
            ParamAdd("ModuleSave_default",
            new Setting(typeof(bool), null, true, null,
                delegate(object val)
                {
                    if (!Msp.issupport(this.hwdtls_.module))
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    // Writing true resets all saved parameters through Msp.Set_default; false does
                    // nothing.
                    bool bdef = (bool)val;
                    if (!bdef)
                        return val;
                    if (!Msp.Set_default())
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));

            ParamAdd("ModuleSave_readytoupdate",
            new Setting(typeof(bool), null, true, null,
                delegate(object val)
                {
                    if (!Msp.issupport(this.hwdtls_.module))
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    // Writing true calls Msp.ReadyToUpdate; false does nothing.
                    bool bdef = (bool)val;
                    if (!bdef)
                        return val;
                    if (!Msp.ReadyToUpdate())
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));
            // Flags stored on the command object with no module traffic here. FastId is read by
            // AsyncParseNextTag when it parses EPC blocks.
            ParamAdd("TagFoucs",
            new Setting(typeof(bool), null, true,
                delegate(object val)
                {
                    return this.pvtM5e.m_IsTagFocus;
                },
                delegate(object val)
                {
                    this.pvtM5e.m_IsTagFocus = (bool)val;
                    return val;
                }));
            ParamAdd("AutoStop",
            new Setting(typeof(bool), null, true,
                delegate(object val)
                {
                    return this.pvtM5e.m_IsAutoStop;
                },
                delegate(object val)
                {
                    this.pvtM5e.m_IsAutoStop = (bool)val;
                    return val;
                }));

            ParamAdd("FastId",
            new Setting(typeof(bool), null, true,
                delegate(object val)
                {
                    return this.pvtM5e.m_IsFastId;
                },
                delegate(object val)
                {
                    this.pvtM5e.m_IsFastId = (bool)val;
                    return val;
                }));

            // Write-only triggers: any written value starts the bootloader, or the application
            // firmware below, and the entry returns null.
            ParamAdd("StartBootloader",
            new Setting(typeof(string), null, true, null,
                 delegate(object val)
                 {
                     pvtM5e.startBootloader();
                     return null;
                 }));

            ParamAdd("StartAPPFirmware",
            new Setting(typeof(string), null, true, null,
                delegate(object val)
                {
                    pvtM5e.bootFirmware();
                    return null;
                }));

            ParamAdd("Ex10FastModeParams",
            new Setting(typeof(Ex10FastModeParams), null, true,
                 delegate(object val)
                 {
                     return pvtM5e.ex10params;
                 },
                delegate(object val)
                {
                    // Writing null clears the parameters and turns fast mode off; any other value
                    // stores them and turns it on.
                    if (val == null)
                    {
                        pvtM5e.ex10params = null;
                        pvtM5e.m_IsExFastmode = false;
                    }
                    else
                    {
                        pvtM5e.ex10params = (Ex10FastModeParams)val;
                        pvtM5e.m_IsExFastmode = true;
                    }
                    return null;
                }));
            ParamAdd("NXPU8",
            new Setting(typeof(int), null, true,
                delegate(object val)
                {
                    return pvtM5e.m_NxpU8;
                },
                   delegate(object val)
                   {
                       // Writing 1 to 3 replaces Singulation with a one-bit EPC-bank filter, mask
                       // 0x80, at bit address 0x0204 or 0x0203. Writing 1 also sets an embedded
                       // read of 12 TID bytes from address 0. Any other value clears both
                       // parameters and stores 0. In every case the Singulation a user had set is
                       // overwritten.
                       int u8 = (int)val;
                       switch (u8)
                       {
                           case 1:
                               Gen2.Gen2TagFilter k1 = new Gen2.Gen2TagFilter(0x01, new byte[] { 0x80 }, Gen2.MemBank.EPC, 0x0204, false);
                               ParamSet("Singulation", k1);
                               EmbededCmdData k11 = new EmbededCmdData(Gen2.MemBank.TID, 0x0000, 6 * 2);
                               ParamSet("EmbededCmdOfInventory", new EmbededCmdData[] { k11 });
                               pvtM5e.m_NxpU8 = 1;
                               break;
                           case 2:
                               Gen2.Gen2TagFilter k2 = new Gen2.Gen2TagFilter(0x01, new byte[] { 0x80 }, Gen2.MemBank.EPC, 0x0203, false);
                               ParamSet("Singulation", k2);
                               pvtM5e.m_NxpU8 = 2;
                               break;
                           case 3:
                               Gen2.Gen2TagFilter k3 = new Gen2.Gen2TagFilter(0x01, new byte[] { 0x80 }, Gen2.MemBank.EPC, 0x0204, false);
                               ParamSet("Singulation", k3);
                               pvtM5e.m_NxpU8 = 3;
                               break;
                           default:
                               ParamSet("Singulation", null);
                               ParamSet("EmbededCmdOfInventory", null);
                               pvtM5e.m_NxpU8 = 0;
                               break;
                       }
                       return val;
                   }));
        }

        /// <summary>
        /// Additive checksum: the low byte of the sum of all bytes. For AA 42 the sum is 0xEC.
        /// </summary>
        byte GetSubcrc(byte[] data)
        {
            int crc = 0;
            for (int i = 0; i < data.Length; i++)
                crc += data[i];
            return (byte)(crc & 0xFF);
        }
        /// <summary>
        /// Frame layout: an optional 0xAA, the ten fixed bytes from getMTbytes, the two code bytes,
        /// any data, the checksum of code and data only, then Subendcode. DATA_DECRYPT with no data
        /// gives AA, the ten bytes, AA 42, EC, BB.
        /// </summary>
        byte[] Build_ToSubOp_Cmds(M5eReader.SLBSUBCmdCodeE Rcc, byte[] data,bool isopde)
        {
            List<byte> l_b = new List<byte>();
            List<byte> l_l = new List<byte>();
            l_b.Add((byte)(((int)Rcc & 0xFF00) >> 8)); l_b.Add((byte)(((int)Rcc & 0x00FF)));//命令码
            if (data != null)
                l_b.AddRange(data);
            l_b.Add(GetSubcrc(l_b.ToArray()));    //校验码
            l_b.Add(Subendcode);
            // The firmware loaders pass false to leave the leading 0xAA out.
            if(isopde)
                l_l.Add((byte)0xAA);
            l_l.AddRange(getMTbytes());
            l_l.AddRange(l_b);
            return l_l.ToArray();
        }
        /// <summary>
        /// Default form, with the leading 0xAA.
        /// </summary>
        byte[] Build_ToSubOp_Cmds(M5eReader.SLBSUBCmdCodeE Rcc, byte[] data)
        {
            return Build_ToSubOp_Cmds(Rcc, data, true);
        }

        /// <summary>
        /// Fixed ten-byte sub-command prefix. AsyncParseMsgBuffer compares against the first two of
        /// these byte values to recognise the end-of-read reply.
        /// </summary>
        private static byte[] getMTbytes()
        {
            return new byte[] {0x4D,0x6F,0x64,0x75,0x6C,0x65,0x74,0x65,0x63,0x68};
        }
        
        /// <summary>
        /// Disposes Msp, then stops any reading. Close sits in finally, so the stream is closed
        /// even if StopReading throws.
        /// </summary>
        public override void Disconnect()
        {
            if (Msp != null)
                Msp.Dispose();
            if (pvtM5e != null)
            {
                try
                {
                    StopReading();
                }
                finally
                {
                    pvtM5e.Close();
                }
            }
        }
        /// <summary>
        /// Returns the first candidate alone, or paired with the first later candidate on a
        /// different channel where either one has GPOid 0 or both share GPO id and level.
        /// Candidates on the same channel are never paired.
        /// </summary>
        int[] SelectASearch(List<int> candidates)
        {
            if (candidates.Count == 1)
                return new int[] { candidates[0] };
            else
            {
                for (int i = 1; i < candidates.Count; i++)
                {
                    if (tabAntsByGPO[candidates[0]].Chanid == tabAntsByGPO[candidates[i]].Chanid)
                        continue;
                    if (tabAntsByGPO[candidates[0]].GPOid == 0x00 || tabAntsByGPO[candidates[i]].GPOid == 0x00
                        || (tabAntsByGPO[candidates[0]].GPOid == tabAntsByGPO[candidates[i]].GPOid && tabAntsByGPO[candidates[0]].GPOState == tabAntsByGPO[candidates[i]].GPOState))
                    {
                        return new int[] { candidates[0], candidates[i] };
                    }
                }
                return new int[] { candidates[0] };
            }
        }
        /// <summary>
        /// Reads the antenna list from ReadPlan, which must be a SimpleReadPlan, and programs the
        /// module with two bytes per antenna, the logical id twice: antennas [1,3] on logical 1 and
        /// 4 send [1,1,4,4]. It records the antennas and marks the last change as a search, so
        /// SwitchAnt knows the module's state. An antenna number missing from tabAntsByGPO throws
        /// KeyNotFoundException.
        /// </summary>
        int[] PrepForSearch(out ModuleLibrary.SearchFlags sflags)
        {
            SimpleReadPlan srp = (SimpleReadPlan)ParamGet__("ReadPlan");
            int[] selectedAnts = srp.Antennas;
            if (selectedAnts.Length == 0)
            {
                throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            }

            // The flag is fixed here; callers branch on it in their switch statements.
            sflags = ModuleLibrary.SearchFlags.SINGLE_ANTENNA;

            List<byte> mxbytes = new List<byte>();
            for (int c = 0; c < selectedAnts.Length; c++)
            {
                Debug.WriteLine("selectedAnts[c]].LogAntid :" + this.tabAntsByGPO[selectedAnts[c]].LogAntid.ToString());
                mxbytes.Add((byte)tabAntsByGPO[selectedAnts[c]].LogAntid);
                mxbytes.Add((byte)tabAntsByGPO[selectedAnts[c]].LogAntid);
            }
            pvtM5e.setAntennaPort(mxbytes.ToArray());
            lastSearchAnts.Clear();
            lastSearchAnts.AddRange(selectedAnts);
            lastReaderOpType = 1;
            return selectedAnts;
        }
        internal override void ResetTagCount__() { }
        /// <summary>
        /// Counts tags from a timed inventory. When EmdSecureDataOfInventory is set, the password
        /// is either its fixed password or a packed word: the bit count in the top byte, the start
        /// word (start bit / 16) in the next byte, and zeros below. With 8 bits starting at bit 32,
        /// that gives 0x08020000.
        /// </summary>
        internal override int ReadTagCount__(int milliseconds)
        {
            pvtM5e.isSearching = true;
            ModuleLibrary.SearchFlags x;
            int[] antlist = PrepForSearch(out x);
            EmdSecureReadData esrd = (EmdSecureReadData)(ParamGet__("EmdSecureDataOfInventory"));
            UInt32 pwd = (UInt32)ParamGet__("AccessPassword");
            if (esrd != null)
            {
                if (esrd.PwdType == EmdSecureReadData.ESRD_AccessPasswordType.ESRD_Fix_AccessPassword)
                    pwd = esrd.AccessPassword;
                else
                {
                    pwd = (UInt32)((esrd.ApIndexBitsNumInEpc << 24) | ((esrd.ApIndexStartBitsInEpc / 16) << 16) | (0) << 8 | (0));
                }
            }
            switch (x)
            {
                case ModuleLibrary.SearchFlags.AUTO_LOGANTS:
                case SearchFlags.BOTHMONO_START1:
                case SearchFlags.BOTHMONO_START2:
                    {
                        int x1 = pvtM5e.readTagIdMultiple(x, (UInt16)milliseconds, pwd, (TagFilter)ParamGet__("Singulation"), (EmbededCmdData[])ParamGet__("EmbededCmdOfInventory"),
                            esrd);
                        pvtM5e.isSearching = false;
                        return x1;
                    }
                default:
                    {
                        // Splits the time evenly across antennas with integer division, so 1000 ms
                        // over three antennas gives 333 ms each. For logical-antenna entries, the
                        // first switch after PrepForSearch resends the port only if more than one
                        // antenna was planned; later switches compare logical ids.
                        int mlperant = milliseconds / (antlist.Length);
                        int count = 0;
                        for (int i = 0; i < antlist.Length; i++)
                        {
                            SwitchAnt(antlist[i]);
                            count += pvtM5e.readTagIdMultiple(x, (UInt16)mlperant, pwd, (TagFilter)ParamGet__("Singulation"), (EmbededCmdData[])ParamGet__("EmbededCmdOfInventory"),
                                esrd);
                        }
                        pvtM5e.isSearching = false;
                        return count;
                    }
            }
        }

        /// <summary>
        /// Builds a marker record that carries only a protocol id; the async parser uses -1 to mark
        /// a loop start in the tag pool.
        /// </summary>
        private TagReadData AddVirtualTag(int value)
        {
            TagReadData ret = new TagReadData();
            ret.pvtProtocolId = value;

            return ret;
        }

        
        /// <summary>
        /// Parses one tag record starting at offset. Each metadata field is present only when its
        /// bit is set in mateflag, and the fields are read in a fixed order: read count, RSSI,
        /// antenna, frequency, timestamp, phase, protocol, embedded data, chip id, then the EPC
        /// block. Every field advances pos, so the order and widths here must match the incoming
        /// layout exactly.
        /// </summary>
        internal TagReadData AsyncParseNextTag(byte[] buf,
            int offset, ushort mateflag)
        {
            int taglen = 0;
            int pos = offset;

            TagReadData rData = new TagReadData();
            // A missing read count defaults to 1; RSSI is one signed byte.
            if ((mateflag & m5eCommands.TAG_METADATA_READCOUNT) == m5eCommands.TAG_METADATA_READCOUNT)
                rData.pvtReadCount = buf[pos++];
            else
                rData.pvtReadCount = 1;
            if ((mateflag & m5eCommands.TAG_METADATA_RSSI) == m5eCommands.TAG_METADATA_RSSI)
                rData.pvtLqi = (sbyte)buf[pos++];
            else
                rData.pvtLqi = 0;
            if ((mateflag & m5eCommands.TAG_METADATA_ANTENNAID) == m5eCommands.TAG_METADATA_ANTENNAID)
            {
                // Only the low four bits hold the logical antenna. It becomes the matching user
                // number when one exists, and a final value of 0 is reported as 16.
                rData.pvtAntenna = buf[pos++] & 0x0F;
                foreach (int id in tabAntsByGPO.Keys)
                {
                    if (rData.pvtAntenna == tabAntsByGPO[id].LogAntid)
                    {
                        rData.pvtAntenna = id;
                        break;
                    }
                }
                if (rData.pvtAntenna == 0)
                    rData.pvtAntenna = 16;
            }
            else
                rData.pvtAntenna = 0;
            if ((mateflag & m5eCommands.TAG_METADATA_FREQUENCY) == m5eCommands.TAG_METADATA_FREQUENCY)
            {
                // Three bytes, high first: 0D BB A0 gives 900000.
                rData.pvtFrequency =
                    (buf[pos] << 16) |
                    (buf[pos + 1] << 8) |
                    (buf[pos + 2]);
                pos += 3;
            }
            else
                rData.pvtFrequency = 0;
            if ((mateflag & m5eCommands.TAG_METADATA_TIMESTAMP) == m5eCommands.TAG_METADATA_TIMESTAMP)
            {
                // Four bytes, high first.
                rData.pvtReadOffset =
                    (buf[pos] << 24) |
                    (buf[pos + 1] << 16) |
                    (buf[pos + 2] << 8) |
                    (buf[pos + 3]);
                pos += 4;
            }
            else
                rData.pvtReadOffset = 0;
            // The base time is the moment of parsing, not a value from the message.
            rData.pvtBaseTime = DateTime.Now;
            if ((mateflag & m5eCommands.TAG_METADATA_PHASE) == m5eCommands.TAG_METADATA_PHASE)
            {
                // Module types whose name contains SIM keep only the low four bits of the first
                // phase byte, a 12-bit value, while others keep both bytes: F3 21 gives 0x321 or
                // 0xF321.
                if (!(pvtM5e.m5eunitype.module.ToString().IndexOf("SIM") == -1))//M6e sim
                {
                    rData.pvtPhase = ((buf[pos] & 0x0F) << 8) | buf[pos + 1];
                }
                else  //M6e jic
                {
                    rData.pvtPhase = ((buf[pos] & 0xFF) << 8) | buf[pos + 1];
                }
                pos += 2;
            }
            if ((mateflag & m5eCommands.TAG_METADATA_PROTOCOL) == m5eCommands.TAG_METADATA_PROTOCOL)
            {
                rData.pvtProtocolId =
                    (sbyte)buf[pos++];
            }
            if ((mateflag & m5eCommands.TAG_EMBEDED_DATA) == m5eCommands.TAG_EMBEDED_DATA)
            {
                // The length field counts bits, so 0x0060 means 12 bytes. A length past the end of
                // the buffer throws the format error, which AsyncParseMsgBuffer turns into an
                // async read error.
                taglen = ((buf[pos] << 8) | buf[pos + 1]) / 8;
                pos += 2;
                if (taglen > buf.Length - pos)
                    throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
                // A zero length leaves BankData null rather than empty.
                if (taglen > 0)
                {
                    rData.BankData = new byte[taglen];
                    Array.Copy(buf, pos, rData.BankData, 0, taglen);
                    pos += taglen;
                }
                else
                    rData.BankData = null;
            }
            else
                rData.BankData = null;
            if ((mateflag & m5eCommands.TAG_EMBEDED_CHIPID) == m5eCommands.TAG_EMBEDED_CHIPID)
            {
                // A first byte of 0xAA means the second carries the chip id, shown as two hex
                // digits; anything else gives the text disable.
                byte isnxp = buf[pos];
                byte isochip = buf[pos + 1];
                pos += 2;
                rData.pvtChipID = 
                     isnxp == 0xAA ? isochip.ToString("X2") : "disable";
            }
            // Looks at the next byte without consuming it; a value of 0x05 sets the antenna to
            // 0x69. In fast modes this is the byte skipped next; otherwise it is the length byte
            // read below.
            if (buf[pos] % 2 != 0)
            {
                if (buf[pos] == 0x05)
                    rData.pvtAntenna = 0x69;
            }

            byte[] epc = new byte[0];
            // Fast modes 1 to 3 skip one byte, take a fixed 2, 2 or 4 byte id and return at once,
            // with no PC, CRC or phase merge.
            if (pvtM5e.m_FastMode != 0)
                pos++;
            if (pvtM5e.m_FastMode == 1)
            {
                epc = new byte[2];
                Array.Copy(buf, pos, epc, 0, epc.Length);
                rData.pvtTagData = new TagData(epc);
                return rData;
            }
            else if (pvtM5e.m_FastMode == 2)
            {
                epc = new byte[2];
                Array.Copy(buf, pos, epc, 0, epc.Length);
                rData.pvtTagData = new TagData(epc);
                return rData;
            }
            else if (pvtM5e.m_FastMode == 3)
            {
                epc = new byte[4];
                Array.Copy(buf, pos, epc, 0, epc.Length);
                rData.pvtTagData = new TagData(epc);
                return rData;
            }
            else
            {
                // The length byte counts PC and CRC together with the EPC, hence the minus 4: 0x10
                // gives a 12-byte EPC. The bound check keeps room for those four bytes and
                // otherwise throws the format error.
                int epclen = buf[pos++] - 4;
                if (epclen < 0 || epclen > buf.Length - pos - 4)
                    throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
                epc = new byte[epclen];

                bool isFastId = false;
                // With FastId on, ParseFastIdEPC may fill epc itself from the PC position, and
                // when it reports success the plain copy is skipped. pos then advances by
                // epc.Length, so the length of the array it leaves decides where the CRC is read.
                if (pvtM5e.m_IsFastId)
                {
                    int fastDataLen = 0;
                    isFastId = ModuleLibrary.SpecTags.ParseFastIdEPC(buf, pos, ref epc, ref fastDataLen);
                }
                rData.pvtPC = (UInt16)((buf[pos] << 8) | buf[pos + 1]);
                pos += 2;

                if (!isFastId)
                {
                    Array.Copy(buf, pos, epc, 0, epc.Length);
                }
                rData.pvtTagData = new TagData(epc);
                pos += epc.Length;
                rData.pvtCRC = (UInt16)((buf[pos] << 8) | buf[pos + 1]);
                pos += 2;
                if ((mateflag & m5eCommands.TAG_METADATA_PHASE) == m5eCommands.TAG_METADATA_PHASE)
                {
                    // For the listed SIM module types, the low 12 bits of the CRC move into bits
                    // 16-27 of the phase: phase 0x321 with CRC 0xABCD becomes 0x0BCD0321.
                    if (!(pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7100 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7200 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7300 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7400 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7500 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7600&&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3100 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3110 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3200 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3300 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3400 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3500 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3600 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5100 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5200 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5300 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5400 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5500 &&
                                  pvtM5e.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5600))
                    {
                        rData.pvtPhase = (rData.pvtPhase | ((rData.pvtCRC & 0x0FFF) << 16));
                    }
                }
                return rData;
            }
        }

        /// <summary>
        /// Parses a module status record at offset: an antenna byte, a three-byte frequency, then
        /// one byte each for antenna connection, the _antRl field and temperature, present when
        /// bits 0x1, 0x2 and 0x4 of moduStatus are set. The time is the local clock formatted as
        /// HH:mm:ss.fff.
        /// </summary>
        internal ModuleReadData AsyncParseNextModule(byte[] buf, int offset, int moduStatus)
        {
            int pos = offset;

            ModuleReadData rData = new ModuleReadData();
            rData._time = DateTime.Now.ToString("HH:mm:ss.fff");

            rData._antx = buf[pos++];
            rData._fre = (buf[pos] << 16) | (buf[pos + 1] << 8) | (buf[pos + 2]);
            pos += 3;
            if ((moduStatus & 0x0001) == 0x0001)
                rData._antConect = buf[pos++];
            if ((moduStatus & 0x0002) == 0x0002)
                rData._antRl = buf[pos++];
            if ((moduStatus & 0x0004) == 0x0004)
                rData._moduTemp = buf[pos++];


            return rData;
        }

        /// <summary>
        /// Counts bytes from start up to and including the first 0xFF, or returns datalen if there
        /// is none. Callers pass curpos + 1 and add the count to curpos, which then points at that
        /// 0xFF: for bytes 12 34 FF at curpos 0 the count is 2, and curpos becomes 2.
        /// </summary>
        private void AsyncFindNextHeader(
			byte[] MsgBuffer,
			int start,
			int datalen,
			out int nextpos)
        {
            nextpos = 0;
            while (nextpos != datalen)
            {
                if (MsgBuffer[start + nextpos] == 0xFF)
                {
                    nextpos++;
                    break;
                }
                nextpos++;
            }
        }
        /// <summary>
        /// Parses as many complete frames as the buffer holds. A frame is 0xFF, a length byte, then
        /// msglen + 5 more bytes, the last two being a CRC over everything before them, so msglen +
        /// 7 in all. Returns 0 with TotMsglen set to the bytes consumed, -1 after storing an error
        /// in m_AsyncReadError, 1 for the end-of-read reply, or 2 for an end reply that also marks
        /// a loop start.
        /// </summary>
        int AsyncParseMsgBuffer(byte[] MsgBuffer, int TotDatalen, out int TotMsglen)
        {
            int figpos, msglen, flagword;
            int curpos = 0;
            TotMsglen = 0;

            while (true)
            {
                figpos = 0;

                // Seven bytes is the smallest frame; fewer are kept for the next read.
                if (TotDatalen - curpos < 7)
                {
                    break;
                }

                // Not at a header, so the scan skips ahead to the next 0xFF. If there is none,
                // curpos lands on the last byte, which is kept as leftover.
                if (MsgBuffer[curpos + figpos++] != 0xFF)
                {
                    int findnextpos;
                    AsyncFindNextHeader(MsgBuffer, curpos + 1, TotDatalen - curpos - 1, out findnextpos);

                    curpos += findnextpos;
                    Debug.WriteLine("ex!!!!!!!!!-----------------0xff");
                }
                else
                {
                    msglen = MsgBuffer[curpos + figpos++];

                    // A partial frame stays in the buffer: msglen 20 needs 27 bytes from curpos.
                    if (msglen + 7 > TotDatalen - curpos)
                    {
                        break;
                    }

                    byte[] crc = new byte[2];
                    byte[] Crcdata = new byte[msglen + 5];
                    System.Array.Copy(MsgBuffer, curpos, Crcdata, 0, msglen + 5);
                    crc = m5eCommands.calcReturnCRC(Crcdata);
                    // On a CRC mismatch this 0xFF is treated as noise and scanning resumes at the
                    // next one.
                    if (crc[0] != MsgBuffer[curpos + msglen + 5] || crc[1] != MsgBuffer[curpos + msglen + 6])
                    {
                        int findnextpos;
                        AsyncFindNextHeader(MsgBuffer, curpos + 1, TotDatalen - curpos - 1, out findnextpos);

                        curpos += findnextpos;
                        Debug.WriteLine("ex!!!!!!!!!--------------crc");
                    }
                    else
                    {
                        // Byte 2 must be 0xAA and bytes 3-4 a zero status. Otherwise the read
                        // stops with an error instead of resynchronising, and a nonzero status is
                        // stored as the error code.
                        if (MsgBuffer[curpos + figpos++] != 0xAA)
                        {
                            this.m_AsyncReadError = (int)Reader_ErrCode.interal_Msg_Format_err;
                            Debug.WriteLine("Asy error stop:!=0xAA");
                            return -1;
                        }
                        int status = ((MsgBuffer[curpos + figpos] << 8) | (MsgBuffer[curpos + figpos + 1]));
                        if (status != 0)
                        {
                            this.m_AsyncReadError = status;
                            Debug.WriteLine("Asy error stop:statuscode != 0");
                            return -1;
                        }
                        figpos += 2;
                        // A payload that starts with the same two byte values as getMTbytes is the
                        // end-of-read reply. If bytes 10 and 11 of the payload are AA 49, a
                        // loop-start marker tag goes into the pool first. Either way the method
                        // returns at once, so later frames in the buffer are not parsed.
                        if (MsgBuffer[curpos + figpos] == 0x4D && MsgBuffer[curpos + figpos + 1] == 0x6F)
                        {
                            if (MsgBuffer[curpos + figpos + 10] == 0xAA && MsgBuffer[curpos + figpos + 11] == 0x49)
                            {
                                TagReadData loopStart = AddVirtualTag(-1);
                                loopStart.pvtTagData = new TagData("");
                                this.m_trdpool.tagInsert(loopStart);
                                return 2;
                            }
                            Debug.WriteLine("return successfully " + Environment.TickCount);
                            return 1;
                        }
                        else if (MsgBuffer[curpos + figpos] == 0x58 && MsgBuffer[curpos + figpos + 1] == 0x54 && MsgBuffer[curpos + figpos + 2] == 0x53 && MsgBuffer[curpos + figpos + 3] == 0x4A)
                        {
                            // Four-byte heartbeat marker: refreshes hbstart and turns on the
                            // heartbeat timeout.
                            hbstart = DateTime.Now;
                            curpos += (msglen + 7);
                            IsRecvHeartBeat = true;
                            Debug.WriteLine("recv heartbeat data .................");
                        }
                        else if (MsgBuffer[curpos + figpos] == 0x47 && MsgBuffer[curpos + figpos + 1] == 0x49 && MsgBuffer[curpos + figpos + 2] == 0x4F)
                        {
                            // GPI reply marker; the byte that follows is kept as the input state.
                            this.AsyncGPIState = MsgBuffer[curpos + figpos + 3];
                            this.IsAsyncRecvGPIGet = true;
                            curpos += (msglen + 7);
                            Debug.WriteLine("recv getgpi data ................."+this.AsyncGPIState.ToString());
                        }
                        else if (MsgBuffer[curpos + figpos] == 0x53 && MsgBuffer[curpos + figpos + 1] == 0x49 && MsgBuffer[curpos + figpos + 2] == 0x4F)
                        {
                            // GPO-set acknowledgement marker; only the flag is set.
                            curpos += (msglen + 7);
                            this.IsAsyncRecvGPOSet = true;
                            Debug.WriteLine("recv setgpo data .................");
                        }else
                        {
                            // Any other payload starts with a 16-bit word. 0xCC33 marks a module
                            // status record, whose four-byte status mask is followed by the record
                            // at offset 11 of the frame. Any other value is the tag metadata mask,
                            // and the tag record follows it.
                            flagword = (ushort)((MsgBuffer[curpos + figpos] << 8) | (MsgBuffer[curpos + figpos + 1]));
                            if (flagword == 0xCC33)
                            {
                                figpos += 2;
                                int moduStatus = (MsgBuffer[curpos + figpos] << 24) | (MsgBuffer[curpos + figpos + 1] << 16)
                                    | (MsgBuffer[curpos + figpos + 2] << 8) | (MsgBuffer[curpos + figpos + 3]);
                                listMRD.Add(AsyncParseNextModule(MsgBuffer, curpos + 11, moduStatus));
                                curpos = curpos + (msglen + 7);
                                hbstart = DateTime.Now;
                            }
                            else
                            {
                                TagReadData trd;
                                // Bad tag data of any of these kinds stops the read with the
                                // format error instead of ending the thread with an unhandled
                                // exception.
                                try
                                {
                                    trd = AsyncParseNextTag(MsgBuffer, curpos + figpos + 2, (ushort)flagword);
                                }
                                catch (OpFaidedException)
                                {
                                    return AsyncMsgFormatError();
                                }
                                catch (IndexOutOfRangeException)
                                {
                                    return AsyncMsgFormatError();
                                }
                                catch (ArgumentException)
                                {
                                    return AsyncMsgFormatError();
                                }
                                // The pool applies the duplicate and RSSI options set by
                                // AsyncStartReading__.
                                m_trdpool.tagInsert(trd);
                                curpos = curpos + (msglen + 7);
                                hbstart = DateTime.Now;
                            }
                        }
                    }
                }

            }
            // Everything before curpos has been consumed; the caller moves the rest to the front.
            TotMsglen = curpos;
            return 0;
        }

        private int AsyncMsgFormatError()
        {
            this.m_AsyncReadError = (int)Reader_ErrCode.interal_Msg_Format_err;
            Debug.WriteLine("Asy error stop:tag data format");
            return -1;
        }

        /// <summary>
        /// Body of the background reader thread. It lowers the stream read timeout to 50 ms so each
        /// read returns often enough to notice m_IsAsyncReading going false. Unparsed bytes are
        /// kept at the front of a 5000-byte buffer between reads, and the old timeout is restored
        /// on exit. Errors go into m_AsyncReadError for AsyncGetTags__ to raise.
        /// </summary>
        private void DoBackRead()
        {
            ByteStream ser = this.pvtM5e.m5e;
            int count = 0;
            int startpos = 0;
            int ret, realTotMsglen;
            int baktimeout = ser.readTimeout;
            try
            {
                // If the timeout cannot be set, the thread ends at once with
                // err_readTimeout_not_set.
                ser.readTimeout = 50;
            }
            catch (Exception)
            {
                m_IsAsyncReading = false;
                m_AsyncReadError = (int)Reader_ErrCode.err_readTimeout_not_set;
                m_IsAsyncBackThRunning = false;
                return;
            }
            byte[] recvbuff = new byte[5000];
            m_IsAsyncBackThRunning = true;
            hbstart = DateTime.Now;
            dtwstart1 = DateTime.Now;

            // Runs until a stop, an end reply, an error or the heartbeat timeout clears
            // m_IsAsyncReading.
            while (m_IsAsyncReading)
            {
                if (IsRecvHeartBeat)
                {
                    // Compares the Seconds part of the time since the last heartbeat or message
                    // with 20; going over ends the read with bt_connection_lost.
                    if ((DateTime.Now - hbstart).Seconds > 20)
                    {
                        m_IsAsyncReading = false;
                        m_AsyncReadError = (int)Reader_ErrCode.bt_connection_lost;
                        break;
                    }
                }
                lock (_lockDoBackRead)
                {
                    try
                    {
                        // New bytes go after any partial frame left over from the previous pass.
                        count = ser.Atom_Read(
                        recvbuff, startpos,
                        recvbuff.Length - startpos);
                    }
                    catch (TimeoutException)
                    {
                        // Timeouts are expected with the 50 ms setting. continue leaves the lock
                        // and skips the 10 ms sleep, so the next read starts at once.
                        continue;
                    }
                    catch (System.IO.IOException ioio)
                    {
                        // Only a reset or aborted socket ends the read; other I/O errors are
                        // retried.
                        SocketException ioinner = ioio.InnerException as SocketException;
                        if (ioinner != null)
                        {
                            switch (ioinner.SocketErrorCode)
                            {
                                case SocketError.ConnectionReset:
                                case SocketError.ConnectionAborted:
                                    {
                                        m_IsAsyncReading = false;
                                        m_AsyncReadError = (int)Reader_ErrCode.bt_connection_lost;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        continue;
                    }
                    catch (Exception)
                    {
                        m_IsAsyncReading = false;
                        m_AsyncReadError = (int)Reader_ErrCode.bt_back_read_failed;

                        break;
                    }
                    // A zero-byte read means nothing arrived, so parsing is skipped.
                    if (count == 0)
                    {
                        continue;
                    }
                    // Parses the leftover and the new bytes together.
                    ret = AsyncParseMsgBuffer(recvbuff, startpos + count, out realTotMsglen);
                    if (ret < 0)
                    {
                        // A parse error sends a stop to the module before leaving; the end replies
                        // (1 and 2) leave without sending one.
                        pvtM5e.AsyncStopReading(false);
                        m_IsAsyncReading = false;
                        break;
                    }
                    else if (ret == 1)
                    {
                        this.m_IsAsyncReading = false;
                        break;
                    }
                    else if (ret == 2)
                    {
                        this.m_IsAsyncReading = false;
                        break;
                    }
                    // Moves the unparsed tail to the front. With startpos 3, 40 new bytes and 38
                    // consumed, 5 bytes move to index 0 and startpos becomes 5.
                    Array.Copy(recvbuff, realTotMsglen, recvbuff, 0, startpos + count - realTotMsglen);
                    startpos += (count - realTotMsglen);
                }
                Thread.Sleep(10);
            }
            try
            {
                // AsyncStopReading__ waits for this flag to clear.
                m_IsAsyncBackThRunning = false;
                ser.readTimeout = baktimeout;
            }
            catch (Exception)
            {
                m_IsAsyncReading = false;
                m_AsyncReadError = (int)Reader_ErrCode.err_readTimeout_not_set;
                return;
            }
        }

        /// <summary>
        /// Sends a stop if a read is active, then polls every 20 ms until the reader thread clears
        /// m_IsAsyncBackThRunning. After 75 polls, about 1.5 s, it forces m_IsAsyncReading off so
        /// the thread leaves its loop on the next check, and polling continues until it does. The
        /// thread reference is then dropped without Join.
        /// </summary>
        internal override void AsyncStopReading__()
        {
            Debug.WriteLine("call AsyncStopReading__ start....");
            int dtstart = Environment.TickCount;
			if (this.m_IsAsyncReading)
			{
				pvtM5e.AsyncStopReading(false);
			}
			int i = 0;
			while (true)
			{
                if (!m_IsAsyncBackThRunning)
					break;
                Thread.Sleep(20);
				i++;
                if (i == 75)
                    this.m_IsAsyncReading = false;
			}
			this.m_backreadth = null;
            Debug.WriteLine("call AsyncStopReading__ end...." + (Environment.TickCount - dtstart).ToString());
        }


        /// <summary>
        /// Raises a stored async error once and clears it, so the next call returns tags again; a
        /// stored -1 is reported as err_IO_com. With no pool, no read has ever been started, so
        /// async_invalid_op is thrown.
        /// </summary>
        internal override TagReadData[] AsyncGetTags__()
        {
            if (this.m_AsyncReadError != 0)
            {
                int errcode = m_AsyncReadError;
                this.m_AsyncReadError = 0;
                if (errcode == (int)Reader_ErrCode.interal_Msg_Format_err)
                    throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
                else if (errcode == -1)
                    throw new OpFaidedException(Reader_ErrCode.err_IO_com);
                else 
                    throw new OpFaidedException((Reader_ErrCode)errcode);
            }
            if (this.m_trdpool == null)
                throw new OpFaidedException(Reader_ErrCode.async_invalid_op);
            return this.m_trdpool.tagGetAll();
        }

        /// <summary>
        /// Starts a background read. The pool is created or cleared and configured from the three
        /// uniqueness and RSSI parameters, and PrepForSearch sets the antenna ports. The module is
        /// then told to start with the singulation bytes, password, embedded reads, a flag for
        /// whether MultiTagFilters is set, and BackReadOption. All stop and error flags are reset
        /// before the thread starts.
        /// </summary>
        internal override void AsyncStartReading__(int option)
        {
            if (this.m_IsAsyncReading)
                throw new OpFaidedException(Reader_ErrCode.async_op_running);
            if (this.m_trdpool == null)
                this.m_trdpool = new TRDPool();
            else
                this.m_trdpool.tagClear();

            this.m_trdpool.IsUniByAnt = (bool)(ParamGet__("IsTagDataUniqueByAnt"));
            this.m_trdpool.IsUniByEmdData = (bool)(ParamGet__("IsTagDataUniqueByEmddata"));
            this.m_trdpool.IsRecHighestRssi = (bool)(ParamGet__("IsTagdataRecordHighestRssi"));

            ModuleLibrary.SearchFlags x;
            int[] antlist = PrepForSearch(out x);

            // Only whether filters are set is passed; the filters themselves were sent when the
            // parameter was written.
            Gen2.Gen2TagFilter[] multifilters = (Gen2.Gen2TagFilter[])ParamGet__("MultiTagFilters");
            bool ismulti = multifilters == null ? false : true;


            pvtM5e.AsyncStartReading(
                x,
                option,
                pvtM5e.MakeSingulationBytes((TagFilter)ParamGet__("Singulation")),
                 (UInt32)(ParamGet__("AccessPassword")),
                 (EmbededCmdData[])ParamGet__("EmbededCmdOfInventory"),ismulti, (BackReadOption)ParamGet("BackReadOption")
                );
            this.istocheckrevstop = false;
            this.isrevstoprep = false;
            this.IsRecvHeartBeat = false;
            this.m_AsyncReadError = 0;
            this.m_IsAsyncReading = true;
            // Set before Start, so a stop issued right after this call still waits for the thread.
            this.m_IsAsyncBackThRunning = true;
            this.m_backreadth = new Thread(new ThreadStart(DoBackRead));
            // A background thread does not keep the process alive on exit.
            this.m_backreadth.IsBackground = true;
            this.m_backreadth.Start();
        }

        /// <summary>
        /// Writes a fixed three-byte request straight to the stream, reads exactly four reply bytes
        /// and formats them as dotted decimals: 1, 2, 0, 15 gives 1.2.0.15.
        /// </summary>
        internal string MainboardSoftVersion()
        {
            byte[] getve = new byte[] { 0x56, 0x45, 0x52 };
            byte[] bte = new byte[4];
            pvtM5e.m5e.Write(getve, 0, getve.Length);
            ByteStream.ReadAll(pvtM5e.m5e, bte, 0, 4);
            string rx="";
            rx += bte[0].ToString();
            rx += ".";
            rx += bte[1].ToString();
            rx += ".";
            rx += bte[2].ToString();
            rx += ".";
            rx += bte[3].ToString();
            return rx;
        }

        /// <summary>
        /// Runs a timed inventory and returns the tags, choosing the password by the same
        /// EmdSecureDataOfInventory rule as ReadTagCount__. A failing gen2xChipId read leaves the
        /// chip id option off.
        /// </summary>
        internal override TagReadData[] Read__(int milliseconds)
        {
            this.pvtM5e.isSearching = true;
            ModuleLibrary.SearchFlags x;
            int[] antlist = PrepForSearch(out x);
            bool isenEpcId = false, chipid_2 = false;
            try
            {
                isenEpcId = (bool)(ParamGet__("gen2xChipId"));
            }
            catch (Exception)
            {
            }
            EmbededCmdData[] emdatas = (EmbededCmdData[])(ParamGet__("EmbededCmdOfInventory"));
            // On SLR5100, SLR5200 and SLR5300 the embedded read is not sent with the inventory;
            // each tag found has its memory read separately below.
            if (emdatas != null)
            {
                if ((hwdtls_.module == Reader.Module_Type.MODOULE_SLR5100
                    || hwdtls_.module == Reader.Module_Type.MODOULE_SLR5200
                    || hwdtls_.module == Reader.Module_Type.MODOULE_SLR5300))
                    chipid_2 = true;
            }

            EmdSecureReadData esrd = (EmdSecureReadData)(ParamGet__("EmdSecureDataOfInventory"));
            UInt32 pwd = (UInt32)ParamGet__("AccessPassword");
            if (esrd != null)
            {
                if (esrd.PwdType == EmdSecureReadData.ESRD_AccessPasswordType.ESRD_Fix_AccessPassword)
                    pwd = esrd.AccessPassword;
                else
                {
                    pwd = (UInt32)((esrd.ApIndexBitsNumInEpc << 24) | ((esrd.ApIndexStartBitsInEpc / 16) << 16) | (0) << 8 | (0));
                }
            }
            switch (x)
            {
                case ModuleLibrary.SearchFlags.AUTO_LOGANTS:
                case SearchFlags.BOTHMONO_START1:
                case SearchFlags.BOTHMONO_START2:
                    {
                        // Tags reported since dt are fetched after the inventory.
                        DateTime dt = DateTime.Now;
                        int tgtnum = pvtM5e.readTagIdMultiple(x, (UInt16)milliseconds, pwd, (TagFilter)ParamGet__("Singulation"),
                            chipid_2 ? null : emdatas,
                            esrd);
                        pvtM5e.isSearching = false;
                        List<TagReadData> rets = pvtM5e.getTagIDs(dt, tgtnum, isenEpcId);
                        ushort oldtimeout = 0;
                        object oldant = null;
                        if (chipid_2)
                        {
                            oldant = ParamGet__("TagopAntenna");
                            oldtimeout = (ushort)ParamGet__("OpTimeout");
                            // Per-tag reads use a timeout of 25 per byte with a minimum of 150: 12
                            // bytes give 300, and 4 bytes give 150. OpTimeout and TagopAntenna are
                            // restored after the loop.
                            int readtimeout = 25 * emdatas[0].bytescnt;
                            if (readtimeout < 150)
                                readtimeout = 150;
                            ParamSet__("OpTimeout", (ushort)readtimeout);
                        }
                        foreach (TagReadData td in rets)
                        {
                            // Logical antenna ids become user numbers. Only tags whose antenna
                            // maps get the extra memory read, which runs on that antenna.
                            foreach (int id in tabAntsByGPO.Keys)
                            {
                                if (td.pvtAntenna == tabAntsByGPO[id].LogAntid)
                                {
                                    td.pvtAntenna = id;
                                    if (chipid_2)
                                    {
                                        
                                        try
                                        {
                                            ParamSet__("TagopAntenna", td.pvtAntenna);
                                           
                                            // Selects the tag by its whole EPC from bit 0x20 of
                                            // the EPC bank and reads bytescnt / 2 words. A failure
                                            // for one tag is ignored, and that tag keeps the
                                            // BankData the inventory gave it.
                                            ushort[] w = ReadTagMemWords__(new Gen2.Gen2TagFilter(td.EPC.Length * 8, td.EPC, Gen2.MemBank.EPC, 0x0020, false),
                                                emdatas[0].bank, (int)emdatas[0].startaddr, emdatas[0].bytescnt / 2);
                                            td.BankData = new byte[w.Length * 2];
                                            for (int i = 0; i < w.Length; i++)
                                            {
                                                // Each word is stored high byte first.
                                                td.BankData[i * 2] = (byte)(((w[i]) >> 8) & 0x00FF);
                                                td.BankData[i * 2 + 1] = (byte)((w[i]) & 0x00FF);
                                            }
                                        }
                                        catch
                                        {
                                            
                                        }
                                    }
                                    break;
                                }
                            }

                        }
                        if (chipid_2)
                        {
                            ParamSet__("OpTimeout", oldtimeout);
                            ParamSet__("TagopAntenna", oldant);
                        }
                        pvtM5e.isSearching = false;
                        return rets.ToArray();
                    }
                default:
                    {
                        // This branch uses the whole time for one inventory and does not translate
                        // antenna ids.
                        int mlperant = milliseconds;

                        List<TagReadData> cache_dt = null;
                        DateTime dt = DateTime.Now;
                        int tgtnum = pvtM5e.readTagIdMultiple(
                            x,
                            (UInt16)mlperant,
                            pwd,
                            (TagFilter)ParamGet__("Singulation"),
                            (EmbededCmdData[])ParamGet__("EmbededCmdOfInventory"),
                            esrd);
                        Debug.WriteLine("readTagIdMultiple: "+tgtnum.ToString());
                        cache_dt = pvtM5e.getTagIDs(dt, tgtnum, isenEpcId);
                        pvtM5e.isSearching = false;
                        return cache_dt.ToArray();
                    }
            }
        }


        /// <summary>
        /// Moves the module to a user antenna, sending only what changed. For a logical antenna it
        /// always sends if nothing was set before. After a search it sends only if several antennas
        /// were planned or a different one was. After a previous switch it sends only if the
        /// logical id differs. For a channel-and-GPO antenna it sends the channel and the GPO
        /// level, each only when it differs from the cached value.
        /// </summary>
        private void SwitchAnt(int antid)
        {
            AntByGPO ab = tabAntsByGPO[antid];
            try
            {
                if (ab.LogAntid != -1)
                {
                    bool bret = false;
                    if (lastReaderOpType == -1)
                        bret = true;
                    else if (lastReaderOpType == 1)
                    {
                        if (lastSearchAnts.Count > 1)
                            bret = true;
                        else if (lastSearchAnts[0] != antid)
                            bret = true;
                    }
                    else if (lastReaderOpType == 2)
                    {
                        if (lastLogAnt != ab.LogAntid)
                        {
                            bret = true;
                        }
                    }
                    if (bret)
                    {
                        pvtM5e.setAntennaPort(ab.LogAntid, ab.LogAntid);
                        lastLogAnt = ab.LogAntid;
                    }
                }
                else
                {
                    if (lastChanid != ab.Chanid)
                    {
                        pvtM5e.setAntennaPort(ab.Chanid, ab.Chanid);
                        lastChanid = ab.Chanid;
                    }
                    if (ab.GPOid == 1)
                    {
                        if (ab.GPOState != lastGPO1state)
                        {
                            pvtM5e.setUserGPIO(1, ab.GPOState);
                            lastGPO1state = ab.GPOState;
                        }
                    }
                    if (ab.GPOid == 2)
                    {
                        if (ab.GPOState != lastGPO2state)
                        {
                            pvtM5e.setUserGPIO(2, ab.GPOState);
                            lastGPO2state = ab.GPOState;
                        }
                    }
                }
                // Marks the cache as describing a direct switch.
                lastReaderOpType = 2;
            }
            catch (Exception e)
            {
                // A failed send leaves the hardware state unknown, so every cache is reset to
                // force a full send next time, and then the error is rethrown.
                lastChanid = -1;
                lastGPO1state = -1;
                lastGPO2state = -1;
                lastLogAnt = -1;
                throw e;
            }
        }



        /// <summary>
        /// Sets bit a - 1 for each 1-based antenna: [1,3] gives 0b101, which is 5.
        /// </summary>
        private int AntMask(int[] ants)
        {
            int antMask = 0;

            foreach (int a in ants)
            {
                antMask = antMask | (1 << (a - 1));
            }
            return antMask;
        }

        /// <summary>
        /// Selects the antenna for a single-tag operation from TagopAntenna, which must be set and
        /// lie in 1..Count of tabAntsByGPO; otherwise NO_ANTENNAS is thrown.
        /// </summary>
        private void PrepForTagop()
        {
            object oa = ParamGet__("TagopAntenna");
            if (oa == null)
            {
                Console.WriteLine("TagopAntenna:null");
                throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            }

            int antid = (int)oa;
            int s = tabAntsByGPO.Count;
            if (antid > s || antid < 1)
                throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            
            SwitchAnt(antid);
        }

        private UInt32 GetAccessPassword()
        {
            return (UInt32)(ParamGet__("AccessPassword"));
        }

        #region slr

        /// <summary>
        /// Second command format, used for flash and firmware work: 0xFF, data length, command
        /// code, data, then two CRC bytes, so five bytes plus the data. Replies add a two-byte
        /// status after the code.
        /// </summary>
        internal class R2000Command
        {
            public enum R2000CmdCode
            {
                RFPwdSet = 0x0F,
                FrequencySelect = 0x10,
                CustomFrequencySelect = 0x11,
                SetSession = 0x13,
                SingleTagInventry = 0x21,
                MuliteTagInventry = 0x22,
                WriteTagMem = 0x24,
                ReadTagMem = 0x28,
                FetchTag = 0x29,
                GetRFPower = 0x41,
                GetCurrentFrequency = 0x42,
                GetCurrentSession = 0x43,
                GetVersion = 0x44,
                CarrytoProgram = 0x04,
                LockTag = 0x25,
                KillTag = 0x26,
                SetIO = 0x50,
                GetIOStatus = 0x51,
                AntSet = 0x14,
                AntGet = 0x15,
                Custom_cmd = 0xAA,
                WriteFlash = 0x01,
                ReadyWriteFlash = 0x09,
                CheckFlash = 0x08,

            } // end of enum R200CmdCode
            /// <summary>
            /// Status codes from byte 3 of a reply. NonTag and Error_Or_Failed share 0x01, so both
            /// names stand for the same value.
            /// </summary>
            public enum R2000CmdSatus
            {
                Non_Identifiability_CMD = 0x88,
                OK = 0x00,
                Error_Or_Failed = 0x01,
                NonTag = 0x01,
                RSSI_High = 0xFF,
                OptionCodeError = 0x02,
                AntSetError = 0xFE,
                PWD_ERR_OR_TAG_NO_RESPONE = 0x50,
                TagNonsupportedOrLowPwr = 0x20,
                MemOverranging = 0x21,
                TagLocked = 0x22,
                TagOpFailed = 0x30,
                PswZeroError = 0x51,
                ModuleFatalError = 0xEE,
                Temperatrue_High=0xFD,
            }; // end of enum R2000CmdSatus
            /// <summary>
            /// Every frame starts with this byte, and getResp searches for it.
            /// </summary>
            public const Byte headerCode = 0xFF;

            /// <summary>
            /// Builds a frame with no data: FF, 00, the code, then the two bytes from
            /// m5eCommands.calcCRC.
            /// </summary>
            public static byte[] Get_Build_ToOp_Cmds(R2000CmdCode Rcc)
            {
                byte[] command = new byte[5];
                command[0] = headerCode;
                command[1] = 0;
                command[2] = (byte)Rcc;
                byte[] sendcrc = m5eCommands.calcCRC(command);
                command[command.Length - 2] = sendcrc[0];
                command[command.Length - 1] = sendcrc[1];
                return command;
            }

            /// <summary>
            /// Same layout with data; the length byte holds data.Length cut to one byte.
            /// </summary>
            public static byte[] Get_Build_ToOp_Cmds(R2000CmdCode Rcc, byte[] data)
            {
                byte[] command = new byte[5 + data.Length];
                command[0] = headerCode;
                command[1] = (byte)(data.Length);
                command[2] = (byte)Rcc;
                for (int i = 0; i < data.Length; i++)
                {
                    command[i + 3] = data[i];
                }

                byte[] sendcrc = m5eCommands.calcCRC(command);
                    command[command.Length - 2] = sendcrc[0];
                    command[command.Length - 1] = sendcrc[1];
                return command;
            }

            /// <summary>
            /// Turns a nonzero status byte into an exception. Byte 1 is the data length. When it is
            /// zero, the exception carries only the code; otherwise it also carries a hex dump of
            /// the whole reply, such as FF-02-28-.... RSSI_High, ModuleFatalError and
            /// Temperatrue_High raise HardwareAlertException, and unknown codes give
            /// OPFAILED_BUTUNDINE.
            /// </summary>
            public void getError(byte[] data)
            {
                byte statusbyte = data[3];
                int length = data[1];
                switch ((R2000CmdSatus)statusbyte)
                {
                    case R2000CmdSatus.OK:
                        break;
                    case R2000CmdSatus.Error_Or_Failed:
                        if (length == 0) throw new OpFaidedException(Reader_ErrCode.FAULT_NO_TAGS_FOUND);
                        else
                        {
                            throw new OpFaidedException(Reader_ErrCode.FAULT_NO_TAGS_FOUND, BitConverter.ToString(data));
                        }
                    case R2000CmdSatus.RSSI_High:
                        throw new HardwareAlertException(Reader_ErrCode.HIGH_RETURN);
                    case R2000CmdSatus.OptionCodeError:
                        if (length == 0) throw new OpFaidedException(Reader_ErrCode.OPTION_ERROR);
                        else
                        {
                            throw new OpFaidedException(Reader_ErrCode.OPTION_ERROR, BitConverter.ToString(data));
                        }
                    case R2000CmdSatus.PWD_ERR_OR_TAG_NO_RESPONE:
                        if (length == 0) throw new OpFaidedException(Reader_ErrCode.PASSWORD_ERROR_OR_TAG_NO_RESPONE);
                        else 
                        {
                            throw new OpFaidedException(Reader_ErrCode.PASSWORD_ERROR_OR_TAG_NO_RESPONE, BitConverter.ToString(data));
                        }
                    case R2000CmdSatus.TagNonsupportedOrLowPwr:
                        if (length == 0) throw new OpFaidedException(Reader_ErrCode.TAG_UNSPPORTED_OR_POWER_LOW);
                        else
                        {
                            throw new OpFaidedException(Reader_ErrCode.TAG_UNSPPORTED_OR_POWER_LOW, BitConverter.ToString(data));
                        }
                    case R2000CmdSatus.MemOverranging:
                        throw new OpFaidedException(Reader_ErrCode.OVER_MEMORY_OR_PC_ERROR);
                    case R2000CmdSatus.TagLocked:
                        if (length == 0) throw new OpFaidedException(Reader_ErrCode.TAG_LOCKED);
                        else
                        {
                            throw new OpFaidedException(Reader_ErrCode.TAG_LOCKED, BitConverter.ToString(data));
                        }
                    case R2000CmdSatus.TagOpFailed:
                        if (length == 0) throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                        else
                        {
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED, BitConverter.ToString(data));
                        }
                    case R2000CmdSatus.AntSetError:
                        throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
                    case R2000CmdSatus.ModuleFatalError:
                        throw new HardwareAlertException(Reader_ErrCode.reset_module_err);
                    case R2000CmdSatus.Non_Identifiability_CMD:
                        throw new OpFaidedException(Reader_ErrCode.COMMAND_ERROR);
                    case R2000CmdSatus.Temperatrue_High:
                        throw new HardwareAlertException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                    default:
                        if (length == 0) throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                        else
                        {
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE, BitConverter.ToString(data));
                        }
                }
            }

            /// <summary>
            /// Advances a 16-bit CRC by one byte, most significant bit first, with polynomial
            /// 0x1021. Each step takes the register's top bit, shifts the register left, feeds the
            /// next message bit into bit 0, and xors 0x1021 if the old top bit was 1. From 0x8000
            /// with a zero input bit, one step gives 0x1021.
            /// </summary>
            public static ushort calcCRC8(ushort beginner, byte ch)
            {
                byte[] bt;
                byte rcvbt;
                byte crcmask = 0;
                int shouldXOR = 0;

                crcmask = 0x80;

                rcvbt = 0;
                bool[] tbool = new bool[16];
                for (int i = 0; i < 8; i++)
                {
                    // The byte reversal and the two half reversals move the register's bit 15 to
                    // index 0, which is the bit Get(0) reads.
                    bt = BitConverter.GetBytes(beginner);
                    Array.Reverse(bt);
                    BitArray bits = new BitArray(bt);
                    for (int j = 0; j < bits.Count; j++)
                    {
                        tbool[j] = bits[j];
                    }
                    Array.Reverse(tbool, 0, 8);
                    Array.Reverse(tbool, 8, 8);
                    for (int j = 0; j < bits.Count; j++)
                    {
                        bits[j] = tbool[j];
                    }
                    rcvbt = BitConverter.GetBytes(bits.Get(0))[0];

                    beginner <<= 1;

                    shouldXOR = ch & crcmask;
                    if ((byte)(shouldXOR) != 0)
                    {
                        beginner++;
                    }
                    if (rcvbt != 0)
                    {
                        beginner ^= 0x1021;
                    }
                    crcmask >>= 1;
                }
                return beginner;
            }

            /// <summary>
            /// Runs the CRC from 0xFFFF over every byte from index 1 on, leaving out the 0xFF
            /// header. It then reverses BitConverter's byte order, which on a little-endian machine
            /// puts the high byte first. Callers pass the frame without its two CRC bytes.
            /// </summary>
            public static byte[] calcReturnCRC(byte[] command)
            {

                ushort crc = calcCRC8(0xFFFF, command[1]);
                crc = calcCRC8(crc, command[2]);
                byte[] bytCrc;
                bytCrc = new byte[2];
                for (int i = 0; i < command.Length - 3; i++)
                {
                    crc = calcCRC8(crc, command[i + 3]);
                }
                bytCrc = BitConverter.GetBytes(crc);
                Array.Reverse(bytCrc);
                return bytCrc;
            }

            /// <summary>
            /// Holds one parsed reply frame; Status stays -1 until GetData runs.
            /// </summary>
            public class R2000DataCmdReturn
            {
                int headercode;
                int datalength;
                int status;
                int command;
                byte[] cmdcrc;
                byte[] data;
                byte sdata;
                bool onebyte;

                public R2000CmdSatus Status
                {
                    get { return (R2000CmdSatus)status; }
                }
                public int DataLength
                {
                    get { return datalength; }
                }
                public byte SData
                {
                    get { return sdata; }
                }
                public byte[] Data
                {
                    get { return data; }
                }

                public R2000DataCmdReturn()
                {
                    status = -1;
                }
                /// <summary>
                /// Reads header, length and command, combines bytes 3 and 4 into a big-endian
                /// status, and copies length data bytes from index 5. The CRC comes from the last
                /// two bytes. A one-byte reply is also kept in SData.
                /// </summary>
                public void GetData(byte[] cmddata)
                {
                    cmdcrc = new byte[2];
                    headercode = cmddata[0];
                    datalength = cmddata[1];
                    command = cmddata[2];
                    status = ((int)cmddata[3]) << 8 | cmddata[4];
                    if (datalength == 1)
                    {
                        sdata = cmddata[5];
                        data = new byte[1];
                        data[0] = sdata;
                        onebyte = true;
                    }
                    else if (datalength > 1)
                    {
                        data = new byte[datalength];
                        Array.Copy(cmddata, 5, data, 0, datalength);
                        onebyte = false;
                    }
                    else
                    {
                        sdata = 0;
                        data = null;
                    }
                    cmdcrc[0] = cmddata[cmddata.Length - 2];
                    cmdcrc[1] = cmddata[cmddata.Length - 1];
                }
            }
            /// <summary>
            /// Payload of a WriteFlash command: a flag byte, the four-byte address reversed from
            /// BitConverter order, the length in four-byte units as one byte, then the data. On a
            /// little-endian machine, 128 bytes at 0x104000 give the flag, 00 10 40 00, 0x20 and
            /// the 128 bytes.
            /// </summary>
            public class R2000WriteFlashSendData
            {
                byte writeflag;
                uint writeaddress;
                int writelength;
                byte[] data;
                public R2000WriteFlashSendData(int wflag, uint address, byte[] flashdata)
                {
                    writeaddress = address;
                    writeflag = (byte)wflag;
                    writelength = flashdata.Length / 4;
                    data = flashdata;
                }
                public byte[] To_CmdData()
                {
                    List<byte> l = new List<byte>();
                    l.Add(writeflag);
                    byte[] paddress = new byte[4];
                    paddress = BitConverter.GetBytes(writeaddress);
                    Array.Reverse(paddress);
                    l.AddRange(paddress);
                    l.Add((byte)writelength);
                    l.AddRange(data);
                    return l.ToArray();
                }

            }
            /// <summary>
            /// Verification payload: the address, the length in four-byte units, and four checksum
            /// bytes, where data byte i is added to lane i mod 4. For the data 1 to 8, the lanes
            /// are 6, 8, 10 and 12 and the length is 2.
            /// </summary>
            public class R2000CheckFlashSendData
            {
                uint paddress;
                int plength;
                int data1;
                int data2;
                int data3;
                int data4;
                byte[] crc;
                public R2000CheckFlashSendData(uint address, byte[] data)
                {
                    plength = data.Length / 4;
                    paddress = address;
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (i % 4 == 0)
                            data1 += data[i];
                        else if (i % 4 == 1)
                            data2 += data[i];
                        else if (i % 4 == 2)
                            data3 += data[i];
                        else if (i % 4 == 3)
                            data4 += data[i];
                    }
                    crc = new byte[4];
                    crc[0] = (byte)(data1 & 0xFF);
                    crc[1] = (byte)(data2 & 0xFF);
                    crc[2] = (byte)(data3 & 0xFF);
                    crc[3] = (byte)(data4 & 0xFF);
                }
                public byte[] To_CmdData()
                {
                    List<byte> l = new List<byte>();
                    byte[] addressbytes = new byte[4];
                    addressbytes = BitConverter.GetBytes(paddress);
                    Array.Reverse(addressbytes);
                    l.AddRange(addressbytes);
                    byte[] lengthbytes = new byte[4];
                    lengthbytes = BitConverter.GetBytes(plength);
                    Array.Reverse(lengthbytes);
                    l.AddRange(lengthbytes);
                    l.AddRange(crc);
                    return l.ToArray();
                }
            }
        }
        #endregion


        /// <summary>
        /// Reads one reply for the given opcode. The first five bytes are read, and the header
        /// position ik is the first 0xFF among the first three, or 0 if there is none. The rest is
        /// read from the length byte: length + 2 bytes normally, length * 4 + 2 when the reply
        /// opcode is 0x02. It returns the 7 + length bytes from ik after a CRC check and getError.
        /// Each failure waits 1.5 s and clears the receive buffer before throwing, which discards
        /// the rest of a bad reply.
        /// </summary>
        public byte[] getResp(byte opcode)
        {
            int startpos = 0;
            byte[] recvbuf = new byte[1000];
            ByteStream.ReadAll(this.pvtM5e.m5e, recvbuf, startpos, 5);
            int ik = 0;
            for (int i = 0; i < 3; i++)
            {
                if (recvbuf[i] == R2000Command.headerCode)
                {
                    ik = i;
                    break;
                }
            }
            // The first byte read must be the header.
            if (recvbuf[startpos] != R2000Command.headerCode)
            {
                Thread.Sleep(1500);
                pvtM5e.m5e.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }
            if (recvbuf[2 + ik] != opcode)
            {
                Thread.Sleep(1500);
                pvtM5e.m5e.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.opcode_err);
            }
            startpos += 5;
            int bodylen;
            // A length byte of 2 on a normal reply gives bodylen 4 and 9 bytes in all, which is 7
            // + 2.
            if (recvbuf[2 + ik] == 0x02)
                bodylen = (recvbuf[1 + ik] * 4) + 2;
            else
                bodylen = (recvbuf[1 + ik]) + 2;
            // Rejects lengths that would overrun the 1000-byte buffer.
            if (startpos + bodylen > recvbuf.Length || ik + 7 + (int)recvbuf[1 + ik] > recvbuf.Length)
            {
                Thread.Sleep(1500);
                pvtM5e.m5e.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }
            ByteStream.ReadAll(this.pvtM5e.m5e, recvbuf, startpos, bodylen);
            byte[] data = new byte[7 + (int)recvbuf[1 + ik]];
            Array.Copy(recvbuf, ik, data, 0, data.Length);

            string dt = "Revd: ";
            for (int i = 0; i < data.Length; i++)
                dt += data[i].ToString("X2");
            Debug.WriteLine(dt);

            byte[] calcrc = new byte[2];

            byte[] crcdata = new byte[data.Length - 2];
            Array.Copy(data, 0, crcdata, 0, crcdata.Length);

            calcrc = R2000Command.calcReturnCRC(crcdata);


            if (ByteConv.ToU16(data, data.Length - 2) != ByteConv.ToU16(calcrc, 0))
            {
                Thread.Sleep(1500);
                pvtM5e.m5e.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            }
            // Throws for a nonzero status byte; a good frame is returned whole.
            new R2000Command().getError(data);

            return data;
        }

        /// <summary>
        /// Logs the frame as hex, sends it and reads the reply for the opcode at index 2. Only
        /// err_resend_once gets a retry, just once, after a 1.5 s pause and a buffer clear; a
        /// failure of the retry propagates.
        /// </summary>
        private byte[] SendAndRecvSlMsg(byte[] data)
        {
            string dt = "Send: ";
            for (int i = 0; i < data.Length; i++)
                dt += data[i].ToString("X2");
            Debug.WriteLine(dt);

            pvtM5e.m5e.Write(data, 0, data.Length);
            int tryTimes = 0;
            try
            {

                return getResp(data[2]);
            }
            catch (OpFaidedException ex)
            {
                if ((int)Reader_ErrCode.err_resend_once == ex.ErrCode && 0 == tryTimes)
                {
                    tryTimes++;
                    Thread.Sleep(1500);
                    pvtM5e.m5e.ClearRecvBuffer();
                    pvtM5e.m5e.Write(data, 0, data.Length);
                    return getResp(data[2]);
                }
                else
                {
                    throw ex;
                }
            }
        }


        /// <summary>
        /// Sends a frame with no data. On need_reset_module_err it raises the read timeout to 1500
        /// and, at most twice, writes a fixed five-byte probe and reads seven bytes. A zero at
        /// reply byte 4 rethrows the original error inside the try, where the inner catch sees
        /// need_reset_module_err and goes to the next attempt. A nonzero byte throws
        /// LAST_CMD_COMUNICATION, which escapes with the timeout restored. A timeout also goes to
        /// the next attempt, and after two attempts the original error is thrown.
        /// </summary>
        public byte[] Build_ToOp_Cmds(R2000Command.R2000CmdCode Rcc)
        {
            byte[] command = new byte[5];
            command[0] = R2000Command.headerCode;
            command[1] = 0;
            command[2] = (byte)Rcc;
            byte[] sendcrc = m5eCommands.calcCRC(command);
            command[command.Length - 2] = sendcrc[0];
            command[command.Length - 1] = sendcrc[1];

            byte[] recvbuff = null;
            try
            {
                recvbuff = SendAndRecvSlMsg(command);
            }
            catch (OpFaidedException ex)
            {
                if (ex.errcode == Reader_ErrCode.need_reset_module_err)
                {
                    int orgtimeout = pvtM5e.m5e.readTimeout;
                    int failtimes = 0;
                    pvtM5e.m5e.readTimeout = 1500;
                    while (failtimes < 2)
                    {
                        failtimes++;
                        try
                        {
                            byte[] bsend2 = { 0xaa, 0x00, 0x45, 0x1d, 0x4a };
                            pvtM5e.m5e.Write(bsend2, 0, bsend2.Length);
                            byte[] resp = new byte[7];
                            pvtM5e.m5e.Read(resp, 0, 7);
                            pvtM5e.m5e.readTimeout = orgtimeout;
                            if (resp[4] == 0x00)
                            {
                                throw ex;
                            }
                            else
                            {
                                pvtM5e.m5e.readTimeout = orgtimeout;
                                throw new OpFaidedException(Reader_ErrCode.LAST_CMD_COMUNICATION);
                            }
                        }
                        catch (OpFaidedException ex3)
                        {
                            pvtM5e.m5e.ClearRecvBuffer();
                            if (ex3.errcode == Reader_ErrCode.need_reset_module_err)
                            {
                                continue;
                            }
                            else
                            {
                                pvtM5e.m5e.readTimeout = orgtimeout;
                                throw ex3;
                            }
                        }
                        catch (TimeoutException)
                        {
                            pvtM5e.m5e.ClearRecvBuffer();
                            continue;
                        }
                    }
                }
                throw ex;

            }
            return recvbuff;
        }

        /// <summary>
        /// Same send and recovery steps as the data-less overload, for a frame with data; the
        /// length byte holds data.Length cut to one byte.
        /// </summary>
        public byte[] Build_ToOp_Cmds(R2000Command.R2000CmdCode Rcc, byte[] data)
        {
            byte[] command = new byte[5 + data.Length];
            command[0] = R2000Command.headerCode;
            command[1] = (byte)data.Length;
            command[2] = (byte)Rcc;

            for (int i = 0; i < data.Length; i++)
            {
                command[i + 3] = data[i];
            }

            byte[] sendcrc = m5eCommands.calcCRC(command);
            command[command.Length - 2] = sendcrc[0];
            command[command.Length - 1] = sendcrc[1];

            byte[] recvbuff = null;

            try
            {
                recvbuff = SendAndRecvSlMsg(command);
            }
            catch (OpFaidedException ex)
            {
                if (ex.errcode == Reader_ErrCode.need_reset_module_err)
                {
                    int orgtimeout = pvtM5e.m5e.readTimeout;
                    int failtimes = 0;
                    pvtM5e.m5e.readTimeout = 1500;
                    while (failtimes < 2)
                    {
                        failtimes++;
                        try
                        {
                            byte[] bsend2 = { 0xaa, 0x00, 0x45, 0x1d, 0x4a };
                            pvtM5e.m5e.Write(bsend2, 0, bsend2.Length);
                            byte[] resp = new byte[7];
                            pvtM5e.m5e.Read(resp, 0, 7);
                            pvtM5e.m5e.readTimeout = orgtimeout;
                            if (resp[4] == 0x00)
                            {
                                throw ex;
                            }
                            else
                            {
                                pvtM5e.m5e.readTimeout = orgtimeout;
                                throw new OpFaidedException(Reader_ErrCode.LAST_CMD_COMUNICATION);
                            }
                        }
                        catch (OpFaidedException ex3)
                        {
                            pvtM5e.m5e.ClearRecvBuffer();
                            if (ex3.errcode == Reader_ErrCode.need_reset_module_err)
                            {
                                continue;
                            }
                            else
                            {
                                pvtM5e.m5e.readTimeout = orgtimeout;
                                throw ex3;
                            }
                        }
                        catch (TimeoutException)
                        {
                            pvtM5e.m5e.ClearRecvBuffer();
                            continue;
                        }
                    }
                }
                throw ex;
            }
            return recvbuff;
        }
        
        #region Fireware
        /// <summary>
        /// A file name containing .mote goes to MoteFirmwareLoad. Otherwise byte 9 of the version
        /// reply decides the path. The listed values take the flash path over R2000Command frames.
        /// 0x01, 0x02, 0x18, 0x19, 0x20 and unlisted values take the bootloader path with a
        /// headered image.
        /// </summary>
        public override void FirmwareLoad(String filename,Reader.FirmwareUpdate uiupdate)
        {
            if (filename.IndexOf(".mote")!=-1)
            {
                MoteFirmwareLoad(filename, uiupdate);
            }
            else
            {
                byte[] bx = null;
                bool check_version = false;
                bx = this.pvtM5e.getVersion_2();
                switch (bx[9])
                {
                    case 0x00:
                        check_version = true;
                        break;
                    case 0x02:
                        break;
                    case 0x01:
                        break;
                    case 0x18:
                        break;
                    case 0x19:
                        break;
                    case 0x20:
                        break;
                    case 0xA0:
                        check_version = true;
                        break;
                    case 0xA2:
                        check_version = true;
                        break;
                    case 0xA1:
                        check_version = true;
                        break;
                    case 0xA3:
                        check_version = true;
                        break;
                    case 0xA4:
                        check_version = true;
                        break;
                    case 0xA5:
                        check_version = true;
                        break;
                    case 0xA6:
                        check_version = true;
                        break;
                    case 0xA7:
                        check_version = true;
                        break;
                    case 0xA9:
                        check_version = true;
                        break;
                    case 0xA8:
                        check_version = true;
                        break;
                    case 0xAA:
                        check_version = true;
                        break;
                    case 0xAB:
                        check_version = true;
                        break;
                    case 0x34:
                    case 0x31:
                    case 0x32:
                    case 0x33:
                        check_version = true;
                        break;
                    case 0xFF:
                        check_version = true;
                        break;
                    case 0xB1:
                        check_version = true;
                        break;
                    default:
                        break;
                }
                if (check_version)
                {
                    FileInfo finfo = new FileInfo(filename);
                    int datalength = (int)finfo.Length;
                    int lastlength = datalength;

                    // This starting address is always replaced below: 0x104000 for the first group
                    // of types, 0x8003000 for the second and 0x8008000 otherwise.
                    uint address = 0x10A000;
                    uint readAddress = address;

                    if (this.Type_ == ReaderType.UpFw_SLR1100 || this.Type_ == ReaderType.UpFw_SLR1200
                    || this.Type_ == ReaderType.UpFw_SLR5900 || this.Type_ == ReaderType.UpFw_SLR5800
                    || this.Type_ == ReaderType.UpFw_SLR6000 || this.Type_ == ReaderType.UpFw_SLR6100)
                    {
                        address = 0x104000;
                        readAddress = address;
                    }
                    else if (this.Type_ == ReaderType.UpFw_SLR3200 || this.Type_ == ReaderType.UpFw_SLR3000
                        || this.Type_ == ReaderType.UpFw_SLR3100|| this.Type_ == ReaderType.UpFw_SLR5100
                        || this.Type_ == ReaderType.UpFw_SLR5200 || this.Type_ == ReaderType.UpFw_SLR5300)
                    {
                        address = 0x8003000;
                        readAddress = address;
                    }else
                    {
                        address = 0x8008000;
                        readAddress = address;
                    }
                    // One reply holder is reused for every command of the load; each GetData call
                    // overwrites it.
                    R2000Command.R2000DataCmdReturn r2ret1 = new R2000Command.R2000DataCmdReturn();
                    using (BinaryReader br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
                    {
                        try
                        {
                            // Sends a fixed request. If reply byte 5 is 0x12, a DATA_SAVE
                            // sub-command without the leading 0xAA is first wrapped in Custom_cmd.
                            // A ModuleException here becomes err_Set_net_ReaderConf.
                            byte[] endresp = SendAndRecvSlMsg(new byte[] { 0xFF, 0x00, 0x0c, 0x1D, 0x03 });
                            if (endresp[5] == 0x12)
                            {
                                byte[] bddsave = Build_ToSubOp_Cmds(M5eReader.SLBSUBCmdCodeE.DATA_SAVE, new byte[] { 0xAB, 0x01 },false);
                                r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.Custom_cmd, bddsave));
                            }
                        }
                        catch (ModuleException)
                        {
                            throw new OpFaidedException(Reader_ErrCode.err_Set_net_ReaderConf, "can't ready update");
                        }

                        try
                        {

                            // Prepares flash writing. On failure it waits 1 s and tries once more,
                            // and a nonzero status then throws WFLASH_ERROR.
                            r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.ReadyWriteFlash));
                            Thread.Sleep(500);
                        }
                        catch (ModuleException)
                        {
                            Thread.Sleep(1000);
                            r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.ReadyWriteFlash));
                            if ((uint)r2ret1.Status != (uint)R2000Command.R2000CmdSatus.OK)
                            {
                                throw (new HardwareAlertException(Reader_ErrCode.WFLASH_ERROR));
                            }
                        }
                        try
                        {
                            // Writes the file in 128-byte chunks with flag 0x00; the last chunk
                            // gets 0xFF, whether it is a full 128 bytes or a shorter tail, and a
                            // tail must be a multiple of four bytes. A 300-byte file goes as 128,
                            // 128 and 44. Progress is bytes written over the file length.
                            while (lastlength > 0)
                            {
                                byte[] fcont = null;
                                int readlength;
                                byte lendchg;
                                if (lastlength >= 0x80)
                                {
                                    fcont = br.ReadBytes(0x80);
                                    readlength = 0x80;
                                    lendchg = 0x00;
                                    if (lastlength == 0x80)
                                        lendchg = 0xFF;
                                }
                                else
                                {
                                    fcont = br.ReadBytes(lastlength);
                                    if (fcont.Length % 4 != 0)
                                        throw new Exception("升级文件长度错误");
                                    readlength = lastlength;
                                    lendchg = 0xFF;
                                }
                                if (fcont == null)
                                    throw new Exception("读升级文件失败，或升级文件错误");
                                R2000Command.R2000WriteFlashSendData lasFw = new R2000Command.R2000WriteFlashSendData(lendchg, readAddress, fcont);
                                r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.WriteFlash, lasFw.To_CmdData()));
                                lastlength -= readlength;
                                readAddress += (uint)readlength;
                                uiupdate?.Invoke((float)(readAddress - address) / (float)datalength);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are rethrown as a plain Exception that keeps only the
                            // message.
                            throw new Exception(ex.Message);
                        }
                    }
                    //校验
                    byte[] bufcheck = File.ReadAllBytes(filename);
                    if (bufcheck.Length != datalength)
                        throw new Exception("读升级文件失败");
                    R2000Command.R2000DataCmdReturn r2ret2 = r2ret1;
                    R2000Command.R2000CheckFlashSendData fWriteCheck = new R2000Command.R2000CheckFlashSendData(address, bufcheck);
                    r2ret2.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.CheckFlash, fWriteCheck.To_CmdData()));

                    int iie = 0;
                    // Tries CarrytoProgram up to five times, pausing 300 ms and clearing input
                    // after each failure. The counter is then checked, and the load fails once it
                    // has reached five.
                    while (iie < 5)
                    {
                        iie++;
                        try
                        {
                            r2ret2.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.CarrytoProgram));
                            break;
                        }
                        catch (OpFaidedException)
                        {
                            Thread.Sleep(300);
                            pvtM5e.m5e.ClearRecvBuffer();
                            continue;
                        }
                        catch (TimeoutException)
                        {
                            Thread.Sleep(300);
                            pvtM5e.m5e.ClearRecvBuffer();
                            continue;
                        }
                    }

                    if (iie >= 5)
                    {
                        throw new Exception("升级失败");
                    }

                }
                else
                {
                    // Bootloader path. The image starts with two fixed 32-bit tag words, a
                    // sub-device word that must be 2, and the total length. Errors starting the
                    // bootloader are ignored. After a 200 ms pause the flash is erased and then
                    // written in 240-byte sectors at rising addresses, and a file that runs out
                    // before the total throws. ProbeHardware at the end refreshes Version.
                    using (BinaryReader fsStream = new BinaryReader(new StreamReader(filename).BaseStream))
                    {
                        uint glodtag = ByteIO.ReadU32(fsStream);
                        uint gldlan = ByteIO.ReadU32(fsStream);
                        if (glodtag != 0x544D2D53 || gldlan != 0x5061696B)
                            throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                        uint subdev = ByteIO.ReadU32(fsStream);
                        uint totallength = ByteIO.ReadU32(fsStream);
                        uint lastlength = totallength;
                        if (subdev != 0x02)
                            throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                        try
                        {
                            pvtM5e.startBootloader();
                        }
                        catch (Exception)
                        {
                        }

                        Thread.Sleep(200);
                        pvtM5e.EraseFlash(0x02, 0x08959121);

                        uint nextaddress = 0;
                        while (lastlength != 0)
                        {
                            byte[] bscont = fsStream.ReadBytes(240);
                            if (bscont.Length == 0)
                            {
                                throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                            }
                            else
                            {
                                pvtM5e.WriteFlashSector(0x02, nextaddress, bscont, 0x02254410);
                                if (uiupdate != null)
                                {
                                    // Progress is computed before the subtraction, so the first
                                    // report is 0 and the last is below 1.
                                    uiupdate(1f - (float)lastlength / (float)totallength);
                                }

                                nextaddress += (uint)bscont.Length;
                                lastlength -= (uint)bscont.Length;
                            }
                        }
                        ProbeHardware();
                    }
                }
            }
        }

        /// <summary>
        /// Loads a packaged image that holds firmware followed by chip data, using the same version
        /// gate and addresses as FirmwareLoad, with SFM2100 also at 0x104000. The flash path writes
        /// and checks the firmware and switches to it. It then uploads the chip data in 228-byte
        /// pieces through R2000_calibration and ends with another ReadyWriteFlash.
        /// </summary>
        public void MoteFirmwareLoad(String filename, Reader.FirmwareUpdate uiupdate)
        {
            byte[] bx = null;
            bool check_version = false;
            bx = this.pvtM5e.getVersion_2();
            switch (bx[9])
            {
                case 0x00:
                    check_version = true;
                    break;
                case 0x02:
                    break;
                case 0x01:
                    break;
                case 0x18:
                    break;
                case 0x19:
                    break;
                case 0x20:
                    break;
                case 0xA0:
                    check_version = true;
                    break;
                case 0xA2:
                    check_version = true;
                    break;
                case 0xA1:
                    check_version = true;
                    break;
                case 0xA3:
                    check_version = true;
                    break;
                case 0xA4:
                    check_version = true;
                    break;
                case 0xA5:
                    check_version = true;
                    break;
                case 0xA6:
                    check_version = true;
                    break;
                case 0xA7:
                    check_version = true;
                    break;
                case 0xA9:
                    check_version = true;
                    break;
                case 0xA8:
                    check_version = true;
                    break;
                case 0xAA:
                    check_version = true;
                    break;
                case 0xAB:
                    check_version = true;
                    break;
                case 0x34:
                case 0x31:
                case 0x32:
                case 0x33:
                    check_version = true;
                    break;
                case 0xFF:
                    check_version = true;
                    break;
                case 0xB1:
                    check_version = true;
                    break;
                default:
                    break;
            }
            if (check_version)
            {
                uint address = 0x10A000;
                uint readAddress = address;

                if (this.Type_ == ReaderType.UpFw_SLR1100 || this.Type_ == ReaderType.UpFw_SLR1200
                || this.Type_ == ReaderType.UpFw_SLR5900 || this.Type_ == ReaderType.UpFw_SLR5800
                || this.Type_ == ReaderType.UpFw_SLR6000 || this.Type_ == ReaderType.UpFw_SLR6100)
                {
                    address = 0x104000;
                    readAddress = address;
                }
                else if (this.Type_ == ReaderType.UpFw_SLR3200 || this.Type_ == ReaderType.UpFw_SLR3000
                    || this.Type_ == ReaderType.UpFw_SLR3100 || this.Type_ == ReaderType.UpFw_SLR5100
                    || this.Type_ == ReaderType.UpFw_SLR5200 || this.Type_ == ReaderType.UpFw_SLR5300)
                {
                    address = 0x8003000;
                    readAddress = address;
                }
                else if (this.Type_ == ReaderType.UpFw_SFM2100)
                {
                    address = 0x104000;
                    readAddress = address;
                }
                else
                {
                    address = 0x8008000;
                    readAddress = address;
                }

                R2000Command.R2000DataCmdReturn r2ret1 = new R2000Command.R2000DataCmdReturn();

                using (FileStream fsread = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader br = new BinaryReader(fsread))
                {

                    // 48-byte header: fields of 10, 2, 4, 4, 8 and 4 bytes, then the firmware and
                    // chip lengths stored high byte first, then 8 reserved bytes. newpos is where
                    // the firmware starts, and progress runs over the firmware and chip lengths
                    // together.
                    byte[] tmp1 = br.ReadBytes(10);
                    byte[] ffsize = br.ReadBytes(2);
                    int calbsc = br.ReadInt32();

                    byte[] crc = br.ReadBytes(4);
                    byte[] dadres = br.ReadBytes(8);

                    int caldsize = br.ReadInt32();
                    int datalength = System.Net.IPAddress.NetworkToHostOrder(br.ReadInt32());
                    int chiplength = System.Net.IPAddress.NetworkToHostOrder(br.ReadInt32());
                    byte[] reserved = br.ReadBytes(8);
                    long newpos = br.BaseStream.Position;
                    int totallength = datalength + chiplength;
                    int lastlength = datalength;

                    try
                    {
                        byte[] endresp = SendAndRecvSlMsg(new byte[] { 0xFF, 0x00, 0x0c, 0x1D, 0x03 });
                        if (endresp[5] == 0x12)
                        {
                            byte[] bddsave = Build_ToSubOp_Cmds(M5eReader.SLBSUBCmdCodeE.DATA_SAVE, new byte[] { 0xAB, 0x01 }, false);
                            r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.Custom_cmd, bddsave));
                        }
                    }
                    catch (ModuleException)
                    {
                        throw new OpFaidedException(Reader_ErrCode.err_Set_net_ReaderConf, "can't ready update");
                    }

                    try
                    {
                        r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.ReadyWriteFlash));
                        Thread.Sleep(500);
                    }
                    catch (ModuleException)
                    {
                        Thread.Sleep(1000);
                        r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.ReadyWriteFlash));
                        if ((uint)r2ret1.Status != (uint)R2000Command.R2000CmdSatus.OK)
                        {
                            throw (new HardwareAlertException(Reader_ErrCode.WFLASH_ERROR));
                        }
                    }
                    try
                    {
                        while (lastlength > 0)
                        {
                            byte[] fcont = null;
                            int readlength;
                            byte lendchg;
                            if (lastlength >= 0x80)
                            {
                                fcont = br.ReadBytes(0x80);
                                readlength = 0x80;
                                lendchg = 0x00;
                                if (lastlength == 0x80)
                                    lendchg = 0xFF;
                            }
                            else
                            {
                                fcont = br.ReadBytes(lastlength);
                                if (fcont.Length % 4 != 0)
                                    throw new Exception("升级文件长度错误");
                                readlength = lastlength;
                                lendchg = 0xFF;
                            }
                            if (fcont == null)
                                throw new Exception("读升级文件失败，或升级文件错误");
                            R2000Command.R2000WriteFlashSendData lasFw = new R2000Command.R2000WriteFlashSendData(lendchg, readAddress, fcont);
                            r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.WriteFlash, lasFw.To_CmdData()));
                            lastlength -= readlength;
                            readAddress += (uint)readlength;
                            uiupdate?.Invoke((float)(readAddress - address) / (float)totallength);
                        }
                        Console.WriteLine();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }
                    //校验

                    br.BaseStream.Position = newpos;
                    // After the rewind to newpos this reads the firmware again, leaving the stream
                    // right after it, where the chip data starts.
                    byte[] bufcheck = br.ReadBytes(datalength);
                    if (bufcheck.Length != datalength)
                        throw new Exception("读升级文件失败");
                    R2000Command.R2000CheckFlashSendData fWriteCheck = new R2000Command.R2000CheckFlashSendData(address, bufcheck);
                    r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.CheckFlash, fWriteCheck.To_CmdData()));

                    int iie = 0;
                    while (iie < 5)
                    {
                        iie++;
                        try
                        {
                            r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.CarrytoProgram));
                            break;
                        }
                        catch (OpFaidedException)
                        {
                            Thread.Sleep(300);
                            pvtM5e.m5e.ClearRecvBuffer();
                            continue;
                        }
                        catch (TimeoutException)
                        {
                            Thread.Sleep(300);
                            pvtM5e.m5e.ClearRecvBuffer();
                            continue;
                        }
                    }

                    if (iie >= 5)
                    {
                        throw new Exception("升级失败");
                    }

                    // Flash writing is prepared again and a fixed request is sent; a reply byte 5
                    // of 0x11 triggers one more CarrytoProgram before the chip upload.
                    try
                    {
                        r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.ReadyWriteFlash));
                        Thread.Sleep(500);
                    }
                    catch (ModuleException)
                    {
                        Thread.Sleep(1000);
                        r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.ReadyWriteFlash));
                        if ((uint)r2ret1.Status != (uint)R2000Command.R2000CmdSatus.OK)
                        {
                            throw (new HardwareAlertException(Reader_ErrCode.WFLASH_ERROR));
                        }
                    }
                    try
                    {   
                        byte[] bendedv = SendAndRecvSlMsg(new byte[] { 0xFF, 0x00, 0x0c, 0x1D, 0x03 });
                        if (bendedv[5] == 0x11)
                        {
                            r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.CarrytoProgram));
                        }
                    }
                    catch (ModuleException)
                    {
                        throw new OpFaidedException(Reader_ErrCode.err_Set_net_ReaderConf, "can't ready update");
                    }

                    byte[] chipdata = br.ReadBytes(chiplength);
                    R2000_calibration.UploadDatas uploads = new R2000_calibration.UploadDatas(chipdata, 228);
                    R2000_calibration rc = new R2000_calibration();
                    // Each piece is sent with a 5000 timeout, and any failure ends the load.
                    // Progress adds the upload position to the firmware bytes written.
                    while (uploads.isSend)
                    {
                        byte[] senddata = rc.GetSendCmd(R2000_calibration.R2000cmd.ChipUpdate, uploads.ToByteData());
                        try
                        {
                            SendandRev(senddata, 5000);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        uiupdate?.Invoke((float)((long)(readAddress - address) + uploads.Pos) / (float)totallength);
                    }
                    r2ret1.GetData(Build_ToOp_Cmds(R2000Command.R2000CmdCode.ReadyWriteFlash));
                    Thread.Sleep(500);
                }
            }
            else
            {
                using (BinaryReader fsStream = new BinaryReader(new StreamReader(filename).BaseStream))
                {
                    uint glodtag = ByteIO.ReadU32(fsStream);
                    uint gldlan = ByteIO.ReadU32(fsStream);
                    if (glodtag != 0x544D2D53 || gldlan != 0x5061696B)
                        throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                    uint subdev = ByteIO.ReadU32(fsStream);
                    uint totallength = ByteIO.ReadU32(fsStream);
                    uint lastlength = totallength;
                    if (subdev != 0x02)
                        throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                    try
                    {
                        pvtM5e.startBootloader();
                    }
                    catch (Exception)
                    {
                    }

                    Thread.Sleep(200);
                    pvtM5e.EraseFlash(0x02, 0x08959121);

                    uint nextaddress = 0;
                    while (lastlength != 0)
                    {
                        byte[] bscont = fsStream.ReadBytes(240);
                        if (bscont.Length == 0)
                        {
                            throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                        }
                        else
                        {
                            pvtM5e.WriteFlashSector(0x02, nextaddress, bscont, 0x02254410);
                            if (uiupdate != null)
                            {
                                uiupdate(1f - (float)lastlength / (float)totallength);
                            }

                            nextaddress += (uint)bscont.Length;
                            lastlength -= (uint)bscont.Length;
                        }
                    }
                    ProbeHardware();
                }
            }
        }
        #endregion

        /// <summary>
        /// Starts the bootloader and erases flash area 3 with its fixed key.
        /// </summary>
        internal override void EraseDataOnReader_()
        {
            pvtM5e.startBootloader();
            pvtM5e.EraseFlash(0x03, 0x79138766);
        }
        /// <summary>
        /// Writes one sector of area 3. Unlike the erase and read calls, it does not start the
        /// bootloader itself.
        /// </summary>
        internal override void SaveDataToReader_(int address,byte[] data)
        {
            pvtM5e.WriteFlashSector(0x3, (uint)address, data, 0x76346700);
        }
        internal override byte[] ReadDataOnReader_(int address, byte readlen)
        {
            pvtM5e.startBootloader();
            return pvtM5e.ReadFlashSector(0x3, (uint)address, readlen);
        }


        /// <summary>
        /// Pins are 1-based indexes into the module's input array, and a nonzero byte means high. A
        /// pin outside the array throws IndexOutOfRangeException.
        /// </summary>
        internal override bool GPIGet__(int pin)
        {
            byte[] gs = pvtM5e.getUserGPIOInputs();
            return 0 < gs[pin - 1];
        }
        /// <summary>
        /// Queries pins 1 to 4, one module call each, and stops at the first failure, returning the
        /// states collected so far; a module with two inputs gives two entries.
        /// </summary>
        internal override GPIState[] GPIGet__()
        {
            List<GPIState> rets = new List<GPIState>();
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    GPIState gs = new GPIState();
                    bool bg = GPIGet__(i + 1);
                    gs.GpiId = i + 1;
                    gs.State = bg;
                    rets.Add(gs);
                }
            }
            catch (Exception)
            {
                return rets.ToArray();
            }
            return rets.ToArray();
        }
        /// <summary>
        /// true sends 0x01 for the pin and false sends 0x00.
        /// </summary>
        internal override void GPOSet__(int pin, bool state)
        {
            byte g = (byte)pin;
            byte s = (byte)(state ? 0x01:0x00);
            pvtM5e.setUserGPIO(g, s);
        }
        /// <summary>
        /// Runs a tag-specific command on the tag-operation antenna. Each case needs the matching
        /// parameter subtype, or Invalid_func_param is thrown. Commands that return no data break
        /// out and return null; the others return result objects.
        /// </summary>
        internal override CustomResult CustomCmd__(TagFilter filter, CustomCmdType type, CustomPara para)
        {
            PrepForTagop();
            switch (type)
            {
                case CustomCmdType.NXP_ChangeEAS:
					{
						NXP_ChangeEASPara cePara = para as NXP_ChangeEASPara;
						if (cePara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						pvtM5e.NXPChangeEAS((UInt16)ParamGet__("OpTimeout"), cePara.IsSet, cePara.Password, filter);
					}
					break;
                case CustomCmdType.NXP_EASAlarm:
					{
						NXP_EASAlarmPara aPara = para as NXP_EASAlarmPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						return new NXP_EASAlarmResult(
							pvtM5e.NXPEASAlarmEx((UInt16)ParamGet__("OpTimeout"), aPara.DR, aPara.MC, aPara.TrExt));
					}
                case CustomCmdType.NXP_SetReadProtect:
					{
						NXP_SetReadProtectPara aPara = para as NXP_SetReadProtectPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						pvtM5e.NXPSetReadProtect((UInt16)ParamGet__("OpTimeout"), aPara.AccessPwd, filter);
					}
					break;
                case CustomCmdType.NXP_ResetReadProtect:
					{
						NXP_ResetReadProtectPara aPara = para as NXP_ResetReadProtectPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						pvtM5e.NXPResetReadProtect((UInt16)ParamGet__("OpTimeout"), aPara.AccessPwd, filter);
					}
					break;
                case CustomCmdType.ALIEN_Higgs3_BlockReadLock:
					{
						ALIEN_Higgs3_BlockReadLockPara aPara = para as ALIEN_Higgs3_BlockReadLockPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						pvtM5e.ALIEN_Higgs3_BlockReadLock((UInt16)ParamGet__("OpTimeout"), aPara.BlkBitMap, aPara.AccessPwd, filter);
					}
					break;
                case CustomCmdType.ALIEN_Higgs3_BlockPermaLock:
					{
						ALIEN_Higgs3_BlockPermaLockPara aPara = para as ALIEN_Higgs3_BlockPermaLockPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						UInt16 lock_status = pvtM5e.ALIEN_Higgs3_BlockPermaLock((UInt16)ParamGet__("OpTimeout"), aPara.BlkBitMap, aPara.AccessPwd, aPara.Type);
						return new ALIEN_Higgs3_BlockPermaLockResult(lock_status);
					}
                case CustomCmdType.IMPINJ_M4_Qt:
					{
						IMPINJ_M4_QtPara iPara = para as IMPINJ_M4_QtPara;
						if (iPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						// Control byte: bit 7 marks a write and bit 6 permanence. Data word: bit
						// 14 marks public memory and bit 15 near range. A permanent public write
						// sends control 0xC0 and data 0x4000, and bits 14 and 15 of the reply are
						// decoded the same way.
						byte ctrl_byte = 0;
						if (iPara.cmdtype_ == IMPINJ_M4_QtPara.IMPINJ_Qt_Cmd_Type.IMPINJ_Qt_Cmd_Write)
							ctrl_byte |= 0x80;
						if (iPara.persisttype_ == IMPINJ_M4_QtPara.IMPINJ_Qt_Persist_Type.IMPINJ_Qt_Persist_Perm)
							ctrl_byte |= 0x40;
						UInt16 data = 0;
						if (iPara.memtype_ == IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Public)
							data |= 0x4000;
						if (iPara.rangetype_ == IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField)
							data |= 0x8000;
						UInt16 res = pvtM5e.IMPINJ_M4_QtCmd((UInt16)ParamGet__("OpTimeout"), iPara.pwd_, ctrl_byte, data, filter);
						IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type mtype = ((res >> 14) & 1) == 1
							? IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Public
							: IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Private;
						IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type rtype = (res >> 15) != 0 ? IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField
							: IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_FarField;
						return new IMPINJ_M4_QtResult(mtype, rtype);
					}
                default:
                    throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
            }
            return null;
        }
        /// <summary>
        /// Same as the filtered overload but with no target filter. It has no case for
        /// IMPINJ_M4_Qt, so that type throws err_Not_Support_Op.
        /// </summary>
        internal override CustomResult CustomCmd__(CustomCmdType type, CustomPara para)
        {
            PrepForTagop();
            switch (type)
            {
                case CustomCmdType.NXP_ChangeEAS:
					{
						NXP_ChangeEASPara cePara = para as NXP_ChangeEASPara;
						if (cePara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						pvtM5e.NXPChangeEAS((UInt16)ParamGet__("OpTimeout"), cePara.IsSet, cePara.Password);
					}
					break;
                case CustomCmdType.NXP_EASAlarm:
					{
						NXP_EASAlarmPara aPara = para as NXP_EASAlarmPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						return new NXP_EASAlarmResult(pvtM5e.NXPEASAlarm((UInt16)ParamGet__("OpTimeout"), aPara.DR, aPara.MC, aPara.TrExt));
					}
                case CustomCmdType.NXP_SetReadProtect:
					{
						NXP_SetReadProtectPara aPara = para as NXP_SetReadProtectPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						pvtM5e.NXPSetReadProtect((UInt16)ParamGet__("OpTimeout"), aPara.AccessPwd);
					}
					break;
                case CustomCmdType.NXP_ResetReadProtect:
					{
						NXP_ResetReadProtectPara aPara = para as NXP_ResetReadProtectPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						pvtM5e.NXPResetReadProtect((UInt16)ParamGet__("OpTimeout"), aPara.AccessPwd);
					}
					break;
                case CustomCmdType.ALIEN_Higgs3_BlockReadLock:
					{
						ALIEN_Higgs3_BlockReadLockPara aPara = para as ALIEN_Higgs3_BlockReadLockPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						pvtM5e.ALIEN_Higgs3_BlockReadLock((UInt16)ParamGet__("OpTimeout"), aPara.BlkBitMap, aPara.AccessPwd);
					}
					break;
                case CustomCmdType.ALIEN_Higgs3_BlockPermaLock:
					{
						ALIEN_Higgs3_BlockPermaLockPara aPara = para as ALIEN_Higgs3_BlockPermaLockPara;
						if (aPara == null)
							throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
						UInt16 lock_status = pvtM5e.ALIEN_Higgs3_BlockPermaLock((UInt16)ParamGet__("OpTimeout"), aPara.BlkBitMap, aPara.AccessPwd, aPara.Type);
						return new ALIEN_Higgs3_BlockPermaLockResult(lock_status);
					}
                default:
                    throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
            }
            return null;
        }

        /// <summary>
        /// Doubles the word address and count to bytes, reads, and packs each pair high byte first:
        /// 12 34 AB CD gives 0x1234 and 0xABCD.
        /// </summary>
        protected internal ushort[] ReadTagMemWordsGivenReadTagMemBytes(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            byte[] ret = ReadTagMemBytes_(target, (byte)bank, wordAddress * 2, wordCount * 2);
            ushort[] data = new ushort[wordCount];
            for (int i = 0; i < wordCount; i++)
            {
                data[i] = (ushort)ret[2 * i];
                data[i] <<= 8;
                data[i] |= ret[2 * i + 1];
            }
            return data;
        }

        internal override void KillTag__(TagFilter target, uint password)
        {
            PrepForTagop();
            pvtM5e.KillTag((UInt16)ParamGet__("OpTimeout"), password, target);
        }

        /// <summary>
        /// The three accepted lock action types all go to the same module call; any other type is
        /// rejected.
        /// </summary>
        internal override void LockTag__(TagFilter target, TagLockAction action)
        {
            PrepForTagop();
            if (action is Gen2.Gen2LockAction)
            {
                pvtM5e.LockTag((UInt16)ParamGet__("OpTimeout"), GetAccessPassword(), action, target);
            }
            else if (action is ISO180006b.ISO180006bLockAction)
            {
                pvtM5e.LockTag((ushort)ParamGet__("OpTimeout"), GetAccessPassword(), action, target);
            }
            else if (action is ModuleAPI.GB.GBLockAction)
            {
                pvtM5e.LockTag((ushort)ParamGet__("OpTimeout"), GetAccessPassword(), action, target);
            }
            else
            {
                throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }

        /// <summary>
        /// The bank argument is not used; memory bank code 0x01 is always sent.
        /// </summary>
        internal override void WriteTagMemBytes__(TagFilter target,
        ISO180006b.MemBank bank, int address, byte[] data)
        {
            WriteTagMemBytes_(target, 0x01, address, data);
        }

        /// <summary>
        /// The word address is the byte address halved, so an odd address rounds down. If the
        /// module returns more bytes than byteCount, only the first byteCount are kept.
        /// </summary>
        private byte[] ReadTagMemBytes_(TagFilter target,
			byte memBank, int byteAddress, int byteCount)
        {
            PrepForTagop();
            ushort t = (ushort)ParamGet__("OpTimeout");
            uint wordAddress = (uint)(byteAddress / 2);
            byte wordCount = (byte)ByteConv.WordsPerBytes(byteCount);
            byte[] linResult = null;
            UInt32 accessPassword = (UInt32)(ParamGet__("AccessPassword"));
            linResult = pvtM5e.readTagData(t, memBank, wordAddress, wordCount, accessPassword,target);
            if (linResult.Length == byteCount)
            {
                return linResult;
            }
            else
            {
				byte[] linResult2 = new byte[byteCount];
                System.Array.Copy(linResult, linResult2, byteCount);
                return linResult2;
            }
        }
        /// <summary>
        /// Reads in blocks of 63 words: 130 words at address 10 take blocks at 10 and 73, then a
        /// final 4 at 136. A count of 0 goes to a single read unchanged.
        /// </summary>
        internal override ushort[] ReadTagMemWords__(TagFilter target,
            Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            if(wordCount == 0)
                return ReadTagMemWords_(target, bank, wordAddress, wordCount);
            else
            {
                int bs = 63;
                ushort[] revws = new ushort[wordCount];
                for (int i = 0; i < wordCount / bs; i++)
                {
                    ushort[] g = ReadTagMemWords_(target, bank, wordAddress + i * bs, bs);
                    Array.Copy(g, 0, revws, i * bs, bs);
                }
                int lastread = wordCount % bs;
                if (lastread != 0)
                {
                    ushort[] g = ReadTagMemWords_(target, bank, wordAddress + (wordCount / bs) * bs, lastread);
                    Array.Copy(g, 0, revws, (wordCount / bs) * bs, lastread);
                }
                return revws;
            }
        }

        private ushort[] ReadTagMemWords_(TagFilter target,
            Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            return ReadTagMemWordsGivenReadTagMemBytes(target, bank, wordAddress, wordCount);
        }
        /// <summary>
        /// Builds the temperature command and waits alltime + 1000 for the reply. The reply is
        /// decoded only when the returned status is 0; otherwise OPFAILED carries the status as
        /// four hex digits.
        /// </summary>
        internal override R2000_calibration.Tagtemperture_DATA ReadTagTemperture__(TagFilter target,
            Gen2.MemBank bank, int wordAddress, int wordCount, int alltime, int timeselwait,int timereadwait, ushort metaflag)
        {
            PrepForTagop();
            UInt32 ap = (UInt32)(ParamGet__("AccessPassword"));
            R2000_calibration rc = new R2000_calibration();
            R2000_calibration.Tagtemperture_DATA rc_tralnew = 
                new R2000_calibration.Tagtemperture_DATA(alltime,timeselwait,timereadwait,target,bank,wordAddress,wordCount,ap,metaflag);

            byte[] senddata = rc.GetSendCmd(R2000_calibration.R2000cmd.Tagtemperture, rc_tralnew.ToByteData());
            byte[] respone = null;
            respone = SendandRev(senddata, alltime + 1000);
            ushort revs = 0;
            byte[] newbytedata = rc.GetRevdData(respone, ref revs);
            if (revs == 0x00)
            {
                return new R2000_calibration.Tagtemperture_DATA(newbytedata, 
                        wordCount, hwdtls_.module);
            }
            else
                throw new OpFaidedException(Reader_ErrCode.OPFAILED, revs.ToString("X4"));
        }

        internal override R2000_calibration.TagLED_DATA ReadTagLED__(TagFilter target, int timeout, ushort metaflag)
        {
            PrepForTagop();
            UInt32 ap = (UInt32)(ParamGet__("AccessPassword"));
            // With bit 15 of metaflag set, the two bytes of timeout are each taken in units of 100
            // and added: 0x0305 gives 300 + 500 + 1000 = 1800. Otherwise the wait is timeout +
            // 1000.
            bool bevent = ((metaflag & 0x8000) == 0) ? false : true;
            R2000_calibration rc = new R2000_calibration();
            R2000_calibration.TagLED_DATA rc_tralnew =
                new R2000_calibration.TagLED_DATA(timeout,target,ap,metaflag,m_IsMultiSelectors);

            byte[] senddata = rc.GetSendCmd(R2000_calibration.R2000cmd.Tagled, rc_tralnew.ToByteData());
            byte[] respone = null;
            if (bevent)
                respone = SendandRev(senddata, ((timeout&0xFF00)>>8) * 100 + (timeout&0x00FF) * 100 + 1000);
            else
                respone = SendandRev(senddata, timeout +1000);
            ushort revs = 0;
            byte[] newbytedata = rc.GetRevdData(respone, ref revs);
            if (revs == 0x00)
            {
                return new R2000_calibration.TagLED_DATA(newbytedata,hwdtls_.module);
            }
            else
                throw new OpFaidedException(Reader_ErrCode.OPFAILED, revs.ToString("X4"));
        }
        /// <summary>
        /// Selects the antenna, writes the EPC and returns what the module sends back.
        /// </summary>
        internal override byte[] WriteTag__(TagFilter target, TagData epc, bool IsReturnEPC)
        {
            PrepForTagop();
            return this.pvtM5e.writeTagEPC((UInt16)ParamGet__("OpTimeout"),
                epc.EPCBytes, (UInt32)(ParamGet__("AccessPassword")), target, IsReturnEPC);
        }
        internal override void WriteTag__(TagFilter target, TagData id)
        {
            PrepForTagop();

            this.pvtM5e.writeTagEPC((UInt16)ParamGet__("OpTimeout"),
                id.EPCBytes, (UInt32)(ParamGet__("AccessPassword")), target);
        }
        internal override byte[] Gen2OpBlockPermaLock_(TagFilter target, int startblk, int blkrange, byte[] mask)
        {
            PrepForTagop();
            return this.pvtM5e.BlockPermaLock(target, startblk, blkrange, mask, (UInt32)(ParamGet__("AccessPassword")),
                (UInt16)ParamGet__("OpTimeout"));
        }
        /// <summary>
        /// PrepForTagop is not called, so the antenna stays whatever was selected last.
        /// </summary>
        internal override TagReadData NXPU8_(int _time, string epcTxt, string EPCBox, string TidBox, string UserBox, string RangeBox, TagFilter target)
        {
            return this.pvtM5e.NXPU8(_time, epcTxt, EPCBox, TidBox, UserBox, RangeBox,target, (UInt32)(ParamGet__("AccessPassword")));
        }
        /// <summary>
        /// Reads in pieces of at most 8 bytes, moving the address on by each piece: 20 bytes take
        /// 8, 8 and 4. A piece whose length equals the whole byteCount is returned directly.
        /// </summary>
        internal override byte[] ReadTagMemBytes__(TagFilter target,
            ISO180006b.MemBank bank, int byteAddress, int byteCount)
        {
            PrepForTagop();
            ushort t = (ushort)ParamGet__("OpTimeout");
            byte[] linResult = null;
            UInt32 accessPassword = (UInt32)(ParamGet__("AccessPassword"));
            int remainCount = byteCount;
            byte[] gbytes = new byte[byteCount];
            int getCount = 0;
            do
            {
                uint addr = ((uint)byteAddress);
                byte wrdCnt = ((remainCount > 8) ? (byte)8 : (byte)remainCount);
                linResult = pvtM5e.readTagData(t,
                (byte)1,
                addr,
                wrdCnt,
                accessPassword, target);
                if (linResult.Length == byteCount)
                    return linResult;
                    Array.Copy(linResult, 0, gbytes, getCount, wrdCnt);
                    remainCount -= wrdCnt;
                    byteAddress += wrdCnt;
                    getCount += wrdCnt;
            }while (getCount < byteCount);
            return gbytes;
        }


        /// <summary>
        /// Selects the tag-operation antenna and writes the bytes with the stored timeout and
        /// password.
        /// </summary>
        private void WriteTagMemBytes_(TagFilter target,
			byte memBank, int address, byte[] data)
        {
            PrepForTagop();
            ushort t = (ushort)ParamGet__("OpTimeout");
            UInt32 accessPassword = (UInt32)(ParamGet__("AccessPassword"));
            pvtM5e.writeTagData(t, memBank, (uint)address, data, accessPassword,target);
        }

        /// <summary>
        /// Null data throws. The words are sent high byte first, with the target turned into
        /// singulation bytes, and the module's reply is returned.
        /// </summary>
        internal override byte[] WriteTagMemWords__(TagFilter target, Gen2.MemBank bank, int address, ushort[] data, bool IsReturnEPC)
        {
            if (data == null)
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            PrepForTagop();
            byte[] ret = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                ret[2 * i] = (byte)((data[i] >> 8) & 0xFF);
                ret[2 * i + 1] = (byte)(data[i] & 0xFF);
            }
            ushort t = (ushort)ParamGet__("OpTimeout");
            UInt32 accessPassword = (UInt32)(ParamGet__("AccessPassword"));
            return pvtM5e.writeTagData(t, (byte)bank, (uint)address, ret,
                accessPassword,pvtM5e.MakeSingulationBytes(target), IsReturnEPC);
        }

        /// <summary>
        /// Writes in 32-word chunks: 70 words at 0 go as 32 at 0, 32 at 32 and 6 at 64. WORD_ONLY
        /// selects the antenna again for every chunk through WriteTagMemBytes_. BLOCK_ONLY selects
        /// it once and reads the password and timeout, which only the block writes use.
        /// BLOCK_FALLBACK is rejected.
        /// </summary>
        internal override void WriteTagMemWords__(TagFilter target, Gen2.MemBank bank, int address, ushort[] data)
        {
            Gen2.WriteMode gwm = (Gen2.WriteMode)ParamGet__("Gen2WriteMode");
            if (gwm == Gen2.WriteMode.BLOCK_FALLBACK)
                throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
            int bl = 32;
            ushort[] dt = new ushort[bl];
            UInt32 accp = 0;
            UInt16 optimeout = 1000;
            if (gwm == Gen2.WriteMode.BLOCK_ONLY)
            {
                PrepForTagop();
                accp = (UInt32)(ParamGet__("AccessPassword"));
                optimeout = (ushort)ParamGet__("OpTimeout");
            }
            for (int i = 0; i < data.Length / bl; i++)
            {
                Array.Copy(data, i * bl, dt, 0, bl);
                if (gwm == Gen2.WriteMode.WORD_ONLY)
                    WriteTagMemWords_(target, bank, address + i * bl, dt);
                else if (gwm == Gen2.WriteMode.BLOCK_ONLY)
                    pvtM5e.BlockWrite(target, bank, address + i * bl, dt, accp, optimeout);
            }
            int k = data.Length % bl;
            if (k != 0)
            {
                dt = new ushort[k];
                Array.Copy(data, (data.Length / bl) * bl, dt, 0, k);
                if (gwm == Gen2.WriteMode.WORD_ONLY)
                WriteTagMemWords_(target, bank, address + (data.Length / bl) * bl, dt);
                else if (gwm == Gen2.WriteMode.BLOCK_ONLY)
                    pvtM5e.BlockWrite(target, bank, address + (data.Length / bl) * bl, dt, accp, optimeout);
            }
        }

        /// <summary>
        /// The word address is passed on unchanged, and each word becomes two bytes, high first.
        /// </summary>
        private void WriteTagMemWords_(TagFilter target, Gen2.MemBank bank, int address, ushort[] data)
        {
            byte[] retData = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                retData[2 * i] = (byte)((data[i] >> 8) & 0xFF);
                retData[(2 * i) + 1] = (byte)(data[i] & 0xFF);
            }
            WriteTagMemBytes_(target, (byte)bank, address, retData);
        }

        internal override void BlockErase_(TagFilter target, int bank, int wordaddr, int wordcnt)
        {
            PrepForTagop();
            pvtM5e.BlockErase_(target, bank, wordaddr, wordcnt, (uint)(ParamGet__("AccessPassword")), (ushort)ParamGet__("OpTimeout"));
        }

        /// <summary>
        /// Drops the first character, so /COM3 becomes COM3; an empty string throws.
        /// </summary>
        protected static string UriPathToCom(string uriPath)
        {
            return uriPath.Substring(1);
        }

        /// <summary>
        /// UCODE maps to ISO180006B_UCODE, and unknown values throw. The reverse translator below
        /// handles only NONE, GEN2 and ISO180006B.
        /// </summary>
        protected static TagProtocol TranslateProtocol(ModuleLibrary.TagProtocol intProt)
        {
            switch (intProt)
            {
                case ModuleLibrary.TagProtocol.NONE:
                    return TagProtocol.NONE;
                case ModuleLibrary.TagProtocol.GEN2:
                    return TagProtocol.GEN2;
                case ModuleLibrary.TagProtocol.ISO18000_6B:
                    return TagProtocol.ISO180006B;
                case ModuleLibrary.TagProtocol.UCODE:
                    return TagProtocol.ISO180006B_UCODE;
                case ModuleLibrary.TagProtocol.GB:
                    return TagProtocol.GB;
                default:
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }


        protected static ModuleLibrary.TagProtocol TranslateProtocol(TagProtocol intProt)
        {
            switch (intProt)
            {
                case TagProtocol.NONE:
                    return ModuleLibrary.TagProtocol.NONE;
                case TagProtocol.GEN2:
                    return ModuleLibrary.TagProtocol.GEN2;
                case TagProtocol.ISO180006B:
                    return ModuleLibrary.TagProtocol.ISO18000_6B;
                default:
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }
        /// <summary>
        /// Serial main boards accept only the M5E family. The bootloader starts, area 3 is erased,
        /// and the data is written 200 bytes per sector at rising addresses, so 450 bytes go as
        /// 200, 200 and 50 at address, address + 200 and address + 400. Other boards write through
        /// the stream into flash banks chosen by size, 200 bytes per bank.
        /// </summary>
        internal void SaveConfigOnReader(int address, byte[] data)
        {
            if (hwdtls_.board == MaindBoard_Type.MAINBOARD_SERIAL)
            {
                if (hwdtls_.module != Reader.Module_Type.MODOULE_M5E && hwdtls_.module != Reader.Module_Type.MODOULE_M5E_C
                    && hwdtls_.module != Reader.Module_Type.MODOULE_M5E_PRC)
                    throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                pvtM5e.startBootloader();
                pvtM5e.EraseFlash(0x03, 0x79138766);
                List<byte> subbyte = new List<byte>();

                int offset = 0;
                int subcount;
                int restcount = data.Length;
                do
                {
                    subbyte.Clear();
                    subcount = restcount > 200 ? 200 : restcount;
                    for (int i = offset; i < offset + subcount; i++)
                    {
                        subbyte.Add(data[i]);
                    }
                    offset += subcount;
                    restcount -= subcount;
                    pvtM5e.WriteFlashSector(0x3, (uint)address, subbyte.ToArray(), 0x76346700);
                    address += 200;
                }
                while (restcount > 0);
            }
            else
            {

                List<byte> subbyte = new List<byte>();
                // Up to 200 bytes use one bank: A0 to A3 as given by address, and anything else
                // A0. Up to 400, 600 or 800 bytes use the banks from A0 onward. More than 800
                // bytes selects no bank, so nothing is written.
                if (data.Length <= 200)
                {
                    M5eReader.FlashBank fb = (M5eReader.FlashBank)address;
                    switch (fb)
                    {
                        case M5eReader.FlashBank.AL:
                        default:
                            subbyte.Add((byte)0xA0);
                            break;
                        case M5eReader.FlashBank.A0:
                        case M5eReader.FlashBank.A1:
                        case M5eReader.FlashBank.A2:
                        case M5eReader.FlashBank.A3:
                            subbyte.Add((byte)address);
                            break;
                    }
                }
                else if (data.Length <= 400 && data.Length > 200)
                {
                    subbyte.Add((byte)0xA0);
                    subbyte.Add((byte)0xA1);
                }
                else if (data.Length <= 600 && data.Length > 400)
                {
                    subbyte.Add((byte)0xA0);
                    subbyte.Add((byte)0xA1);
                    subbyte.Add((byte)0xA2);
                }
                else if (data.Length <= 800 && data.Length > 600)
                {
                    subbyte.Add((byte)0xA0);
                    subbyte.Add((byte)0xA1);
                    subbyte.Add((byte)0xA2);
                    subbyte.Add((byte)0xA3);
                }
                int dtcount = 0;
                while (subbyte.Count > 0)
                {
                    // Each write is the writeFlash prefix, the bank id and 200 data bytes,
                    // answered by an 11-byte reply.
                    List<byte> subs = new List<byte>();
                    subs.AddRange(writeFlash);
                    subs.Add(subbyte[0]);
                    // The last bank is padded with zeros to 200 bytes: 450 bytes fill A0 and A1
                    // and put 50 bytes plus 150 zeros in A2.
                    if (subbyte.Count == 1)
                    {
                        for (int i = 0; i < 200; i++)
                        {
                            if (i < data.Length - dtcount)
                                subs.Add(data[dtcount + i]);
                            else
                                subs.Add(0x00);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < 200; i++)
                        {
                            subs.Add(data[dtcount + i]);
                        }
                        dtcount += 200;
                    }
                    this.pvtM5e.m5e.Write(subs.ToArray(), 0, subs.ToArray().Length);
                    subbyte.RemoveAt(0);

                    byte[] recvd = new byte[11];
                    ByteStream.ReadAll(pvtM5e.m5e, recvd, 0, 11);
                    // Reply bytes 8 and 9 must both be zero; as unsigned bytes, their sum is zero
                    // only then.
                    if (recvd[8] + recvd[9] != 0)
                        throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
                }
            }
        }
        /// <summary>
        /// Reads a saved blob. The first block at address 0 starts with a two-byte total length of
        /// at most 2048 and has 0x01 at byte 2; otherwise an empty array is returned. The buffer is
        /// then sized to that length and filled 200 bytes at a time.
        /// </summary>
        internal byte[] ReadSaveConfigOnReader(int address, byte readlen)
        {
            if (hwdtls_.board == MaindBoard_Type.MAINBOARD_SERIAL)
            {
                if (hwdtls_.module != Reader.Module_Type.MODOULE_M5E && hwdtls_.module != Reader.Module_Type.MODOULE_M5E_C
                    && hwdtls_.module != Reader.Module_Type.MODOULE_M5E_PRC)
                    return new byte[0];        
                pvtM5e.startBootloader();
                byte[] bufferread = null;
                int remainreaded = readlen;
                int len = 0;

                // With a total of 450, reads of 200, 200 and 50 bytes copy 200, 200 and 50.
                while (remainreaded > 0)
                {
                    readlen = remainreaded > 200 ? (byte)200 : (byte)remainreaded;
                    byte[] subreaded = pvtM5e.ReadFlashSector(0x3, (uint)address, readlen);

                    if (len == 0 && address == 0)
                    {
                        // Bytes 8 and 9 of the first reply must both be zero.
                        if (subreaded[8] + subreaded[9] != 0)
                            throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                        remainreaded = ByteConv.ToU16(subreaded, 0);
                        if (remainreaded > 2048 || subreaded[2] != 0x01)
                        {
                            return new byte[0];
                        }
                        bufferread = new byte[remainreaded];
                    }
                    remainreaded = remainreaded - 200;
                    if (remainreaded > 0)
                    {
                        Array.Copy(subreaded, 0, bufferread, len, 200);
                        len += 200;
                        address += 200;
                    }
                        
                    else
                    {
                        Array.Copy(subreaded, 0, bufferread, len, 200 + remainreaded);
                        len += 200 + remainreaded;
                    }      
                }
                return bufferread;
            }
            else
            {
                // Stream path: address 0 queues banks A0 to A3, and any other address only that
                // bank. Each read sends readFlash plus the bank id and expects a 211-byte reply
                // with data from byte 11. On the first block, the length is at bytes 11-12 and
                // 0x01 at byte 13.
                byte[] bufferread = null;
                int remainreaded = readlen;
                List<byte> subid = new List<byte>();
                int readpos;
                if (address == 0)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        subid.Add((byte)(0xA0 + i));
                    }
                }
                else
                {
                    subid.Add((byte)address);
                }
                readpos = 0;
                while (remainreaded > 0)
                {
                    List<byte> subs = new List<byte>();
                    subs.AddRange(readFlash);
                    subs.Add(subid[0]);
                    this.pvtM5e.m5e.Write(subs.ToArray(), 0, subs.ToArray().Length);
                    subid.RemoveAt(0);
                    byte[] recvd = new byte[211];

                    // Sets the stream read timeout to 400 for the bank reads.
                    pvtM5e.m5e.readTimeout = 400;
                    ByteStream.ReadAll(pvtM5e.m5e, recvd, 0, 211);
                    if (recvd[8] + recvd[9] != 0)
                        throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                    if (readpos == 0 && address == 0)
                    {
                        remainreaded = ByteConv.ToU16(recvd, 11);
                        if (remainreaded > 2048 || recvd[13] != 0x01)
                        {
                            return new byte[0];
                        }

                        bufferread = new byte[remainreaded];
                    }


                    // The length counts this block's 200 bytes, so a negative remainder gives the
                    // size of the final partial copy.
                    remainreaded = remainreaded - 200;
                    if (address != 0)
                        Array.Copy(recvd, 11, bufferread, readpos, 200);
                    else 
                    {
                        if (remainreaded > 0)
                        {
                            Array.Copy(recvd, 11, bufferread, readpos, 200);
                            readpos += 200;
                        }
                        else
                        {
                            Array.Copy(recvd, 11, bufferread, readpos, 200 + remainreaded);
                            readpos += (200 + remainreaded);
                        }
                    }
                        
                }
                return bufferread;
            }
        }
    }
}
