/*
 * Names the vendor custom tag commands, the tag chip types and the Gen2 lock operations.
 * Gen2LockBit is a flags set laid out as one pair per memory area, with the permalock bit just
 * below its lock bit, so bits can be ORed together: EPC | EPC_PERM gives 0x30.
 */
namespace LanmeBex.CustomCmd
{
    public enum CustomCmdType
    {
        NXP_ChangeEAS,
        NXP_EASAlarm,
        NXP_SetReadProtect,
        NXP_ResetReadProtect,
        ALIEN_Higgs3_BlockReadLock,
        ALIEN_Higgs3_BlockPermaLock,
        IMPINJ_M4_Qt
    }

    public enum TagChipType
    {
        TagChipType_NXP_G2X
    }
}

namespace LanmeBex.Gen2
{
    public enum Gen2LockAct
    {
        USER_LOCK,
        USER_UNLOCK,
        USER_PERMALOCK,
        TID_LOCK,
        TID_UNLOCK,
        TID_PERMALOCK,
        EPC_LOCK,
        EPC_UNLOCK,
        EPC_PERMALOCK,
        ACCESS_LOCK,
        ACCESS_UNLOCK,
        ACCESS_PERMALOCK,
        KILL_LOCK,
        KILL_UNLOCK,
        KILL_PERMALOCK
    }

    /// <summary>
    /// Bits of the Gen2 Lock command's mask and action words.
    /// </summary>
    [System.Flags]
    public enum Gen2LockBit
    {
        USER_PERM = 0x1,
        USER = 0x2,
        TID_PERM = 0x4,
        TID = 0x8,
        EPC_PERM = 0x10,
        EPC = 0x20,
        ACCESS_PERM = 0x40,
        ACCESS = 0x80,
        KILL_PERM = 0x100,
        KILL = 0x200
    }
}
