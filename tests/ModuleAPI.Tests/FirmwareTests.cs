/*
 * Exercises the firmware, bootloader and board EEPROM paths of the SDK against a ReaderSim Device
 * started on its own loopback address in each test. The checks cover the bytes that land in the
 * device's flash sectors, the versions reported afterwards and the progress callback. Each test
 * builds its input file in a temporary directory with File_, from byte arrays made by Image, BE32
 * and the BoardHeader prefix, then hands the path to the SDK. xUnit makes a new class instance for
 * every test, so the directory and the progress list start empty each time, and Dispose removes
 * the directory with everything written into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanmeBex;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Region = LanmeBex.Region;

namespace ModuleAPI.Tests
{
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// Created when the instance is constructed, so each test gets a fresh directory; Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("fw").FullName;
        /// <summary>
        /// Collects every value the progress callbacks report; the tests check only that the last
        /// one is 1.0.
        /// </summary>
        private readonly List<float> progress = new List<float>();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Concatenates the parts in order into one file in dir, overwriting any earlier file of
        /// that name, and returns its full path; the bootloader test relies on rewriting a file
        /// this way.
        /// </summary>
        private string File_(string name, params byte[][] parts)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, parts.SelectMany(p => p).ToArray());
            return path;
        }

        /// <summary>An image of n bytes whose first four are its version.</summary>
        private static byte[] Image(int n, params byte[] version)
        {
            // The version bytes are followed by n - 4 filler bytes (i * 7) cast to byte, so with
            // four version bytes Image(300, 2, 5, 0, 7) is 300 bytes starting 02 05 00 07; the
            // filler runs 0, 7, 14, ... and wraps at i = 37, where 259 becomes 3.
            return version.Concat(Enumerable.Range(0, n - 4).Select(i => (byte)(i * 7))).ToArray();
        }

        private static byte[] BE32(int v)
        {
            // Big-endian 32-bit encoding, used for the length fields of the file layouts below:
            // BE32(300) gives 00 00 01 2C.
            return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>
        /// Prefix placed before board images and bootloader helper files; the end of the bootloader
        /// test shows that a helper file without it makes BootloaderLoad fail.
        /// </summary>
        private static readonly byte[] BoardHeader = { 0xFD, 0x19, 0x78, 0x01, 0x26 };

        [Fact]
        public void FirmwareLoadFlashesTheModuleAndItReportsTheNewVersion()
        {
            using (Device dev = new Device { Board = "serial" })
            {
                dev.Start("127.0.0.73");
                byte[] image = Image(300, 0x02, 0x05, 0x00, 0x07);
                Reader rd = Reader.Create("127.0.0.73", Region.NA, 2);
                rd.FirmwareLoad(File_("module.bin", image), p => progress.Add(p));
                // Only the first image.Length bytes of flash sector 2 are compared, because the
                // sector array can be longer than the image.
                Assert.Equal(image, dev.Flash[2][..image.Length]);
                Assert.False(dev.InBootloader);
                // progress.Last() throws if no callback ever fired, so this also checks that
                // progress was reported at all.
                Assert.Equal(1.0f, progress.Last());

                // After flashing, the device runs its application again; these two keys move it
                // into the bootloader and back out to the application.
                rd.ParamSet("StartBootloader", "");
                Assert.True(dev.InBootloader);
                rd.ParamSet("StartAPPFirmware", "");
                Assert.False(dev.InBootloader);
                rd.Disconnect();

                // A fresh connection reads the version from the flashed image, whose first four
                // bytes 02 05 00 07 print as 02.05.00.07.
                rd = Reader.Create("127.0.0.73", Region.NA, 2);
                Assert.Equal("02.05.00.07", rd.ParamGet("SoftwareVersion"));
                rd.Disconnect();
            }
        }

        [Fact]
        public void FirmwareLoadExLoadsABoardImageAndBootsIt()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.74");
                byte[] image = Image(500, 0x03, 0x01, 0x00, 0x02);
                // FirmwareLoadEx is static and takes only the address; the file is BoardHeader
                // followed by the image, and the assertion shows that only the image, without the
                // five header bytes, ends up in sector 2.
                Reader.FirmwareLoadEx("127.0.0.74", File_("board.bin", BoardHeader, image), p => progress.Add(p));
                Assert.Equal(image, dev.Flash[2][..image.Length]);
                Assert.False(dev.InBootloader);
                Assert.Equal(1.0f, progress.Last());
                Assert.Equal("03.01.00.02", Reader.GetSoftVersion("127.0.0.74"));

                Reader rd = Reader.Create("127.0.0.74", Region.NA, 2);
                image = Image(400, 0x03, 0x02, 0x00, 0x00);
                // An instance load with a null callback; StartAPPFirmware is sent before the
                // version is checked, and the inventory that follows shows the reader still reads.
                rd.FirmwareLoad(File_("board2.bin", BoardHeader, image), null);
                Assert.Equal(image, dev.Flash[2][..image.Length]);
                rd.ParamSet("StartAPPFirmware", "");
                Assert.Equal("03.02.00.00", Reader.GetSoftVersion("127.0.0.74"));
                rd.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
                Assert.Equal(3, rd.Read(500).Length);
                rd.Disconnect();
            }
        }

        [Fact]
        public void MoteFirmwareLoadExLoadsTheImageAndUploadsTheChipData()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.75");
                byte[] image = Image(260, 0x04, 0x00, 0x00, 0x01);
                byte[] chip = Enumerable.Range(0, 500).Select(i => (byte)(i * 3)).ToArray();
                // File layout: the ten ASCII marker bytes, 22 zero bytes, the image length and
                // chip-data length as BE32, 8 zero bytes, then the image and the chip data, so the
                // lengths sit at offsets 32 and 36 and the image starts at offset 48.
                string file = File_("module.mote", System.Text.Encoding.ASCII.GetBytes("Moduletech"), new byte[2 + 4 + 4 + 8 + 4],
                    BE32(image.Length), BE32(chip.Length), new byte[8], image, chip);
                Reader.MoteFirmwareLoadEx("127.0.0.75", file, p => progress.Add(p));
                Assert.Equal(image, dev.Flash[2][..image.Length]);
                Assert.Equal(new byte[] { 0x04, 0x00, 0x00, 0x01 }, dev.FirmwareVersion);
                Assert.Equal(chip, dev.ChipData);
                // The device counts three uploads for the 500 bytes of chip data.
                Assert.Equal(3, dev.ChipChunks);
                Assert.Equal(1.0f, progress.Last());

                // with no progress callback
                image = Image(260, 0x04, 0x00, 0x00, 0x02);
                // Same layout with a new version; a null callback must not fail, and the same chip
                // data is uploaded again.
                Reader.MoteFirmwareLoadEx("127.0.0.75", File_("module2.mote", System.Text.Encoding.ASCII.GetBytes("Moduletech"),
                    new byte[2 + 4 + 4 + 8 + 4], BE32(image.Length), BE32(chip.Length), new byte[8], image, chip), null);
                Assert.Equal(image, dev.Flash[2][..image.Length]);
                Assert.Equal(chip, dev.ChipData);
            }
        }

        [Fact]
        public void FirmwareLoadExOnAnIntegratedBoardGoesThroughIntegratedReader()
        {
            // With Integrated set, the device presents an integrated board; the file here is the
            // bare image, with no BoardHeader.
            using (Device dev = new Device { Integrated = true })
            {
                dev.Start("127.0.0.76");
                byte[] image = Image(132, 0x05, 0x00, 0x01, 0x00);
                Reader.FirmwareLoadEx("127.0.0.76", File_("module.bin", image), p => progress.Add(p));
                Assert.Equal(image, dev.Flash[2][..image.Length]);
                Assert.Equal(new byte[] { 0x05, 0x00, 0x01, 0x00 }, dev.FirmwareVersion);
                Assert.Equal(1.0f, progress.Last());
            }
        }

        [Fact]
        public void BootloaderLoadWritesTheBootloaderThroughItsHelperImages()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.77");
                byte[] boot = Image(300, 0x09, 0x00, 0x00, 0x01);
                byte[] wbt = Image(250, 0x01, 0x00, 0x00, 0x00);
                // Helper images are written under fixed names in the same directory as boot.maf;
                // the assertions show the bootloader lands in sector 1 and the wbt image in sector
                // 2.
                File_("m5e_cbt_1.0.0.0.maf", BoardHeader, Image(100, 0x0C, 0x0B, 0x00, 0x00));
                File_("m5e_wbt_1.0.0.0.maf", BoardHeader, wbt);
                Reader.BootloaderLoad("127.0.0.77", File_("boot.maf", BoardHeader, boot), p => progress.Add(p));
                Assert.Equal(boot, dev.Flash[1][..boot.Length]);
                Assert.Equal(wbt, dev.Flash[2][..wbt.Length]);
                Assert.False(dev.InBootloader);
                Assert.Equal(1.0f, progress.Last());

                // Rewriting the cbt helper without BoardHeader makes the same call fail with
                // FAULT_MSG_INVALID_PARAMETER_VALUE.
                File_("m5e_cbt_1.0.0.0.maf", Image(100, 0x0C, 0x0B, 0x00, 0x00));
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => Reader.BootloaderLoad("127.0.0.77", Path.Combine(dir, "boot.maf"), null));
                Assert.Equal((int)Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE, e.ErrCode);
            }
        }

        [Fact]
        public void BoardEECommandWritesAndReadsTheBoardEeprom()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.78");
                // Command 0x01 writes: a two-byte address 00 10 followed by the bytes to store,
                // which the device's EEPROM then holds at 0x10..0x12.
                Reader.BoardEECommand("127.0.0.78", 0x01, 1000, new byte[] { 0x00, 0x10, 0xA1, 0xB2, 0xC3 });
                Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3 }, dev.Eeprom[0x10..0x13]);

                Reader rd = Reader.Create("127.0.0.78", Region.NA, 2);
                // Command 0x02 reads: address 00 10 with a count of 3 returns the three bytes
                // written above, while address 03 FF is rejected as an invalid parameter value.
                Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3 }, rd.BoardEECommand(0x02, 1000, new byte[] { 0x00, 0x10, 0x03 }));
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.BoardEECommand(0x02, 1000, new byte[] { 0x03, 0xFF, 0x03 }));
                Assert.Equal((int)Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE, e.ErrCode);
                rd.Disconnect();
            }
            // The same write and read through a serial-board device, then an inventory to check
            // that the reader still reads after EEPROM traffic.
            using (Device dev = new Device { Board = "serial" })
            {
                dev.Start("127.0.0.80");
                Reader rd = Reader.Create("127.0.0.80", Region.NA, 2);
                rd.BoardEECommand(0x01, 1000, new byte[] { 0x00, 0x20, 0x5A });
                Assert.Equal(new byte[] { 0x5A }, rd.BoardEECommand(0x02, 1000, new byte[] { 0x00, 0x20, 0x01 }));
                rd.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
                Assert.Equal(3, rd.Read(500).Length);
                rd.Disconnect();
            }
        }

        [Fact]
        public void ClassicFirmwareLoadFlashesSectorTwoAndRefusesAWrongHeader()
        {
            using (Device dev = new Device { Board = "serial", Model = 0x01 })
            {
                dev.Start("127.0.0.79");
                byte[] image = Image(500, 0x01, 0x03, 0x00, 0x00);
                Reader rd = Reader.Create("127.0.0.79", Region.NA, 2);
                // Classic image file: the ASCII marker, BE32(2) and BE32 of the image length, then
                // the image; it lands in sector 2 and the version reads back from its first four
                // bytes.
                rd.FirmwareLoad(File_("m5e.sim", System.Text.Encoding.ASCII.GetBytes("TM-SPaik"), BE32(2), BE32(image.Length), image), p => progress.Add(p));
                Assert.Equal(image, dev.Flash[2][..image.Length]);
                Assert.Equal("01.03.00.00", rd.ParamGet("SoftwareVersion"));

                // Changing one letter of the marker makes the load fail with
                // FAULT_MSG_INVALID_PARAMETER_VALUE, and sector 2 still holds the earlier image,
                // so nothing was written.
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.FirmwareLoad(File_("bad.sim", System.Text.Encoding.ASCII.GetBytes("TM-XPaik"), BE32(2), BE32(4), image), null));
                Assert.Equal((int)Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE, e.ErrCode);
                Assert.Equal(image, dev.Flash[2][..image.Length]);
                rd.Disconnect();
            }
        }
    }
}
