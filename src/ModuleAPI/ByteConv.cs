/*
 * Big-endian packing and unpacking of the 16- and 32-bit integers in module frames, hex text
 * conversion for EPCs, and extraction of a FastID record's EPC plus TID. ByteConv is the base: its
 * encoders feed FromU16/FromU32, and ToU32 is built from two ToU16 reads. The methods hold no
 * state; callers must supply offsets that leave room for the whole value.
 */
using System;
using System.IO;
using System.Text;

namespace LanmeBex
{
    /// <summary>
    /// Big-endian integers as the module's frames carry them.
    /// </summary>
    internal static class ByteConv
    {
        public static byte[] EncodeU16(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        public static byte[] EncodeU32(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Writes the value at off, most significant byte first, and returns the 2 bytes used so a
        /// caller can advance its offset.
        /// </summary>
        public static int FromU16(byte[] dst, int off, ushort value)
        {
            Array.Copy(EncodeU16(value), 0, dst, off, 2);
            return 2;
        }

        public static int FromU32(byte[] dst, int off, uint value)
        {
            Array.Copy(EncodeU32(value), 0, dst, off, 4);
            return 4;
        }

        public static ushort ToU16(byte[] src, int off)
        {
            return (ushort)((src[off] << 8) | src[off + 1]);
        }

        public static uint ToU32(byte[] src, int off)
        {
            // The high word comes from off and the low word from off+2; bytes 12 34 56 78 give
            // 0x12345678.
            return ((uint)ToU16(src, off) << 16) | ToU16(src, off + 2);
        }

        public static string ToAscii(byte[] src, int off, int len)
        {
            return Encoding.ASCII.GetString(src, off, len);
        }

        public static int BytesPerBits(int bits)
        {
            // Rounds up to whole bytes: 12 bits need (12+7)/8 = 2 bytes.
            return (bits + 7) / 8;
        }

        public static int WordsPerBytes(int bytes)
        {
            // Rounds up to 16-bit words: 5 bytes need (5+1)/2 = 3 words.
            return (bytes + 1) / 2;
        }
    }

    /// <summary>
    /// Bytes as hex text, such as an EPC string.
    /// </summary>
    internal static class ByteFormat
    {
        public static string ToHex(byte[] bytes)
        {
            // A null array gives empty text rather than an exception; the digits come out in upper
            // case.
            return bytes == null ? "" : Convert.ToHexString(bytes);
        }

        public static byte[] FromHex(string hex)
        {
            // A leading 0x or 0X is dropped and spaces removed, so "0x30 00" parses as the two
            // bytes 30 00.
            if (hex.StartsWith("0x") || hex.StartsWith("0X"))
                hex = hex.Substring(2);
            return Convert.FromHexString(hex.Replace(" ", ""));
        }
    }

    internal static class ByteIO
    {
        public static uint ReadU32(BinaryReader br)
        {
            return ByteConv.ToU32(br.ReadBytes(4), 0);
        }
    }
}

namespace ModuleLibrary
{
    internal static class SpecTags
    {
        /// <summary>
        /// A FastID record carries the TID after the EPC that the PC announces: then epc takes
        /// the EPC and the TID together and the method returns true.
        /// </summary>
        public static bool ParseFastIdEPC(byte[] buf, int offsetOfPC, ref byte[] epc, ref int len)
        {
            // The top five bits of the PC's first byte hold the EPC length in words; a first byte
            // of 0x30 gives 6 words, so 12 bytes.
            int epcbytes = (buf[offsetOfPC] >> 3) * 2;
            // The buffer must be longer than the announced EPC, or it has no room for a TID after
            // it.
            if (epc.Length <= epcbytes)
                return false;
            // Fills the whole epc buffer from just past the 2-byte PC; with a 12-byte EPC and a
            // 24-byte buffer it takes the EPC and then 12 TID bytes.
            Array.Copy(buf, offsetOfPC + 2, epc, 0, epc.Length);
            len = epc.Length;
            return true;
        }
    }
}
