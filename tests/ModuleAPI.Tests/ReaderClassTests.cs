/*
 * Checks which Reader subclass Reader.Create returns for each way of naming the target: a TCP
 * address, a serial path, or an explicit reader or serial type. Each reader is then shown to read
 * tags, drive pins or pass raw frames. For the serial cases SerialLink opens a pseudo-terminal
 * through libc, links it under a temporary directory and relays bytes between it and the ReaderSim
 * Device's TCP port on two background threads running Pump. VersionQuery is sent raw to several
 * readers, and byte 9 of each reply is compared with the model byte set on the device just before.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using LanmeBex;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Region = LanmeBex.Region;

namespace ModuleAPI.Tests
{
    public class ReaderClassTests
    {
        static readonly byte[] VersionQuery = { 0xFF, 0x00, 0x03, 0x1D, 0x0C };

        static string[] Epcs(Device dev, params int[] idx)
        {
            // Hex EPC strings of the device tags at the given indexes, in that order, compared
            // with sorted read results.
            return idx.Select(i => Convert.ToHexString(dev.Tags[i].EpcBytes)).ToArray();
        }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);

        /// <summary>
        /// A pseudo-terminal relayed to the stand-in's TCP port, as socat does, linked as DIR/com5; returns the
        /// SDK's name for it.
        /// </summary>
        static string SerialLink(string ip)
        {
            // Opens the master side of a new pseudo-terminal; grantpt and unlockpt must run before
            // the slave named by ptsname can be opened.
            int fd = posix_openpt(0x102);
            grantpt(fd);
            unlockpt(fd);
            // One lower-cased directory per address; any earlier com5 link is deleted first
            // because CreateSymbolicLink throws if the path exists.
            string dir = Path.Combine(Path.GetTempPath(), "lanmebex-" + ip).ToLower();
            Directory.CreateDirectory(dir);
            File.Delete(dir + "/com5");
            File.CreateSymbolicLink(dir + "/com5", Marshal.PtrToStringAnsi(ptsname(fd)));
            Stream tcp = new TcpClient(ip, 8080).GetStream();
            // Both streams share the master descriptor, but only the read handle owns it; the
            // thread relaying from TCP disposes that handle when the connection ends, which closes
            // the descriptor.
            Stream ptyIn = new FileStream(new SafeFileHandle(fd, true), FileAccess.Read, 0);
            Stream ptyOut = new FileStream(new SafeFileHandle(fd, false), FileAccess.Write, 0);
            new Thread(() => Pump(ptyIn, tcp)) { IsBackground = true }.Start();
            new Thread(() => { Pump(tcp, ptyOut); ptyIn.Dispose(); }) { IsBackground = true }.Start();
            // The SDK's serial name: a $ prefix, the link path, then the baud rate after a colon.
            return "$" + dir + "/com5:115200";
        }

        static void Pump(Stream from, Stream to)
        {
            byte[] buf = new byte[4096];
            try
            {
                // n starts at 1 only to enter the loop; a read of 0 bytes ends it.
                for (int n = 1; n > 0; )
                {
                    // Reads of the master fail while no program has the slave open, so a read
                    // error from a FileStream is retried after 5 ms instead of ending the relay.
                    try { n = from.Read(buf, 0, buf.Length); }
                    catch (IOException) when (from is FileStream) { Thread.Sleep(5); continue; } // no port open
                    to.Write(buf, 0, n);
                }
            }
            catch (Exception) { } // the stand-in closed the connection, or the link was closed
        }

        [Fact]
        public void SerialAdapterGivesNeportReaderThatInventoriesAndDrivesGpio()
        {
            using (Device dev = new Device { Board = "serial" })
            {
                dev.Start("127.0.0.60");
                string link = SerialLink("127.0.0.60");
                // The same checks run once over TCP and once over the serial link.
                foreach (string uri in new[] { "127.0.0.60", link })
                {
                    // Set before connecting, so the next assertion shows that creating the reader
                    // clears outputs 1 and 2.
                    dev.Gpo[1] = true;
                    Reader rd = Reader.Create(uri, Region.NA, 2);
                    Assert.IsType<NeportM5eReader>(rd);
                    Assert.Equal(Reader.MaindBoard_Type.MAINBOARD_SERIAL, rd.HwDetails.board);
                    Assert.False(dev.Gpo[1] || dev.Gpo[2]);

                    rd.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
                    Assert.Equal(Epcs(dev, 0, 1, 2), rd.Read(500).Select(t => t.EPCString).OrderBy(e => e));

                    dev.Gpi = 0x05;
                    Assert.True(rd.GPIGet(1));
                    Assert.False(rd.GPIGet(2));
                    Assert.Equal(new[] { true, false, true, false }, rd.GPIGet().Select(g => g.State));
                    rd.GPOSet(1, true);
                    rd.GPOSet(3, true);
                    Assert.True(dev.Gpo[1] && dev.Gpo[3] && !dev.Gpo[2]);
                    rd.Disconnect();
                }
                // Created with only a serial type, the serial link gives an M6eReader.
                Reader m6 = Reader.Create(link, 2);
                Assert.IsType<M6eReader>(m6);
                dev.Model = 0x42;
                Assert.Equal(dev.Model, m6.SendandRev(VersionQuery, 1000)[5 + 4]);
                m6.Disconnect();
            }
        }

        [Fact]
        public void Arm7ReadersByTypeTakeTheirAntennasFromTheModule()
        {
            // no module code: ports 1..the module's antenna count; SLR1100 (A0 00): four antennas switched by GPO
            foreach (var (type, model, ports, ip) in new[] { (ReaderType.MT_A7_TWOANTS, 0, 2, "127.0.0.64"), (ReaderType.MT_A7_FOURANTS, 0xA0, 1, "127.0.0.65") })
                using (Device dev = new Device { Model = (byte)model, Ports = ports })
                {
                    dev.Start(ip);
                    Reader rd = Reader.Create(ip, Region.NA, type);
                    Assert.IsType<ARM7M5eReader>(rd);
                    int[] ants = (int[])rd.ParamGet("AntennaPorts");
                    // MT_A7_FOURANTS reports four antennas although its device has one port, while
                    // MT_A7_TWOANTS reports two.
                    Assert.Equal(type == ReaderType.MT_A7_TWOANTS ? 2 : 4, ants.Length);
                    rd.ParamSet("ReadPlan", new SimpleReadPlan(ants));
                    Assert.Equal(Epcs(dev, 0, 1, 2), rd.Read(500).Select(t => t.EPCString).OrderBy(e => e));
                    rd.Disconnect();
                }
        }

        [Fact]
        public void M6eReaderByTypeInventoriesAndReadsSingleTags()
        {
            using (Device dev = new Device { Ports = 4 })
            {
                dev.Start("127.0.0.61");
                Reader rd = Reader.Create("127.0.0.61", Region.NA, ReaderType.M6_A7_FOURANTS);
                Assert.IsType<M6eReader>(rd);
                Assert.Equal(new[] { 1, 2, 3, 4 }, (int[])rd.ParamGet("AntennaPorts"));

                rd.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2, 3, 4 }));
                Assert.Equal(Epcs(dev, 0, 1, 2), rd.Read(500).Select(t => t.EPCString).OrderBy(e => e));

                // ReadSingle returns one tag, and killing tags changes which one: tag 0 first,
                // then tag 2, then none.
                TagReadData one = rd.ReadSingle(500);
                Assert.Equal(Epcs(dev, 0), new[] { one.EPCString });
                Assert.Equal(dev.Tags[0].Epc[1], one.PC);
                dev.Tags[0].Killed = true;
                Assert.Equal(Epcs(dev, 2), new[] { rd.ReadSingle(500).EPCString });
                dev.Tags[2].Killed = true;
                Assert.Null(rd.ReadSingle(500));
                rd.Disconnect();

                // A7_CUSTOM is refused with err_unknown_rdr_type.
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => Reader.Create("127.0.0.61", Region.NA, ReaderType.A7_CUSTOM));
                Assert.Equal((int)Reader_ErrCode.err_unknown_rdr_type, e.ErrCode);
            }
        }

        [Fact]
        public void ExplicitTypeSetsAntennaPowersAndPassesFramesThrough()
        {
            using (Device dev = new Device { Board = "serial", MaxPower = 3300 })
            {
                dev.Start("127.0.0.62");
                // The explicit type MT_TWOANTS sets both values of antennas 1 and 2 to 2200, below
                // the device's 3300 maximum.
                Reader rd = Reader.Create("127.0.0.62", Region.NA, ReaderType.MT_TWOANTS);
                Assert.IsType<NeportM5eReader>(rd);
                Assert.Equal(new[] { 1, 2 }, dev.AntPower.Keys.OrderBy(a => a));
                Assert.All(dev.AntPower.Values, p => Assert.Equal(new ushort[] { 2200, 2200 }, p));

                dev.Model = 0x33;
                byte[] rsp = rd.SendandRev(VersionQuery, 1000);
                // rsp[2] is the command byte 03 echoed from the query.
                Assert.Equal(0x03, rsp[2]);
                Assert.Equal(dev.Model, rsp[5 + 4]);
                rd.Disconnect();
            }
        }

        [Fact]
        public void MaintenanceHandleSpeaksToTheModuleWithoutParameters()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.63");
                // Serial type 2 gives an M6eReader, and 0 and 6 give a NeportM5eReader.
                foreach (int serialtype in new[] { 0, 6, 2 })
                {
                    Reader rd = Reader.Create("127.0.0.63", serialtype);
                    Assert.IsType(serialtype == 2 ? typeof(M6eReader) : typeof(NeportM5eReader), rd);
                    dev.Model = (byte)(0x40 + serialtype);
                    Assert.Equal(dev.Model, rd.SendandRev(VersionQuery, 1000)[5 + 4]);
                    // A handle created without a region rejects parameter keys with
                    // INVALID_READER_PARAMKEY, while raw frames still work.
                    ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.ParamGet("RfPowerMax"));
                    Assert.Equal((int)Reader_ErrCode.INVALID_READER_PARAMKEY, e.ErrCode);
                    rd.Disconnect();
                }
            }
        }
    }
}
