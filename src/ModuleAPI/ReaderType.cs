namespace LanmeBex
{
    /// <summary>
    /// Reader models that Reader.Create can build.
    /// </summary>
    public enum ReaderType
    {
        MT_ONEANT,
        MT_TWOANTS,
        MT_THREEANTS,
        MT_FOURANTS,
        MT_A7_TWOANTS,
        MT_A7_FOURANTS,
        MT_A7_16ANTS,
        M6_A7_FOURANTS,
        M56_A7_FOURANTS,
        SL_FOURANTS,
        MT100,
        MT200,
        MT100_A7,
        MT100_A7_TWOANTS,
        MT100_A7_FOURANTS,
        A7_CUSTOM,
        INTEGRATEDREADER_SERIAL,
        UpFw_SLR1100,
        UpFw_SLR1200,
        UpFw_SLR3000,
        UpFw_SLR3100,
        UpFw_SLR3200,
        UpFw_SLR5100,
        UpFw_SLR5200,
        UpFw_SLR5300,
        UpFw_SLR5800,
        UpFw_SLR5900,
        UpFw_SLR6000,
        UpFw_SLR6100,
        UpFw_SFM2100,
        UpFw_E710
    }

    /// <summary>
    /// Regulatory region of the API; the values are those of the module's region codes.
    /// </summary>
    public enum Region
    {
        UNSPEC = 0,
        NA = 1,
        EU = 2,
        KR = 3,
        IN = 4,
        JP = 5,
        PRC = 6,
        EU2 = 7,
        EU3 = 8,
        PRC2 = 10,
        CE_HIGH = 12,
        HK = 13,
        TAIWAN = 14,
        MALAYSIA = 15,
        SOUTH_AFRICA = 16,
        BRAZIL = 17,
        THAILAND = 18,
        SINGAPORE = 19,
        AUSTRALIA = 20,
        URUGUAY = 22,
        VIETNAM = 23,
        ISRAEL = 24,
        PHILIPPINES = 25,
        INDONESIA = 26,
        NEW_ZEALAND = 27,
        PERU = 28,
        RUSSIA = 29,
        CE_LOW_HIGH = 30,
        JP2 = 31,
        JP3 = 32,
        OPEN = 0xFF
    }

    public enum GPITriggerType
    {
        GPITrigger_Tri1Start_Tri2Stop,
        GPITrigger_Tri1Start_TimeoutStop,
        GPITrigger_Tri1OrTri2Start_TimeoutStop
    }

    public enum PARAMLS
    {
        NONE,
        ALL
    }
}

namespace ModuleLibrary
{
    /// <summary>
    /// Region codes as the module sends and receives them.
    /// </summary>
    internal enum Region
    {
        NA = 1,
        EU = 2,
        KR = 3,
        IN = 4,
        JP = 5,
        PRC = 6,
        EU2 = 7,
        EU3 = 8,
        PRC2 = 10,
        CE_HIGH = 12,
        HK = 13,
        TAIWAN = 14,
        MALAYSIA = 15,
        SOUTH_AFRICA = 16,
        BRAZIL = 17,
        THAILAND = 18,
        SINGAPORE = 19,
        AUSTRALIA = 20,
        URUGUAY = 22,
        VIETNAM = 23,
        ISRAEL = 24,
        PHILIPPINES = 25,
        INDONESIA = 26,
        NEW_ZEALAND = 27,
        PERU = 28,
        RUSSIA = 29,
        CE_LOW_HIGH = 30,
        JP2 = 31,
        JP3 = 32,
        OPEN = 0xFF
    }

    /// <summary>
    /// Tag protocol codes as the module sends and receives them.
    /// </summary>
    internal enum TagProtocol
    {
        NONE = 0,
        ISO18000_6B = 3,
        GEN2 = 5,
        UCODE = 6,
        GB = 16
    }

    /// <summary>
    /// Search flags of the inventory commands: antenna mode in the low bits, options above.
    /// </summary>
    [System.Flags]
    internal enum SearchFlags
    {
        SINGLE_ANTENNA = 0,
        BOTHMONO_START1 = 1,
        BOTHMONO_START2 = 2,
        AUTO_LOGANTS = 3,
        EMBEDDED_COMMAND = 4,
        Auto_Stop = 0x20,
        NXP_U8_INVMODE = 0x40
    }
}
