/*
 * Supplies ISO 18000-6B tag filters, tag data and lock descriptions. Both filter types report the
 * ISO180006B memory bank with a fixed length of 64. ISO180006bTagFilter supplies its own address
 * and data, while ISO180006bTagData matches its UID from address 0. ISO180006bLockAction is built
 * either as a block range in startaddr_ and blkcnt_, or as one address and a lock flag packed into
 * the inherited _mask and _action.
 */
using ModuleLibrary;

namespace LanmeBex.ISO180006b
{
    public class ISO180006bTagFilter : TagData, TagFilter
    {
        #region Members
        private SelectOp fop;
        private byte faddress;
        private byte fmask;
        private byte[] fdata;
        private bool finvert;
        #endregion

        #region Init
        /// <summary>
        /// Data is cloned, so a null array throws NullReferenceException here.
        /// </summary>
        public ISO180006bTagFilter(SelectOp op,
            byte   address,
            byte   mask,
            byte[] data,
            bool   invert)
        {
            fop = op;
            faddress = address;
            fmask = mask;
            fdata = (byte[])data.Clone();
            finvert = invert;
        }

        /// <summary>
        /// Builds the object from raw bytes as TagData; the filter fields keep their defaults, so
        /// FilterAddress is 0, FilterData is null and IsInvert is false.
        /// </summary>
        public ISO180006bTagFilter(byte[] epcBytes)
            :base(epcBytes)
        { }
        #endregion

        #region ITagFilter Members
        public override TagProtocol Protocol
        {
            get { return TagProtocol.ISO180006B; }
        }

        public int FilterBank
        {
            get { return (int)MemBank.ISO180006BMEM; }
        }

        public int FilterAddress
        {
            get { return faddress; }
        }

        public int FilterLength
        {
            get { return 64; }
        }

        public byte[] FilterData
        {
            get { return fdata; }
        }

        public bool IsInvert
        {
            get { return finvert; }
        }
        #endregion
    }

      public class ISO180006bLockAction : TagLockAction
      {
          internal int startaddr_;
          internal int blkcnt_;

          /// <summary>
          /// Covers a single block: blkcnt_ is fixed at 1.
          /// </summary>
          public ISO180006bLockAction(int startaddr)
          {
              startaddr_ = startaddr;
              blkcnt_ = 1;
          }

          /// <summary>
          /// This form leaves startaddr_ and blkcnt_ at 0. It puts addr, truncated to 16 bits, in
          /// _mask and 1 or 0 for lock or no lock in _action.
          /// </summary>
          public ISO180006bLockAction(int addr, bool isLock)
          {
              this._action = this._mask = 0;
              this._mask = (ushort)addr;
              this._action = isLock ? (ushort)1 : (ushort)0;
          }

          public ISO180006bLockAction(int startaddr, int blkcnt)
          {
              startaddr_ = startaddr;
              blkcnt_ = blkcnt;
          }
      }

    public class ISO180006bTagData : TagData, TagFilter
    {
        public ISO180006bTagData(byte[] uidBytes)
            : base(uidBytes)
        { }

        public override TagProtocol Protocol
        {
            get { return TagProtocol.ISO180006B; }
        }

        public int FilterBank
        {
            get { return (int)MemBank.ISO180006BMEM; }
        }

        public int FilterAddress
        {
            get { return 0; }
        }

        public int FilterLength
        {
            get { return 64; }
        }

        public byte[] FilterData
        {
            get { return EPCBytes; }
        }

        public bool IsInvert
        {
            get { return false; }
        }
    }
}
