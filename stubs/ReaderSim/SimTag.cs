using System;
using System.Collections.Generic;

namespace ReaderSim
{
    /// <summary>
    /// A Gen2 tag in the stand-in's field: its four memory banks and its state.
    /// </summary>
    public class SimTag
    {
        /// <summary>Words 0-1 kill password, 2-3 access password.</summary>
        public ushort[] Reserved = new ushort[4];
        /// <summary>Word 0 CRC, word 1 PC (bits 15..11 = EPC words), then the EPC.</summary>
        public ushort[] Epc;
        public ushort[] Tid;
        public ushort[] User = new ushort[128];
        /// <summary>The antenna that sees the tag.</summary>
        public int Antenna;
        public sbyte Rssi;
        public bool Killed;
        /// <summary>Gen2 lock state, bits as Gen2LockBit (TagOps.cs LockBit): a bank's lock bit, its perm bit one lower.</summary>
        public ushort Lock;
        /// <summary>Block permalock mask of USER (0x2E), a bit a word: bit 15 of [0] is USER word 0.</summary>
        public ushort[] PermaLock = new ushort[8];
        /// <summary>NXP read protect and EAS bits; Impinj Monza 4 QT word; Alien Higgs3 read lock (bit i: USER words 4i..4i+3).</summary>
        public bool ReadProtect, Eas;
        public ushort Qt;
        public byte ReadLock;
        /// <summary>ISO 18000-6B: the byte addresses LOCK has locked (the 6B memory is USER's bytes).</summary>
        public readonly HashSet<int> LockedBytes = new HashSet<int>();

        public SimTag(byte[] epc, int index)
        {
            SetEpc(epc);
            Tid = new ushort[] { 0xE280, 0x1105, 0x2000, 0x0000, 0x0000, (ushort)(index + 1) };
            for (int i = 0; i < User.Length; i++)
                User[i] = (ushort)(((index + 1) << 8) | i);
            Antenna = index % 2 + 1;
            Rssi = (sbyte)(-60 - index);
        }

        /// <summary>
        /// Writes a new EPC from word 2 on and sets the PC's length bits.
        /// </summary>
        public void SetEpc(byte[] epc)
        {
            int words = (epc.Length + 1) / 2;
            ushort pc = Epc == null ? (ushort)0 : (ushort)(Epc[1] & 0x07FF);
            Epc = new ushort[2 + words];
            Epc[0] = 0x1234;
            Epc[1] = (ushort)((words << 11) | pc);
            for (int i = 0; i < epc.Length; i++)
                Epc[2 + i / 2] |= (ushort)(epc[i] << (i % 2 == 0 ? 8 : 0));
        }

        public byte[] EpcBytes
        {
            get { return Bytes(Epc, 2, (Epc[1] >> 11)); }
        }

        public ushort[] Bank(int bank)
        {
            switch (bank)
            {
                case 0: return Reserved;
                case 1: return Epc;
                case 2: return Tid;
                case 3: return User;
            }
            throw new SimError(Device.InvalidParameter);
        }

        public static byte[] Bytes(ushort[] words, int start, int count)
        {
            if (start < 0 || count < 0 || start + count > words.Length)
                throw new SimError(0x0409);
            byte[] b = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                b[2 * i] = (byte)(words[start + i] >> 8);
                b[2 * i + 1] = (byte)words[start + i];
            }
            return b;
        }
    }
}
