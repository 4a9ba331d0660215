using System;
using System.Collections.Generic;
using System.Text;

namespace ReaderSim
{
    /// <summary>
    /// What the device keeps: the module's flash sectors (bootloader opcodes 02, 07, 0D; writing sector 2 from
    /// address 0 sets the firmware version), the ARM7 board's
    /// saved-configuration banks (CONFIGRX/CONFIGWX), and the module-save settings behind vendor sub-code 0x40.
    /// </summary>
    public partial class Device
    {
        /// <summary>M5e flash status words: bad erase password, bad write password, undefined sector.</summary>
        public const ushort FlashBadErasePassword = 0x0300, FlashBadWritePassword = 0x0301, FlashUndefinedSector = 0x0302;

        /// <summary>Flash by sector: 1 the bootloader, 2 the module firmware, 3 the user's 2 KB. Erased bytes read FF.</summary>
        public readonly Dictionary<byte, byte[]> Flash = new Dictionary<byte, byte[]> { [1] = Erased(0x10000), [2] = Erased(0x40000), [3] = Erased(2048) };
        /// <summary>Erase and write passwords of each sector.</summary>
        private static readonly Dictionary<byte, uint[]> FlashPasswords = new Dictionary<byte, uint[]>
        {
            [1] = new uint[] { 0x08959121, 0x02254410 },
            [2] = new uint[] { 0x08959121, 0x02254410 },
            [3] = new uint[] { 0x79138766, 0x76346700 },
        };
        /// <summary>The board's saved-configuration banks A0..A3, 200 bytes each.</summary>
        public readonly byte[][] ConfigBanks = { new byte[200], new byte[200], new byte[200], new byte[200] };
        /// <summary>
        /// Module-save settings (AA 40), by code and sub-key ("97", "9A 04", "95 01"...): what the set sent (see
        /// RegisterModuleSave). A missing key is the module's default.
        /// </summary>
        public readonly Dictionary<string, byte[]> ModuleSaved = new Dictionary<string, byte[]>();
        /// <summary>Set by the module-save ready-to-update command (AA 40 AB 01).</summary>
        public bool ReadyToUpdate;

        private static byte[] Erased(int size)
        {
            byte[] b = new byte[size];
            Array.Fill(b, (byte)0xFF);
            return b;
        }

        partial void RegisterStorage()
        {
            // 07 [erase password u32][sector]
            Ops[0x07] = (s, p) =>
            {
                byte[] sector = Sector(p[4]);
                if (U32(p, 0) != FlashPasswords[p[4]][0])
                    throw new SimError(FlashBadErasePassword);
                Array.Fill(sector, (byte)0xFF);
                return Reply(0x07, new byte[0]);
            };
            // 0D [write password u32][address u32][sector][data]
            Ops[0x0D] = (s, p) =>
            {
                byte[] sector = Sector(p[8]);
                if (U32(p, 0) != FlashPasswords[p[8]][1])
                    throw new SimError(FlashBadWritePassword);
                Array.Copy(p, 9, sector, Within(sector, U32(p, 4), p.Length - 9), p.Length - 9);
                if (p[8] == 2 && U32(p, 4) == 0)
                    FirmwareVersion = p[9..13];
                return Reply(0x0D, new byte[0]);
            };
            // 02 [address u32][sector][length]: the bytes
            Ops[0x02] = (s, p) =>
            {
                byte[] sector = Sector(p[4]);
                byte[] d = new byte[p[5]];
                Array.Copy(sector, Within(sector, U32(p, 0), d.Length), d, 0, d.Length);
                return Reply(0x02, d);
            };

            // CONFIGRX [bank] -> "CONFIGRX" 00 00 [bank] [200 bytes]; CONFIGWX [bank] [200 bytes] -> "CONFIGWX" 00 00 [bank]
            AsciiLength["CONFIGRX"] = b => 9;
            Ascii["CONFIGRX"] = (s, c) => Concat(Encoding.ASCII.GetBytes("CONFIGRX"), new byte[] { 0x00, 0x00, c[8] }, ConfigBanks[Bank(c[8])]);
            AsciiLength["CONFIGWX"] = b => 209;
            Ascii["CONFIGWX"] = (s, c) =>
            {
                Array.Copy(c, 9, ConfigBanks[Bank(c[8])], 0, 200);
                return Concat(Encoding.ASCII.GetBytes("CONFIGWX"), new byte[] { 0x00, 0x00, c[8] });
            };

            RegisterModuleSave();
        }

        /// <summary>
        /// The module-save settings, AA 40 [code][00 get | 01 set][...]. A set keeps the bytes after [code][01] (95:
        /// after [len] 95 too; 91: from the 01 on, as its get answers four bytes before the antennas); [code] 01 5A
        /// returns the code's settings to their defaults. A get answers [code] 00 and the kept bytes, or the default.
        /// </summary>
        private void RegisterModuleSave()
        {
            Sub40[0x04] = (s, a) => ModuleSave(a, "04", 2, BE32(0));
            Sub40[0x06] = (s, a) => ModuleSave(a, "06", 2, BE32(115200));
            Sub40[0x93] = (s, a) => ModuleSave(a, "93", 2, BE32(0x5A));
            Sub40[0x97] = (s, a) => ModuleSave(a, "97", 2, new byte[] { 0x5A });
            Sub40[0xB0] = (s, a) => ModuleSave(a, "B0", 2, new byte[9]);
            // 9A 01 [key] v (reader configuration), 9B 05 [key] v... (Gen2): kept per key
            Sub40[0x9A] = (s, a) => ModuleSave(a, a.Length > 3 ? "9A " + a[3].ToString("X2") : "9A", 2, new byte[] { 0x5A });
            Sub40[0x9B] = (s, a) => ModuleSave(a, a.Length > 3 ? "9B " + a[3].ToString("X2") : "9B", 2, new byte[] { 0x5A });
            // [len] 95 [freq u32]... (hop table) or 05 95 01 [time u32] (hop time, got with 00 01)
            Sub40[0x95] = (s, a) => ModuleSave(a, a[1] == 0 && a.Length > 2 || a.Length > 4 && a[2] == 5 && a[4] == 1 ? "95 01" : "95", 4, new byte[] { 0x5A });
            // [len] 91 02 [tx rx]... (search antennas) or [len] 91 04 [ant read write time]... (power and dwell)
            Sub40[0x91] = (s, a) => ModuleSave(a, a.Length > 4 ? "91 " + a[4].ToString("X2") : "91 04", 1, new byte[] { 0x5A });
            Sub40[0xAA] = (s, a) => { ModuleSaved.Clear(); return a; };
            Sub40[0xAB] = (s, a) => { ReadyToUpdate = true; return a; };
        }

        private byte[] ModuleSave(byte[] a, string key, int from, byte[] def)
        {
            if (a[1] == 0x00)
                return Concat(a[..2], ModuleSaved.TryGetValue(key, out byte[] v) ? v : def);
            if (a.Length == 3 && a[2] == 0x5A)
                foreach (string k in new List<string>(ModuleSaved.Keys))
                {
                    if (k.StartsWith(a[0].ToString("X2")))
                        ModuleSaved.Remove(k);
                }
            else
                ModuleSaved[key] = a[from..];
            return a;
        }

        private byte[] Sector(byte n)
        {
            if (!Flash.ContainsKey(n))
                throw new SimError(FlashUndefinedSector);
            return Flash[n];
        }

        /// <summary>The address, when address + count stays within the sector.</summary>
        private static int Within(byte[] sector, uint address, int count)
        {
            if (address + (long)count > sector.Length)
                throw new SimError(InvalidParameter);
            return (int)address;
        }

        /// <summary>Bank A0..A3 as 0..3; 00 (no bank given) is A0.</summary>
        private static int Bank(byte b)
        {
            return b == 0 ? 0 : b - 0xA0;
        }
    }
}
