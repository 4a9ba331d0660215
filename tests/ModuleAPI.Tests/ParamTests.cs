/*
 * Sets and reads back a wide range of parameter keys on one ReaderSim Device, checking both what
 * ParamGet returns and the field the device stores. The local Trip helper does the common round
 * trip. Keys whose stored form differs from the value, or that are only written or only read, are
 * checked by hand. All keys run in sequence on one connection, so later checks see the state
 * earlier ones left, such as the region and the tag protocol. The test ends with the errors for an
 * unknown key and for a value of the wrong type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeBex;
using LanmeBex.Gen2;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Region = LanmeBex.Region;
using TagProtocol = LanmeBex.TagProtocol;

namespace ModuleAPI.Tests
{
    public class ParamTests
    {
        [Fact]
        public void EachDeviceBackedKeyRoundTripsThroughTheStandIn()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.40");
                Reader rd = Reader.Create("127.0.0.40", Region.NA, 2);
                // ParamSet, then ParamGet reads the same value back from the device, which holds `held`.
                void Trip(string key, object value, Func<object> held)
                {
                    rd.ParamSet(key, value);
                    // Assert.Equal compares arrays element by element, so array values round-trip
                    // through Trip as well.
                    Assert.Equal(value, rd.ParamGet(key));
                    Assert.Equal(value, held());
                }

                // power, antennas, region, protocol
                Trip("ReadTxPower", 2500, () => (int)dev.ReadPower);
                Trip("WriteTxPower", 2400, () => (int)dev.WritePower);
                Assert.Equal((int)dev.MaxPower, rd.ParamGet("RfPowerMax"));
                Assert.Equal((int)dev.MinPower, rd.ParamGet("RfPowerMin"));
                // The device keeps antenna powers as a map from antenna to a two-value array,
                // rebuilt here in antenna order for the comparison.
                Trip("AntPowerConf", new[] { new AntPower(1, 2000, 1900), new AntPower(2, 2100, 1800) },
                    () => dev.AntPower.OrderBy(p => p.Key).Select(p => new AntPower((byte)p.Key, p.Value[0], p.Value[1])).ToArray());
                Assert.Equal(new[] { 1, 2 }, (int[])rd.ParamGet("ConnectedAntennas"));
                Assert.Equal("127.0.0.40", ((ReaderIPInfo)rd.ParamGet("IPAddress")).IP);
                // The address, mask and gateway bytes land in the first 12 bytes of the device's
                // A7Block, while the read above still reports the address the reader is connected
                // to.
                rd.ParamSet("IPAddress", ReaderIPInfo.Create(new byte[] { 10, 0, 0, 7 }, new byte[] { 255, 0, 0, 0 }, new byte[] { 10, 0, 0, 1 }, new byte[6]));
                Assert.Equal(new byte[] { 10, 0, 0, 7, 255, 0, 0, 0, 10, 0, 0, 1 }, dev.A7Block[..12]);
                rd.ParamSet("setRegulatoryOpAnt", 2);
                Assert.Equal(2, dev.TagopAnt);
                // The device stores code 2 for EU in RegionSetting[0] and the hop mode in
                // RegionSetting[1].
                Trip("Region", Region.EU, () => dev.RegionSetting[0] == 2 ? Region.EU : Region.UNSPEC);
                Trip("HopFrequencyMode", 2, () => (int)dev.RegionSetting[1]);
                Assert.Equal(new[] { Region.NA, Region.EU, Region.PRC, Region.EU3, Region.OPEN }, (Region[])rd.ParamGet("SupportedRegions"));
                Assert.Equal(new[] { TagProtocol.GEN2 }, (TagProtocol[])rd.ParamGet("SupportedProtocols"));
                // Each protocol maps to a device code, 3, 16 and 5; GEN2 is set last, so the rest
                // of the test runs with Gen2.
                Trip("TagopProtocol", TagProtocol.ISO180006B, () => dev.Protocol == 3 ? TagProtocol.ISO180006B : TagProtocol.NONE);
                Trip("TagopProtocol", TagProtocol.GB, () => dev.Protocol == 16 ? TagProtocol.GB : TagProtocol.NONE);
                Trip("TagopProtocol", TagProtocol.GEN2, () => dev.Protocol == 5 ? TagProtocol.GEN2 : TagProtocol.NONE);

                // Gen2 settings
                Trip("Gen2Session", Session.Session2, () => (Session)dev.Gen2Setting[0x00][0]);
                // Target B is stored as the two bytes 1, 1.
                Trip("Gen2Target", Target.B, () => dev.Gen2Setting[0x01].SequenceEqual(new byte[] { 1, 1 }) ? Target.B : Target.A);
                Trip("QueryConmand", (byte)0x22, () => dev.Gen2Setting[0xA1][0]);
                // A Q value of 4 is stored as a 16-bit field, while -1 is stored as a single byte,
                // which the length check tests.
                Trip("Gen2Qvalue", 4, () => (int)Device.U16(dev.Gen2Setting[0x12], 0));
                Trip("Gen2Qvalue", -1, () => dev.Gen2Setting[0x12].Length == 1 ? -1 : 0);
                // Only the low byte of the encoding is stored, and the value is rebuilt by OR-ing
                // in 0xFF00, so the trip passes only because Rf_mode_3 has FF in its high byte.
                Trip("gen2tagEncoding", (int)Gen2Modes.Rf_mode_3, () => 0xFF00 | dev.Gen2Setting[0x02][0]);
                Trip("gen2xChipId", true, () => dev.ChipIdOn);

                // reader configuration keys
                Trip("IsTagDataUniqueByEmddata", false, () => dev.Config[8] == 0);
                Trip("IsTagDataUniqueByAnt", true, () => dev.Config[0] == 0);
                Trip("IsTagdataRecordHighestRssi", true, () => dev.Config[6] == 1);
                Trip("reportRssiInDbm", true, () => dev.Config[9] == 1);
                Trip("CheckAntConnection", true, () => dev.Config[4] == 1);

                // hopping, duty ratio, power mode, temperature
                Trip("FrequencyHopTable", new uint[] { 915750, 921250 }, () => dev.HopTable.ToArray());
                // HopAntTime and HopAntTime01 write different slots of HopTime, 2 and 1.
                Trip("HopAntTime", 300, () => (int)dev.HopTime[2]);
                Trip("HopAntTime01", 150, () => (int)dev.HopTime[1]);
                // SingleAntHopTable and DutyRatio are checked only in the device, not read back.
                rd.ParamSet("SingleAntHopTable", new SingleAntHopTable { AntId = 2, HopFreTable = new[] { 916250, 917250 } });
                Assert.Equal(new uint[] { 916250, 917250 }, dev.AntHopTable[2]);
                rd.ParamSet("DutyRatio", new DutyRatio { continuousTime = 100, referenceTime = 400 });
                Assert.Equal(new ushort[] { 100, 400 }, dev.DutyRatio);
                Trip("PowerMode", (byte)1, () => dev.PowerMode);
                Trip("Temperature", (byte)70, () => dev.Temperature);

                // read-only reports
                Assert.Equal(Convert.ToHexString(new[] { dev.Details[3], dev.Details[6], dev.Details[7], dev.Details[10], dev.Details[11] }), rd.ParamGet("ReaderDetails"));
                ReaderStatistics st = (ReaderStatistics)rd.ParamGet("ReaderStatistics");
                Assert.Equal(dev.RfOnTime, st.rfOnTime);
                Assert.Equal(dev.NoiseFloor, st.noiseFloor);
                Assert.Equal(dev.NoiseFloorTxOn, st.noiseFloorTxOn);
                Assert.Equal("01.00.00.00", rd.ParamGet("BootloaderVersion"));
                Assert.Equal("2024/01/01", rd.ParamGet("SoftwareTimestamp"));
                Assert.Equal(string.Join(".", dev.BoardVersion), rd.ParamGet("MainboardSoftwareVersion"));
                Assert.Equal(dev.ChipName, rd.ParamGet("ChipInformation"));
                rd.ParamSet("FwBaudRate2", 230400);
                Assert.Equal(230400, dev.ModuleBaud);

                // RF tests
                rd.ParamSet("setOperatingFrequency", (uint)915750);
                rd.ParamSet("turnPRBSOn", (ushort)200);
                Assert.Equal((915750u, (byte)2, (ushort)200), (dev.CwFrequency, dev.RfTest, dev.PrbsTime));
                rd.ParamSet("transmitCWSignal", 1);
                Assert.Equal(1, dev.RfTest);
                rd.ParamSet("transmitCWSignal", 0);
                Assert.Equal(0, dev.RfTest);
                // The slr variant carries the antenna, power and frequency in one call, and its
                // frequency goes into FixedFrequency.
                rd.ParamSet("slr_transmitCWSignal", new CWTransmitOption { offon = 1, antid = 2, power = 2700, frequency = 921250 });
                Assert.Equal((2u, 2700u, 921250u, (byte)1), (dev.CwAnt, dev.CwPower, dev.FixedFrequency, dev.RfTest));
                rd.ParamSet("FixedFrequency", 922750);
                Assert.Equal(922750u, dev.FixedFrequency);
                rd.ParamSet("AntPowerVswr", new VswrQueryParam { AntId = 2, Power = 2000, Frequencies = new[] { 915250, 920250 }, Rg = Region.NA });
                // Both frequencies report the same value because the device keeps one VSWR per
                // antenna.
                Assert.Equal(new Dictionary<int, int> { { 915250, dev.AntVswr[2] }, { 920250, dev.AntVswr[2] } }, rd.ParamGet("AntPowerVswr"));

                // vendor-envelope settings
                Trip("IsAntennaSequenceEnabled", true, () => dev.AntSequence);
                Trip("Boost", true, () => dev.Boost);
                Trip("OPENType", 2, () => (int)dev.OpenType);
                rd.ParamSet("ForeignMaxPower", (ushort)2800);
                // ParamGet returns four bytes while the device holds three, so this key is checked
                // by hand rather than through Trip.
                Assert.Equal(new byte[] { 0xAA, 0x0A, 0xF0, 0x00 }, rd.ParamGet("ForeignMaxPower"));
                Assert.Equal(new byte[] { 0xAA, 0x0A, 0xF0 }, dev.ForeignMaxPower);
                rd.ParamSet("RssiSingulation", new TagRssiFilter { enabled = 1, value = -55 });
                TagRssiFilter rf = (TagRssiFilter)rd.ParamGet("RssiSingulation");
                Assert.Equal((1, -55, (byte)1, (sbyte)-55), (rf.enabled, rf.value, dev.RssiFilterOn, dev.RssiFilter));
                Gen2TagFilter[] filters = { new Gen2TagFilter(dev.Tags[0].EpcBytes, MemBank.EPC, 32, false), new Gen2TagFilter(8, new byte[] { 0xE2 }, MemBank.TID, 0, true) };
                rd.ParamSet("MultiTagFilters", filters);
                // Each filter becomes a device entry of bank, bit address and bit length: the
                // 96-bit EPC at bit 32 in bank 1, and the 8-bit TID filter at bit 0 in bank 2.
                Assert.Equal(new[] { (1, 32u, 96), (2, 0u, 8) }, dev.MultiFilters.Select(f => (f.Bank, f.BitAddr, f.BitLen)));
                Assert.Equal(dev.Tags[0].EpcBytes, dev.MultiFilters[0].Data);
                rd.ParamSet("Sm7TagSeOpen", 1);
                Assert.Equal(1, dev.SeMode);
                byte[] safety = (byte[])rd.ParamGet("Sm7TagSafetyParameters");
                // The safety parameters sit inside a longer reply; the device's bytes occupy the
                // slice from offset 19 to two bytes before the end.
                Assert.Equal(dev.Sm7Safety, safety[19..^2]);
                // 300 bytes counting 0..255 and then 0..43 once the byte cast wraps, so the data
                // is longer than 256 bytes.
                byte[] secret = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
                Trip("EncryptData", secret, () => dev.Encrypted.ToArray());

                // harmless mistakes: a key nobody registered, a value of the wrong type
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.ParamGet("NoSuchKey"));
                Assert.Equal((int)Reader_ErrCode.INVALID_READER_PARAMKEY, e.ErrCode);
                // A string where an int is expected fails with INVALID_READER_PARAMETER and is not
                // parsed.
                e = Assert.ThrowsAny<ModuleException>(() => rd.ParamSet("ReadTxPower", "2500"));
                Assert.Equal((int)Reader_ErrCode.INVALID_READER_PARAMETER, e.ErrCode);
                rd.Disconnect();
            }
        }
    }
}
