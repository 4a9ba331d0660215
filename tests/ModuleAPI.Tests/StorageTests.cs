/*
 * Tests that the reader API's storage features reach the Device's backing state and read back
 * intact: raw user data in flash, saved reader configuration, module-saved settings, and the
 * custom parameter block written by address. Each test starts a Device on its own loopback
 * address, opens a Reader on it, and then checks two things. The first is the Device's exposed
 * arrays and dictionaries after each ParamSet or save call. The second is that reading back
 * through the API returns the same values. Disconnecting and creating a new Reader on the same
 * address shows which settings outlive a connection.
 */
using System.Linq;
using LanmeBex;
using LanmeBex.Gen2;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Region = LanmeBex.Region;

namespace ModuleAPI.Tests
{
    public class StorageTests
    {
        [Fact]
        public void DataSavedOnTheReaderReadsBackAndErases()
        {
            // Device is disposed at the end of the using block, which ends the session even when
            // an assertion throws partway through.
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.50");
                // The Reader can only connect after Start has bound the Device to the same
                // address.
                Reader rd = Reader.Create("127.0.0.50", Region.NA, 2);
                byte[] data = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 };
                rd.SaveDataToReader(0x10, data);
                // Six bytes saved at offset 0x10 land at flash bank 3, indices 0x10 up to but not
                // including 0x16.
                Assert.Equal(data, dev.Flash[3][0x10..0x16]);
                Assert.Equal(data, rd.ReadDataOnReader(0x10, 6));
                // A 255-byte read from offset 0 must match the first 255 bytes of the same bank,
                // so reads are not limited to regions that were written.
                Assert.Equal(dev.Flash[3][..255], rd.ReadDataOnReader(0, 255));

                rd.EraseDataOnReader();
                // Erasing sets every byte of bank 3 to 0xFF, and a later read of previously saved
                // bytes returns 0xFF as well.
                Assert.All(dev.Flash[3], b => Assert.Equal(0xFF, b));
                Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, rd.ReadDataOnReader(0x10, 4));
                rd.Disconnect();
            }
        }

        [Fact]
        public void SavedConfigurationIsRestoredOnANewConnection()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.51");
                Reader rd = Reader.Create("127.0.0.51", Region.NA, 2);
                rd.ParamSet("ReadTxPower", 2500);
                rd.ParamSet("Region", Region.PRC);
                rd.ParamSet("Gen2Session", Session.Session1);
                rd.ParamSet("SaveConfiguration", new ReaderConfiguration { ReaderConfCode = ReaderConfiguration.SaveConfCode.SaveConf_Save });
                // The SaveConf_Save request leaves 0x01 in byte 2 of the first config bank, which
                // is the Device's record that a configuration is stored.
                Assert.Equal(0x01, dev.ConfigBanks[0][2]);
                rd.Disconnect();

                // The Device's live settings are overwritten directly, without going through the
                // reader, so the later asserts can only pass if the saved values are applied again
                // on the next connection.
                dev.ReadPower = 3000;
                dev.RegionSetting = new byte[] { 0x01 };
                dev.Gen2Setting[0x00] = new byte[] { 0x00 };
                rd = Reader.Create("127.0.0.51", Region.NA, 2);
                // Reading InternalSaveConfiguration on the new connection is what applies the
                // stored power, region and session to the Device. The saved PRC region reads back
                // as byte 0x06 and Session1 as byte 0x01.
                rd.ParamGet("InternalSaveConfiguration");
                Assert.Equal(2500, dev.ReadPower);
                Assert.Equal(0x06, dev.RegionSetting[0]);
                Assert.Equal(new byte[] { 0x01 }, dev.Gen2Setting[0x00]);

                rd.ParamSet("SaveConfiguration", new ReaderConfiguration { ReaderConfCode = ReaderConfiguration.SaveConfCode.SaveConf_Erase });
                // Erasing the saved configuration leaves the first three config bytes at 0x00,
                // 0x03, 0x01. The store byte set at save time goes back to 0x00.
                Assert.Equal(new byte[] { 0x00, 0x03, 0x01 }, dev.ConfigBanks[0][..3]);

                // Casting 9 to SaveConfCode produces a code that is none of the enum's named
                // values, and the reader rejects it with Invalid_func_param.
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.ParamSet("SaveConfiguration",
                    new ReaderConfiguration { ReaderConfCode = (ReaderConfiguration.SaveConfCode)9 }));
                Assert.Equal((int)Reader_ErrCode.Invalid_func_param, e.ErrCode);
                rd.Disconnect();
            }
        }

        [Fact]
        public void ModuleSaveSettingsRoundTrip()
        {
            using (Device dev = new Device { Model = 0x33 })
            {
                dev.Start("127.0.0.52");
                Reader rd = Reader.Create("127.0.0.52", Region.NA, 2);
                // Each name here is appended to "ModuleSave_ReaderConfig_" and set to its position
                // plus one (1 to 7), so a mix-up between keys shows up as a wrong number in the
                // check below.
                string[] conf = { "Antenna_Identifier", "Check_Antenna_Connection", "GPIO_Antenna_Switch", "Maximum_EPC_Length",
                    "Record_highest_RSSI", "TagData_Identifier", "Transmit_Mode" };
                rd.ParamSet("ModuleSave_AutoApp", true);
                rd.ParamSet("ModuleSave_Baudrate", 230400);
                // Three values per antenna for the two antennas opened by Reader.Create, so six
                // ushorts in total.
                rd.ParamSet("ModuleSave_Ant_Power_Time", new ushort[] { 3000, 2800, 100, 2500, 2400, 200 });
                rd.ParamSet("ModuleSave_Ant_port", new[] { 1, 2 });
                rd.ParamSet("ModuleSave_Region", Region.EU);
                rd.ParamSet("ModuleSave_Frenqency", new[] { 920125, 920625, 921125 });
                rd.ParamSet("ModuleSave_Frenqency_time", 200);
                rd.ParamSet("ModuleSave_ProtocolConfig_Gen2_M", (int)Gen2Modes.Rf_mode_12);
                rd.ParamSet("ModuleSave_ProtocolConfig_Gen2_Q", 4);
                rd.ParamSet("ModuleSave_ProtocolConfig_Gen2_Session", Session.Session2);
                rd.ParamSet("ModuleSave_ProtocolConfig_Gen2_Target", Target.B);
                rd.ParamSet("ModuleSave_ProtocolConfig_Current_Protocol", LanmeBex.TagProtocol.GEN2);
                for (int i = 0; i < conf.Length; i++)
                    rd.ParamSet("ModuleSave_ReaderConfig_" + conf[i], i + 1);

                Assert.True((bool)rd.ParamGet("ModuleSave_AutoApp"));
                Assert.Equal(230400, rd.ParamGet("ModuleSave_Baudrate"));
                // From index 4, the value read back repeats each antenna as its number followed by
                // its three values. For example, antenna 1 reads back as 1, 3000, 2800, 100.
                Assert.Equal(new ushort[] { 1, 3000, 2800, 100, 2, 2500, 2400, 200 }, ((ushort[])rd.ParamGet("ModuleSave_Ant_Power_Time"))[4..]);
                // For ports {1, 2}, the Device's "91 02" record holds 1, 1, 2, 2 from byte 4
                // onward.
                Assert.Equal(new byte[] { 1, 1, 2, 2 }, dev.ModuleSaved["91 02"][4..]);
                Assert.Equal(Region.EU, rd.ParamGet("ModuleSave_Region"));
                Assert.Equal(new uint[] { 920125, 920625, 921125 }, (uint[])rd.ParamGet("ModuleSave_Frenqency"));
                Assert.Equal(200, rd.ParamGet("ModuleSave_Frenqency_time"));
                Assert.Equal((int)Gen2Modes.Rf_mode_12, rd.ParamGet("ModuleSave_ProtocolConfig_Gen2_M"));
                Assert.Equal(4, rd.ParamGet("ModuleSave_ProtocolConfig_Gen2_Q"));
                Assert.Equal(Session.Session2, rd.ParamGet("ModuleSave_ProtocolConfig_Gen2_Session"));
                Assert.Equal(Target.B, rd.ParamGet("ModuleSave_ProtocolConfig_Gen2_Target"));
                Assert.Equal(LanmeBex.TagProtocol.GEN2, rd.ParamGet("ModuleSave_ProtocolConfig_Current_Protocol"));
                // Reads every ReaderConfig key in array order and expects exactly 1..7, which
                // confirms each key kept its own value.
                Assert.Equal(Enumerable.Range(1, conf.Length), conf.Select(c => (int)rd.ParamGet("ModuleSave_ReaderConfig_" + c)));

                rd.ParamSet("ModuleSave_ProtocolConfig_Gen2_M", (int)Gen2Modes.mode_120);
                // A Q of -1 is accepted and comes back as -1 after reconnecting.
                rd.ParamSet("ModuleSave_ProtocolConfig_Gen2_Q", -1);
                rd.Disconnect();
                // A fresh connection must still report the saved region, mode and Q, so these
                // settings live on the module and not in the Reader object.
                rd = Reader.Create("127.0.0.52", Region.NA, 2);
                Assert.Equal(Region.EU, rd.ParamGet("ModuleSave_Region"));
                Assert.Equal((int)Gen2Modes.mode_120, rd.ParamGet("ModuleSave_ProtocolConfig_Gen2_M"));
                Assert.Equal(-1, rd.ParamGet("ModuleSave_ProtocolConfig_Gen2_Q"));

                rd.ParamSet("ModuleSave_Boost", true);
                // Both the API read and the Device's Boost flag must be true.
                Assert.True((bool)rd.ParamGet("ModuleSave_Boost") && dev.Boost);

                rd.ParamSet("ModuleSave_ReaderConfig_default", true);
                rd.ParamSet("ModuleSave_ProtocolConfig_default", true);
                // After the two default requests, both reads return 0x5A, and the only record left
                // for "97" is the single byte 0x02.
                Assert.Equal(0x5A, rd.ParamGet("ModuleSave_ReaderConfig_Transmit_Mode"));
                Assert.Equal(0x5A, rd.ParamGet("ModuleSave_ProtocolConfig_Gen2_Q"));
                Assert.Equal(new byte[] { 0x02 }, dev.ModuleSaved["97"]);
                rd.ParamSet("ModuleSave_default", true);
                // ModuleSave_default empties every saved record in the Device.
                Assert.Empty(dev.ModuleSaved);
                rd.ParamSet("ModuleSave_readytoupdate", true);
                Assert.True(dev.ReadyToUpdate);

                // Two values cannot cover two antennas at three values each, so the Device rejects
                // the request with bt_verify_params_err.
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.ParamSet("ModuleSave_Ant_Power_Time", new ushort[] { 3000, 2800 }));
                Assert.Equal((int)Reader_ErrCode.bt_verify_params_err, e.ErrCode);
                rd.Disconnect();
            }
            // a module outside the SIM family (SLR1100) takes its four antennas' powers in the order 1, 3, 2, 4
            using (Device dev = new Device { Model = 0xA0, Ports = 1 })
            {
                dev.Start("127.0.0.54");
                Reader rd = Reader.Create("127.0.0.54", Region.NA, 4);
                rd.ParamSet("ModuleSave_Ant_Power_Time", new ushort[] { 3000, 2800, 100, 2900, 2700, 100, 2800, 2600, 100, 2700, 2500, 100 });
                // The "91 04" record uses 7 bytes per antenna, so bytes 4, 11, 18 and 25 hold the
                // antenna numbers of the four entries.
                Assert.Equal(new byte[] { 1, 3, 2, 4 }, new[] { 4, 11, 18, 25 }.Select(i => dev.ModuleSaved["91 04"][i]));
                rd.Disconnect();
            }
        }

        [Fact]
        public void A7CustomParamsSetThenGet()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.53");
                // These settings are written and read with the static SetA7CustomParams and
                // GetA7CustomParams calls by address, without creating a Reader.
                Reader.A7CustomParams p = new Reader.A7CustomParams();
                p.IPInfo = ReaderIPInfo.Create("192.168.1.100", "255.255.255.0", "192.168.1.1", 0);
                p.IPInfo.MACADDR = new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 };
                p.Pwrs = new[] { new AntPower(1, 3000, 2900), new AntPower(2, 2800, 2700), new AntPower(3, 2600, 2500), new AntPower(4, 2400, 2300) };
                p.Gen2Session = Session.Session1;
                p.IsChkAnt = true;
                p.ReadDur = 500;
                p.ReadInterval = 1000;
                p.InitGpoState = 0x03;
                p.GpiTrigger = 0x01;
                p.InvAnts = new[] { 1, 3 };
                p.Rg = Region.EU3;
                p.HopTab = new uint[] { 865700, 866300 };
                p.UDParams = new[]
                {
                    new Reader.UserDefinedParam { Name = "site", PType = Reader.UserDefinedParam.ParamType.ParamType_String, ValString = "dock 4" },
                    new Reader.UserDefinedParam { Name = "id", PType = Reader.UserDefinedParam.ParamType.ParamType_Num, ValUint = 7 },
                };
                Reader.SetA7CustomParams("127.0.0.53", p);
                // The first 8 bytes of the Device's block are the four IP octets followed by the
                // four subnet octets.
                Assert.Equal(new byte[] { 192, 168, 1, 100, 255, 255, 255, 0 }, dev.A7Block[..8]);

                Reader.A7CustomParams q = Reader.GetA7CustomParams("127.0.0.53");
                Assert.Equal(new[] { "192.168.1.100", "255.255.255.0", "192.168.1.1" }, new[] { q.IPInfo.IP, q.IPInfo.SUBNET, q.IPInfo.GATEWAY });
                Assert.Equal(p.IPInfo.MACADDR, q.IPInfo.MACADDR);
                Assert.Equal(p.Pwrs, q.Pwrs);
                // The expected values are boxed with their exact types (ushort, uint, byte),
                // because boxed values of different numeric types do not compare equal.
                Assert.Equal(new object[] { Session.Session1, true, (ushort)500, 1000u, (byte)3, (byte)1, Region.EU3 },
                    new object[] { q.Gen2Session, q.IsChkAnt, q.ReadDur, q.ReadInterval, q.InitGpoState, q.GpiTrigger, q.Rg });
                Assert.Equal(p.InvAnts, q.InvAnts);
                Assert.Equal(p.HopTab, q.HopTab);
                // User-defined parameters come back in the order they were set, each with the
                // value field that matches its type.
                Assert.Equal(new[] { "site", "id" }, q.UDParams.Select(u => u.Name));
                Assert.Equal("dock 4", q.UDParams[0].ValString);
                Assert.Equal(7u, q.UDParams[1].ValUint);

                p.Rg = Region.JP;
                // The same block with the region changed to JP is refused with Invalid_parameter.
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => Reader.SetA7CustomParams("127.0.0.53", p));
                Assert.Equal((int)Reader_ErrCode.Invalid_parameter, e.ErrCode);
            }
        }
    }
}
