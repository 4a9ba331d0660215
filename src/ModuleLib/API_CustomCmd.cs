/*
 * Defines parameter and result carriers for vendor-specific tag commands. Callers build a
 * CustomPara subclass and get back a CustomResult subclass. Parameter classes keep their values in
 * fields that only library code reads, through internal getters. Result classes are built by the
 * library and exposed read-only. Password and data arrays are stored as the reference given, not
 * copied, so later changes by the caller show through. CommonCustomPara and CommonCustomResult
 * carry raw byte arrays for commands that have no typed wrapper.
 */
using System;

using ModuleLibrary;

namespace LanmeBex.CustomCmd
{
    public abstract class CustomPara
    {
    }

    public abstract class CustomResult
    {
    }

    public class CommonCustomPara : CustomPara
    {
        public byte[] Para { get; set; }
    }

    public class CommonCustomResult : CustomResult
    {
        public byte[] Result { get; set; }
    }

    /// <summary>
    /// Reports the memory and range settings that library code passes in; the internal constructor
    /// means callers only ever receive this type, never create it.
    /// </summary>
    public class IMPINJ_M4_QtResult : CustomResult
    {
        private IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type rangetype_; //Qt ranger.
        private IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type memtype_;    //Qt Memery.

        /// <summary>
        /// The argument order is memory type first, then range type, the reverse of the field
        /// declarations above.
        /// </summary>
        internal IMPINJ_M4_QtResult(IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type memtype,
                                    IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type rangetype)
        {
            rangetype_ = rangetype;
            memtype_ = memtype;
         }

        public IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type RangeType { get { return rangetype_; } }

        public IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type MemType { get { return memtype_; } }
    }

    /// <summary>
    /// The constructor used decides the command kind: the one-argument form builds a read and the
    /// four-argument form a write. cmdtype_ and its enum are internal, so code outside the library
    /// cannot change the kind afterwards.
    /// </summary>
    public class IMPINJ_M4_QtPara : CustomPara
    {
         /// <summary>
         /// Each enum reserves -1 as an invalid marker; neither constructor assigns it by itself.
         /// </summary>
         public enum IMPINJ_Qt_Mem_Type : int
         {
             IMPINJ_Qt_Mem_Invalid = -1,
             IMPINJ_Qt_Mem_Private = 0,
             IMPINJ_Qt_Mem_Public = 1,
         };

        internal enum IMPINJ_Qt_Cmd_Type : int
        {
            IMPINJ_Qt_Cmd_Invalid = -1,
            IMPINJ_Qt_Cmd_Read = 0,
            IMPINJ_Qt_Cmd_Write = 1,
        };

        public enum IMPINJ_Qt_Persist_Type : int
        {
            IMPINJ_Qt_Persist_Invalid = -1,
            IMPINJ_Qt_Persist_Temp = 0,
            IMPINJ_Qt_Persist_Perm = 1,
        };

        public enum IMPINJ_Qt_Range_Type : int
        {
            IMPINJ_Qt_Range_Invalid = -1,
            IMPINJ_Qt_Range_FarField = 0,
            IMPINJ_Qt_Range_NearField = 1,
        };

        internal IMPINJ_Qt_Cmd_Type cmdtype_;		   //Qt Command Category
        internal IMPINJ_Qt_Persist_Type persisttype_;  //Qt Persistence
        internal IMPINJ_Qt_Range_Type rangetype_;	   //Qt ranger.
        internal IMPINJ_Qt_Mem_Type memtype_;	       //Qt Memery.
        internal byte[] pwd_;					        //Access password.

        /// <summary>
        /// Read form: the caller supplies only the password, and persistence, range and memory are
        /// filled with fixed defaults (temporary, far field, public).
        /// </summary>
        public IMPINJ_M4_QtPara(byte[] acspwd)
        {
            this.cmdtype_ = IMPINJ_Qt_Cmd_Type.IMPINJ_Qt_Cmd_Read;
            this.persisttype_ = IMPINJ_Qt_Persist_Type.IMPINJ_Qt_Persist_Temp;
            this.rangetype_ = IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_FarField;
            this.memtype_ = IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Public;
            this.pwd_ = acspwd;
        }

        /// <summary>
        /// Write form: all three settings come from the caller and are stored unchecked, so the -1
        /// invalid values pass through as given.
        /// </summary>
        public IMPINJ_M4_QtPara( byte[] acspwd, 
                                 IMPINJ_Qt_Persist_Type persisttype, 
                                 IMPINJ_Qt_Range_Type rangetype,
                                 IMPINJ_Qt_Mem_Type memtype)
		{
            this.cmdtype_ = IMPINJ_Qt_Cmd_Type.IMPINJ_Qt_Cmd_Write;
			this.persisttype_ = persisttype;
			this.rangetype_ = rangetype;
			this.memtype_ = memtype;
			this.pwd_ = acspwd;
		}
    }

    /// <summary>
    /// Holds the returned bytes as they are; no parsing is done here.
    /// </summary>
    public class NXP_EASAlarmResult : CustomResult
    {
        private byte[] EASAlarmData_;

        internal NXP_EASAlarmResult(byte[] ret)
        {
            EASAlarmData_ = ret;
        }

        public byte[] EASAlarmData { get { return EASAlarmData_; } }

    }

    /// <summary>
    /// Set and reset carry the same single password field, so the class type alone tells which
    /// command is meant.
    /// </summary>
    public class NXP_SetReadProtectPara : CustomPara
    {
        private byte[] AccessPwd_;

        public NXP_SetReadProtectPara(byte[] pwd)
        {
            AccessPwd_ = pwd;
        }

        internal byte[] AccessPwd { get { return AccessPwd_; } }
    }

    public class NXP_ResetReadProtectPara : CustomPara
    {
        private byte[] AccessPwd_;

        public NXP_ResetReadProtectPara(byte[] pwd)
        {
            AccessPwd_ = pwd;
        }

        internal byte[] AccessPwd { get { return AccessPwd_; } }
    }

    /// <summary>
    /// Public constructor, unlike the other results; the bitmap is stored and returned unchanged.
    /// </summary>
    public class ALIEN_Higgs3_BlockPermaLockResult : CustomResult
    {
        private UInt16  BlkBitMap_;

        public ALIEN_Higgs3_BlockPermaLockResult(UInt16 bitmask)
        {
            BlkBitMap_ = bitmask;
        }

        public UInt16 BlkBitMap { get { return BlkBitMap_; } }
    }

    /// <summary>
    /// Cmd_Type selects read or lock. For a read, the bitmap passed in is still stored and exposed.
    /// </summary>
    public class ALIEN_Higgs3_BlockPermaLockPara : CustomPara
    {
        public enum Cmd_Type : int
        {
            BPL_Read = 0,
            BPL_Lock = 1
        }

        private Cmd_Type type_;
        private UInt16 BlkBitMap_;
        private byte[] AccessPwd_;

        public ALIEN_Higgs3_BlockPermaLockPara(UInt16 blkbitmap, byte[] pwd, Cmd_Type type)
        {
            BlkBitMap_ = blkbitmap;
            AccessPwd_ = pwd;
            type_ = type;
        }

        /// <summary>
        /// Cast to byte, so BPL_Read goes out as 0 and BPL_Lock as 1.
        /// </summary>
        internal byte Type { get { return (byte)type_; } }
        internal UInt16 BlkBitMap { get { return BlkBitMap_; } }
        internal byte[] AccessPwd { get { return AccessPwd_; } }
    }

    /// <summary>
    /// Uses an 8-bit block bitmap, whereas the permalock classes use 16 bits.
    /// </summary>
    public class ALIEN_Higgs3_BlockReadLockPara : CustomPara
    {
        private byte BlkBitMap_;
        private byte[] AccessPwd_;

        public ALIEN_Higgs3_BlockReadLockPara(byte blkbitmap, byte[] pwd)
        {
            BlkBitMap_ = blkbitmap;
            AccessPwd_ = pwd;
        }

        internal byte BlkBitMap { get { return BlkBitMap_; } }
        internal byte[] AccessPwd { get { return AccessPwd_; } }
    }

}
