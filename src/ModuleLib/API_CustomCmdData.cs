/*
 * Two parameter holders derived from CustomPara carry values for custom tag commands. One holds a
 * password byte array and a boolean, and the other holds three single-byte values. Each also
 * records a TagChipType, which is TagChipType_NXP_G2X whenever the shorter constructor is used.
 * All values are set only in constructors and exposed through read-only internal properties, so
 * only code in the same assembly can read them.
 */
using ModuleLibrary;

namespace LanmeBex.CustomCmd
{
    public class NXP_ChangeEASPara : CustomPara
    {
        #region Member
        private bool IsSet_;
        private byte[] Password_;
        private TagChipType ChipType_ ;
        #endregion

        #region 属性
        internal TagChipType ChipType { get { return ChipType_; } }
        internal bool IsSet { get { return IsSet_; } }
        internal byte[] Password { get { return Password_; } }
        #endregion

        #region 初始化
        public NXP_ChangeEASPara(byte[] pwd, bool isset, TagChipType chip)
        {
            // The array reference is stored as passed, so later changes to the caller's array also
            // show through Password.
            Password_ = pwd;
            IsSet_ = isset;
            ChipType_ = chip;
        }

        public NXP_ChangeEASPara(byte[] pwd, bool isset)
        {
            Password_ = pwd;
            IsSet_ = isset;
            // Leaving out the chip argument selects TagChipType_NXP_G2X, while the three-argument
            // constructor lets callers choose another chip type.
            ChipType_ = TagChipType.TagChipType_NXP_G2X;
        }
        #endregion
    }

    public class NXP_EASAlarmPara : CustomPara
    {
        #region Members
        private TagChipType ChipType_;
        private byte DR_;
        private byte MC_;
        private byte TrExt_;
        #endregion

        #region 属性
        internal TagChipType ChipType { get { return ChipType_; } }
        internal byte DR { get { return DR_; } }
        internal byte MC { get { return MC_; } }
        internal byte TrExt { get { return TrExt_; } }
        #endregion

        #region 初始化
        public NXP_EASAlarmPara(byte dr, byte mc, byte tre, TagChipType chip)
        {
            DR_ = dr;
            MC_ = mc;
            TrExt_ = tre;
            ChipType_ = chip;
        }

        /// <summary>
        /// Behaves like the four-argument constructor with the chip type fixed to
        /// TagChipType_NXP_G2X.
        /// </summary>
        public NXP_EASAlarmPara(byte dr, byte mc, byte tre)
        {
            DR_ = dr;
            MC_ = mc;
            TrExt_ = tre;
            ChipType_ = TagChipType.TagChipType_NXP_G2X;
        }
        #endregion
    }

}
