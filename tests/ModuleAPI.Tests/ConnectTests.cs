/*
 * Checks connection handling against the simulated device: Create detects an ARM7 board with
 * antennas 1 and 2, each closed reader ends its connection on the device, and a four-antenna
 * request is refused.
 */
using System.Threading;
using LanmeBex;
using ModuleLibrary;
using ReaderSim;
using Region = LanmeBex.Region;
using Xunit;

namespace ModuleAPI.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void CreateDetectsAnArm7BoardAndItsAntennas()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.10");
                Reader rd = Reader.Create("127.0.0.10", Region.NA, 2);
                Assert.IsType<ARM7M5eReader>(rd);
                Assert.Equal(Reader.MaindBoard_Type.MAINBOARD_ARM7, rd.HwDetails.board);
                Assert.Equal(new[] { 1, 2 }, (int[])rd.ParamGet("AntennaPorts"));
                rd.Disconnect();
                Assert.True(SpinWait.SpinUntil(() => dev.Connections == 0, 2000));

                // Disposing the reader closes its connection, as the wait for zero connections
                // after the using block shows.
                using (Reader one = Reader.Create("127.0.0.10", Region.NA, 1))
                    Assert.True(SpinWait.SpinUntil(() => dev.Connections == 1, 2000));
                Assert.True(SpinWait.SpinUntil(() => dev.Connections == 0, 2000));

                // A four-antenna Create throws Invalid_func_param, so there is no reader to
                // disconnect.
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => Reader.Create("127.0.0.10", Region.NA, 4));
                Assert.Equal((int)Reader_ErrCode.Invalid_func_param, e.ErrCode);
            }
        }
    }
}
