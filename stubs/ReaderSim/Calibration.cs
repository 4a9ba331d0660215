using System;
using System.Collections.Generic;
using System.Threading;

namespace ReaderSim
{
    /// <summary>
    /// R2000_calibration's vendor sub-codes: OEM write 70 / read 71, chip-data upload 72, sensor-tag read 73,
    /// LED tag 74.
    /// </summary>
    public partial class Device
    {
        /// <summary>OEM calibration values by address.</summary>
        public readonly Dictionary<ushort, int> Oem = new Dictionary<ushort, int>();
        /// <summary>Chip data uploaded so far, and the number of chunks it came in.</summary>
        public readonly List<byte> ChipData = new List<byte>();
        public int ChipChunks;

        partial void RegisterCalibration()
        {
            // [addr u16][val u32]... stored
            Subs[0x70] = (s, a) =>
            {
                for (int i = 0; i + 6 <= a.Length; i += 6)
                    Oem[U16(a, i)] = (int)U32(a, i + 2);
                return new byte[0];
            };
            // [addr u16]... -> [addr u16][val u32]...
            Subs[0x71] = (s, a) =>
            {
                List<byte> r = new List<byte>();
                for (int i = 0; i + 2 <= a.Length; i += 2)
                {
                    r.AddRange(BE16(U16(a, i)));
                    r.AddRange(BE32((uint)(Oem.TryGetValue(U16(a, i), out int v) ? v : 0)));
                }
                return r.ToArray();
            };
            // [total u32][pos u32][bytes]: chunks in order, from pos 0
            Subs[0x72] = (s, a) =>
            {
                uint pos = U32(a, 4);
                if (pos == 0)
                {
                    ChipData.Clear();
                    ChipChunks = 0;
                }
                if (pos != ChipData.Count || pos + a.Length - 8 > U32(a, 0))
                    throw new SimError(InvalidParameter);
                ChipData.AddRange(a[8..]);
                ChipChunks++;
                return new byte[0];
            };
            // [alltime u16][selwait u16][readwait u16][metaflag u16][option] + pwd + mask + [bank][addr u32][count]
            // -> the selected tag's EPC and the words read
            Subs[0x73] = (s, a) =>
            {
                int pos = 9;
                SimTag t = Target(ReadSelect(a[8], a, ref pos));
                Thread.Sleep(U16(a, 2) + U16(a, 4));
                return Concat(t.EpcBytes, SimTag.Bytes(t.Bank(a[pos]), (int)U32(a, pos + 1), a[pos + 5]));
            };
            // [timeout u16][metaflag u16][multi][option] + pwd + mask -> the selected tag's EPC
            Subs[0x74] = (s, a) =>
            {
                int pos = 6;
                return Target(ReadSelect(a[5], a, ref pos)).EpcBytes;
            };
        }
    }
}
