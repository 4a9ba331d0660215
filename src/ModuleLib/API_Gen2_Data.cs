/*
 * Builds Gen2 tag filters, tag data and lock masks. Gen2TagFilter holds an explicit match pattern:
 * bank, address, data, an optional bit length and an invert flag. Gen2TagData lets a read tag act
 * as its own filter by matching its whole EPC. Gen2LockAction turns a list of lock acts into two
 * 16-bit words, built once in the constructor and read through internal getters. _action holds the
 * bit values and _mask marks which bits the list touched.
 */
using System;

using ModuleLibrary;

namespace LanmeBex.Gen2
{
    public class Gen2TagFilter : TagFilter
    {
        #region Members
        private byte[] filterdata_;
        private MemBank filterbank_;
        private int filteraddr_;
        private bool isInvert_;
        private int filterlen_;

        #endregion

        #region Init
        /// <summary>
        /// Filter data is cloned, so later changes to the caller's array do not alter the filter; a
        /// null array throws NullReferenceException at the Clone call. Length -1 stands for using
        /// the whole data.
        /// </summary>
        public Gen2TagFilter(byte[] filterdata, MemBank filterbank, int filteraddr, bool isInvert)
        {
            filterdata_ = (byte[])filterdata.Clone();
            filterbank_ = filterbank;
            filteraddr_ = filteraddr;
            isInvert_ = isInvert;
            filterlen_ = -1;
        }

        /// <summary>
        /// An explicit bit length lets a pattern cover fewer bits than its byte array, e.g. 12 bits
        /// of a 2-byte array. It is not checked against the array size.
        /// </summary>
        public Gen2TagFilter(int filterlen, byte[] filterdata, MemBank filterbank, int filteraddr, bool isInvert)
        {
            filterdata_ = (byte[])filterdata.Clone();
            filterbank_ = filterbank;
            filteraddr_ = filteraddr;
            isInvert_ = isInvert;
            filterlen_ = filterlen;
        }
        #endregion

        public int FilterBank
        { get { return (int)filterbank_; } }

        public int FilterAddress
        { get { return filteraddr_; } }

        public int FilterLength
        {
            get
            {
                // The default length is the data size in bits: a 12-byte pattern gives 96.
                if (filterlen_ == -1)
                    return filterdata_.Length * 8;

                return filterlen_;
            }
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, so a caller can change the pattern through
        /// it.
        /// </summary>
        public byte[] FilterData
        { get { return filterdata_; } }

        public bool IsInvert
        { get { return isInvert_; } }
    }

    /// <summary>
    /// As a filter it always targets the EPC bank from address 32 over the full EPC and is never
    /// inverted. Each FilterData and FilterLength call goes through EPCBytes, which clones the
    /// array.
    /// </summary>
    internal class Gen2TagData : TagData, TagFilter
    {
        internal int pvtPC;

        #region Init
        /// <summary>
        /// Sets EPC directly after the parameterless base constructor and keeps the PC bits in
        /// pvtPC; the other constructor leaves pvtPC at 0.
        /// </summary>
        public Gen2TagData(byte[] epc, int pcbits)
        {
            pvtPC = pcbits;
            EPC = (byte[])epc.Clone();
        }

        public Gen2TagData(byte[] epcBytes)
            :base(epcBytes)
        { } 
        #endregion

        public override TagProtocol Protocol
        {
            get { return TagProtocol.GEN2; }
        }

        #region TagFilter 成员

        public int FilterBank
        {
            get { return (int)MemBank.EPC; }
        }

        public int FilterAddress
        {
            get { return 32; }
        }

        public int FilterLength
        {
            get { return EPCBytes.Length * 8; }
        }

        public byte[] FilterData
        {
            get { return EPCBytes; }
        }

        public bool IsInvert
        {
            get { return false; }
        }

        #endregion
    }

    public class Gen2LockAction : TagLockAction
    {
        #region Members
        internal Gen2LockAct[] acts_ = null;
        #endregion

        #region Init
        /// <summary>
        /// Acts are applied in array order, so a later act on the same lock bit overrides an
        /// earlier one in _action, while _mask only gains bits. Each permalock act first applies
        /// its matching lock, so EPC_PERMALOCK sets both the EPC and EPC_PERM bits in both words. A
        /// null array throws NullReferenceException in the foreach, and the array is kept by
        /// reference in acts_.
        /// </summary>
        public Gen2LockAction(Gen2LockAct[] acts)
        {
            // Starts from no bits so that only the given acts contribute.
            this._action = this._mask = 0;
            foreach (Gen2LockAct act in acts)
            {
                switch (act)
                {
                    case Gen2LockAct.ACCESS_PERMALOCK:
                        ApplyLockAct(Gen2LockAct.ACCESS_LOCK);
                        break;
                    case Gen2LockAct.EPC_PERMALOCK:
                        ApplyLockAct(Gen2LockAct.EPC_LOCK);
                        break;
                    case Gen2LockAct.KILL_PERMALOCK:
                        ApplyLockAct(Gen2LockAct.KILL_LOCK);
                        break;
                    case Gen2LockAct.TID_PERMALOCK:
                        ApplyLockAct(Gen2LockAct.TID_LOCK);
                        break;
                    case Gen2LockAct.USER_PERMALOCK:
                        ApplyLockAct(Gen2LockAct.USER_LOCK);
                        break;
                }
                // Runs for every act, including a permalock after its paired lock; an unknown
                // value throws here.
                ApplyLockAct(act);
            }
            acts_ = acts;
        }
        #endregion

        #region Methods
        internal ushort Action
        {
            get { return _action; }
        }

        internal ushort Mask
        {
            get { return _mask; }
        }

        /// <summary>
        /// Maps each act to one lock bit and whether to set or clear it. Permalock acts only set
        /// their PERM bit; unlock acts clear the lock bit but still mark it in the mask.
        /// </summary>
        private void ApplyLockAct(Gen2LockAct act)
        {
            switch (act)
            {
                case Gen2LockAct.USER_LOCK:
                    Touch(Gen2LockBit.USER, true);
                    break;
                case Gen2LockAct.USER_UNLOCK:
                    Touch(Gen2LockBit.USER, false);
                    break;
                case Gen2LockAct.USER_PERMALOCK:
                    Touch(Gen2LockBit.USER_PERM, true);
                    break;
                case Gen2LockAct.TID_LOCK:
                    Touch(Gen2LockBit.TID, true);
                    break;
                case Gen2LockAct.TID_UNLOCK:
                    Touch(Gen2LockBit.TID, false);
                    break;
                case Gen2LockAct.TID_PERMALOCK:
                    Touch(Gen2LockBit.TID_PERM, true);
                    break;
                case Gen2LockAct.EPC_LOCK:
                    Touch(Gen2LockBit.EPC, true);
                    break;
                case Gen2LockAct.EPC_UNLOCK:
                    Touch(Gen2LockBit.EPC, false);
                    break;
                case Gen2LockAct.EPC_PERMALOCK:
                    Touch(Gen2LockBit.EPC_PERM, true);
                    break;
                case Gen2LockAct.ACCESS_LOCK:
                    Touch(Gen2LockBit.ACCESS, true);
                    break;
                case Gen2LockAct.ACCESS_UNLOCK:
                    Touch(Gen2LockBit.ACCESS, false);
                    break;
                case Gen2LockAct.ACCESS_PERMALOCK:
                    Touch(Gen2LockBit.ACCESS_PERM, true);
                    break;
                case Gen2LockAct.KILL_LOCK:
                    Touch(Gen2LockBit.KILL, true);
                    break;
                case Gen2LockAct.KILL_UNLOCK:
                    Touch(Gen2LockBit.KILL, false);
                    break;
                case Gen2LockAct.KILL_PERMALOCK:
                    Touch(Gen2LockBit.KILL_PERM, true);
                    break;

                // Any value outside the fifteen listed acts is rejected with an invalid-parameter
                // error.
                default:
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);

            }
        }

        /// <summary>
        /// Writes one bit into _action and always marks it in _mask. Example: starting from 0,
        /// Touch(EPC, true) then Touch(EPC, false) leaves _action 0, but the EPC bit stays set in
        /// _mask, so the bit still counts as specified.
        /// </summary>
        private void Touch(Gen2LockBit bit, bool set)
        {
            if (set)
            {
                this._action |= (ushort)bit;
            }
            else
            {
                this._action &= (ushort)~(ushort)bit;
            }
            this._mask |= (ushort)bit;
        }
        #endregion
    }

}
