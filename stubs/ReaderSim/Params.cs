using System;
using System.Collections.Generic;
using System.Text;

namespace ReaderSim
{
    /// <summary>
    /// The module's other settings: hop table and hop times, duty ratio, power mode, temperature, details,
    /// statistics, supported regions and RF tests; the board's VER and SM6E; and the settings behind the
    /// vendor envelope (antenna sequence, boost, foreign max power, OPEN type, RSSI filter, VSWR, chip
    /// name, per-antenna hop tables, multi-tag filters, SL900A modes, the encrypted-data store).
    /// </summary>
    public partial class Device
    {
        public readonly List<uint> HopTable = new List<uint> { 915250, 920250, 925250 };
        /// <summary>Hop times of 95/65 01 and 02, by sub-code.</summary>
        public readonly Dictionary<byte, uint> HopTime = new Dictionary<byte, uint>();
        /// <summary>95 11: continuous time, reference time.</summary>
        public ushort[] DutyRatio = new ushort[2];
        public byte PowerMode, Temperature = 32;
        /// <summary>10 00 00 reply: an M5e-style serial (code 30 at [3]).</summary>
        public byte[] Details = { 0x00, 0x00, 0x00, 0x30, 0x00, 0x00, 0x12, 0x34, 0x00, 0x00, 0x56, 0x78 };
        /// <summary>6C statistics per port: RF-on time (ms), noise floor, noise floor with the transmitter on.</summary>
        public uint[] RfOnTime = { 1200, 3400 };
        public byte[] NoiseFloor = { 0x50, 0x52 }, NoiseFloorTxOn = { 0x40, 0x41 };
        /// <summary>Region codes of 71.</summary>
        public byte[] Regions = { 0x01, 0x02, 0x06, 0x08, 0xFF };
        /// <summary>RF test: 0 off, 1 carrier (C3 01, AA 31 01), 2 PRBS (C3 02); frequencies of C1 and AA 27; AA 04 0C antenna and power.</summary>
        public byte RfTest;
        public ushort PrbsTime;
        public uint CwFrequency, FixedFrequency, CwAnt, CwPower;
        /// <summary>The board's software version (VER), and the module baud rate SM6E selects.</summary>
        public byte[] BoardVersion = { 2, 1, 0, 7 };
        public int ModuleBaud = 115200;
        public bool AntSequence, Boost;
        /// <summary>AA 40 B4: [AA = on][u16].</summary>
        public byte[] ForeignMaxPower = new byte[3];
        public byte OpenType;
        public byte RssiFilterOn;
        public sbyte RssiFilter;
        /// <summary>VSWR (×10) per antenna, reported by AA 4A.</summary>
        public readonly Dictionary<int, byte> AntVswr = new Dictionary<int, byte> { { 1, 12 }, { 2, 15 } };
        public string ChipName = "E710";
        public readonly Dictionary<int, uint[]> AntHopTable = new Dictionary<int, uint[]>();
        /// <summary>Multi-tag filters of AA 4C.</summary>
        public readonly List<Select> MultiFilters = new List<Select>();
        /// <summary>SL900A: SE update mode (AA 81 11), and the safety parameters reported by AA 81 51.</summary>
        public byte SeMode;
        public byte[] Sm7Safety = { 0x01, 0x20, 0x00, 0x3C, 0x05, 0x0A };
        /// <summary>What EncryptData (AA 41) stored; AA 42 returns it in chunks.</summary>
        public readonly List<byte> Encrypted = new List<byte>();
        private int encryptedRead;

        partial void RegisterParams()
        {
            Ops[0x65] = (s, p) => Reply(0x65, p.Length > 0 ? Concat(new[] { p[0] }, BE32(HopTime.TryGetValue(p[0], out uint t) ? t : 0))
                : Concat(HopTable.ConvertAll(BE32).ToArray()));
            Ops[0x95] = SetHop;
            Ops[0x68] = (s, p) => Reply(0x68, new[] { PowerMode });
            Ops[0x98] = (s, p) => { PowerMode = p[0]; return Reply(0x98, new byte[0]); };
            Ops[0x72] = (s, p) => { if (p.Length > 0) Temperature = p[0]; return Reply(0x72, new[] { Temperature }); };
            Ops[0x10] = (s, p) => Reply(0x10, Details);
            Ops[0x6C] = Statistics;
            Ops[0x71] = (s, p) => Reply(0x71, Regions);
            Ops[0xC1] = (s, p) => { CwFrequency = U32(p, 0); return Reply(0xC1, new byte[0]); };
            Ops[0xC3] = (s, p) => { RfTest = p[0]; if (p[0] == 2) PrbsTime = U16(p, 1); return Reply(0xC3, new byte[0]); };

            AsciiLength["VER"] = b => 3;
            Ascii["VER"] = (s, c) => BoardVersion;
            AsciiLength["SM6E"] = b => 4;
            Ascii["SM6E"] = (s, c) => { ModuleBaud = 230400; return Encoding.ASCII.GetBytes("OK"); };

            Sub40[0xB2] = (s, a) => { if (a[1] == 1) AntSequence = a[2] == 0xAA; return new byte[] { 0xB2, a[1], 0x00, On(AntSequence) }; };
            // B3 00 00 / B3 01 01 v: boost; B3 00 / B3 01 v: the module-save form. Both read the value at frame[20].
            Sub40[0xB3] = (s, a) =>
            {
                bool save = a.Length == 2 + a[1];
                if (a[1] == 1) Boost = a[a.Length - 1] == 0xAA;
                return new byte[] { 0xB3, a[1], save ? On(Boost) : a[1], On(Boost) };
            };
            Sub40[0xB4] = (s, a) => { if (a[1] == 1) ForeignMaxPower = a[2..5]; return Concat(new byte[] { 0xB4, a[1] }, ForeignMaxPower, new byte[] { 0 }); };
            Sub40[0xB5] = (s, a) => { if (a[1] == 1) OpenType = a[2]; return new byte[] { 0xB5, a[1], OpenType }; };

            Subs[0x5B] = (s, a) =>
            {
                if (a[0] == 1)
                {
                    RssiFilterOn = a[1];
                    RssiFilter = (sbyte)a[2];
                }
                return new byte[] { a[0], RssiFilterOn, (byte)RssiFilter };
            };
            Subs[0x4A] = Vswr;
            Subs[0x04] = (s, a) =>
            {
                if (a[0] == 0xE7)
                {
                    byte[] name = new byte[32];
                    Encoding.ASCII.GetBytes(ChipName).CopyTo(name, 0);
                    return name;
                }
                if (a[0] != 0x0C)
                    throw new SimError(Unimplemented);
                CwAnt = U32(a, 1);
                CwPower = U32(a, 5);
                return new byte[0];
            };
            Subs[0x27] = (s, a) => { FixedFrequency = U32(a, 4); return new byte[0]; };
            Subs[0x31] = (s, a) => { RfTest = a[0]; return new byte[0]; };
            Subs[0x4F] = (s, a) =>
            {
                uint[] f = new uint[a[2]];
                for (int i = 0; i < f.Length; i++)
                    f[i] = U32(a, 3 + 4 * i);
                AntHopTable[a[1]] = f;
                return new byte[0];
            };
            Subs[0x4C] = MultiFilter;
            Subs[0x81] = Sl900a;
            Subs[0x41] = (s, a) =>
            {
                ushort hdr = U16(a, 0);
                if (hdr == 0x00FF || hdr == 0x0000)
                    Encrypted.Clear();
                Encrypted.AddRange(a[2..]);
                encryptedRead = 0;
                return new byte[0];
            };
            Subs[0x42] = (s, a) =>
            {
                int n = Math.Min(234, Encrypted.Count - encryptedRead);
                bool last = encryptedRead + n == Encrypted.Count;
                int hdr = encryptedRead == 0 ? (last ? 0x00FF : 0x0000) : (last ? 0xFFFF : 0x0F0F);
                byte[] r = Concat(BE16(hdr), Encrypted.GetRange(encryptedRead, n).ToArray());
                encryptedRead = last ? 0 : encryptedRead + n;
                return r;
            };
        }

        private static byte On(bool v)
        {
            return (byte)(v ? 0xAA : 0x00);
        }

        /// <summary>
        /// 95 [u32 list]: the hop table; 95 01/02 u32: hop times; 95 11 u16 u16: duty ratio.
        /// </summary>
        private byte[] SetHop(Session s, byte[] p)
        {
            if (p.Length % 4 == 0)
            {
                HopTable.Clear();
                for (int i = 0; i < p.Length; i += 4)
                    HopTable.Add(U32(p, i));
            }
            else if (p[0] == 0x11)
                DutyRatio = new[] { U16(p, 1), U16(p, 3) };
            else
                HopTime[p[0]] = U32(p, 1);
            return Reply(0x95, new byte[0]);
        }

        /// <summary>
        /// 6C 00 flags: 00 flags, then a group per requested flag: 01 [4n] n×u32, 02 [n] n×nf, 08 [n] n×nf.
        /// </summary>
        private byte[] Statistics(Session s, byte[] p)
        {
            List<byte> d = new List<byte> { 0x00, p[1] };
            if ((p[1] & 0x01) != 0)
            {
                d.Add(0x01);
                d.Add((byte)(4 * RfOnTime.Length));
                foreach (uint t in RfOnTime)
                    d.AddRange(BE32(t));
            }
            if ((p[1] & 0x02) != 0)
                d.AddRange(Concat(new byte[] { 0x02, (byte)NoiseFloor.Length }, NoiseFloor));
            if ((p[1] & 0x08) != 0)
                d.AddRange(Concat(new byte[] { 0x08, (byte)NoiseFloorTxOn.Length }, NoiseFloorTxOn));
            return Reply(0x6C, d.ToArray());
        }

        /// <summary>
        /// AA 4A [power u16][ant][region][n] n×[freq 3]: the request's head, then [freq 3][vswr] per frequency
        /// (the hop table when none is given).
        /// </summary>
        private byte[] Vswr(Session s, byte[] a)
        {
            if (!AntVswr.TryGetValue(a[2], out byte v))
                throw new SimError(InvalidParameter);
            List<byte> r = new List<byte>(a[..5]);
            List<byte[]> freqs = new List<byte[]>();
            for (int i = 0; i < a[4]; i++)
                freqs.Add(a[(5 + 3 * i)..(8 + 3 * i)]);
            if (a[4] == 0)
                foreach (uint f in HopTable)
                    freqs.Add(BE32(f)[1..]);
            r[4] = (byte)freqs.Count;
            foreach (byte[] f in freqs)
            {
                r.AddRange(f);
                r.Add(v);
            }
            return r.ToArray();
        }

        /// <summary>
        /// AA 4C [sel u16][n] n×([len][bank][bitAddr u32][bits][data]): sel FFFF (all) and 0000 (first part)
        /// start a new list, 00FF and FF00 add to it.
        /// </summary>
        private byte[] MultiFilter(Session s, byte[] a)
        {
            ushort sel = U16(a, 0);
            if (sel == 0xFFFF || sel == 0x0000)
                MultiFilters.Clear();
            for (int i = 0, pos = 3; i < a[2]; i++, pos += a[pos])
                MultiFilters.Add(new Select { Bank = a[pos + 1], BitAddr = U32(a, pos + 2), BitLen = a[pos + 6], Data = a[(pos + 7)..(pos + a[pos])] });
            return new byte[0];
        }

        /// <summary>
        /// AA 81 11 01 mode: SL900A SE update mode; AA 81 51 01 [timeout u16][mem 4][option] + pwd? + mask?:
        /// the safety parameters of the tag the option selects.
        /// </summary>
        private byte[] Sl900a(Session s, byte[] a)
        {
            if (a[0] == 0x11)
            {
                SeMode = a[2];
                return new byte[] { a[0], a[1] };
            }
            if (a[0] != 0x51)
                throw new SimError(Unimplemented);
            int pos = 9;
            Target(ReadSelect(a[8], a, ref pos));
            return Concat(a[..2], Sm7Safety);
        }
    }
}
