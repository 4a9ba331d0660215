/*
 * Tests that tag memory operations through the reader API change the Device's simulated tags.
 * These include reading, writing, block erase, lock, kill, block permalock, vendor custom commands
 * and the NXPU8 inventory. Each test starts a Device on its own loopback address and opens a
 * Reader. It picks the operation antenna with TagopAntenna and selects one tag either with an EPC
 * filter from Epc or with no filter. Results are checked against the tag's Epc, User, Reserved and
 * lock fields. Expected failures go through Fails, which compares the ModuleException error code.
 */
using System;
using System.Linq;
using LanmeBex;
using LanmeBex.CustomCmd;
using LanmeBex.Gen2;
using LanmeBex.ISO180006b;
using ModuleLibrary;
using ReaderSim;
using Xunit;
using Iso6bBank = LanmeBex.ISO180006b.MemBank;
using MemBank = LanmeBex.Gen2.MemBank;
using Region = LanmeBex.Region;
using TagProtocol = LanmeBex.TagProtocol;

namespace ModuleAPI.Tests
{
    /// <summary>
    /// Tag operations. The stand-in's tags 0 and 2 are on antenna 1, tag 1 on antenna 2.
    /// </summary>
    public class TagOpTests
    {
        /// <summary>
        /// Matches the tag's full EPC against the EPC bank from bit 32, which in Gen2 is where the
        /// EPC starts after the CRC and PC words.
        /// </summary>
        private static Gen2TagFilter Epc(SimTag t)
        {
            return new Gen2TagFilter(t.EpcBytes, MemBank.EPC, 32, false);
        }

        /// <summary>
        /// Runs op, requires it to throw a ModuleException or a subtype, and checks that its
        /// ErrCode equals the numeric value of code.
        /// </summary>
        private static void Fails(Reader_ErrCode code, Action op)
        {
            Assert.Equal((int)code, Assert.ThrowsAny<ModuleException>(op).ErrCode);
        }

        [Fact]
        public void ReadTagMemReadsTheFilteredTagInChunks()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.30");
                Reader rd = Reader.Create("127.0.0.30", Region.NA, 2);
                // No TagopAntenna has been set yet, so any tag operation fails with NO_ANTENNAS.
                Fails(Reader_ErrCode.NO_ANTENNAS, () => rd.ReadTagMemWords(null, MemBank.USER, 0, 1));

                rd.ParamSet("TagopAntenna", 1);
                // Reads 100 words starting at word 10 of tag 2's user bank, which is
                // User[10..110].
                Assert.Equal(dev.Tags[2].User[10..110], rd.ReadTagMemWords(Epc(dev.Tags[2]), MemBank.USER, 10, 100));
                Assert.Equal(dev.Tags[0].Tid, rd.ReadTagMemWords(Epc(dev.Tags[0]), MemBank.TID, 0, 6));

                rd.ParamSet("TagopProtocol", TagProtocol.ISO180006B);
                // ISO 18000-6B addresses memory in bytes, so 12 bytes from byte 4 equal 6 user
                // words from word 2, packed by SimTag.Bytes.
                Assert.Equal(SimTag.Bytes(dev.Tags[0].User, 2, 6), rd.ReadTagMemBytes(null, Iso6bBank.ISO180006BMEM, 4, 12));
                rd.Disconnect();
            }
        }

        [Fact]
        public void WriteTagMemAndEpcChangeTheTags()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.31");
                Reader rd = Reader.Create("127.0.0.31", Region.NA, 2);
                rd.ParamSet("TagopAntenna", 1);
                ushort[] words = Enumerable.Range(0, 40).Select(i => (ushort)(0xA000 + i)).ToArray();
                rd.WriteTagMemWords(Epc(dev.Tags[0]), MemBank.USER, 10, words);
                // Forty words written from word 10 fill User[10..50] of tag 0 only.
                Assert.Equal(words, dev.Tags[0].User[10..50]);

                rd.ParamSet("TagopAntenna", 2);
                // With true as the last argument, the call returns the bytes it wrote, with each
                // word high byte first, so 0xCAFE, 0xBEEF becomes CA FE BE EF.
                Assert.Equal(new byte[] { 0xCA, 0xFE, 0xBE, 0xEF }, rd.WriteTagMemWords(null, MemBank.USER, 0, new ushort[] { 0xCAFE, 0xBEEF }, true));
                Assert.Equal(new ushort[] { 0xCAFE, 0xBEEF }, dev.Tags[1].User[0..2]);

                rd.ParamSet("TagopAntenna", 1);
                rd.ParamSet("Gen2WriteMode", WriteMode.BLOCK_ONLY);
                rd.WriteTagMemWords(Epc(dev.Tags[2]), MemBank.USER, 80, words);
                Assert.Equal(words, dev.Tags[2].User[80..120]);
                // Tag 0 sits on the same antenna but its word 80 keeps its earlier value, because
                // the filter selected only tag 2.
                Assert.Equal(0x0150, dev.Tags[0].User[80]);

                byte[] epc = Convert.FromHexString("300833B2DDD90140");
                rd.WriteTag(Epc(dev.Tags[2]), new TagData(epc));
                Assert.Equal(epc, dev.Tags[2].EpcBytes);
                // An 8-byte EPC is 4 words. Gen2 stores the EPC length in words in the top 5 bits
                // of the PC word (Epc[1]), so it equals 4 << 11 = 0x2000.
                Assert.Equal(4 << 11, dev.Tags[2].Epc[1]);
                rd.ParamSet("TagopAntenna", 2);
                byte[] epc2 = Convert.FromHexString("E2000000000000000000ABCD");
                Assert.Equal(epc2, rd.WriteTag(null, new TagData(epc2), true));
                Assert.Equal(epc2, dev.Tags[1].EpcBytes);

                rd.ParamSet("TagopProtocol", TagProtocol.ISO180006B);
                rd.WriteTagMemBytes(null, Iso6bBank.ISO180006BMEM, 3, new byte[] { 0xAA, 0xBB, 0xCC });
                // Byte 3 is the low byte of word 1. After the write, word 1 keeps 0xBE from the
                // earlier 0xBEEF and takes 0xAA as its low byte, and word 2 becomes 0xBBCC.
                Assert.Equal(new ushort[] { 0xBEAA, 0xBBCC }, dev.Tags[1].User[1..3]);

                rd.ParamSet("Gen2WriteMode", WriteMode.BLOCK_FALLBACK);
                // Under BLOCK_FALLBACK, the 40-word unfiltered write on antenna 2 is expected to
                // fail with err_Not_Support_Op.
                Fails(Reader_ErrCode.err_Not_Support_Op, () => rd.WriteTagMemWords(null, MemBank.USER, 0, words));
                rd.Disconnect();
            }
        }

        [Fact]
        public void BlockEraseZeroesTheWords()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.32");
                Reader rd = Reader.Create("127.0.0.32", Region.NA, 2);
                rd.ParamSet("TagopAntenna", 2);
                // Erases bank 3 (user) from word 4 for 6 words, so words 4 to 9 become zero. Words
                // 3 and 10 keep their values as boundaries.
                rd.BlockErase(null, 3, 4, 6);
                Assert.Equal(new ushort[] { 0x0203, 0, 0, 0, 0, 0, 0, 0x020A }, dev.Tags[1].User[3..11]);
                rd.ParamSet("TagopAntenna", 1);
                rd.BlockErase(Epc(dev.Tags[2]), 3, 0, 2);
                // Words 0 and 1 of tag 2 are zeroed and word 2 is kept, while tag 0 on the same
                // antenna is not touched.
                Assert.Equal(new ushort[] { 0, 0, 0x0302 }, dev.Tags[2].User[0..3]);
                Assert.Equal(0x0100, dev.Tags[0].User[0]);
                rd.Disconnect();
            }
        }

        [Fact]
        public void LockTagLocksUnlocksAndPermalocks()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.33");
                Reader rd = Reader.Create("127.0.0.33", Region.NA, 2);
                rd.ParamSet("TagopAntenna", 1);
                Gen2TagFilter first = Epc(dev.Tags[0]);
                // Gen2 keeps the access password in reserved words 2 and 3, so this sets tag 0's
                // password to 0x12345678. That is the value then given as AccessPassword.
                rd.WriteTagMemWords(first, MemBank.RESERVED, 2, new ushort[] { 0x1234, 0x5678 });
                rd.ParamSet("AccessPassword", 0x12345678u);
                rd.LockTag(first, new Gen2LockAction(new[] { Gen2LockAct.USER_LOCK }));
                Assert.Equal(0x0002, dev.Tags[0].Lock);
                rd.ParamSet("AccessPassword", 0u);
                // With the access password cleared, writing the locked user bank fails.
                Fails(Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, () => rd.WriteTagMemWords(first, MemBank.USER, 0, new ushort[] { 7 }));
                rd.ParamSet("AccessPassword", 0x12345678u);
                rd.LockTag(first, new Gen2LockAction(new[] { Gen2LockAct.USER_UNLOCK, Gen2LockAct.EPC_PERMALOCK }));
                // One lock call applies both actions. The Device records the result as 0x0030, and
                // user writes work again without a password.
                Assert.Equal(0x0030, dev.Tags[0].Lock);
                rd.ParamSet("AccessPassword", 0u);
                rd.WriteTagMemWords(first, MemBank.USER, 0, new ushort[] { 7 });
                Assert.Equal(7, dev.Tags[0].User[0]);
                rd.ParamSet("AccessPassword", 0x12345678u);
                // The EPC bank is now permalocked, so writing the EPC fails even with the correct
                // password.
                Fails(Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, () => rd.WriteTag(first, new TagData("E200000000000000000000FF")));

                rd.ParamSet("TagopProtocol", TagProtocol.ISO180006B);
                rd.LockTag(null, new ISO180006bLockAction(9, true));
                Assert.Contains(9, dev.Tags[0].LockedBytes);
                // Byte 9 is locked, so a 2-byte write covering bytes 8 and 9 is refused as a
                // whole.
                Fails(Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, () => rd.WriteTagMemBytes(null, Iso6bBank.ISO180006BMEM, 8, new byte[] { 1, 2 }));
                rd.Disconnect();
            }
        }

        [Fact]
        public void KillTagRemovesTheTagFromInventory()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.34");
                Reader rd = Reader.Create("127.0.0.34", Region.NA, 2);
                rd.ParamSet("TagopAntenna", 2);
                // Gen2 keeps the kill password in reserved words 0 and 1, so it is 0x11223344. The
                // first kill attempt is off by one and must leave the tag alive.
                dev.Tags[1].Reserved[0] = 0x1122;
                dev.Tags[1].Reserved[1] = 0x3344;
                Fails(Reader_ErrCode.FAULT_PROTOCOL_INVALID_KILL_PASSWORD, () => rd.KillTag(null, 0x11223345));
                Assert.False(dev.Tags[1].Killed);
                rd.KillTag(Epc(dev.Tags[1]), 0x11223344);
                Assert.True(dev.Tags[1].Killed);
                rd.ParamSet("ReadPlan", new SimpleReadPlan(new int[] { 1, 2 }));
                // Results are sorted by hex string so the comparison does not depend on read
                // order, and the killed tag 1 must be absent.
                Assert.Equal(new[] { dev.Tags[0].EpcBytes, dev.Tags[2].EpcBytes }, rd.Read(500).Select(t => t.EPC).OrderBy(Convert.ToHexString));
                rd.Disconnect();
            }
        }

        [Fact]
        public void Gen2OpBlockPermaLockLocksAndReadsTheMask()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.35");
                Reader rd = Reader.Create("127.0.0.35", Region.NA, 2);
                rd.ParamSet("TagopAntenna", 1);
                Gen2TagFilter third = Epc(dev.Tags[2]);
                // Passing a mask sets the permalock and returns null. Each pair of mask bytes
                // becomes one word, high byte first, so C0 00 00 01 becomes 0xC000, 0x0001.
                Assert.Null(rd.Gen2OpBlockPermaLock(third, 0, 2, new byte[] { 0xC0, 0x00, 0x00, 0x01 }));
                Assert.Equal(new ushort[] { 0xC000, 0x0001 }, dev.Tags[2].PermaLock[0..2]);
                // A null mask reads the mask instead. Tag 0 has no permalocks, so one block reads
                // back as two zero bytes.
                Assert.Equal(new byte[] { 0xC0, 0x00, 0x00, 0x01 }, rd.Gen2OpBlockPermaLock(third, 0, 2, null));
                Assert.Equal(new byte[] { 0x00, 0x00 }, rd.Gen2OpBlockPermaLock(Epc(dev.Tags[0]), 1, 1, null));
                Fails(Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, () => rd.WriteTagMemWords(third, MemBank.USER, 1, new ushort[] { 7 }));
                // A 1-byte mask cannot cover 2 words at 2 bytes each, so the call fails with
                // Invalid_func_param.
                Fails(Reader_ErrCode.Invalid_func_param, () => rd.Gen2OpBlockPermaLock(third, 0, 2, new byte[1]));
                rd.Disconnect();
            }
        }

        [Fact]
        public void CustomCmdChangesTheVendorState()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.36");
                Reader rd = Reader.Create("127.0.0.36", Region.NA, 2);
                rd.ParamSet("TagopAntenna", 1);
                Gen2TagFilter first = Epc(dev.Tags[0]);
                // These bytes match reserved words 2 and 3 set just below, so each custom command
                // uses tag 0's access password.
                byte[] pwd = { 0x11, 0x22, 0x33, 0x44 };
                dev.Tags[0].Reserved[2] = 0x1122;
                dev.Tags[0].Reserved[3] = 0x3344;

                // No tag has EAS set yet, so the alarm finds nothing.
                Fails(Reader_ErrCode.FAULT_NO_TAGS_FOUND, () => rd.CustomCmd(CustomCmdType.NXP_EASAlarm, new NXP_EASAlarmPara(0, 0, 0)));
                rd.CustomCmd(first, CustomCmdType.NXP_ChangeEAS, new NXP_ChangeEASPara(pwd, true));
                Assert.True(dev.Tags[0].Eas);
                // Calling without a filter uses the overload that targets whatever tag answers on
                // antenna 1.
                Assert.Equal(Device.EasAlarmCode, ((NXP_EASAlarmResult)rd.CustomCmd(CustomCmdType.NXP_EASAlarm, new NXP_EASAlarmPara(0, 0, 0))).EASAlarmData);
                rd.CustomCmd(CustomCmdType.NXP_ChangeEAS, new NXP_ChangeEASPara(pwd, false));
                Fails(Reader_ErrCode.FAULT_NO_TAGS_FOUND, () => rd.CustomCmd(first, CustomCmdType.NXP_EASAlarm, new NXP_EASAlarmPara(0, 0, 0)));

                rd.CustomCmd(CustomCmdType.NXP_SetReadProtect, new NXP_SetReadProtectPara(pwd));
                Assert.True(dev.Tags[0].ReadProtect);
                // While read protect is on, reading the filtered tag's user memory fails.
                Fails(Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, () => rd.ReadTagMemWords(first, MemBank.USER, 0, 1));
                rd.CustomCmd(first, CustomCmdType.NXP_ResetReadProtect, new NXP_ResetReadProtectPara(pwd));
                Assert.False(dev.Tags[0].ReadProtect);

                rd.CustomCmd(first, CustomCmdType.ALIEN_Higgs3_BlockReadLock, new ALIEN_Higgs3_BlockReadLockPara(0x03, pwd));
                Assert.Equal(0x03, dev.Tags[0].ReadLock);
                // A read-lock mask of 0x03 makes the read of user word 7 fail.
                Fails(Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, () => rd.ReadTagMemWords(first, MemBank.USER, 7, 1));
                rd.CustomCmd(CustomCmdType.ALIEN_Higgs3_BlockPermaLock, new ALIEN_Higgs3_BlockPermaLockPara(0x8001, pwd, ALIEN_Higgs3_BlockPermaLockPara.Cmd_Type.BPL_Lock));
                Assert.Equal(0x8001, dev.Tags[0].PermaLock[0]);
                // BPL_Read returns the stored bitmap, 0x8001, which was just set by BPL_Lock.
                CustomResult r = rd.CustomCmd(first, CustomCmdType.ALIEN_Higgs3_BlockPermaLock, new ALIEN_Higgs3_BlockPermaLockPara(0, pwd, ALIEN_Higgs3_BlockPermaLockPara.Cmd_Type.BPL_Read));
                Assert.Equal(0x8001, ((ALIEN_Higgs3_BlockPermaLockResult)r).BlkBitMap);

                rd.CustomCmd(first, CustomCmdType.IMPINJ_M4_Qt, new IMPINJ_M4_QtPara(pwd, IMPINJ_M4_QtPara.IMPINJ_Qt_Persist_Type.IMPINJ_Qt_Persist_Temp,
                    IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField, IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Private));
                Assert.Equal(0x8000, dev.Tags[0].Qt);
                // A QT parameter built from the password alone reads back the range and memory
                // settings that the previous call wrote.
                IMPINJ_M4_QtResult q = (IMPINJ_M4_QtResult)rd.CustomCmd(first, CustomCmdType.IMPINJ_M4_Qt, new IMPINJ_M4_QtPara(pwd));
                Assert.Equal(IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField, q.RangeType);
                Assert.Equal(IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Private, q.MemType);

                // A parameter object of the wrong type for the command type is rejected with
                // Invalid_func_param.
                Fails(Reader_ErrCode.Invalid_func_param, () => rd.CustomCmd(CustomCmdType.NXP_ChangeEAS, new NXP_EASAlarmPara(0, 0, 0)));
                rd.Disconnect();
            }
        }

        [Fact]
        public void NXPU8FindsTheFilteredTag()
        {
            using (Device dev = new Device())
            {
                dev.Start("127.0.0.37");
                Reader rd = Reader.Create("127.0.0.37", Region.NA, 2);
                rd.ParamSet("NXPU8", 1);
                // Turning NXPU8 on installs exactly one embedded inventory command, on the TID
                // bank. Turning it off at the end removes it, and EmbededCmdOfInventory then reads
                // null.
                Assert.Equal(MemBank.TID, ((EmbededCmdData[])rd.ParamGet("EmbededCmdOfInventory")).Single().Bank);
                TagReadData t = rd.NXPU8(1000, "10000", "1", "10", "0", "00", Epc(dev.Tags[2]));
                Assert.Equal(dev.Tags[2].EpcBytes, t.EPC);
                Assert.Equal(dev.Tags[2].Epc[1], t.PC);
                Assert.Equal(dev.Tags[2].Rssi, t.Rssi);
                // A filter for tag 1 finds no tag here, and the call fails with
                // FAULT_NO_TAGS_FOUND.
                Fails(Reader_ErrCode.FAULT_NO_TAGS_FOUND, () => rd.NXPU8(1000, "10000", "1", "10", "0", "00", Epc(dev.Tags[1])));
                // Changing the second argument from "10000" to "1000" makes the reader reject the
                // call with Invalid_func_param.
                Fails(Reader_ErrCode.Invalid_func_param, () => rd.NXPU8(1000, "1000", "1", "10", "0", "00", Epc(dev.Tags[2])));
                rd.ParamSet("NXPU8", 0);
                Assert.Null(rd.ParamGet("EmbededCmdOfInventory"));
                rd.Disconnect();
            }
        }
    }
}
