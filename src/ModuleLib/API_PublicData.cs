/*
 * Holds common data objects for tag reads and a mutex-guarded pool that merges repeated reads.
 * TagData holds tag ID bytes and hands out copies. TagReadData wraps one TagData with per-read
 * details that library code fills in through internal fields, and ModuleReadData carries module
 * status values the same way. TRDPool keys each read by EPC, optionally extended with embedded
 * data and antenna. It merges reads that share a key and empties itself in tagGetAll.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ModuleLibrary;

using System.Threading;

namespace LanmeBex
{
    public class TagData
    {
        #region Member

        internal byte[] EPC;

        #endregion

        #region Property
        /// <summary>
        /// Each access clones EPC, so callers cannot change the stored bytes, and every use through
        /// EPCString or a filter makes a copy.
        /// </summary>
        public byte[] EPCBytes
        { get { return (byte[])EPC.Clone(); } }

        public string EPCString
        { get { return ByteFormat.ToHex(EPCBytes); } }

        public virtual TagProtocol Protocol
        { get { return TagProtocol.NONE; } }

        #endregion

        #region Init
        internal TagData()
        {
            EPC = null;
        }

        /// <summary>
        /// Hex text is converted by ByteFormat.FromHex and then goes through the byte-array
        /// constructor.
        /// </summary>
        public TagData(string epc)
            :this(ByteFormat.FromHex(epc))
        {
        }

        public TagData(byte[] epc)
        {
            // A null array is kept as null rather than cloned, and EPCBytes on such an instance
            // throws NullReferenceException.
            if (epc == null)
            {
                EPC = epc;
                return;
            }
            EPC = (byte[])epc.Clone();
        }

        #endregion

        public override string ToString()
        {
            return string.Concat("", "EPC:", EPCString);
        }
    }

    public class TagReadData
    {
        #region Member
        internal TagData pvtTagData;

        internal int pvtReadCount;

        internal int pvtLqi;

        internal int pvtFrequency;

        internal int pvtProtocolId;

        internal int pvtPhase;

        internal string pvtChipID;

        internal DateTime pvtBaseTime;

        internal int pvtReadOffset;
        internal int pvtAntenna = 0;
        
        internal ushort pvtCRC;
        internal ushort pvtPC;

        internal byte[] BankData = null;
        
        internal byte[] pvtRes = null;
        #endregion

        #region Property

        public int ReadOffset
        {
            get { return pvtReadOffset; }
        }

        /// <summary>
        /// 天线端口
        /// </summary>
        public int Antenna
        {
            get { return pvtAntenna; }
            set { pvtAntenna = value; }
        }

        /// <summary>
        /// Delegates to the wrapped TagData, so a fresh copy is returned each time.
        /// </summary>
        public byte[] EPC
        { get { return pvtTagData.EPCBytes; } }

        public string ChipID
        { get { return pvtChipID; } }
        public int Frequency
        { get { return pvtFrequency; } }
        public ushort PC
        { get { return pvtPC; } }
        public ushort CRC
        { get { return pvtCRC; } }

        public byte[] EbdData
        { get { return BankData; } }

        public string EPCString
        { get { return pvtTagData.EPCString; } }

        public int Rssi
        { get { return pvtLqi; } }

        public int Phase
        { get { return pvtPhase; } }

        public int ProtocolId
        { get { return pvtProtocolId; } }

        public string EMDDataString
        {
            get
            {
                // Gives empty text when no embedded data was read, so TRDPool keys and
                // EMDDataToString treat missing data as empty.
                if (EbdData == null)
                    return string.Empty;
                else
                    return ByteFormat.ToHex(EbdData);
            }
        }

        public int ReadCount
        { get { return pvtReadCount; } }

        public TagData Tag
        { get { return pvtTagData; } }

        public DateTime Time
        { get { return pvtBaseTime; } }

        
        #endregion

        #region Init

        internal TagReadData()
        {
        }

        internal TagReadData(TagData data, int antenna)
        {
            pvtTagData = data;
            pvtAntenna = antenna;
        }

        internal TagReadData(byte[] epc, int antenna)
            :this(new TagData(epc), antenna)
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// Time is printed with milliseconds and the K offset specifier.
        /// </summary>
        public override string ToString()
        {
            return string.Concat("", "EPC:", pvtTagData.EPCString, " ",
                "ant:", Antenna.ToString(), " ",
                "count:", ReadCount.ToString(), " ",
                "time:", Time.ToString(@"yyyy-MM-dd'T'HH:mm:ss.fffK"));
        }

        /// <summary>
        /// Splits the embedded-data hex into one "bank:hex" piece per request, joined by commas.
        /// Each request consumes ByteCnt*2 hex characters, except one with ByteCnt and StartAddr
        /// both 0, which takes what the sized requests leave over. Example: hex AABBCCDDEEFF with
        /// requests (bank 1, 2 bytes) and (bank 2, 0 bytes, address 0) gives a sized total of 4 and
        /// a leftover of 8, producing "1:AABB,2:CCDDEEFF". If requests ask for more than the data
        /// holds, Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public string EMDDataToString(EmbededCmdData[] datas)
        {
            if ((datas == null) || (datas.Length == 0) || (EMDDataString == ""))
                return "";
            string ret = "";
            int start = 0;
            int s = 0;
            for (int i = 0; i < datas.Length; i++)
            {
                s += datas[i].ByteCnt * 2;
            }
            // s becomes the number of hex characters not claimed by sized requests; it is negative
            // if they claim more than was read.
            s = EMDDataString.Length - s;
            for (int i = 0; i < datas.Length; i++)
            {
                if (i != 0)
                    ret += ",";
                // Byte 3 of StartAddr in BitConverter's byte order. When it is nonzero it is
                // printed after the bank as "bank-n:", and the request still takes ByteCnt*2
                // characters.
                byte[] b = BitConverter.GetBytes(datas[i].StartAddr);
                if (b[3] != 0) //bitcnt
                    ret += string.Format("{0}-{1}:{2}", datas[i].Bank, b[3], EMDDataString.Substring(start, datas[i].ByteCnt * 2));
                else
                if ((datas[i].ByteCnt == 0) && (datas[i].StartAddr == 0))
                    ret += string.Format("{0}:{1}", datas[i].Bank, EMDDataString.Substring(start, s));
                else
                    ret += string.Format("{0}:{1}", datas[i].Bank, EMDDataString.Substring(start, datas[i].ByteCnt * 2));
                // Advances by the same amount the piece above consumed, so the next request starts
                // right after it.
                if ((datas[i].ByteCnt == 0) && (datas[i].StartAddr == 0))
                    start += s;
                else
                    start += datas[i].ByteCnt * 2;
            }
            return ret;
        }
        #endregion
    }

    /// <summary>
    /// Module status snapshot: fields are internal and set by library code, and the properties are
    /// read-only.
    /// </summary>
    public class ModuleReadData
    {
        #region 成员变量
        /// <summary>
        /// 当前工作天线端口
        /// </summary>
        internal int _antx;
        /// <summary>
        /// 当前工作频点
        /// </summary>
        internal int _fre;
        /// <summary>
        /// 天线连接状态
        /// </summary>
        internal int _antConect;
        /// <summary>
        /// 当前天线反射功率
        /// </summary>
        internal int _antRl;
        /// <summary>
        /// 当前模组温度
        /// </summary>
        internal int _moduTemp;
        /// <summary>
        /// 时间
        /// </summary>
        internal string _time;
        #endregion

        #region 属性
        public int Antx
        {
            get { return _antx; }
        }
        public int Fre
        {
            get { return _fre; }
        }
        public int AntConect
        {
            get { return _antConect; }
        }
        public int AntRl
        {
            get { return _antRl; }
        }
        public int ModuTemp
        {
            get { return _moduTemp; }
        }
        public string Time
        {
            get { return _time; }
        }
        #endregion
    }

    /// <summary>
    /// Merges reads of the same tag so that each key appears once until the pool is drained. All
    /// dictionary access happens under m_Mutex, so an insert on one thread and tagGetAll on another
    /// do not interleave. The flags are read outside the lock at insert time, so changing them
    /// during an inventory affects only later inserts.
    /// </summary>
    public class TRDPool
    {
        Mutex m_Mutex = new Mutex();
        Dictionary<string, TagReadData> m_DicTRD = new Dictionary<string, TagReadData>();

        public bool IsRecHighestRssi
        {
            get;
            set;
        }

        public bool IsUniByAnt
        {
            get;
            set;
        }

        public bool IsUniByEmdData
        {
            get;
            set;
        }

        public void tagClear()
        {
            m_Mutex.WaitOne();
            m_DicTRD.Clear();
            m_Mutex.ReleaseMutex();
        }

        public void tagInsert(TagReadData tag)
        {
            // Key example: EPC E200, embedded data AB and antenna 1 with both flags on gives
            // "E200AB1". With both flags off, reads on different antennas share one entry.
            string strKey = tag.EPCString;
            if (IsUniByEmdData)
                strKey += tag.EMDDataString;

            if (IsUniByAnt)
                strKey += tag.Antenna.ToString();

            m_Mutex.WaitOne();
            if (m_DicTRD.ContainsKey(strKey))
            {
                // The first stored object is updated in place: read counts add up, and antenna,
                // bank data, frequency and offset take the latest read. Other fields such as
                // phase, PC and time keep their first values.
                TagReadData trd = m_DicTRD[strKey];
                trd.pvtAntenna = tag.pvtAntenna;
                trd.pvtReadCount += tag.pvtReadCount;
                trd.BankData = tag.BankData;
                trd.pvtFrequency = tag.pvtFrequency;
                trd.pvtReadOffset = tag.pvtReadOffset;
                // With IsRecHighestRssi the stored Rssi only rises; otherwise it follows the
                // latest read.
                if (IsRecHighestRssi)
                {
                    if (tag.pvtLqi > trd.pvtLqi)
                        trd.pvtLqi = tag.pvtLqi;
                }
                else
                    trd.pvtLqi = tag.pvtLqi;
            }
            else
                m_DicTRD.Add(strKey, tag);
            m_Mutex.ReleaseMutex();
        }

        /// <summary>
        /// Returns every merged read and empties the pool in one locked step, so each read is
        /// handed out by a single call only; an empty pool gives an empty array.
        /// </summary>
        public TagReadData[] tagGetAll()
        {
            m_Mutex.WaitOne();
            TagReadData[] trd = new TagReadData[m_DicTRD.Values.Count];
            m_DicTRD.Values.CopyTo(trd, 0);
            m_DicTRD.Clear();
            m_Mutex.ReleaseMutex();
            return trd;
        }

    }

}
