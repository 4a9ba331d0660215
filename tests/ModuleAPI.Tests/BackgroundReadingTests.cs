/*
 * Checks the reader's background reading modes against the simulated device: polled reading that
 * raises TagsRead, asynchronous reading drained through AsyncGetTags, and fast background reading,
 * which runs on the device's streaming. Each test starts its own Device on its own loopback
 * address and reads both antenna ports. Tags are keyed by EPC hex string and compared with the
 * device's own tag list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanmeBex;
using LanmeBex.Gen2;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Region = LanmeBex.Region;

namespace ModuleAPI.Tests
{
    public class BackgroundReadingTests
    {
        /// <summary>
        /// Expected result: the EPC hex string mapped to the antenna for every simulated tag.
        /// ToDictionary throws if two tags share an EPC.
        /// </summary>
        private static Dictionary<string, int> EpcAntennas(Device dev)
        {
            return dev.Tags.ToDictionary(t => Convert.ToHexString(t.EpcBytes), t => t.Antenna);
        }

        private static ConcurrentDictionary<string, int> CollectTagsRead(Reader rd)
        {
            ConcurrentDictionary<string, int> seen = new ConcurrentDictionary<string, int>();
            // Keeps only the latest antenna for each EPC and skips records with an empty EPC. The
            // concurrent dictionary lets the test thread poll its count while events add entries.
            rd.TagsRead += (s, e) =>
            {
                foreach (TagReadData t in e.Tags.Where(t => t.EPC.Length > 0))
                    seen[t.EPCString] = t.Antenna;
            };
            return seen;
        }

        [Fact]
        public void PollingBackgroundReadingRaisesTagsRead()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.20");
                Reader rd = Reader.Create("127.0.0.20", Region.NA, 2);
                rd.ParamSet("ReadPlan", new SimpleReadPlan(new int[] { 1, 2 }));
                rd.ParamSet("BackReadOption", new BackReadOption { IsFastRead = false, ReadDuration = 100, ReadInterval = 10 });
                ConcurrentDictionary<string, int> seen = CollectTagsRead(rd);

                rd.StartReading();
                // Waits up to 3 s for every simulated tag to have been reported at least once.
                Assert.True(SpinWait.SpinUntil(() => seen.Count == dev.Tags.Count, 3000));
                rd.StopReading();
                Assert.Equal(EpcAntennas(dev), new Dictionary<string, int>(seen));
                rd.Disconnect();
            }
        }

        [Fact]
        public void AsyncReadingStreamsTagsUntilStopped()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.21");
                Reader rd = Reader.Create("127.0.0.21", Region.NA, 2);
                rd.ParamSet("ReadPlan", new SimpleReadPlan(new int[] { 1, 2 }));
                // The check below expects each tag's embedded data to be two words, USER words 4
                // and 5.
                rd.ParamSet("EmbededCmdOfInventory", new[] { new EmbededCmdData(MemBank.USER, 4, 4) });

                // metadata: read count 01, RSSI 02, antenna 04, embedded data 80
                rd.AsyncStartReading((0x87 << 8) | 0x80);
                Dictionary<string, TagReadData> got = new Dictionary<string, TagReadData>();
                // Drains the pool every 20 ms, keeping the latest record for each EPC, until every
                // tag has shown up or 3 s have passed.
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    foreach (TagReadData t in rd.AsyncGetTags().Where(t => t.EPC.Length > 0))
                        got[t.EPCString] = t;
                    Thread.Sleep(20);
                    return got.Count == dev.Tags.Count;
                }, 3000));
                // the pool keeps one record a tag, with its reads counted together
                Thread.Sleep(400);
                // With the device's default StreamPeriod of 100 ms, the 400 ms wait spans about
                // four rounds. A ReadCount above 1 therefore shows that repeated sends were merged
                // into one record.
                TagReadData[] pooled = rd.AsyncGetTags().Where(t => t.EPC.Length > 0).ToArray();
                Assert.Equal(dev.Tags.Count, pooled.Length);
                Assert.All(pooled, t => Assert.True(t.ReadCount > 1));
                rd.AsyncStopReading();
                // Streams counts connections with a running stream, so zero shows the stop reached
                // the device before AsyncStopReading returned.
                Assert.Equal(0, dev.Streams);
                foreach (SimTag t in dev.Tags)
                {
                    TagReadData r = got[Convert.ToHexString(t.EpcBytes)];
                    Assert.Equal(t.Antenna, r.Antenna);
                    Assert.Equal(t.Rssi, r.Rssi);
                    Assert.Equal(SimTag.Bytes(t.User, 4, 2), r.EbdData);
                }

                // Fast background reading on the same connection is expected to start one device
                // stream, which StopReading must end.
                rd.ParamSet("BackReadOption", new BackReadOption { IsFastRead = true });
                ConcurrentDictionary<string, int> seen = CollectTagsRead(rd);
                rd.StartReading();
                Assert.True(SpinWait.SpinUntil(() => seen.Count == dev.Tags.Count, 3000));
                Assert.Equal(1, dev.Streams);
                rd.StopReading();
                Assert.Equal(0, dev.Streams);
                Assert.Equal(EpcAntennas(dev), new Dictionary<string, int>(seen));
                rd.Disconnect();
            }
        }

        [Fact]
        public void AsyncGetTagsBeforeStartIsInvalid()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.22");
                Reader rd = Reader.Create("127.0.0.22", Region.NA, 2);
                // Asking the pool for tags before AsyncStartReading throws async_invalid_op.
                ModuleException e = Assert.ThrowsAny<ModuleException>(() => rd.AsyncGetTags());
                Assert.Equal((int)Reader_ErrCode.async_invalid_op, e.ErrCode);
                rd.Disconnect();
            }
        }
    }
}
