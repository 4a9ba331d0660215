using System;
using System.Linq;
using LanmeBex;
using LanmeBex.CustomCmd;
using LanmeBex.Gen2;
using LanmeBex.ISO180006b;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Iso6bBank = LanmeBex.ISO180006b.MemBank;
using MemBank = LanmeBex.Gen2.MemBank;
using Region = LanmeBex.Region;
using TagProtocol = LanmeBex.TagProtocol;

namespace ModuleAPI.Tests
{
    /// <summary>
    /// Tag operations. The stand-in's tags 0 and 2 are on antenna 1, tag 1 on antenna 2.
    /// </summary>
    public class TagOpTests
    {
        private static Gen2TagFilter Epc(SimTag t)
        {
            return new Gen2TagFilter(t.EpcBytes, MemBank.EPC, 32, false);
        }

        private static void Fails(Reader_ErrCode code, Action op)
        {
            Assert.Equal((int)code, Assert.ThrowsAny<ModuleException>(op).ErrCode);
        }

        [Fact]
        public void ReadTagMemReadsTheFilteredTagInChunks()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.30");
                Reader rd = Reader.Create("127.0.0.30", Region.NA, 2);
                Fails(Reader_ErrCode.NO_ANTENNAS, () => rd.ReadTagMemWords(null, MemBank.USER, 0, 1));

                rd.ParamSet("TagopAntenna", 1);
                Assert.Equal(dev.Tags[2].User[10..110], rd.ReadTagMemWords(Epc(dev.Tags[2]), MemBank.USER, 10, 100));
                Assert.Equal(dev.Tags[0].Tid, rd.ReadTagMemWords(Epc(dev.Tags[0]), MemBank.TID, 0, 6));

                rd.ParamSet("TagopProtocol", TagProtocol.ISO180006B);
                Assert.Equal(SimTag.Bytes(dev.Tags[0].User, 2, 6), rd.ReadTagMemBytes(null, Iso6bBank.ISO180006BMEM, 4, 12));
                rd.Disconnect();
            }
        }

        [Fact]
        public void WriteTagMemAndEpcChangeTheTags()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.31");
                Reader rd = Reader.Create("127.0.0.31", Region.NA, 2);
                rd.ParamSet("TagopAntenna", 1);
                ushort[] words = Enumerable.Range(0, 40).Select(i => (ushort)(0xA000 + i)).ToArray();
                rd.WriteTagMemWords(Epc(dev.Tags[0]), MemBank.USER, 10, words);
                Assert.Equal(words, dev.Tags[0].User[10..50]);

                rd.ParamSet("TagopAntenna", 2);
                Assert.Equal(new byte[] { 0xCA, 0xFE, 0xBE, 0xEF }, rd.WriteTagMemWords(null, MemBank.USER, 0, new ushort[] { 0xCAFE, 0xBEEF }, true));
                Assert.Equal(new ushort[] { 0xCAFE, 0xBEEF }, dev.Tags[1].User[0..2]);

                rd.ParamSet("TagopAntenna", 1);
                rd.ParamSet("Gen2WriteMode", WriteMode.BLOCK_ONLY);
                rd.WriteTagMemWords(Epc(dev.Tags[2]), MemBank.USER, 80, words);
                Assert.Equal(words, dev.Tags[2].User[80..120]);
                Assert.Equal(0x0150, dev.Tags[0].User[80]);

                byte[] epc = Convert.FromHexString("300833B2DDD90140");
                rd.WriteTag(Epc(dev.Tags[2]), new TagData(epc));
                Assert.Equal(epc, dev.Tags[2].EpcBytes);
                Assert.Equal(4 << 11, dev.Tags[2].Epc[1]);
                rd.ParamSet("TagopAntenna", 2);
                byte[] epc2 = Convert.FromHexString("E2000000000000000000ABCD");
                Assert.Equal(epc2, rd.WriteTag(null, new TagData(epc2), true));
                Assert.Equal(epc2, dev.Tags[1].EpcBytes);

                rd.ParamSet("TagopProtocol", TagProtocol.ISO180006B);
                rd.WriteTagMemBytes(null, Iso6bBank.ISO180006BMEM, 3, new byte[] { 0xAA, 0xBB, 0xCC });
                Assert.Equal(new ushort[] { 0xBEAA, 0xBBCC }, dev.Tags[1].User[1..3]);

                rd.ParamSet("Gen2WriteMode", WriteMode.BLOCK_FALLBACK);
                Fails(Reader_ErrCode.err_Not_Support_Op, () => rd.WriteTagMemWords(null, MemBank.USER, 0, words));
                rd.Disconnect();
            }
        }
    }
}
