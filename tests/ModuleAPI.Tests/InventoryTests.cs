/*
 * Checks one inventory against the three tags of a ReaderSim Device: EPCs, antennas, RSSI and read
 * counts. The same read is then narrowed by a singulation filter, extended with embedded and
 * secure user-memory reads, and finally refused when the read plan has no antennas.
 */
using System;
using System.Linq;
using LanmeBex;
using LanmeBex.Gen2;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Region = LanmeBex.Region;

namespace ModuleAPI.Tests
{
    public class InventoryTests
    {
        [Fact]
        public void ReadReturnsEachTagOnItsAntenna()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.11");
                Reader rd = Reader.Create("127.0.0.11", Region.NA, 2);
                rd.ParamSet("ReadPlan", new SimpleReadPlan(new int[] { 1, 2 }));

                TagReadData[] tags = rd.Read(500);
                // Sorting the reported EPCs and comparing them with the device's tag list expects
                // that list to be in EPC order already.
                Assert.Equal(dev.Tags.Select(t => Convert.ToHexString(t.EpcBytes)), tags.Select(t => t.EPCString).OrderBy(e => e));
                // Sorted by EPC, the three tags sit on antennas 1, 2 and 1.
                Assert.Equal(new[] { 1, 2, 1 }, tags.OrderBy(t => t.EPCString).Select(t => t.Antenna));
                Assert.Equal(dev.Tags[1].Rssi, tags.Single(t => t.EPCString.EndsWith("02")).Rssi);
                Assert.All(tags, t => Assert.Equal(1, t.ReadCount));
                Assert.Equal(3, rd.ReadTagCount(500));

                // A filter on the EPC bank at bit 32 with tag 2's EPC bytes leaves only that tag;
                // setting null removes the filter before the next read.
                rd.ParamSet("Singulation", new Gen2TagFilter(dev.Tags[2].EpcBytes, MemBank.EPC, 32, false));
                Assert.Equal(dev.Tags[2].EpcBytes, rd.Read(500).Single().EPC);
                rd.ParamSet("Singulation", null);

                rd.ParamSet("EmbededCmdOfInventory", new[] { new EmbededCmdData(MemBank.USER, 4, 4) });
                TagReadData first = rd.Read(500).Single(t => t.EPCString == Convert.ToHexString(dev.Tags[0].EpcBytes));
                Assert.Equal(new byte[] { 0x01, 0x04, 0x01, 0x05 }, first.EbdData);
                rd.ParamSet("EmbededCmdOfInventory", null);
                // The plain embedded read is cleared before the secure one is set, so each result
                // comes from one option only; start addresses 4 and 8 give different EbdData.
                rd.ParamSet("EmdSecureDataOfInventory", new EmdSecureReadData(EmdSecureReadData.ESRD_TagType.ESRD_Alien_Higgs3, MemBank.USER, 8, 2, 0));
                first = rd.Read(500).Single(t => t.EPCString == Convert.ToHexString(dev.Tags[0].EpcBytes));
                Assert.Equal(new byte[] { 0x01, 0x08, 0x01, 0x09 }, first.EbdData);

                // An empty antenna list makes Read throw NO_ANTENNAS.
                rd.ParamSet("ReadPlan", new SimpleReadPlan(new int[0]));
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.Read(500));
                Assert.Equal((int)Reader_ErrCode.NO_ANTENNAS, e.ErrCode);
                rd.Disconnect();
            }
        }
    }
}
