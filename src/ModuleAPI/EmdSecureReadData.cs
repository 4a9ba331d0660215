/*
 * Describes a read of a tag memory region (bank, address and block count) and how its access
 * password is supplied. Each constructor fixes the password type. The first stores one fixed
 * password. The second stores a bit range within the EPC instead and leaves the password at zero.
 * Getters expose the fields, and no value is checked.
 */
using System;

namespace LanmeBex
{
    public class EmdSecureReadData
    {
        public enum ESRD_TagType
        {
            ESRD_TagType_None = 0,
            ESRD_Alien_Higgs3 = 2,
            ESRD_Impinj_M4 = 4,
        }

        public enum ESRD_AccessPasswordType
        {
            /// <summary>
            /// Neither constructor assigns this value.
            /// </summary>
            ESRD_AccessPasswordType_None = 0,
            ESRD_Fix_AccessPassword = 1,
            ESRD_Lookup_AccessPassword = 2,
        }

        private ESRD_TagType tagtype_;
        private ESRD_AccessPasswordType pwdtype_;
        /// <summary>
        /// Only the lookup constructor sets these two fields: a start bit and a bit count within
        /// the EPC.
        /// </summary>
        private int ApIndexStartBitsInEpc_;
        private int ApIndexBitsNumInEpc_;
        private Gen2.MemBank bank_;
        private int address_;
        private int blkcnt_;
        private UInt32 accesspwd_;

        /// <summary>
        /// This is the fixed-password form, so the two EPC bit-range fields stay at zero.
        /// </summary>
        public EmdSecureReadData(ESRD_TagType tagtype__, Gen2.MemBank bank__, int address__, int blkcnt__, UInt32 accesspwd__)
        {
            this.tagtype_ = tagtype__;
            this.pwdtype_ = ESRD_AccessPasswordType.ESRD_Fix_AccessPassword;
            this.bank_ = bank__;
            this.address_ = address__;
            this.blkcnt_ = blkcnt__;
            this.accesspwd_ = accesspwd__;
        }

        /// <summary>
        /// This is the lookup form, so AccessPassword stays zero. PwdType, not AccessPassword,
        /// tells which password source applies.
        /// </summary>
        public EmdSecureReadData(ESRD_TagType tagtype__, int ApIndexStartBitsInEpc__, int ApIndexBitsNumInEpc__, Gen2.MemBank bank__, int address__, int blkcnt__)
        {
            this.tagtype_ = tagtype__;
            this.pwdtype_ = ESRD_AccessPasswordType.ESRD_Lookup_AccessPassword;
            this.ApIndexStartBitsInEpc_ = ApIndexStartBitsInEpc__;
            this.ApIndexBitsNumInEpc_ = ApIndexBitsNumInEpc__;
            this.bank_ = bank__;
            this.address_ = address__;
            this.blkcnt_ = blkcnt__;
        }

        public ESRD_TagType TagType
        {
            get { return this.tagtype_; }
        }

        public ESRD_AccessPasswordType PwdType
        {
            get { return this.pwdtype_; }
        }

        public int ApIndexStartBitsInEpc
        {
            get { return this.ApIndexStartBitsInEpc_; }
        }

        public int ApIndexBitsNumInEpc
        {
            get { return this.ApIndexBitsNumInEpc_; }
        }

        public Gen2.MemBank Bank
        {
            get { return this.bank_; }
        }

        public int Address
        {
            get { return this.address_; }
        }

        public int BlkCnt
        {
            get { return this.blkcnt_; }
        }

        public UInt32 AccessPassword
        {
            get { return this.accesspwd_; }
        }


    }
}
