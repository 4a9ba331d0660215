using System;
using System.Collections.Generic;

namespace ReaderSim
{
    /// <summary>
    /// Tag operations on the tags' memory: read 28, write 24 and 23 (EPC), lock 25, kill 26, erase and block
    /// permalock 2E, vendor commands 2D, and the NXP U8 search (vendor sub 5A). The tag that answers is the first
    /// live tag on the operation antenna (TagopAnt, set by 91 00; for 5A the antenna the request names) that the
    /// request's filter selects: none gives NO_TAGS_FOUND. A non-zero access password must be the tag's; the
    /// tag is "secured" when its access password is zero or the request carries it. TagopProtocol ISO 18000-6B
    /// (93 00 03) makes 28/24/25 byte operations on the 6B memory, taken to be USER's 256 bytes.
    /// </summary>
    public partial class Device
    {
        public const ushort WrongAccessPassword = 0x040A, InvalidAddress = 0x0409;
        /// <summary>The 64-bit code a tag whose EAS bit is set answers the NXP EAS alarm with.</summary>
        public static readonly byte[] EasAlarmCode = { 0x69, 0x0A, 0xEC, 0x7C, 0xD2, 0x15, 0xD8, 0xF9 };

        partial void RegisterTagOps()
        {
            Ops[0x28] = ReadMem;
            Ops[0x24] = WriteMem;
            Ops[0x23] = WriteEpc;
            Ops[0x25] = LockMem;
            Ops[0x26] = Kill;
            Ops[0x2E] = EraseOrPermaLock;
            Ops[0x2D] = Custom;
            Subs[0x5A] = NxpU8;
        }

        /// <summary>
        /// Gen2LockBit, in one place: the lock bit that guards a bank's words (RESERVED words 0-1: KILL 0x200,
        /// 2-3: ACCESS 0x80; EPC 0x20, TID 0x08, USER 0x02). The bank's perm bit is the next lower bit.
        /// </summary>
        private static ushort LockBit(int bank, int word)
        {
            switch (bank)
            {
                case 0: return (ushort)(word < 2 ? 0x200 : 0x80);
                case 1: return 0x20;
                case 2: return 0x08;
                default: return 0x02;
            }
        }

        private static uint AccessPassword(SimTag t)
        {
            return ((uint)t.Reserved[2] << 16) | t.Reserved[3];
        }

        private static bool Secured(SimTag t, uint pwd)
        {
            return AccessPassword(t) == 0 || pwd != 0;
        }

        /// <summary>
        /// The tag an operation reaches (see the class); also = a further condition (the EAS alarm's).
        /// </summary>
        private SimTag OpTag(Select sel, int ant, Predicate<SimTag> also = null)
        {
            foreach (SimTag t in Tags)
                if (!t.Killed && t.Antenna == ant && sel.Matches(t) && (also == null || also(t)))
                {
                    if (sel.Password != 0 && sel.Password != AccessPassword(t))
                        throw new SimError(WrongAccessPassword);
                    return t;
                }
            throw new SimError(NoTagsFound);
        }

        /// <summary>
        /// The filter of a request whose mask does not follow its password (25, 26, the NXP and read-lock forms
        /// of 2D): the mask from p[pos], pos moved past it; the caller fills in the password.
        /// </summary>
        private static Select Mask(byte option, byte[] p, ref int pos)
        {
            int k = 0;
            Select sel = ReadSelect(option, Concat(new byte[4], p[pos..]), ref k);
            pos += Math.Max(0, k - 4);
            sel.Password = 0;
            return sel;
        }

        /// <summary>
        /// Refuses what the tag's locks forbid on words [addr, addr+count): a locked bank takes no writes unless
        /// secured, a permalocked one none at all (RESERVED: no reads either); permalocked USER blocks take no
        /// writes, Higgs3 read-locked ones give no reads; a read-protected tag gives no reads unless secured.
        /// </summary>
        private static void Guard(SimTag t, int bank, int addr, int count, bool write, uint pwd)
        {
            if (addr < 0 || addr + count > t.Bank(bank).Length)
                throw new SimError(InvalidAddress);
            if (!write && t.ReadProtect && !Secured(t, pwd))
                throw new SimError(MemoryLocked);
            for (int w = addr; w < addr + count; w++)
            {
                int bit = LockBit(bank, w);
                bool locked = (t.Lock & bit) != 0 && (!Secured(t, pwd) || (t.Lock & (bit >> 1)) != 0);
                if (((write || bank == 0) && locked)
                    || (bank == 3 && write && ((t.PermaLock[w / 16] >> (15 - w % 16)) & 1) != 0)
                    || (bank == 3 && !write && w < 32 && ((t.ReadLock >> (w / 4)) & 1) != 0))
                    throw new SimError(MemoryLocked);
            }
        }

        private static void Store(SimTag t, int bank, int addr, byte[] data, uint pwd)
        {
            Guard(t, bank, addr, data.Length / 2, true, pwd);
            for (int i = 0; i < data.Length / 2; i++)
                t.Bank(bank)[addr + i] = U16(data, 2 * i);
        }

        /// <summary>ISO 18000-6B bytes [addr, addr+count) of the tag's memory.</summary>
        private static byte[] Iso6b(SimTag t, int addr, int count)
        {
            if (addr < 0 || addr + count > t.User.Length * 2)
                throw new SimError(InvalidAddress);
            return SimTag.Bytes(t.User, 0, t.User.Length)[addr..(addr + count)];
        }

        private static void StoreIso6b(SimTag t, int addr, byte[] data)
        {
            Iso6b(t, addr, data.Length);
            for (int b = addr; b < addr + data.Length; b++)
                if (t.LockedBytes.Contains(b))
                    throw new SimError(MemoryLocked);
            for (int b = addr; b < addr + data.Length; b++)
                t.User[b / 2] = (ushort)(b % 2 == 0 ? (t.User[b / 2] & 0x00FF) | (data[b - addr] << 8) : (t.User[b / 2] & 0xFF00) | data[b - addr]);
        }

        /// <summary>28 [timeout u16][option][bank][wordAddr u32][wordCnt] + password/mask → [option] + the words.</summary>
        private byte[] ReadMem(Session s, byte[] p)
        {
            int pos = 9;
            Select sel = ReadSelect(p[2], p, ref pos);
            SimTag t = OpTag(sel, TagopAnt);
            int bank = p[3], addr = (int)U32(p, 4), count = p[8];
            if (Protocol == 3)
                return Reply(0x28, Concat(new[] { p[2] }, Iso6b(t, addr, count)));
            Guard(t, bank, addr, count, false, sel.Password);
            return Reply(0x28, Concat(new[] { p[2] }, SimTag.Bytes(t.Bank(bank), addr, count)));
        }

        /// <summary>
        /// 24 [timeout u16] (84) [option][wordAddr u32][bank] + password/mask + data (84: + [bank][addr u32][cnt],
        /// answered with 84, the option and those words read back).
        /// </summary>
        private byte[] WriteMem(Session s, byte[] p)
        {
            bool back = p[2] == 0x84;
            int pos = back ? 3 : 2;
            byte option = p[pos];
            int addr = (int)U32(p, pos + 1), bank = p[pos + 5];
            pos += 6;
            Select sel = ReadSelect(option, p, ref pos);
            SimTag t = OpTag(sel, TagopAnt);
            byte[] data = p[pos..(back ? p.Length - 6 : p.Length)];
            if (Protocol == 3)
                StoreIso6b(t, addr, data);
            else
                Store(t, bank, addr, data, sel.Password);
            if (!back)
                return Reply(0x24, new byte[0]);
            return Reply(0x24, Concat(new[] { (byte)0x84, option }, SimTag.Bytes(t.Bank(p[^6]), (int)U32(p, p.Length - 5), p[^1])));
        }

        /// <summary>
        /// 23 [timeout u16] (8C) [option] + password/mask (+ a spare 00 without 8C, option and password) + EPC
        /// (8C: + 01 [addr u32][cnt], answered with 8C, the option and those EPC words read back).
        /// </summary>
        private byte[] WriteEpc(Session s, byte[] p)
        {
            bool back = p[2] == 0x8C;
            int pos = back ? 3 : 2;
            byte option = p[pos++];
            Select sel = ReadSelect(option, p, ref pos);
            if (!back && (option & 7) == 0)
                pos++;
            SimTag t = OpTag(sel, TagopAnt);
            byte[] epc = p[pos..(back ? p.Length - 6 : p.Length)];
            Guard(t, 1, 1, 1, true, sel.Password);
            t.SetEpc(epc);
            if (!back)
                return Reply(0x23, new byte[0]);
            return Reply(0x23, Concat(new[] { (byte)0x8C, option }, SimTag.Bytes(t.Epc, (int)U32(p, p.Length - 5), p[^1])));
        }

        /// <summary>
        /// 25 [timeout u16][option][accessPwd u32][mask u16][action u16] + mask. Gen2: the tag must be secured;
        /// a bank whose perm bit is set keeps its lock state. 6B: mask = byte address, action 1 locks it for good.
        /// </summary>
        private byte[] LockMem(Session s, byte[] p)
        {
            int pos = 11;
            Select sel = Mask(p[2], p, ref pos);
            sel.Password = U32(p, 3);
            SimTag t = OpTag(sel, TagopAnt);
            ushort mask = U16(p, 7), action = U16(p, 9);
            if (Protocol == 3)
            {
                if (action == 0 && t.LockedBytes.Contains(mask))
                    throw new SimError(MemoryLocked);
                if (action != 0)
                    t.LockedBytes.Add(mask);
                return Reply(0x25, new byte[0]);
            }
            if (!Secured(t, sel.Password))
                throw new SimError(WrongAccessPassword);
            for (int perm = 1; perm < 0x400; perm <<= 2)
            {
                int pair = perm | (perm << 1), now = t.Lock & pair;
                if ((mask & pair) != 0 && (now & perm) != 0 && (((now & ~mask) | (action & mask)) & pair) != now)
                    throw new SimError(MemoryLocked);
            }
            t.Lock = (ushort)((t.Lock & ~mask) | (action & mask));
            return Reply(0x25, new byte[0]);
        }

        /// <summary>26 [timeout u16][option][killPwd u32] 00 + mask: a non-zero kill password equal to RESERVED 0-1 kills the tag.</summary>
        private byte[] Kill(Session s, byte[] p)
        {
            int pos = 8;
            SimTag t = OpTag(Mask(p[2], p, ref pos), TagopAnt);
            uint pwd = U32(p, 3);
            if (pwd == 0 || pwd != (((uint)t.Reserved[0] << 16) | t.Reserved[1]))
                throw new SimError(WrongKillPassword);
            t.Killed = true;
            return Reply(0x26, new byte[0]);
        }

        /// <summary>
        /// 2E [timeout u16] 00 [option] 00 + password/mask + [wordAddr u32][bank][wordCnt]: erase (zero) the words;
        /// 2E [timeout u16] 00 [option] 01 + password/mask + 00 [00 read | 01 lock] 03 [startBlk u32][range] (+ masks):
        /// block permalock of USER, read answered with 00, the option and the range's mask words.
        /// </summary>
        private byte[] EraseOrPermaLock(Session s, byte[] p)
        {
            int pos = 5;
            Select sel = ReadSelect(p[3], p, ref pos);
            SimTag t = OpTag(sel, TagopAnt);
            if (p[4] == 0x00)
            {
                Store(t, p[pos + 4], (int)U32(p, pos), new byte[2 * p[pos + 5]], sel.Password);
                return Reply(0x2E, new byte[0]);
            }
            bool lockIt = p[pos + 1] == 0x01;
            int start = (int)U32(p, pos + 3), range = p[pos + 7];
            if (start + range > t.PermaLock.Length)
                throw new SimError(InvalidAddress);
            if (lockIt && !Secured(t, sel.Password))
                throw new SimError(WrongAccessPassword);
            List<byte> d = new List<byte> { p[2], p[3] };
            for (int i = 0; i < range; i++)
            {
                if (lockIt)
                    t.PermaLock[start + i] |= U16(p, pos + 8 + 2 * i);
                d.AddRange(BE16(t.PermaLock[start + i]));
            }
            return Reply(0x2E, lockIt ? new byte[0] : d.ToArray());
        }

        /// <summary>
        /// 2D [timeout u16][family]: 00 block write; 02 NXP (01 set / 02 reset read protect, 03 EAS set 01 / reset 02,
        /// 04 EAS alarm), 05 Higgs3 read lock (09), plain [sub] or [option|40] 00 [sub] + mask, then the password;
        /// 08 Impinj QT: [option] 00 00 + password/mask + [ctrl (80 write)][payload u16], answered with the QT word.
        /// </summary>
        private byte[] Custom(Session s, byte[] p)
        {
            byte family = p[2];
            int pos = 6;
            if (family == 0x00 || family == 0x08)
            {
                Select sel = ReadSelect(p[3], p, ref pos);
                SimTag t = OpTag(sel, TagopAnt);
                if (family == 0x00)
                {
                    Store(t, p[pos + 1], (int)U32(p, pos + 2), p[(pos + 7)..(pos + 7 + 2 * p[pos + 6])], sel.Password);
                    return Reply(0x2D, new byte[0]);
                }
                if ((p[pos] & 0x80) != 0)
                {
                    if (!Secured(t, sel.Password))
                        throw new SimError(WrongAccessPassword);
                    t.Qt = U16(p, pos + 1);
                }
                return Reply(0x2D, Concat(new[] { family, p[3] }, BE16(t.Qt)));
            }
            bool filtered = p[3] >= 0x40;
            byte sub = filtered ? p[5] : p[3];
            pos = filtered ? 6 : 4;
            Select f = filtered ? Mask(p[3], p, ref pos) : new Select();
            if (family == 0x02 && sub == 0x04)
            {
                OpTag(f, TagopAnt, t => t.Eas);
                return Reply(0x2D, Concat(new[] { family, sub }, EasAlarmCode));
            }
            f.Password = U32(p, pos);
            SimTag tag = OpTag(f, TagopAnt);
            if (!Secured(tag, f.Password))
                throw new SimError(WrongAccessPassword);
            if (family == 0x05 && sub == 0x09)
                tag.ReadLock = p[pos + 4];
            else if (family == 0x02 && sub == 0x03)
                tag.Eas = p[pos + 4] == 0x01;
            else if (family == 0x02 && (sub == 0x01 || sub == 0x02))
                tag.ReadProtect = sub == 0x01;
            else
                throw new SimError(Unimplemented);
            return Reply(0x2D, new byte[0]);
        }

        /// <summary>
        /// Vendor 5A, NXP U8 search: 00 07 [time u16] 00 [ant][m1 m2][option] + password/mask → 00 07 [rssi]
        /// [freq 3][phase 2][L][PC][EPC][CRC] of the tag found on that antenna (L = PC + EPC + CRC bytes).
        /// </summary>
        private byte[] NxpU8(Session s, byte[] a)
        {
            int pos = 9;
            SimTag t = OpTag(ReadSelect(a[8], a, ref pos), a[5]);
            byte[] id = SimTag.Bytes(t.Epc, 1, t.Epc.Length - 1);
            return Concat(new byte[] { 0x00, 0x07, (byte)t.Rssi, 0x0D, 0xF7, 0x32, 0x00, 0x00, (byte)(id.Length + 2) }, id, BE16(t.Epc[0]));
        }
    }
}
