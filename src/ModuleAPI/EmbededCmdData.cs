/*
 * Holds a memory bank, a start address and a byte count, set by the constructor and exposed only
 * through getters. The fields are internal, so code in the same assembly can still change them
 * after construction.
 */
using System;

namespace LanmeBex
{
    public class EmbededCmdData
    {
        internal Gen2.MemBank bank;
        internal UInt32 startaddr;
        /// <summary>
        /// A byte caps the count at 255.
        /// </summary>
        internal byte bytescnt;

        public EmbededCmdData(Gen2.MemBank bank_, UInt32 addr, byte datacnt)
        {
            this.bank = bank_;
            this.startaddr = addr;
            this.bytescnt = datacnt;
        }

        public Gen2.MemBank Bank
        {
            get
            {
                return this.bank;
            }
        }

        public UInt32 StartAddr
        {
            get
            {
                return startaddr;
            }
        }

        public byte ByteCnt
        {
            get
            {
                return bytescnt;
            }
        }


    }
}
