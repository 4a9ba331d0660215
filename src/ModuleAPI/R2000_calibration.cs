/*
 * Builds and parses the vendor-envelope frames for OEM register access, chip-data upload,
 * sensor-tag reads and LED-tag commands. GetSendCmd wraps a payload in the envelope and then in a
 * module frame via buildM5eMessage; GetRevdData pulls the status and payload back out of a reply.
 * The nested classes produce those payloads, and for the tag commands also decode the reply data,
 * sharing SelectBytes for the filter and access password. UploadDatas keeps a position that
 * advances on each ToByteData call, so its chunks must be sent in the order they are produced.
 */
using System;
using System.Collections.Generic;
using LanmeBex;

namespace ModuleLibrary
{
    /// <summary>
    /// Frames of the module's OEM calibration, sensor/LED tag and chip-data commands: 0xAA vendor envelopes,
    /// the command's sub-code being its value below. Replies carry their bytes from frame index 17.
    /// </summary>
    public class R2000_calibration
    {
        public enum R2000cmd
        {
            OEMwrite = 0x70,
            OEMread = 0x71,
            ChipUpdate = 0x72,
            Tagtemperture = 0x73,
            Tagled = 0x74
        }

        public byte[] GetSendCmd(R2000cmd cmd, byte[] payload)
        {
            // Envelope layout: index 0 is 0xAA, 1 to 10 the ten ASCII bytes, 11 the second 0xAA,
            // 12 the sub-code, and the payload from index 13.
            List<byte> data = new List<byte>();
            data.Add(0xAA);
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            data.Add(0xAA);
            data.Add((byte)cmd);
            data.AddRange(payload);
            int subcrc = 0;
            // The check byte sums from the second 0xAA through the end of the payload, keeping
            // only the low 8 bits; a sum of 0x1F3 gives 0xF3.
            for (int i = 11; i < data.Count; i++)
                subcrc += data[i];
            // The check byte and the closing 0xBB lie inside the module frame, which
            // buildM5eMessage then wraps.
            data.Add((byte)subcrc);
            data.Add(0xBB);
            return m5eCommands.buildM5eMessage(data.ToArray());
        }

        public byte[] GetRevdData(byte[] resp, ref ushort status)
        {
            // The status word sits at bytes 3 and 4 of the reply frame.
            status = ByteConv.ToU16(resp, 3);
            // Drops 17 leading and 2 trailing bytes: a 25-byte reply yields 6 data bytes. A reply
            // shorter than 19 bytes makes the length negative and throws.
            byte[] data = new byte[resp.Length - 19];
            Array.Copy(resp, 17, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// [option] + password + mask, as the module's tag operations carry a filter (m5eCommands.writeTagEPC).
        /// </summary>
        static byte[] SelectBytes(TagFilter filter, uint accessPassword)
        {
            List<byte> data = new List<byte>();
            // Three layouts: with a filter, option, password and mask; no filter and no password,
            // a single zero byte; a password alone, 0x05 then the password.
            if (filter != null)
            {
                m5eCommands.SingulationBytes sing = m5eCommands.MakeSingulationBytes((LanmeBex.Gen2.MemBank)filter.FilterBank,
                    (uint)filter.FilterAddress, filter.FilterLength, filter.FilterData, filter.IsInvert);
                data.Add(sing.Option);
                data.AddRange(ByteConv.EncodeU32(accessPassword));
                data.AddRange(sing.Mask);
            }
            else if (accessPassword == 0)
                data.Add(0);
            else
            {
                data.Add(0x05);
                data.AddRange(ByteConv.EncodeU32(accessPassword));
            }
            return data.ToArray();
        }

        /// <summary>
        /// OEM address/value pairs: [addr u16][val u32] each; a read request holds the addresses alone.
        /// </summary>
        public class OEM_DATA
        {
            public struct Adpair
            {
                public ushort addr;
                public int val;
            }

            Adpair[] pairs;

            public OEM_DATA(ushort addr, int val)
            {
                pairs = new Adpair[] { new Adpair { addr = addr, val = val } };
            }

            public OEM_DATA(byte[] data)
            {
                // Each record takes 6 bytes, and a trailing partial record is ignored: 14 bytes
                // give 2 pairs.
                pairs = new Adpair[data.Length / 6];
                for (int i = 0; i < pairs.Length; i++)
                {
                    pairs[i].addr = ByteConv.ToU16(data, i * 6);
                    // The 32-bit value is reinterpreted as int, so values at or above 0x80000000
                    // come out negative.
                    pairs[i].val = (int)ByteConv.ToU32(data, i * 6 + 2);
                }
            }

            public byte[] ToByteData()
            {
                List<byte> data = new List<byte>();
                foreach (Adpair p in pairs)
                {
                    data.AddRange(ByteConv.EncodeU16(p.addr));
                    data.AddRange(ByteConv.EncodeU32((uint)p.val));
                }
                return data.ToArray();
            }

            /// <summary>
            /// Emits only the 2-byte addresses, the form a read request takes.
            /// </summary>
            public byte[] writeToByteData()
            {
                List<byte> data = new List<byte>();
                foreach (Adpair p in pairs)
                    data.AddRange(ByteConv.EncodeU16(p.addr));
                return data.ToArray();
            }

            public Adpair[] GetAddr()
            {
                // Returns the instance's own array, not a copy.
                return pairs;
            }
        }

        /// <summary>
        /// Chip data in chunks: [total u32][pos u32][chunk bytes].
        /// </summary>
        public class UploadDatas
        {
            byte[] data;
            int chunk;
            int pos;

            /// <summary>
            /// An empty data array is finished from the start.
            /// </summary>
            public bool isSend { get { return pos < data.Length; } }
            public int Pos { get { return pos; } }

            public UploadDatas(byte[] data, int chunk)
            {
                this.data = data;
                this.chunk = chunk;
            }

            public byte[] ToByteData()
            {
                // Each call sends up to chunk bytes from pos and moves pos past them: 600 bytes in
                // 256-byte chunks go out at pos 0, 256 and 512, the last holding 88 bytes.
                int len = Math.Min(chunk, data.Length - pos);
                List<byte> d = new List<byte>();
                // Every chunk repeats the total length, so the receiver can tell when the upload
                // is complete.
                d.AddRange(ByteConv.EncodeU32((uint)data.Length));
                d.AddRange(ByteConv.EncodeU32((uint)pos));
                d.AddRange(new ArraySegment<byte>(data, pos, len));
                pos += len;
                return d.ToArray();
            }
        }

        /// <summary>
        /// Sensor-tag read. Request: [alltime u16][timeselwait u16][timereadwait u16][metaflag u16][option] + password
        /// + mask + [bank][wordAddress u32][wordCount]; reply: the tag's EPC, then the words read.
        /// </summary>
        public class Tagtemperture_DATA
        {
            byte[] request;

            /// <summary>The EPC of the tag that answered.</summary>
            public byte[] EPC { get; private set; }
            /// <summary>The words read from the requested bank and address.</summary>
            public ushort[] Data { get; private set; }

            internal Tagtemperture_DATA(int alltime, int timeselwait, int timereadwait, TagFilter filter, LanmeBex.Gen2.MemBank bank,
                int wordAddress, int wordCount, uint accessPassword, ushort metaflag)
            {
                List<byte> d = new List<byte>();
                d.AddRange(ByteConv.EncodeU16((ushort)alltime));
                d.AddRange(ByteConv.EncodeU16((ushort)timeselwait));
                d.AddRange(ByteConv.EncodeU16((ushort)timereadwait));
                d.AddRange(ByteConv.EncodeU16(metaflag));
                d.AddRange(SelectBytes(filter, accessPassword));
                d.Add((byte)bank);
                d.AddRange(ByteConv.EncodeU32((uint)wordAddress));
                d.Add((byte)wordCount);
                request = d.ToArray();
            }

            internal Tagtemperture_DATA(byte[] data, int wordCount, Reader.Module_Type module)
            {
                // The EPC is everything before the final wordCount words: a 16-byte reply with 2
                // words gives a 12-byte EPC and words at offsets 12 and 14.
                EPC = new byte[data.Length - wordCount * 2];
                Array.Copy(data, EPC, EPC.Length);
                Data = new ushort[wordCount];
                for (int i = 0; i < wordCount; i++)
                    Data[i] = ByteConv.ToU16(data, EPC.Length + i * 2);
            }

            public byte[] ToByteData()
            {
                return request;
            }
        }

        /// <summary>
        /// LED-tag command. Request: [timeout u16][metaflag u16][multi-selectors 0/1][option] + password + mask;
        /// reply: the EPC of the tag that lit.
        /// </summary>
        public class TagLED_DATA
        {
            byte[] request;

            /// <summary>The EPC of the tag that answered.</summary>
            public byte[] EPC { get; private set; }

            internal TagLED_DATA(int timeout, TagFilter filter, uint accessPassword, ushort metaflag, bool isMultiSelectors)
            {
                List<byte> d = new List<byte>();
                d.AddRange(ByteConv.EncodeU16((ushort)timeout));
                d.AddRange(ByteConv.EncodeU16(metaflag));
                d.Add((byte)(isMultiSelectors ? 1 : 0));
                d.AddRange(SelectBytes(filter, accessPassword));
                request = d.ToArray();
            }

            internal TagLED_DATA(byte[] data, Reader.Module_Type module)
            {
                // The whole reply data is taken as the EPC.
                EPC = data;
            }

            public byte[] ToByteData()
            {
                return request;
            }
        }
    }
}
