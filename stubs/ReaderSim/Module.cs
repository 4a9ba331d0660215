using System;
using System.Collections.Generic;

namespace ReaderSim
{
    /// <summary>
    /// The module's identity, antennas, reader configuration, power, region, protocol, Gen2 settings, GPIO,
    /// boot state and inventory.
    /// </summary>
    public partial class Device
    {
        /// <summary>Reader-configuration keys (6A/9A 01 key v).</summary>
        public readonly Dictionary<byte, byte> Config = new Dictionary<byte, byte>();
        /// <summary>Per logical antenna: read and write power, centi-dBm.</summary>
        public readonly Dictionary<int, ushort[]> AntPower = new Dictionary<int, ushort[]>();
        public ushort ReadPower = 3000, WritePower = 3000, MaxPower = 3000, MinPower = 500;
        public readonly List<int> SearchAnts = new List<int>();
        public int TagopAnt = 1;
        public bool ChipIdOn;
        /// <summary>Region code and hop mode as 97 set them (67 reads them back).</summary>
        public byte[] RegionSetting = { 0x01 };
        /// <summary>Module protocol code (63/93): 5 GEN2, 3 ISO 18000-6B, 16 GB.</summary>
        public ushort Protocol = 5;
        /// <summary>Gen2 settings of 6B/9B 05 key, by key: session 00, target 01, encoding 02, Q 12, query A1.</summary>
        public readonly Dictionary<byte, byte[]> Gen2Setting = new Dictionary<byte, byte[]>();
        /// <summary>Set by 09 (start bootloader), cleared by 04 (boot firmware).</summary>
        public bool InBootloader;
        /// <summary>Firmware version of the version reply (bytes 12..15).</summary>
        public byte[] FirmwareVersion = { 0x01, 0x02, 0x03, 0x04 };

        private readonly List<SimTag> found = new List<SimTag>();
        private List<int[]> embedded = new List<int[]>();
        private DateTime inventoryStart;

        private void RegisterModule()
        {
            Ops[0x03] = (s, p) => Reply(0x03, VersionData());
            Ops[0x04] = (s, p) => { InBootloader = false; return Reply(0x04, VersionData()); };
            Ops[0x61] = GetAntennas;
            Ops[0x91] = SetAntennas;
            Ops[0x6A] = (s, p) => Reply(0x6A, new byte[] { 0x01, p[1], Config.TryGetValue(p[1], out byte v) ? v : (byte)0 });
            Ops[0x9A] = (s, p) => { Config[p[1]] = p[2]; return Reply(0x9A, new byte[0]); };
            Ops[0x62] = (s, p) => Reply(0x62, Power(ReadPower));
            Ops[0x64] = (s, p) => Reply(0x64, Power(WritePower));
            Ops[0x92] = (s, p) => { ReadPower = U16(p, 0); return Reply(0x92, new byte[0]); };
            Ops[0x94] = (s, p) => { WritePower = U16(p, 0); return Reply(0x94, new byte[0]); };
            Ops[0x67] = (s, p) => Reply(0x67, RegionSetting);
            Ops[0x97] = (s, p) => { RegionSetting = p; return Reply(0x97, new byte[0]); };
            Ops[0x63] = (s, p) => Reply(0x63, BE16(Protocol));
            Ops[0x93] = (s, p) => { Protocol = U16(p, 0); return Reply(0x93, new byte[0]); };
            Ops[0x6B] = (s, p) => Reply(0x6B, Concat(new[] { p[0], p[1] }, Gen2Setting.TryGetValue(p[1], out byte[] g) ? g : new byte[] { 0 }));
            Ops[0x9B] = (s, p) => { Gen2Setting[p[1]] = p[2..]; return Reply(0x9B, new byte[0]); };
            Ops[0x66] = (s, p) => Reply(0x66, new[] { (byte)(Gpi & 1), (byte)((Gpi >> 1) & 1), (byte)((Gpi >> 2) & 1), (byte)((Gpi >> 3) & 1) });
            Ops[0x96] = (s, p) => { Gpo[p[0] % Gpo.Length] = p[1] != 0; return Reply(0x96, new byte[0]); };
            Ops[0x09] = (s, p) => { InBootloader = true; return Reply(0x09, new byte[0]); };
            Ops[0x22] = Inventory;
            Ops[0x29] = TagBuffer;
            Subs[0x5C] = (s, a) =>
            {
                if (a.Length > 3 && a[2] == 0x01)
                    ChipIdOn = a[3] == 0xAA;
                return new byte[] { 0x00, 0x01, a.Length > 2 ? a[2] : (byte)0, (byte)(ChipIdOn ? 0xAA : 0x00) };
            };
            Subs[0x49] = (s, a) => new byte[0];
            Subs[0x59] = (s, a) => new byte[0];
        }

        private byte[] Power(ushort cur)
        {
            List<byte> d = new List<byte> { 0x01 };
            d.AddRange(BE16(cur));
            d.AddRange(BE16(MaxPower));
            d.AddRange(BE16(MinPower));
            return d.ToArray();
        }

        /// <summary>
        /// The version reply: bootloader, hardware (model, antenna code), date, firmware, protocol mask (GEN2).
        /// </summary>
        private byte[] VersionData()
        {
            byte antcode = (byte)Math.Max(0, (int)Math.Log2(Ports));
            return Concat(new byte[] { 0x01, 0x00, 0x00, 0x00, Model, antcode, 0x00, 0x00, 0x20, 0x24, 0x01, 0x01 },
                FirmwareVersion, new byte[] { 0x00, 0x00, 0x00, 0x10 });
        }

        private byte[] GetAntennas(Session s, byte[] p)
        {
            List<byte> d = new List<byte> { p[0] };
            for (int ant = 1; ant <= Ports; ant++)
            {
                d.Add((byte)ant);
                if (p[0] == 0x03)
                {
                    ushort[] pw = AntPower.TryGetValue(ant, out ushort[] v) ? v : new[] { ReadPower, WritePower };
                    d.AddRange(BE16(pw[0]));
                    d.AddRange(BE16(pw[1]));
                }
                else
                    d.Add(1);
            }
            return Reply(0x61, d.ToArray());
        }

        /// <summary>
        /// 91 00 [tx][rx]: the one antenna for tag operations and searches; 91 02 [tx][rx]...: the search antennas;
        /// 91 04 [ant][read][write][settle]...: the antennas' powers.
        /// </summary>
        private byte[] SetAntennas(Session s, byte[] p)
        {
            if (p[0] == 0x00)
            {
                TagopAnt = p[1];
                SearchAnts.Clear();
                SearchAnts.Add(p[1]);
            }
            else if (p[0] == 0x02)
            {
                SearchAnts.Clear();
                for (int i = 1; i + 1 < p.Length; i += 2)
                    SearchAnts.Add(p[i]);
            }
            else if (p[0] == 0x04)
                for (int i = 1; i + 6 < p.Length + 1; i += 7)
                    AntPower[p[i]] = new[] { U16(p, i + 1), U16(p, i + 3) };
            return Reply(0x91, new byte[0]);
        }

        /// <summary>
        /// 0x22: [option][flags u16][timeout u16] + password/mask + embedded reads. Fills the tag buffer with
        /// the matching live tags on the search antennas; the reply counts them.
        /// </summary>
        private byte[] Inventory(Session s, byte[] p)
        {
            int pos = 5;
            Select sel = ReadSelect(p[0], p, ref pos);
            embedded = ReadEmbedded(p, pos, p[2]);
            found.Clear();
            found.AddRange(Tags.FindAll(t => !t.Killed && sel.Matches(t) && SearchAnts.Contains(t.Antenna)));
            inventoryStart = DateTime.Now;
            if (found.Count == 0)
                return Reply(0x22, new byte[0]);
            return Reply(0x22, new byte[] { p[0], p[1], (byte)(p[2] & ~0x10), (byte)found.Count });
        }

        /// <summary>
        /// The embedded reads of a search request (flags bit 04), after its password and mask:
        /// [n][len] 28 [timeout u16] [format], then n × [bank][wordAddr u32][wordCnt].
        /// </summary>
        internal static List<int[]> ReadEmbedded(byte[] p, int pos, byte flags)
        {
            List<int[]> reads = new List<int[]>();
            if ((flags & 0x04) == 0 || pos + 5 >= p.Length)
                return reads;
            int n = p[pos];
            pos += 6;
            for (int i = 0; i < n && pos + 5 < p.Length; i++, pos += 6)
                reads.Add(new int[] { p[pos], (int)U32(p, pos + 1), p[pos + 5] });
            return reads;
        }

        /// <summary>
        /// 0x29 [flags u16] 00: as many buffered records as fit in one reply, laid out by the flags; the length
        /// of PC + EPC + CRC is in bits.
        /// </summary>
        private byte[] TagBuffer(Session s, byte[] p)
        {
            ushort flags = U16(p, 0);
            List<byte> d = new List<byte> { p[0], p[1], 0x00, 0x00 };
            int k = 0;
            while (found.Count > 0)
            {
                SimTag t = found[0];
                byte[] id = SimTag.Bytes(t.Epc, 1, t.Epc.Length - 1);
                byte[] rec = Concat(Metadata(flags, t, inventoryStart, embedded), BE16((id.Length + 2) * 8), id, BE16(t.Epc[0]));
                if (d.Count + rec.Length > 249)
                    break;
                d.AddRange(rec);
                found.RemoveAt(0);
                k++;
            }
            d[3] = (byte)k;
            return Reply(0x29, d.ToArray());
        }

        /// <summary>
        /// A tag's metadata in the flags' order: read count, RSSI, antenna, frequency, timestamp (ms since start),
        /// phase, protocol, embedded data (u16 bits + bytes), chip id.
        /// </summary>
        internal byte[] Metadata(ushort flags, SimTag t, DateTime start, List<int[]> reads)
        {
            List<byte> r = new List<byte>();
            if ((flags & 0x01) != 0) r.Add(1);
            if ((flags & 0x02) != 0) r.Add((byte)t.Rssi);
            if ((flags & 0x04) != 0) r.Add((byte)(t.Antenna & 0x0F));
            if ((flags & 0x08) != 0) r.AddRange(new byte[] { 0x0D, 0xF7, 0x32 });
            if ((flags & 0x10) != 0) r.AddRange(BE32((uint)(DateTime.Now - start).TotalMilliseconds));
            if ((flags & 0x20) != 0) r.AddRange(new byte[] { 0x00, 0x00 });
            if ((flags & 0x40) != 0) r.Add((byte)Protocol);
            if ((flags & 0x80) != 0)
            {
                List<byte> e = new List<byte>();
                foreach (int[] g in reads)
                    e.AddRange(SimTag.Bytes(t.Bank(g[0]), g[1], g[2]));
                r.AddRange(BE16(e.Count * 8));
                r.AddRange(e);
            }
            if ((flags & 0x100) != 0) r.AddRange(new byte[] { (byte)(ChipIdOn ? 0xAA : 0x00), 0x01 });
            return r.ToArray();
        }
    }
}
