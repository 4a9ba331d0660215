/*
 * Declares the value sets that describe Gen2 air-interface settings: a Tari choice, memory banks,
 * sessions, targets, write modes and several families of link-mode codes. No logic lives here, and
 * each member's integer value is what gets stored, sent or compared, so renumbering a member
 * changes behaviour wherever the number is used. Gen2Modes attaches an EnumDetailAttribute text to
 * each member listing Tari, PIE, BLF and the M or FM0 encoding, which can be read back through
 * reflection for display. SLR_Gen2Modes and Gen2Modes are UInt16-based so every value fits in 16
 * bits, while the other enums use the default int.
 */
using System;

using ModuleLibrary;
namespace LanmeBex.Gen2
{
    /// <summary>
    /// Members take implicit values 0, 1 and 2 in declared order, so inserting a member shifts the
    /// numbers of those after it.
    /// </summary>
    public enum Tari
    {
        Tari_25US,
        Tari_12_5US,
        Tari_6_25US
    }

    

    /// <summary>
    /// Values are explicit 0 to 3, so the numeric form can be used directly as a bank number.
    /// </summary>
    public enum MemBank
    {
        RESERVED = 0,
        EPC = 1,
        TID = 2,
        USER = 3
    }
	/// <summary>
	/// Holds two ranges: the four encodings at 0xFF00 to 0xFF03, and profiles from 0xFF10 where
	/// PROFILE_n equals 0xFF10 plus n. For example, PROFILE_10 is 0xFF10 + 10 = 0xFF1A and
	/// PROFILE_29 is 0xFF2D.
	/// </summary>
	public enum SLR_Gen2Modes:  UInt16
    {
        FM0 = 0xFF00,
        M2 = 0xFF01,
        M4 = 0xFF02,
        M8 = 0xFF03,
        PROFILE_0 = 0xFF10,
        PROFILE_1 = 0xFF11,
        PROFILE_2 = 0xFF12,
        PROFILE_3 = 0xFF13,
        PROFILE_4 = 0xFF14,
        PROFILE_5 = 0xFF15,
        PROFILE_6 = 0xFF16,
        PROFILE_7 = 0xFF17,
        PROFILE_8 = 0xFF18,
        PROFILE_9 = 0xFF19,
        PROFILE_10 = 0xFF1A,
        PROFILE_11 = 0xFF1B,
        PROFILE_12 = 0xFF1C,
        PROFILE_13 = 0xFF1D,
        PROFILE_14 = 0xFF1E,
        PROFILE_15 = 0xFF1F,
        PROFILE_16 = 0xFF20,
        PROFILE_17 = 0xFF21,
        PROFILE_18 = 0xFF22,
        PROFILE_19 = 0xFF23,
        PROFILE_20 = 0xFF24,
        PROFILE_21 = 0xFF25,
        PROFILE_22 = 0xFF26,
        PROFILE_23 = 0xFF27,
        PROFILE_24 = 0xFF28,
        PROFILE_25 = 0xFF29,
        PROFILE_26 = 0xFF2A,
        PROFILE_27 = 0xFF2B,
        PROFILE_28 = 0xFF2C,
        PROFILE_29 = 0xFF2D


    }
    /// <summary>
    /// Two numbering schemes share this type. Rf_mode_ members use 0xFF-prefixed codes, while each
    /// mode_ member uses its decimal suffix as its value, such as mode_345 = 345. Several entries
    /// carry identical detail text, for example Rf_mode_11 and mode_102, so the text alone does not
    /// identify a member.
    /// </summary>
    public enum Gen2Modes : UInt16
    {
        /// <summary>
        /// For every Rf_mode_ member except Rf_mode_345, the low byte is 100 plus the suffix. For
        /// example, Rf_mode_1 = 0xFF00 + 101 = 0xFF65 and Rf_mode_120 = 0xFF00 + 220 = 0xFFDC.
        /// </summary>
        [EnumDetailAttribute(En= "（Tari=7.5us;PIE=2;BLF=640Khz;M=0）")]
        Rf_mode_1 = 0xFF65,

        [EnumDetailAttribute(En = "（Tari=20us;PIE=2;BLF=320Khz;M=2）")]
        Rf_mode_3 = 0xFF67,

        [EnumDetailAttribute(En = "（Tari=20us;PIE=2;BLF=320Khz;M=4）")]
        Rf_mode_5 = 0xFF69,

        [EnumDetailAttribute(En = "（Tari=20us;PIE=2;BLF=250Khz;M=4）")]
        Rf_mode_7 = 0xFF6B,

        [EnumDetailAttribute(En="（Tari=7.5us;PIE=2;BLF=640Khz;FM0）")]
        Rf_mode_11 = 0xFF6F,

        [EnumDetailAttribute(En = "（Tari=15us;PIE=2;BLF=320Khz;M=2）")]
        Rf_mode_12 = 0xFF70,

        [EnumDetailAttribute(En = "（Tari=20us;PIE=2;BLF=160Khz;M=8）")]
        Rf_mode_13 = 0xFF71,

        [EnumDetailAttribute(En = "（Tari=7.5us;PIE=2;BLF=640Khz;M=4）")]
        Rf_mode_15 = 0xFF73,

        [EnumDetailAttribute(En = "（Tari=6.25us;PIE=1.5;BLF=640Khz;FM0）")]
        Rf_mode_103 = 0xFFCB,

        [EnumDetailAttribute(En = "（Tari=6.25us;PIE=1.5;BLF=640Khz;M=2）")]
        Rf_mode_120 = 0xFFDC,

        /// <summary>
        /// Rf_mode_345 holds 0xFF2D, the same number as SLR_Gen2Modes.PROFILE_29, so a raw UInt16
        /// of that value casts to either enum.
        /// </summary>
        [EnumDetailAttribute(En = "（Tari=7.5us;PIE=1.5;BLF=640Khz;M=4）")]
        Rf_mode_345 = 0xFF2D,


        /// <summary>
        /// Each mode_ entry's detail text begins with two spaces before the full-width parenthesis,
        /// unlike the Rf_mode_ texts, so any display or comparison of the text includes those
        /// spaces.
        /// </summary>
        [EnumDetailAttribute(En="  （Tari=7.5us;PIE=2;BLF=640Khz;FM0）")]
        mode_102 = 102,


        [EnumDetailAttribute(En = "  （Tari=6.25us;PIE=1.5;BLF=640Khz;FM0）")]
        mode_103 = 103,


        [EnumDetailAttribute(En = "  （Tari=6.25us;PIE=1.5;BLF=320Khz;FM0）")]
        mode_104 = 104,


        [EnumDetailAttribute(En = "  （Tari=6.25us;PIE=1.5;BLF=640Khz;M=2）")]
        mode_120 = 120,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=320Khz;M=2）")]
        mode_123 = 123,


        [EnumDetailAttribute(En = "  （Tari=7.5us;PIE=2;BLF=640Khz;M=2）")]
        mode_124 = 124,


        [EnumDetailAttribute(En = "  （Tari=15us;PIE=2;BLF=320Khz;M=2）")]
        mode_125 = 125,


        [EnumDetailAttribute(En = "  （Tari=12.5us;PIE=1.5;BLF=320Khz;M=2）")]
        mode_126 = 126,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=320Khz;M=4）")]
        mode_141 = 141,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=250Khz;M=4）")]
        mode_146 = 146,


        [EnumDetailAttribute(En = "  （Tari=7.5us;PIE=2;BLF=640Khz;M=4）")]
        mode_147 = 147,


        [EnumDetailAttribute(En = "  （Tari=7.5us;PIE=1.5;BLF=640Khz;M=4）")]
        mode_148 = 148,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=320Khz;M=8）")]
        mode_180 = 180,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=160Khz;M=8）")]
        mode_185 = 185,


        [EnumDetailAttribute(En = "  （Tari=10us;PIE=2;BLF=640Khz;M=8）")]
        mode_189 = 189,


        [EnumDetailAttribute(En = "  （Tari=15us;PIE=2;BLF=426Khz;FM0）")]
        mode_202 = 202,


        [EnumDetailAttribute(En = "  （Tari=12.5us;PIE=1.5;BLF=426Khz;FM0）")]
        mode_203 = 203,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=50Khz;FM0）")]
        mode_205 = 205,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=320Khz;M=2）")]
        mode_222 = 222,


        [EnumDetailAttribute(En = "  （Tari=15us;PIE=2;BLF=320Khz;M=2）")]
        mode_223 = 223,


        [EnumDetailAttribute(En = "  （Tari=12.5us;PIE=1.5;BLF=320Khz;M=2）")]
        mode_224 = 224,


        [EnumDetailAttribute(En = "  （Tari=15us;PIE=2;BLF=426Khz;M=2）")]
        mode_225 = 225,


        [EnumDetailAttribute(En = "  （Tari=12.5us;PIE=1.5;BLF=426Khz;M=2）")]
        mode_226 = 226,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=320Khz;M=4）")]
        mode_241 = 241,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=250Khz;M=4）")]
        mode_244 = 244,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=320Khz;M=8）")]
        mode_281 = 281,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=160Khz;M=8）")]
        mode_285 = 285,


        [EnumDetailAttribute(En = "  （Tari=10us;PIE=2;BLF=640Khz;M=8）")]
        mode_291 = 291,


        [EnumDetailAttribute(En = "  （Tari=7.5us;PIE=2;BLF=640Khz;FM0）")]
        mode_302 = 302,


        [EnumDetailAttribute(En = "  （Tari=7.5us;PIE=2;BLF=640Khz;M=2）")]
        mode_323 = 323,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=320Khz;M=2）")]
        mode_324 = 324,


        [EnumDetailAttribute(En = "  （Tari=15us;PIE=2;BLF=320Khz;M=2）")]
        mode_325 = 325,


        [EnumDetailAttribute(En = "  （Tari=12.5us;PIE=1.5;BLF=320Khz;M=2）")]
        mode_326 = 326,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=320Khz;M=4）")]
        mode_342 = 342,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=250Khz;M=4）")]
        mode_343 = 343,


        [EnumDetailAttribute(En = "  （Tari=7.5us;PIE=2;BLF=640Khz;M=4）")]
        mode_344 = 344,


        [EnumDetailAttribute(En = "  （Tari=7.5us;PIE=1.5;BLF=640Khz;M=4）")]
        mode_345 = 345,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=160Khz;M=8）")]
        mode_382 = 382,


        [EnumDetailAttribute(En = "  （Tari=20us;PIE=2;BLF=320Khz;M=8）")]
        mode_385 = 385,


        [EnumDetailAttribute(En = "  （Tari=10us;PIE=2;BLF=640Khz;M=8）")]
        mode_386 = 386
        

    }
    /// <summary>
    /// Members take implicit values 0 to 3, matching the digit in each name.
    /// </summary>
    public enum Session
    {
        Session0,
        Session1,
        Session2,
        Session3
    }
    /// <summary>
    /// Implicit values are A = 0, B = 1, AB = 2 and BA = 3, so the two-letter members sort after
    /// the single ones.
    /// </summary>
    public enum Target
    {
        A,
        B,
        AB,
        BA
    }

    /// <summary>
    /// Each value is a four-digit number whose last three digits match a mode_ member of Gen2Modes;
    /// for example, mode_4148 and mode_5148 both end in 148. The same 22 suffixes appear once after
    /// a leading 4 and once after a leading 5.
    /// </summary>
    public enum Gen2XMode
    {
        mode_4123 = 4123,
        mode_4124 = 4124,
        mode_4141 = 4141,
        mode_4146 = 4146,
        mode_4148 = 4148,
        mode_4180 = 4180,
        mode_4185 = 4185,
        mode_4189 = 4189,
        mode_4222 = 4222,
        mode_4241 = 4241,
        mode_4244 = 4244,
        mode_4281 = 4281,
        mode_4285 = 4285,
        mode_4291 = 4291,
        mode_4323 = 4323,
        mode_4324 = 4324,
        mode_4342 = 4342,
        mode_4343 = 4343,
        mode_4345 = 4345,
        mode_4382 = 4382,
        mode_4385 = 4385,
        mode_4386 = 4386,
        mode_5123 = 5123,
        mode_5124 = 5124,
        mode_5141 = 5141,
        mode_5146 = 5146,
        mode_5148 = 5148,
        mode_5180 = 5180,
        mode_5185 = 5185,
        mode_5189 = 5189,
        mode_5222 = 5222,
        mode_5241 = 5241,
        mode_5244 = 5244,
        mode_5281 = 5281,
        mode_5285 = 5285,
        mode_5291 = 5291,
        mode_5323 = 5323,
        mode_5324 = 5324,
        mode_5342 = 5342,
        mode_5343 = 5343,
        mode_5345 = 5345,
        mode_5382 = 5382,
        mode_5385 = 5385,
        mode_5386 = 5386
       
    }

    /// <summary>
    /// Implicit values are WORD_ONLY = 0, BLOCK_ONLY = 1 and BLOCK_FALLBACK = 2. As with the other
    /// implicitly numbered enums, reordering members changes the stored values.
    /// </summary>
    public enum WriteMode
    {
        WORD_ONLY,
        BLOCK_ONLY,
        BLOCK_FALLBACK
    }
}
