using System;
using System.Text;

namespace ReaderSim
{
    /// <summary>
    /// The bootloader: program state 0C; application flash writes 01 from AppBase into sector 2 and their check
    /// 08 (erase 07 and sector writes 0D are Storage.cs's); the board's EEPROM
    /// commands (EE); YITIJI when Integrated. The firmware version (bytes 12..15 of the version reply) is the
    /// application image's first four bytes.
    /// </summary>
    public partial class Device
    {
        /// <summary>Where 01 writes the application (the address the SDK uses for this model).</summary>
        public const uint AppBase = 0x8008000;
        /// <summary>The board's EEPROM (EE 01 write, EE 02 read).</summary>
        public readonly byte[] Eeprom = new byte[1024];
        /// <summary>An integrated board: IOGET answers YITIJI.</summary>
        public bool Integrated;
        private int appLength;

        partial void RegisterFirmware()
        {
            Ops[0x0C] = (s, p) => Reply(0x0C, new byte[] { (byte)(InBootloader ? 0x11 : 0x12) });
            // [00 | FF last][addr u32][words][words*4 bytes], in order from AppBase
            Ops[0x01] = (s, p) =>
            {
                uint addr = U32(p, 1);
                if (!InBootloader)
                    throw new SimError(Unimplemented);
                if (addr == AppBase)
                    appLength = 0;
                if (addr != AppBase + appLength || p[5] * 4 != p.Length - 6)
                    throw new SimError(InvalidParameter);
                Array.Copy(p, 6, Flash[2], Within(Flash[2], (uint)appLength, p.Length - 6), p.Length - 6);
                appLength += p.Length - 6;
                return Reply(0x01, new byte[0]);
            };
            // [addr u32][words u32][sums of the bytes i%4 = 0..3]: the image written from AppBase takes effect
            Ops[0x08] = (s, p) =>
            {
                byte[] sums = new byte[4];
                for (int i = 0; i < appLength; i++)
                    sums[i % 4] += Flash[2][i];
                if (appLength < 4 || U32(p, 0) != AppBase || U32(p, 4) * 4 != appLength || U32(sums, 0) != U32(p, 8))
                    throw new SimError(0x0200);
                FirmwareVersion = Flash[2][0..4];
                return Reply(0x08, new byte[0]);
            };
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
