/*
 * Sends raw frames through a connected reader and checks the reply bytes against both trace
 * outputs: the per-reader SerialCommMsgDebuger callback and the static Reader.ProtocolPrinter. The
 * three raw paths share one byte stream, so each reads its reply in full before the next sends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LanmeBex;
using ReaderSim;
using Xunit;
using Region = LanmeBex.Region;

namespace ModuleAPI.Tests
{
    public class RawTests
    {
        [Fact]
        public void RawFramesPassThroughAndAreTraced()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.43");
                Reader rd = Reader.Create("127.0.0.43", Region.NA, 2);
                List<string> trace = new List<string>();
                ConcurrentQueue<string> printed = new ConcurrentQueue<string>();
                rd.ParamSet("SerialCommMsgDebuger", new Reader.SerialCommOutput(m => trace.Add(m)));
                Reader.ProtocolPrinter = m => printed.Enqueue(m);
                byte[] query = { 0xFF, 0x00, 0x03, 0x1D, 0x0C };
                // The version the SDK parses is used to check the raw reply below.
                string bootloader = (string)rd.ParamGet("BootloaderVersion");

                // SendandRev: the whole reply, checked; the version reply carries the bootloader version first
                byte[] reply = rd.SendandRev(query, 1000);
                // The reply starts FF 14 03 00 00, and the next four bytes are the bootloader
                // version, printed as two-digit hex joined by dots.
                Assert.Equal(new byte[] { 0xFF, 0x14, 0x03, 0x00, 0x00 }, reply[..5]);
                Assert.Equal(bootloader, string.Join(".", reply[5..9].Select(b => b.ToString("X2"))));
                Assert.Contains(trace, m => m.Contains("host to reader: FF 00 03 1D 0C"));
                Assert.Contains(trace, m => m.Contains("reader to host: " + BitConverter.ToString(reply).Replace("-", " ")));

                // SendandRev2 returns the first five bytes; ReadBytes takes the rest
                Assert.Equal(reply[..5], rd.SendandRev2(query, 1000));
                byte[] rest = new byte[reply.Length - 5];
                Assert.Equal(rest.Length, rd.ReadBytes(rest, 0, rest.Length));
                Assert.Equal(reply[5..], rest);

                // WriteBytes and ReadBytes alone
                rd.WriteBytes(query, 0, query.Length);
                byte[] again = new byte[reply.Length];
                Assert.Equal(again.Length, rd.ReadBytes(again, 0, again.Length));
                Assert.Equal(reply, again);

                // module commands go to Reader.ProtocolPrinter
                rd.ParamGet("ReadTxPower");
                // ProtocolPrinter is static and shared by every reader, so it is cleared before
                // the assertion and receives no other traffic.
                Reader.ProtocolPrinter = null;
                // This trace has no space after the colon, unlike the debugger trace above.
                Assert.Contains(printed, m => m.Contains("host to reader:FF 01 62 01"));
                rd.Disconnect();
            }
        }
    }
}
