using System;
using LanmeBex;

namespace ModuleLibrary
{
    /// <summary>
    /// Frames of the module's OEM calibration, sensor/LED tag and chip-data commands.
    /// </summary>
    public class R2000_calibration
    {
        public enum R2000cmd
        {
            OEMwrite,
            OEMread,
            ChipUpdate,
            Tagtemperture,
            Tagled
        }

        public byte[] GetSendCmd(R2000cmd cmd, byte[] payload)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public byte[] GetRevdData(byte[] resp, ref ushort status)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public class OEM_DATA
        {
            public struct Adpair
            {
                public ushort addr;
                public int val;
            }

            public OEM_DATA(ushort addr, int val) { }
            public OEM_DATA(byte[] data) { }
            public byte[] ToByteData() { throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op); }
            public byte[] writeToByteData() { throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op); }
            public Adpair[] GetAddr() { throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op); }
        }

        public class UploadDatas
        {
            public bool isSend { get { return false; } }
            public int Pos { get { return 0; } }
            public UploadDatas(byte[] data, int chunk) { }
            public byte[] ToByteData() { throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op); }
        }

        public class Tagtemperture_DATA
        {
            internal Tagtemperture_DATA(int alltime, int timeselwait, int timereadwait, TagFilter filter, LanmeBex.Gen2.MemBank bank,
                int wordAddress, int wordCount, uint accessPassword, ushort metaflag) { }
            internal Tagtemperture_DATA(byte[] data, int wordCount, Reader.Module_Type module) { }
            public byte[] ToByteData() { throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op); }
        }

        public class TagLED_DATA
        {
            internal TagLED_DATA(int timeout, TagFilter filter, uint accessPassword, ushort metaflag, bool isMultiSelectors) { }
            internal TagLED_DATA(byte[] data, Reader.Module_Type module) { }
            public byte[] ToByteData() { throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op); }
        }
    }
}
