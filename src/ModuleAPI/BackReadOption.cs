/*
 * Holds the settings for a background tag read: read duration and interval, fast-read switches, a
 * per-antenna integer list and two nested option groups. Each nested group turns its boolean
 * switches into a ushort bitmask through ToFlags. The constructor sets defaults: fast read is off,
 * the antenna ID is the only metadata item turned on, the list is empty, and cmd and ReadTime are
 * zero.
 */
using System.Collections.Generic;
using ModuleLibrary;

namespace LanmeBex
{
    public class BackReadOption
    {
        #region 快速读卡标签元数据
        public class FastReadTagMetaData
        { 
            /// <summary>
            /// ORs one bit into the mask for each enabled switch, so with every switch off the
            /// result is 0. Most bits come from m5eCommands constants, but IsRFU sets the literal
            /// bit 0x20.
            /// </summary>
            public ushort ToFlags()
            {
                ushort flags = 0;
                if (IsReadCnt) flags |= m5eCommands.TAG_METADATA_READCOUNT;
                if (IsRSSI) flags |= m5eCommands.TAG_METADATA_RSSI;
                if (IsAntennaID) flags |= m5eCommands.TAG_METADATA_ANTENNAID;
                if (IsFrequency) flags |= m5eCommands.TAG_METADATA_FREQUENCY;
                if (IsTimestamp) flags |= m5eCommands.TAG_METADATA_TIMESTAMP;
                if (IsRFU) flags |= 0x20;
                if (ISProtocolID) flags |= m5eCommands.TAG_METADATA_PROTOCOL;
                if (IsEmdData) flags |= m5eCommands.TAG_EMBEDED_DATA;
                if (ISChipID) flags |= m5eCommands.TAG_EMBEDED_CHIPID;
                return flags;
            }
            public bool IsReadCnt { get; set; }                                   
            public bool IsRSSI { get; set; }
            public bool IsAntennaID { get; set; }
            public bool IsFrequency { get; set; }
            public bool IsTimestamp { get; set; }
            public bool IsRFU { get; set; }
            public bool IsEmdData { get; set; }
            public bool ISProtocolID {get;set;}
            public bool ISChipID { get; set; }
        }
        #endregion

        #region 快速读卡模块状态
        public class FastReadTagModuStatus
        { 
            /// <summary>
            /// Packs the antenna state into bit 0, the VSWR into bit 1 and the module temperature
            /// into bit 2, then puts a two-bit command field in bits 3 and 4.
            /// </summary>
            internal ushort ToFlags()
            {
                ushort flags = 0;
                if (IsAntState) flags |= 0x01;
                if (IsAntVSWR) flags |= 0x02;
                if (IsModuleTemperature) flags |= 0x04;
                // The stored command minus one is masked to two bits and shifted left by three.
                // For example, 2 gives 0x08 and 3 gives 0x10, so all three switches on with
                // command 3 yields 0x17. A value of 0 or below adds nothing, and 5 gives (4 & 3) =
                // 0, which also adds nothing.
                if (ModuStatusCmd > 0) flags |= (ushort)(((ModuStatusCmd-1) & 0x03) << 3);// bit3和bit4
                return flags;
            }
            public bool IsAntState { get; set; }
            public bool IsAntVSWR { get; set; }
            public bool IsModuleTemperature { get; set; }
            /// <summary>
            /// 2--智能快速读卡， 3--手持快速读卡（4～255保留）
            /// </summary>
            public int ModuStatusCmd { get; set; } 
        }
        #endregion

        private ushort ReadDuration_;
        public System.Collections.Generic.List<int> AntQorTime;

        public BackReadOption()
        {        
            IsFastRead = false;
            // ISProtocolID and ISChipID are not assigned here, so they keep the bool default of
            // false.
            FRTMetadata = new FastReadTagMetaData();
            FRTMetadata.IsAntennaID = true;
            FRTMetadata.IsEmdData = false;
            FRTMetadata.IsFrequency = false;
            FRTMetadata.IsReadCnt = false;
            FRTMetadata.IsRFU = false;
            FRTMetadata.IsRSSI = false;
            FRTMetadata.IsTimestamp = false;
            FastReadDutyRation = 0;
            FRTModuStatus = new FastReadTagModuStatus();
            AntQorTime = new System.Collections.Generic.List<int>();
            cmd = 0;
            ReadTime = 0;
        }

        public ushort ReadDuration
        {
            get { return ReadDuration_; }
            set { if (value < 0) ReadDuration_ = 0; else ReadDuration_ = value; }
        }
        public uint ReadInterval { get; set; }

        /// <summary>
        /// 快速读卡标签Meta数据
        /// </summary>
        public FastReadTagMetaData FRTMetadata { get; set; }
        /// <summary>
        /// 快速读卡模块状态
        /// </summary>
        public FastReadTagModuStatus FRTModuStatus { get; set; }
        public bool IsFastRead { get; set; }
        public byte FastReadDutyRation { get; set; }  
        public byte cmd { get; set; }
        public ushort ReadTime { get; set; }

        /// <summary>
        /// 自动连续模式解决天线状态改变要重配天线的问题
        /// </summary>
        public int AutosetModeId { get; set; }
        public byte FastMode { get; set; }
        public byte[] ScanId { get; set; }
    }
}
