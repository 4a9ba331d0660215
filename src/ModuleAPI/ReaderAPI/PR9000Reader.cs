/*
 * Adapts a pr9000Commands channel to the common Reader interface: initialization opens the port,
 * configures the module and registers named parameters whose getter and setter delegates read or
 * modify device settings. Inventory issues one multiple-read command and collects notifications
 * into the TagDb list until the time budget runs out or, for a single read, the first tag appears.
 * Kill, lock and word read/write first build a header naming the target tag, taken either from an
 * EPC filter or from a single-tag inventory, and then send the matching command. Firmware loading
 * parses an Intel HEX file into a 64 KB image and sends it in 16-byte packages after a start
 * command. Defining DEBUG compiles in the Debug.WriteLine tracing.
 */
#define DEBUG
using System;
using System.Collections.Generic;
using ModuleLibrary;
using LanmeBex.CustomCmd;


namespace LanmeBex
{
    class PR9000Reader : Reader
    {
        /// <summary>
        /// Size of the firmware image buffer; 65536 bytes covers every address a 16-bit Intel HEX
        /// record can reach.
        /// </summary>
        private const int MAX_CODE_LENGTH = 65536;
        private ReaderType type_;
        /// <summary>
        /// Number of lines read from the last hex file parsed.
        /// </summary>
        private int nCmdCnt;
        /// <summary>
        /// One past the highest byte written by a data record; FirmwareLoad sends packages until
        /// its address reaches this value.
        /// </summary>
        private int nAddMax;

        /// <summary>
        /// Chooses how ReadTask ends: Inventory runs for the whole time budget, while ReadSingle
        /// stops at the first distinct tag.
        /// </summary>
        private enum TaskType
        {
            Inventory =0,
            ReadSingle,
            Quit
        }

        /// <summary>
        /// Linear search by EPC hex string; returns the first entry that matches, or null when none
        /// does, which ReadTask treats as a new tag.
        /// </summary>
        private TagReadData FindEPC(List<TagReadData> tags, string epcstr)
        {
            foreach (TagReadData data in tags)
            {
                if (data.EPCString == epcstr)
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// issue inventory cmd, and summarize the EPCs found
        /// </summary>
        /// <returns></returns>
        private TagReadData[] ReadTask(int milliseconds, TaskType type)
        {
            // Start tick against which both the time budget and each tag's read offset are
            // measured.
            int starttime = Environment.TickCount;
            System.Diagnostics.Debug.WriteLine("start inv:" + starttime);
            DateTime basetime = DateTime.Now;
            byte antId = 1;//this reader have only one antenna.
            UInt16 rc = 1000;

            //issue cmd
            pr9000.cmdReadTypeCTagIDMultiple(rc);
            //variable to collect uniQue tag
            TagDb.Clear();

            //recv notify
            int timeout = milliseconds;
            // Each pass waits for one notification and then checks the elapsed time, so the loop
            // also ends when notifications stop arriving and the wait times out.
            while (true)
            {
                // The wait is set to whatever remains of the budget, so later waits shrink as time
                // passes.
                pr9000.NotifyTimeout = timeout;
                byte[] tagInfo = pr9000.GetPr9000NotifyMsg(pr9000Commands.Read_TypeC_Tag_ID_Single);
                int notifytime = Environment.TickCount;
                System.Diagnostics.Debug.WriteLine("get notification:" + notifytime);
                // Notification layout: bytes 0-1 are the PC word, the last two bytes are the CRC,
                // and the bytes between them are the EPC. A 16-byte notification gives PC at 0-1,
                // a 12-byte EPC at 2-13 and CRC at 14-15.
                if (tagInfo != null)
                {
                    #region analyze tagInfo
                    //analyze tagInfo

                    //pc
                    UInt16 pcbits = ByteConv.ToU16(tagInfo, 0);
                    
                    //crc
                    UInt16 crc = ByteConv.ToU16(tagInfo, (tagInfo.Length - 2));
                    
                    //EPCStr
                    string EPCStr = ByteFormat.ToHex(tagInfo).Substring(4, (tagInfo.Length - 4) * 2);
                    // The Substring call skips the 4 hex characters of the PC and takes two
                    // characters for each EPC byte, so the CRC is left out of the string.
                    System.Diagnostics.Debug.WriteLine("epcstr:" + EPCStr);

                    // The EPC string serves as the key: a repeat sighting only raises the read
                    // count, so TagDb keeps one entry per EPC.
                    TagReadData found = FindEPC(TagDb, EPCStr);

                    if (found == null)
                    {
                        TagReadData tagreaddata = new TagReadData();

                        // antenna
                        tagreaddata.pvtAntenna = antId;

                        // CRC
                        tagreaddata.pvtCRC = crc;

                        //EPCBytes as tagdata
                        byte[] EPCbytes = new byte[tagInfo.Length - 4];
                        // Copies only the EPC bytes; the PC is passed to Gen2TagData separately
                        // and the CRC is kept in pvtCRC.
                        Array.Copy(tagInfo, 2, EPCbytes, 0, tagInfo.Length - 4);
                        tagreaddata.pvtTagData = new Gen2.Gen2TagData(EPCbytes, pcbits);

                        // tag seen time
                        tagreaddata.pvtReadOffset = notifytime - starttime;

                        // count of read occurrences
                        tagreaddata.pvtReadCount = 1;

                        // time we have nofified the tag
                        tagreaddata.pvtBaseTime = basetime;

                        // add to tagDB
                        System.Diagnostics.Debug.WriteLine("Add to tagdb:" + EPCStr);
                        TagDb.Add(tagreaddata);

                        //for single
                        if (type == TaskType.ReadSingle)
                        {
                            // Since TagDb was cleared at the start, a count of 1 means this is the
                            // first distinct tag; the multiple read is stopped before the loop is
                            // left.
                            if (TagDb.Count == 1)
                            {
                                pr9000.cmdStopReadTypeCTagIDMultiple();
                                break;
                            }
                        }

                    }
                    else
                    {
                        found.pvtReadCount++;
                    }
                    #endregion analyze tagInfo

                }
                // The loop ends once more than the budget minus 100 ms has passed; with
                // milliseconds = 1000, a notification arriving at 901 ms or later stops the
                // reading.
                if (notifytime - starttime > milliseconds - 100)
                {
                    // stop 
                    pr9000.cmdStopReadTypeCTagIDMultiple();
                    break;
                }
                // Remaining time equals milliseconds - (notifytime - starttime); for 1000 ms with
                // 400 ms elapsed, the next wait is 600 ms.
                timeout = milliseconds - notifytime + starttime;
            }
            System.Diagnostics.Debug.WriteLine("ReadTask dur:" + (Environment.TickCount - starttime));
            // Returns a copy of the list as an array; the TagDb field itself is reused and cleared
            // by the next ReadTask call.
            return TagDb.ToArray();
        }



        /// <summary>
        /// This reader answers count, reset, WriteTag, GPIO and custom-command requests by throwing
        /// err_Not_Support_Op.
        /// </summary>
        public override int ReadTagCount(int milliseconds)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public override void ResetTagCount()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public override TagReadData[] Read(int milliseconds)
        {
            // This local shadows the TagDb field and holds the array snapshot that ReadTask
            // returned.
            TagReadData[] TagDb = ReadTask(milliseconds,TaskType.Inventory);
            // Runs after the inventory has stopped; its result is discarded and the tag array is
            // returned unchanged.
            pr9000.cmdGetCurrentRegion();
            return TagDb;
        }

        /// <summary>
        /// single tag inventory
        /// </summary>
        /// <param name="milliseconds"></param>
        /// <returns></returns>
        TagReadData[] ReadAtag(int milliseconds)
        {
            // Used by PrepForTagop when no filter is given; the first distinct tag seen ends the
            // read.
            return ReadTask(milliseconds, TaskType.ReadSingle);
        }

        /// <summary>
        /// Command channel to the module; it is null until one of the InitMrdr overloads creates
        /// and opens it, and every device call below goes through it.
        /// </summary>
        pr9000Commands pr9000 = null;
        string path_ = null;
        pr9000Commands.HardwareInfo hdwinfo = null;
        /// <summary>
        /// Cached transmit power in the units of AntPowerConf. The device value is never read back,
        /// so the AntPowerConf getter reports this cache; it starts at 1700, the level set during
        /// init.
        /// </summary>
        UInt16 lastTxPAPower = 0;

        /// <summary>
        /// inventory timeout for tagops
        /// </summary>
        volatile int InvOpTimeOut = 0;

        /// <summary>
        /// inventory db for tagops
        /// </summary>
        List<TagReadData> TagDb = new List<TagReadData>();

        /// <summary>
        /// thread for periodic inventory
        /// </summary>
        System.Threading.Thread InventoryTh = null;

        /// <summary>
        /// Firmware image filled by parseHexFile and read by FirmwareLoad.
        /// </summary>
        byte[] rawCode = null;


        public PR9000Reader()
        {
        }

        //extended method
        internal void InitMrdr(String path)
        {
            // Lower-cases the path and only opens the channel; unlike the common overload it skips
            // module init, RF setup and parameter registration.
            path_ = path.ToLower();
            pr9000 = new pr9000Commands(path_,this);
            pr9000.Open(path_);
        }

        //common init api
        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            // The path is lower-cased before pr9000Commands receives it.
            path_ = path.ToLower();
            type_ = type;
            //init
            pr9000 = new pr9000Commands(path_,this);
            pr9000.Open(path_);

            // InitModule runs right after Open and before any RF command; its hardware info is
            // kept in hdwinfo.
            hdwinfo = pr9000.InitModule();

            pr9000.cmdSetTxOffset(2300);
            pr9000.cmdSetTxDAPower(-600);//15dbm
            // Records the power level that matches the DA power just sent: 1700 - 2300 = -600, the
            // same conversion the AntPowerConf setter applies.
            lastTxPAPower = 1700;
            // Throws INVALID_READER_PARAMETER for regions that have no mapping, which stops init
            // before the parameters are registered.
            pr9000.cmdSetRegion(CommRg2PrRg(region));
            pr9000.cmdSetFHSSLBTcontrol(false, false, 26667, 333, 33, 7400);
            pr9000.cmdSetcurrentRFchannel(26, 0);

            // The settings have to exist before ParamSet is called, so InitParams comes first.
            InitParams();
            // Applying a null filter clears any select parameters on the module and sets the query
            // Sel to ValAll1, so inventories begin without a filter.
            ParamSet("Singulation", null);
        }

        //ReaderDevice
        public override void Disconnect()
        {
            // If neither InitMrdr ran, there is no channel and this does nothing.
            if (null != pr9000)
            {
                pr9000.Close();
            }
        }
        //common

        pr9000Commands.Pr9000Region CommRg2PrRg(Region rg)
        {
            // EU, EU2 and EU3 all map to Europe. UNSPEC, CN, IN, OPEN and any other value throw,
            // so only the regions listed in SupportedRegions can be set.
            switch (rg)
            {
                case Region.PRC:
                    return pr9000Commands.Pr9000Region.China1;
                case Region.NA:
                    return pr9000Commands.Pr9000Region.US;
                case Region.JP:
                    return pr9000Commands.Pr9000Region.Japan;
                case Region.KR:
                    return pr9000Commands.Pr9000Region.Korea;
                case Region.EU:
                case Region.EU2:
                case Region.EU3:
                    return pr9000Commands.Pr9000Region.Europe;
                case Region.UNSPEC:
                case Region.CN:
                case Region.IN:
                case Region.OPEN:
                default:
                    throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            }
        }
        /// <summary>
        /// This is the reverse map but not a symmetric one: Europe reads back as EU3, and both
        /// China1 and China2 read back as PRC, so setting EU returns EU3 when read.
        /// </summary>
        Region PrRg2CommRg(pr9000Commands.Pr9000Region rg)
        {
            switch (rg)
            {
                case pr9000Commands.Pr9000Region.China1:
                case pr9000Commands.Pr9000Region.China2:
                    return Region.PRC;
                case pr9000Commands.Pr9000Region.Europe:
                    return Region.EU3;
                case pr9000Commands.Pr9000Region.Japan:
                    return Region.JP;
                case pr9000Commands.Pr9000Region.Korea:
                    return Region.KR;
                case pr9000Commands.Pr9000Region.US:
                    return Region.NA;
                default:
                    throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            }
        }

        /// <summary>
        /// Clears and rebuilds the whole parameter table. Settings with delegates query or change
        /// the module on each get and set, while the others carry only the fixed value given here.
        /// </summary>
        private void InitParams()
        {
            ParamClear();
            ParamAdd("ReadPlan", new Setting(typeof(ReadPlan), new SimpleReadPlan(new int[0]),
                true, null, null));
            ParamAdd("Singulation", new Setting(typeof(TagFilter), null, true,
                delegate(object val)
                {
                    // CMD for get tag select paras
                    pr9000Commands.SelectParas selPara = pr9000.cmdGetTypeCSelectParas();
                    // A select mask length of zero is reported as no filter.
                    if (selPara.Length == 0)
                        return null;
                    // Only the d_B_a_A action reports the filter as inverted; a_A_d_B and any
                    // other action report it as not inverted.
                    bool Inv = false;
                    if (selPara.Action
                        == pr9000Commands.SelectParas.ActionVal.d_B_a_A)
                        Inv = true;
                    else if (selPara.Action
                        == pr9000Commands.SelectParas.ActionVal.a_A_d_B)
                        Inv = false;
                    
                    return new Gen2.Gen2TagFilter((int)selPara.Length,
                        selPara.Mask, selPara.Bank, (int)selPara.Pointer, Inv);
                },
                delegate(object val)
                {
                    //prepare empty select para
                    pr9000Commands.SelectParas selPara = new pr9000Commands.SelectParas();
                    //query param is related with select param
                    pr9000Commands.QueryParas qryPara 
                        = pr9000.cmdGetTypeCQueryParas();
                    
                    // Truncation is disabled in both branches.
                    selPara.Truncate
                        = pr9000Commands.SelectParas.TruncateVal.Disable;
                    // A null filter produces an empty EPC-bank select on Inventoried_S0 and a
                    // query that ignores the selection (ValAll1).
                    if (val == null)
                    {
                        selPara.Length = 0;
                        selPara.Mask = null;
                        selPara.Pointer = 0;
                        selPara.Target = pr9000Commands.SelectParas.TargetVal.Inventoried_S0;
                        selPara.Bank = Gen2.MemBank.EPC;
                        qryPara.Sel
                            = pr9000Commands.QueryParas.SelVal.ValAll1;
                    }
                    else
                    {
                        // The filter data is copied, so later changes to the caller's filter
                        // object do not touch the stored mask.
                        Gen2.Gen2TagFilter selected = (Gen2.Gen2TagFilter)val;
                        selPara.Mask = new byte[selected.FilterData.Length];
                        Array.Copy(selected.FilterData, 0, 
                            selPara.Mask, 0, selected.FilterData.Length);
                        selPara.Pointer = (UInt32)selected.FilterAddress;
                        selPara.Length = (byte)selected.FilterLength;
                        selPara.Bank = selected.FilterBank;
                        // A real filter targets SL, and the query is set to ValSl so that only
                        // tags matched by the select take part.
                        selPara.Target = pr9000Commands.SelectParas.TargetVal.SL;
                        if (selected.IsInvert)
                            selPara.Action 
                                = pr9000Commands.SelectParas.ActionVal.d_B_a_A;
                        else
                            selPara.Action
                                = pr9000Commands.SelectParas.ActionVal.a_A_d_B;

                        // The query parameters were read from the device first, so this set
                        // changes only Sel and keeps the rest of the query.
                        qryPara.Sel
                            = pr9000Commands.QueryParas.SelVal.ValSl;
                    }
                    // CMD for set tag select paras
                    pr9000.cmdSetTypeCSelectParas(selPara);

                    // CMD for set query paras
                    pr9000.cmdSetTypeCQueryParas(qryPara);

                    return val;
                }));

            // Default inventory time in milliseconds for locating a tag when a tag operation gets
            // no filter; PrepForTagop reads it as a UInt16.
            ParamAdd("OpTimeout", new Setting(typeof(UInt16), (UInt16)1000,
                true, null, null));

            ParamAdd("ConnectedAntennas", new Setting(typeof(int[]), new int[] { 1, },
                false, null, null));

            // The Gen2Session, Gen2Mvalue and Gen2Qvalue setters all read the current query
            // parameters, change a single field and write them back, so the other query fields
            // keep their values.
            ParamAdd("Gen2Session", new Setting(typeof(Gen2.Session), null, true,
                delegate(object val)
                {
                    pr9000Commands.QueryParas queryPara = pr9000.cmdGetTypeCQueryParas();
                    return (object)queryPara.ses;
                },
                delegate(object val)
                {
                    pr9000Commands.QueryParas queryPara = pr9000.cmdGetTypeCQueryParas();
                    queryPara.ses = (Gen2.Session)val;
                    pr9000.cmdSetTypeCQueryParas(queryPara);
                    return val;
                }));
            // Get and set both pass through the two region maps, so a value that cannot be mapped
            // throws in either direction.
            ParamAdd("Region", new Setting(typeof(Region), null, true,
                delegate(object val)
                {
                    return (object)PrRg2CommRg(pr9000.cmdGetCurrentRegion());
                },
                delegate(object val)
                {
                    pr9000.cmdSetRegion(CommRg2PrRg((Region)val));
                    return val;
                }));
            ParamAdd("RfPowerMax", new Setting(typeof(int), 1700, false, null, null));
            ParamAdd("RfPowerMin", new Setting(typeof(int), 1000, false, null, null));
            ParamAdd("SupportedProtocols", new Setting(typeof(TagProtocol[]),
                new TagProtocol[] { TagProtocol.GEN2 }, false, null, null));
            ParamAdd("SupportedRegions", new Setting(typeof(Region[]),
                new Region[] { Region.NA, Region.EU3, Region.JP, 
                    Region.KR, Region.PRC, }, false, null, null));
            ParamAdd("TagopAntenna", new Setting(typeof(int),
                1, true, null, null));
            ParamAdd("TagopProtocol", new Setting(typeof(TagProtocol), 
                TagProtocol.GEN2, true, null, null));
            ParamAdd("Gen2Mvalue", new Setting(typeof(int), null, true,
              delegate(object val)
              {
                  pr9000Commands.QueryParas queryPara = pr9000.cmdGetTypeCQueryParas();
                  return (object)queryPara.M;
              },
              delegate(object val)
              {
                  pr9000Commands.QueryParas queryPara = pr9000.cmdGetTypeCQueryParas();
                  queryPara.M = (pr9000Commands.QueryParas.MCylPerSybl)val;
                  pr9000.cmdSetTypeCQueryParas(queryPara);
                  return val;
              }));
            // The value is truncated to a byte before it is sent; a Q of 4 goes out as 4.
            ParamAdd("Gen2Qvalue", new Setting(typeof(int), null, true,
               delegate(object val)
               {
                   pr9000Commands.QueryParas queryPara = pr9000.cmdGetTypeCQueryParas();
                   return (object)((int)queryPara.QVal);
               },
               delegate(object val)
               {
                   int qval = (int)val;
                   pr9000Commands.QueryParas queryPara = pr9000.cmdGetTypeCQueryParas();
                   queryPara.QVal = (byte)qval;
                   pr9000.cmdSetTypeCQueryParas(queryPara);
                   return val;
               }));
            // There is a single antenna and one power value, so the getter reports antenna 1 with
            // the cached level as both read and write power.
            ParamAdd("AntPowerConf", new Setting(typeof(AntPower[]), null, true,
                delegate(object val)
                {
                    AntPower[] aps = new AntPower[1];
                    aps[0].AntId = 1;
                    aps[0].ReadPower = lastTxPAPower;
                    aps[0].WritePower = lastTxPAPower;
                    return aps;
                },
                delegate(object val)
                {
                    AntPower[] aps = (AntPower[])val;
                    // Exactly one entry with equal read and write power is accepted; anything else
                    // throws before the module is touched.
                    if (aps.Length != 1
                        || aps[0].ReadPower != aps[0].WritePower)
                        throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                    // Converts to the DA power argument by subtracting 2300: a ReadPower of 1700
                    // gives -600 and 1000 gives -1300.
                    short spower = (short)(aps[0].ReadPower - 2300);
                    pr9000.cmdSetTxDAPower(spower);
                    // The cache is updated only after the command returns, so a command that
                    // throws leaves the old value.
                    lastTxPAPower = aps[0].ReadPower;
                    return val;
                }));
            ParamAdd("FrequencyHopTable", new Setting(typeof(UInt32[]), null, true,
                delegate(object val)
                {
                    return pr9000.cmdGetFrequencyHopTable();
                },
                delegate(object val)
                {
                    // The setter takes exactly one value and uses it as the RF channel number.
                    UInt32[] tbl = (UInt32[])val;
                    //should be single frequency list
                    if (!(tbl.Length == 1))
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    //change switch to frequency hop
                    pr9000.cmdSetFHSSLBTcontrol(false, false, 26667, 333, 33, 7400);
                    // The value is truncated to a byte; 26 selects the same channel that init
                    // sets.
                    pr9000.cmdSetcurrentRFchannel((byte)tbl[0], 0);
                    return val;
                }));
        }


        #region TagOp
        /// <summary>
        /// Builds the PC/EPC header that tag commands use to address one tag, and throws rather
        /// than return an incomplete header.
        /// </summary>
        pr9000Commands.TagOpCommParas PrepForTagop(TagFilter target)
        {
            //std hdr
            pr9000Commands.TagOpCommParas tagOpHdr = null;
            //inventory timeout
            UInt16 timeout = (UInt16)ParamGet("OpTimeout");
            if (null != target)
            {
                Gen2.Gen2TagFilter gfilter = (Gen2.Gen2TagFilter)target;
                // A filter is accepted only as a plain, non-inverted match on the EPC bank at bit
                // address 16, where the PC word begins, so its bytes are read as PC followed by
                // EPC. FilterLength must equal the byte count of FilterData and be at least 4.
                if (gfilter.FilterBank != Gen2.MemBank.EPC 
                    || gfilter.FilterAddress != 16 
                    || gfilter.FilterLength < 4
                    || gfilter.IsInvert 
                    || gfilter.FilterLength != gfilter.FilterData.Length)
                    throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                // A 14-byte filter gives a PC from bytes 0-1, a 12-byte EPC from bytes 2-13 and UL
                // = 14.
                tagOpHdr = new pr9000Commands.TagOpCommParas(gfilter.FilterLength - 2);
                tagOpHdr.PC = ByteConv.ToU16(gfilter.FilterData, 0);
                tagOpHdr.UL = (UInt16)gfilter.FilterLength;
                Array.Copy(gfilter.FilterData, 2, tagOpHdr.EPC, 0, gfilter.FilterLength - 2);
            }
            else
            {
                //do read a tag
                TagReadData[] TagDb = ReadAtag(timeout);
                if (TagDb.Length == 0)
                    throw new OpFaidedException(Reader_ErrCode.err_no_tag_find);
                // Only the first tag found is used. UL counts PC and EPC bytes, which gives 14 for
                // a 12-byte EPC, the same total as the filter branch.
                tagOpHdr = new pr9000Commands.TagOpCommParas(TagDb[0].EPC.Length);
                tagOpHdr.PC = TagDb[0].PC;
                tagOpHdr.UL = (UInt16)(TagDb[0].EPC.Length + 2);
                Array.Copy(TagDb[0].EPC, 0, tagOpHdr.EPC, 0, TagDb[0].EPC.Length);

            }

            System.Diagnostics.Debug.WriteLine("pr9000.CmdRespTimeout:" + pr9000.CmdRespTimeout);
            return tagOpHdr;
        }

        /// <summary>
        /// A null target makes PrepForTagop run a single-tag inventory first, so the kill goes to
        /// whichever tag answers first.
        /// </summary>
        public override void KillTag(TagFilter target, UInt32 password)
        {
            pr9000Commands.TagOpCommParas tagHdrInfo = PrepForTagop(target);
            pr9000.cmdKillTypeCTag(password, tagHdrInfo);
        }
        #endregion TagOp

        internal override void WriteTagMemBytes(TagFilter target, Gen2.MemBank bank, int address, byte[] data)
        {
        }

        internal override byte[] ReadTagMemBytes(TagFilter target, Gen2.MemBank bank, int byteAddress, int byteCount)
        {
            return null;
        }

        #region FW_PACK
        /// <summary>
        /// Parses one Intel HEX record: after the ':' come the byte count, a two-byte big-endian
        /// address, the record type, the data and a checksum byte.
        /// </summary>
        private void ParseLine(string p)
        {
            int dl = 0;
            int adr = 0;
            int rt = 0;
            short cs = 0;
            byte[] data = new byte[p.Length / 2];

            // An empty line throws IndexOutOfRangeException here before the record mark is
            // checked.
            if (p[0] != ':')
                throw new Exception("Record Mark (:) Error");

            /*取得數據行的數值*/
            p = p.Remove(0, 1);
            for (int i = 0; i < p.Length / 2; i++)
            {
                // Each pair of hex digits becomes a byte, high nibble first.
                data[i] = (byte)((System.Convert.ToByte(p[i * 2].ToString(), 16) << 4) + System.Convert.ToByte(p[i * 2 + 1].ToString(), 16));
                // The checksum byte is included in the sum, so a valid record sums to 0 modulo
                // 256; for ":0100000012ED", 01+00+00+00+12 = 0x13 and 0x13 + 0xED = 0x100.
                cs += data[i];
            }

            /*數據行校驗*/
            if ((cs & 0xff) != 0)
                throw new Exception("CRC Error");

            dl = data[0];
            adr = (data[1] << 8) + data[2];
            rt = data[3];
            // Only type 0 data records are stored; every other record type is skipped.
            if (rt != 0)  /*該行不僅數據行命令*/
                return;
            if (adr > 0xFFFF)
                return;
            for (int i = 0; i < dl; i++)
            {
                // Data lands at its absolute address in the image, so records may come in any
                // order, and bytes no record covers stay zero.
                rawCode[adr + i] = data[4 + i];
            }
            if (nAddMax < adr + dl)
                nAddMax = adr + dl;
        }

        /// <summary>
        /// Both counters and the image are reset on each parse, so nothing from an earlier file
        /// remains.
        /// </summary>
        private void parseHexFile(string filename)
        {
            nCmdCnt = 0;
            nAddMax = 0;

            rawCode = new byte[MAX_CODE_LENGTH];

            using (System.IO.StreamReader SR = new System.IO.StreamReader(filename))
            {
                string line;
                while ((line = SR.ReadLine()) != null)
                {
                    nCmdCnt++;
                    // Upper-casing is applied before ParseLine, which only needs the ':' mark and
                    // hex digits.
                    ParseLine(line.ToUpper());
                }
            }

            // After parsing, the first three image bytes are overwritten with fixed values,
            // replacing whatever the file put at addresses 0-2.
            rawCode[0] = 0x02;
            rawCode[1] = 0x73;
            rawCode[2] = 0x00;
            
        }

        /// <summary>
        /// read hex file and send tarnsfer cmd
        /// </summary>
        /// <param name="filename"></param>
        public override void FirmwareLoad(string filename, FirmwareUpdate uiupdate)
        {
            //read hex map

            parseHexFile(filename);

            //send transfer start cmd
            pr9000.cmdSetFWUDStartCode();
            
            //send data
            int addr = 0;
            // The package buffer is reused; every byte is rewritten before each send.
            byte[] pkg = new byte[16];
            // Packages start at address 0 and move up 16 bytes at a time. The last one can reach
            // past nAddMax, and those bytes are zeros from the image.
            while (addr < nAddMax)
            {
                for (int i = 0; i < 16; i++)
                    pkg[i] = rawCode[addr + i];
                // cmdSetFWUDStartCode has to precede the packages; each package carries its start
                // address.
                pr9000.cmdSendFWPkg((UInt16)addr, pkg);
                addr += 16;
                // Progress is the share of addresses already sent; nAddMax = 48 gives 1/3, 2/3 and
                // 1.
                uiupdate((float)(addr) / (float)(nAddMax));
            }
        }


        #endregion FW_PACK

        public override void WriteTag(TagFilter target, TagData id)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public override bool GPIGet(int pin)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public override void GPOSet(int pin, bool state)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public override CustomResult CustomCmd(CustomCmdType type, CustomPara para)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }


       public override void LockTag(TagFilter target, TagLockAction action)
        {
            pr9000Commands.TagOpCommParas tagHdrInfo = PrepForTagop(target);
            // The access password comes from the parameter table and is unboxed as a UInt32.
            UInt32 passwd = (UInt32)ParamGet("AccessPassword");

            // The lock action must be a Gen2LockAction, since its mask and action fields are
            // passed directly.
            Gen2.Gen2LockAction genlock = (Gen2.Gen2LockAction)action;
            pr9000.cmdLockTypeCTag(passwd, tagHdrInfo, genlock.Mask, genlock.Action);
        }


       public override void WriteTagMemWords(TagFilter target, Gen2.MemBank bank,
            int address, UInt16[] data)
        {
            pr9000Commands.TagOpCommParas tagHdrInfo = PrepForTagop(target);
            UInt32 passwd = (UInt32)ParamGet("AccessPassword");

            //UInt16[]to byte[]
            byte[] tagdata = new byte[data.Length*2];

            for (int i = 0; i < data.Length; i++)
            {
                // Each word is split big-endian: 0x1234 becomes 0x12 followed by 0x34.
                tagdata[2 * i] = (byte)((data[i] >> 8) & 0xFF);
                tagdata[2 * i + 1] = (byte)(data[i] & 0xFF);

            }


            // The word address is cast to UInt16, and the data length is twice the word count.
            pr9000.cmdWriteTypeCTagData(passwd, tagHdrInfo, bank, (UInt16)address,tagdata);
        }


        public override UInt16[] ReadTagMemWords(TagFilter target, Gen2.MemBank bank,
            int wordAddress, int wordCount)
        {
            pr9000Commands.TagOpCommParas tagHdrInfo = PrepForTagop(target);
            UInt32 passwd = (UInt32)ParamGet("AccessPassword");
            // Requests wordCount * 2 bytes starting at the word address.
            byte[] tagdata = pr9000.cmdReadTypeCTagMemory(passwd, 
            tagHdrInfo, bank, (UInt16)wordAddress, (UInt16)(wordCount * 2));
            UInt16[] resp = new UInt16[wordCount];
            for (int i = 0; i < wordCount; i++)
            {
                // Rebuilds each word big-endian from a byte pair: 0xAB followed by 0xCD gives
                // 0xABCD.
                resp[i] = tagdata[2 * i];
                resp[i] <<= 8;
                resp[i] |= tagdata[2 * i+1];
            }
            return resp;
        }
    }
}
