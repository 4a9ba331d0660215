using System;
using System.Collections.Generic;
using System.Text;

namespace ReaderSim
{
    /// <summary>
    /// The bootloader: program state 0C; flash writes 01 from AppBase and their check 08; erase 07 and sector
    /// writes 0D on sectors 1 (bootloader) and 2 (application), other sectors going to the handler registered
    /// before (sector 3); ready-to-update (vendor 40 AB); the board's EEPROM commands (EE); YITIJI when Integrated.
    /// The firmware version (bytes 12..15 of the version reply) is the application image's first four bytes.
    /// </summary>
    public partial class Device
    {
        /// <summary>Where 01 writes the application (the address the SDK uses for this model).</summary>
        public const uint AppBase = 0x8008000;
        public const uint ErasePassword = 0x08959121, WritePassword = 0x02254410;
        /// <summary>Flash sectors 1 (bootloader) and 2 (application image).</summary>
        public readonly Dictionary<int, List<byte>> Flash = new Dictionary<int, List<byte>> { [1] = new List<byte>(), [2] = new List<byte>() };
        /// <summary>The board's EEPROM (EE 01 write, EE 02 read).</summary>
        public readonly byte[] Eeprom = new byte[1024];
        /// <summary>An integrated board: IOGET answers YITIJI.</summary>
        public bool Integrated;

        partial void RegisterFirmware()
        {
            Ops[0x0C] = (s, p) => Reply(0x0C, new byte[] { (byte)(InBootloader ? 0x11 : 0x12) });
            // [00 | FF last][addr u32][words][words*4 bytes], in order from AppBase
            Ops[0x01] = (s, p) =>
            {
                List<byte> app = Flash[2];
                uint addr = U32(p, 1);
                if (!InBootloader)
                    throw new SimError(Unimplemented);
                if (addr == AppBase)
                    app.Clear();
                if (addr != AppBase + app.Count || p[5] * 4 != p.Length - 6)
                    throw new SimError(InvalidParameter);
                app.AddRange(p[6..]);
                return Reply(0x01, new byte[0]);
            };
            // [addr u32][words u32][sums of the bytes i%4 = 0..3]: the image written from AppBase takes effect
            Ops[0x08] = (s, p) =>
            {
                List<byte> app = Flash[2];
                byte[] sums = new byte[4];
                for (int i = 0; i < app.Count; i++)
                    sums[i % 4] += app[i];
                if (app.Count < 4 || U32(p, 0) != AppBase || U32(p, 4) * 4 != app.Count || U32(sums, 0) != U32(p, 8))
                    throw new SimError(0x0200);
                FirmwareVersion = app.GetRange(0, 4).ToArray();
                return Reply(0x08, new byte[0]);
            };
            Func<Session, byte[], byte[]> erase = Ops.GetValueOrDefault((byte)0x07), write = Ops.GetValueOrDefault((byte)0x0D);
            // [password u32][sector]
            Ops[0x07] = (s, p) =>
            {
                if (!Flash.ContainsKey(p[4]))
                    return erase != null ? erase(s, p) : throw new SimError(Unimplemented);
                if (!InBootloader || U32(p, 0) != ErasePassword)
                    throw new SimError(InvalidParameter);
                Flash[p[4]].Clear();
                return Reply(0x07, new byte[0]);
            };
            // [password u32][addr u32][sector][bytes], in order after an erase
            Ops[0x0D] = (s, p) =>
            {
                if (!Flash.ContainsKey(p[8]))
                    return write != null ? write(s, p) : throw new SimError(Unimplemented);
                if (!InBootloader || U32(p, 0) != WritePassword || U32(p, 4) != Flash[p[8]].Count)
                    throw new SimError(InvalidParameter);
                Flash[p[8]].AddRange(p[9..]);
                if (p[8] == 2 && U32(p, 4) == 0)
                    FirmwareVersion = p[9..13];
                return Reply(0x0D, new byte[0]);
            };
            Sub40.TryAdd(0xAB, (s, a) => a);
            // [cmdid][content]: 01 [addr u16][bytes] writes, 02 [addr u16][count] reads
            Ops[0xEE] = (s, p) =>
            {
                int addr = U16(p, 1);
                int count = p[0] == 0x01 ? p.Length - 3 : p[0] == 0x02 ? p[3] : throw new SimError(Unimplemented);
                if (addr + count > Eeprom.Length)
                    throw new SimError(InvalidParameter);
                if (p[0] == 0x01)
                    Array.Copy(p, 3, Eeprom, addr, count);
                return Reply(0xEE, p[0] == 0x01 ? new byte[0] : Eeprom[addr..(addr + count)]);
            };
            Func<Session, byte[], byte[]> ioget = Ascii["IOGET"];
            Ascii["IOGET"] = (s, c) => Integrated && c.Length == 5 ? Encoding.ASCII.GetBytes("YITIJI") : ioget(s, c);
        }
    }
}
