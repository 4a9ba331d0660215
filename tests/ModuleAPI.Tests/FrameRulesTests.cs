/*
 * Checks pure encodings that need no device: a command frame with its CRC, the CRC computed for a
 * reply, and the mask and action bits built for a Gen2 lock.
 */
using LanmeBex;
using LanmeBex.Gen2;
using ModuleLibrary;
using Xunit;

namespace ModuleAPI.Tests
{
    public class FrameRulesTests
    {
        [Fact]
        public void FramesCarryTheModuleCrc()
        {
            // The single data byte 03 becomes FF 00 03 with the two CRC bytes 1D 0C appended.
            Assert.Equal(new byte[] { 0xFF, 0x00, 0x03, 0x1D, 0x0C }, m5eCommands.buildM5eMessage(new byte[] { 0x03 }));
            byte[] reply = { 0xFF, 0x01, 0x67, 0x00, 0x00, 0x01 };
            Assert.Equal(new byte[] { 0xB4, 0x80 }, M5eReader.R2000Command.calcReturnCRC(reply));
        }

        [Fact]
        public void Gen2LockActionSetsMaskAndActionBits()
        {
            Gen2LockAction act = new Gen2LockAction(new Gen2LockAct[] { Gen2LockAct.USER_PERMALOCK, Gen2LockAct.EPC_UNLOCK });
            // USER_PERMALOCK adds 0x03 to both mask and action, and EPC_UNLOCK adds 0x20 to the
            // mask only, giving mask 0x23 and action 0x03.
            Assert.Equal(0x03 | 0x20, act._mask);
            Assert.Equal(0x03, act._action);
        }
    }
}
