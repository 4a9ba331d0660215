/*
 * Gives a set of reader types a Reader implementation that refuses all work. Every override except
 * Disconnect throws a new OpFaidedException carrying err_Not_Support_Op, built by one shared
 * helper. The concrete classes declare no members, so SLReader, R902Reader and the nested
 * ARM7R902Reader take this behaviour unchanged by inheritance.
 */
using System;
using ModuleLibrary;
using LanmeBex.CustomCmd;

namespace LanmeBex
{
    /// <summary>
    /// Readers whose command sets this SDK does not hold: ARM9 boards (SLReader) and R902 modules
    /// (R902Reader, R902Reader.ARM7R902Reader). They let Reader.Create's callers compile; every
    /// operation answers err_Not_Support_Op.
    /// </summary>
    internal abstract class UnsupportedReader : Reader
    {
        /// <summary>
        /// Returns the exception rather than throwing it, so each override reads throw
        /// NotSupported(). The compiler then sees every value-returning member end in a throw, and
        /// none needs a dummy return value.
        /// </summary>
        private static Exception NotSupported()
        {
            return new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public override void FirmwareLoad(string filename, FirmwareUpdate uiupdate) { throw NotSupported(); }
        internal override void ResetModule() { throw NotSupported(); }
        internal override void InitMrdr(string path, ReaderType type) { throw NotSupported(); }
        internal override void InitMrdr(string path, Region region, ReaderType type) { throw NotSupported(); }
        /// <summary>
        /// Stays empty instead of throwing, so a caller can disconnect one of these readers after
        /// an operation has failed without getting a second exception.
        /// </summary>
        public override void Disconnect() { }
        internal override TagReadData[] Read__(int milliseconds) { throw NotSupported(); }
        internal override bool GPIGet__(int pin) { throw NotSupported(); }
        internal override void GPOSet__(int pin, bool state) { throw NotSupported(); }
        internal override void KillTag__(TagFilter target, uint password) { throw NotSupported(); }
        internal override void LockTag__(TagFilter target, TagLockAction action) { throw NotSupported(); }
        internal override int ReadTagCount__(int milliseconds) { throw NotSupported(); }
        internal override void ResetTagCount__() { throw NotSupported(); }
        internal override byte[] ReadTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int byteAddress, int byteCount) { throw NotSupported(); }
        internal override ushort[] ReadTagMemWords__(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount) { throw NotSupported(); }
        internal override R2000_calibration.Tagtemperture_DATA ReadTagTemperture__(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount, int alltime, int timeselwait, int timereadwait, ushort metaflag) { throw NotSupported(); }
        internal override R2000_calibration.TagLED_DATA ReadTagLED__(TagFilter target, int timeout, ushort metaflag) { throw NotSupported(); }
        /// <summary>
        /// This and the other tag operations throw before any argument is examined. A null target
        /// or epc therefore gives the same err_Not_Support_Op, not an argument error.
        /// </summary>
        internal override byte[] WriteTag__(TagFilter target, TagData epc, bool IsReturnEPC) { throw NotSupported(); }
        internal override void WriteTag__(TagFilter target, TagData epc) { throw NotSupported(); }
        internal override void WriteTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int address, byte[] data) { throw NotSupported(); }
        internal override byte[] WriteTagMemWords__(TagFilter target, Gen2.MemBank bank, int address, ushort[] data, bool IsReturnEPC) { throw NotSupported(); }
        internal override void WriteTagMemWords__(TagFilter target, Gen2.MemBank bank, int address, ushort[] data) { throw NotSupported(); }
        internal override TagReadData NXPU8_(int _time, string epcTxt, string EPCBox, string TidBox, string UserBox, string RangeBox, TagFilter target) { throw NotSupported(); }
        internal override CustomResult CustomCmd__(CustomCmdType type, CustomPara para) { throw NotSupported(); }
    }

    /// <summary>
    /// A reader on an ARM9 board; not supported (see UnsupportedReader).
    /// </summary>
    internal class SLReader : UnsupportedReader
    {
    }

    /// <summary>
    /// A reader with an R902 module; not supported (see UnsupportedReader).
    /// </summary>
    internal class R902Reader : UnsupportedReader
    {
        /// <summary>
        /// Derives from its own enclosing class and adds nothing, so it also fails every operation
        /// except Disconnect.
        /// </summary>
        internal class ARM7R902Reader : R902Reader
        {
        }
    }
}
