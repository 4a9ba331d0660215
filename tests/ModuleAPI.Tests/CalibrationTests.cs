/*
 * Exercises the reader's calibration calls against the simulated device. The temperature and LED
 * reads reach one tag through an EPC filter on the operation antenna, and ex10init's model values
 * are checked in the device's OEM table.
 */
using System;
using LanmeBex;
using LanmeBex.Gen2;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Region = LanmeBex.Region;

namespace ModuleAPI.Tests
{
    public class CalibrationTests
    {
        [Fact]
        public void ReadTagTempertureReturnsTheSensorWordsOfTheFilteredTag()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.70");
                // Gives tag 1 known USER words 8 and 9, the two words the read below asks for.
                dev.Tags[1].User[8] = 0x0A51;
                dev.Tags[1].User[9] = 0x7F02;
                Reader rd = Reader.Create("127.0.0.70", Region.NA, 2);
                // The device answers only with a tag on the operation antenna, so this must be the
                // filtered tag's antenna.
                rd.ParamSet("TagopAntenna", 2);

                // The filter matches the tag's EPC from bit 32 of the EPC bank, where the EPC
                // starts after the CRC and PC words.
                R2000_calibration.Tagtemperture_DATA t = rd.ReadTagTemperture(
                    new Gen2TagFilter(dev.Tags[1].EpcBytes, MemBank.EPC, 32, false), MemBank.USER, 8, 2, 1000, 20, 20, 0);
                Assert.Equal(dev.Tags[1].EpcBytes, t.EPC);
                Assert.Equal(new ushort[] { 0x0A51, 0x7F02 }, t.Data);

                Gen2TagFilter none = new Gen2TagFilter(Convert.FromHexString("E200000000000000000000FF"), MemBank.EPC, 32, false);
                // A filter that matches no tag makes the device answer NO_TAGS_FOUND, which
                // surfaces as FAULT_NO_TAGS_FOUND.
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.ReadTagTemperture(none, MemBank.USER, 8, 2, 1000, 20, 20, 0));
                Assert.Equal((int)Reader_ErrCode.FAULT_NO_TAGS_FOUND, e.ErrCode);
                rd.Disconnect();
            }
        }

        [Fact]
        public void ReadTagLEDAnswersForTheFilteredTag()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.71");
                Reader rd = Reader.Create("127.0.0.71", Region.NA, 2);
                rd.ParamSet("TagopAntenna", 1);

                R2000_calibration.TagLED_DATA led = rd.ReadTagLED(new Gen2TagFilter(dev.Tags[2].EpcBytes, MemBank.EPC, 32, false), 500, 0);
                Assert.Equal(dev.Tags[2].EpcBytes, led.EPC);
                rd.Disconnect();
            }
        }

        [Fact]
        public void Ex10initWritesTheModelsOemValues()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.72");
                Reader rd = Reader.Create("127.0.0.72", Region.NA, 2);

                rd.ex10init(new Reader.ex10Model { HarderVer03 = "0102", HarderVer05 = "0A0B0C", MaxPower = 3300, MinPower = 500 });
                // The hex version strings become numbers: "0102" is stored as 0x0102 and "0A0B0C"
                // as 0x0A0B0C.
                Assert.Equal(0x0102, dev.Oem[0x01]);
                Assert.Equal(0x0A0B0C, dev.Oem[0x60]);
                // Max and min power are packed into one value with max in the high 16 bits: 3300
                // << 16 | 500 = 0x0CE401F4.
                Assert.Equal((3300 << 16) | 500, dev.Oem[0x61]);
                rd.Disconnect();
            }
        }
    }
}
