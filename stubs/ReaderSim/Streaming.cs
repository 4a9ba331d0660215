using System;
using System.Collections.Generic;
using System.Threading;

namespace ReaderSim
{
    /// <summary>
    /// Continuous reading: vendor sub-code 48 (58 in Ex10 mode) starts a stream on the connection, 49/59 stop it.
    /// While it runs, a thread sends one tag frame per matching tag on the search antennas every StreamPeriod ms.
    /// </summary>
    public partial class Device
    {
        /// <summary>Milliseconds between streaming rounds; each matching tag is sent once a round.</summary>
        public int StreamPeriod = 100;

        private class TagStream
        {
            public ushort Wopt;
            public Select Sel;
            public List<int[]> Embedded;
            public DateTime Start = DateTime.Now;
        }

        private readonly Dictionary<Session, TagStream> streams = new Dictionary<Session, TagStream>();

        /// <summary>How many connections are streaming now.</summary>
        public int Streams
        {
            get { lock (Lock) return streams.Count; }
        }

        partial void RegisterStreaming()
        {
            Subs[0x48] = (s, a) => StartStream(s, 0x48, a, 0);
            Subs[0x58] = (s, a) => StartStream(s, 0x58, a, 20);
            Subs[0x49] = (s, a) => { streams.Remove(s); return new byte[0]; };
            Subs[0x59] = Subs[0x49];
        }

        /// <summary>
        /// Args: [58 only: ex10 type, 15 × 00, 4 config bytes] [wopt u16] [option] [flags u16] + password/mask
        /// + embedded reads. The ack goes out here, before the streaming thread sends any tag.
        /// </summary>
        private byte[] StartStream(Session s, byte sub, byte[] a, int off)
        {
            TagStream st = new TagStream { Wopt = U16(a, off) };
            int pos = off + 5;
            st.Sel = ReadSelect(a[off + 2], a, ref pos);
            st.Embedded = ReadEmbedded(a, pos, a[off + 4]);
            s.Send(VendorReply(sub, new byte[0]));
            streams[s] = st;
            s.OnClose = () => EndStream(s, st);
            new Thread(() => RunStream(s, st)) { IsBackground = true }.Start();
            return null;
        }

        private void EndStream(Session s, TagStream st)
        {
            lock (Lock)
                if (streams.TryGetValue(s, out TagStream cur) && cur == st)
                    streams.Remove(s);
        }

        private void RunStream(Session s, TagStream st)
        {
            try
            {
                while (true)
                {
                    lock (Lock)
                    {
                        if (!streams.TryGetValue(s, out TagStream cur) || cur != st)
                            return;
                        foreach (SimTag t in Tags)
                            if (!t.Killed && st.Sel.Matches(t) && SearchAnts.Contains(t.Antenna))
                                s.Send(TagFrame(st, t));
                    }
                    Thread.Sleep(StreamPeriod);
                }
            }
            catch (Exception) { }
            finally
            {
                EndStream(s, st);
            }
        }

        /// <summary>
        /// FF N AA 00 00 [wopt u16] [metadata in wopt order] [L = PC+EPC+CRC bytes] [PC] [EPC] [CRC] + CRC.
        /// </summary>
        private byte[] TagFrame(TagStream st, SimTag t)
        {
            byte[] id = SimTag.Bytes(t.Epc, 1, t.Epc.Length - 1);
            return Reply(0xAA, Concat(BE16(st.Wopt), Metadata(st.Wopt, t, st.Start, st.Embedded), new[] { (byte)(id.Length + 2) }, id, BE16(t.Epc[0])));
        }
    }
}
