/*
 * Drives the general-purpose inputs and outputs of a ReaderSim Device through the SDK. It covers
 * single and bulk pin reads, output writes sent either to the board or to the module, pin reads
 * while the module streams, and background reading started and stopped by input levels while an
 * output signals tags. dev.Gpi is set as a bitmask and dev.Gpo is read as an array indexed by pin
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanmeBex;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Region = LanmeBex.Region;

namespace ModuleAPI.Tests
{
    public class GpioTests
    {
        [Fact]
        public void GpioGoesThroughTheBoardOrTheModule()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.41");
                Reader rd = Reader.Create("127.0.0.41", Region.NA, 2);
                List<string> trace = new List<string>();
                // Every frame the reader exchanges is logged into trace, so an empty trace below
                // shows that no module frame was sent for those pin operations.
                rd.ParamSet("SerialCommMsgDebuger", new Reader.SerialCommOutput(m => trace.Add(m)));

                // Bit 0 maps to pin 1: 0x05 sets bits 0 and 2, so pins 1 and 3 read high and pins
                // 2 and 4 read low.
                dev.Gpi = 0x05;
                Assert.True(rd.GPIGet(1));
                Assert.False(rd.GPIGet(2));
                Assert.Equal(new[] { true, false, true, false }, rd.GPIGet().Select(g => g.State));
                rd.GPOSet(1, true);
                rd.GPOSet(4, true);
                // Gpo is indexed from 1, so the range 1..5 covers pins 1 to 4.
                Assert.Equal(new[] { true, false, false, true }, dev.Gpo[1..5]);
                Assert.Empty(trace);

                // With GpoTarget set to 1, the write goes to the module as a frame, which now
                // shows up in the trace.
                rd.ParamSet("GpoTarget", 1);
                rd.GPOSet(4, false);
                Assert.False(dev.Gpo[4]);
                Assert.Contains(trace, m => m.Contains("host to reader:FF 02 96 04 00"));

                // while the module streams, a single pin is read through the streamed GIO answer
                rd.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
                // The pins still hold the levels from Gpi 0x05; the sleep lets the stream start
                // before GPIGet is called during it.
                rd.AsyncStartReading((0x04 << 8) | 0x80);
                Thread.Sleep(300);
                Assert.True(rd.GPIGet(3));
                Assert.False(rd.GPIGet(2));
                rd.AsyncStopReading();

                // Pin 5 lies outside the four pins and fails with INVALID_READER_PARAMETER.
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.GPIGet(5));
                Assert.Equal((int)Reader_ErrCode.INVALID_READER_PARAMETER, e.ErrCode);
                rd.Disconnect();
            }
        }

        [Fact]
        public void GpiLevelsStartAndStopBackgroundReadingWhileAGpoSignalsTags()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.42");
                Reader rd = Reader.Create("127.0.0.42", Region.NA, 2);
                rd.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
                rd.ParamSet("BackReadOption", new BackReadOption { IsFastRead = false, ReadDuration = 100, ReadInterval = 50 });
                // Trigger 1 (pin 2 high) starts background reading and trigger 2 (pin 2 low) stops
                // it, while the GPO trigger drives pin 3 high as tags are reported.
                rd.ParamSet("BackReadGPITrigger", new GPITrigger
                {
                    TriggerType = GPITriggerType.GPITrigger_Tri1Start_Tri2Stop,
                    Trigger1State = new[] { new GPIState(2, true) },
                    Trigger2State = new[] { new GPIState(2, false) },
                });
                rd.ParamSet("BackReadGPOTrigger", new[] { new GPOTrigger { TriggerGpo = 3, TriggerGpoStatus = true, TriggerTimeOFDuration = 60000 } });
                List<int> triggers = new List<int>();
                List<Reader.GpiTriggerBoundaryType> bounds = new List<Reader.GpiTriggerBoundaryType>();
                int reads = 0;
                rd.GpiTrigger += (s, a) => triggers.Add(a.TriggerId);
                rd.GpiTriggerBoundary += (s, a) => bounds.Add(a.BoundaryType);
                rd.TagsRead += (s, a) => Interlocked.Add(ref reads, a.Tags.Length);

                // StartReading only arms the trigger: with pin 2 low, no tags arrive during the
                // first 300 ms.
                rd.StartReading();
                Thread.Sleep(300);
                Assert.Equal(0, reads);
                // 0x02 sets pin 2 high and fires trigger 1; the wait ends once at least three tags
                // are counted and pin 3 is high.
                dev.Gpi = 0x02;
                Assert.True(SpinWait.SpinUntil(() => reads >= 3 && dev.Gpo[3], 5000));
                // Clearing pin 2 fires trigger 2; waiting for two boundaries means both the start
                // and the stop events have been raised.
                dev.Gpi = 0x00;
                Assert.True(SpinWait.SpinUntil(() => bounds.Count == 2, 5000));
                rd.StopReading();

                Assert.Equal(new[] { 1, 2 }, triggers);
                Assert.Equal(new[] { Reader.GpiTriggerBoundaryType.GPITriggerBoundary_StartInventory, Reader.GpiTriggerBoundaryType.GPITriggerBoundary_StopInventory }, bounds);
                // After the stop, pin 3 is low again.
                Assert.False(dev.Gpo[3]);
                rd.Disconnect();
            }
        }
    }
}
