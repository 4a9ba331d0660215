using System;
using System.Collections.Generic;
using System.Text;

namespace ReaderSim
{
    /// <summary>
    /// The ARM7 board's ASCII commands: IOGET (GPI levels, and the custom parameter block), IOSET, and GIO/SIO,
    /// the forms answered as frames while the module streams.
    /// </summary>
    public partial class Device
    {
        private void RegisterBoard()
        {
            AsciiLength["IOGET"] = b => b.Count < 6 ? -1 : b[5] == 1 ? 8 : b[5] != 2 ? 5 : b.Count < 8 ? -1 : 8 + ((b[6] << 8) | b[7]);
            Ascii["IOGET"] = (s, c) =>
            {
                if (c.Length == 5)
                    return Concat(Encoding.ASCII.GetBytes("IOGET"), new[] { Gpi });
                if (c[5] == 2)
                {
                    A7Block = new byte[c.Length - 8];
                    Array.Copy(c, 8, A7Block, 0, A7Block.Length);
                    return new byte[] { 0xFF, 0x00, 0x00, 0x02, 0x00, 0x00 };
                }
                return Concat(new byte[] { 0xFF, (byte)(A7Block.Length >> 8), (byte)A7Block.Length, 0x01, 0x00, 0x00 }, A7Block);
            };
            AsciiLength["IOSET"] = b => 8;
            Ascii["IOSET"] = (s, c) =>
            {
                Gpo[c[6] % Gpo.Length] = c[7] != 0;
                return Encoding.ASCII.GetBytes("IOSETOK");
            };
            AsciiLength["GIO"] = b => 3;
            Ascii["GIO"] = (s, c) => Reply(0xAA, new byte[] { 0x47, 0x49, 0x4F, Gpi });
            AsciiLength["SIO"] = b => 6;
            Ascii["SIO"] = (s, c) =>
            {
                Gpo[c[4] % Gpo.Length] = c[5] != 0;
                return Reply(0xAA, new byte[] { 0x53, 0x49, 0x4F });
            };
        }

        public static byte[] Concat(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] p in parts)
                all.AddRange(p);
            return all.ToArray();
        }
    }
}
