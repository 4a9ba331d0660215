/*
 * Holds the plain values that reader settings travel in. Most of them are public fields with no
 * checks, so their ranges go unchecked here. Only ReaderIPInfo has logic: it converts between
 * address text and byte arrays through System.Net.IPAddress. TagLockAction keeps its two payload
 * words internal, so protocol subclasses share one payload shape.
 */
using System;
using System.Net;

namespace LanmeBex
{
    /// <summary>
    /// Read and write power of one antenna, in centi-dBm.
    /// </summary>
    public struct AntPower
    {
        public byte AntId;
        public ushort ReadPower;
        public ushort WritePower;

        /// <summary>
        /// Stores the values as given, with no range check. For example, readPower 3000 stands for
        /// 30.00 dBm in centi-dBm.
        /// </summary>
        public AntPower(byte antid, ushort readPower, ushort writePower)
        {
            AntId = antid;
            ReadPower = readPower;
            WritePower = writePower;
        }
    }

    /// <summary>
    /// Network address of a reader.
    /// </summary>
    public class ReaderIPInfo
    {
        public string IP { get; private set; }
        public string SUBNET { get; private set; }
        public string GATEWAY { get; private set; }
        /// <summary>
        /// This is the only publicly settable property. The string overload of Create leaves it
        /// null, and the byte overload stores the caller's array itself.
        /// </summary>
        public byte[] MACADDR { get; set; }
        public int Port { get; private set; }

        /// <summary>
        /// This is the only overload that keeps a port. The strings are not parsed, so malformed
        /// address text is stored unchanged.
        /// </summary>
        public static ReaderIPInfo Create(string ip, string subnet, string gateway, int port)
        {
            ReaderIPInfo info = new ReaderIPInfo();
            info.IP = ip;
            info.SUBNET = subnet;
            info.GATEWAY = gateway;
            info.Port = port;
            return info;
        }

        public static ReaderIPInfo Create(byte[] ip, byte[] subnet, byte[] gateway, byte[] mac)
        {
            // IPAddress turns a 4-byte array into dotted-decimal text and a 16-byte array into
            // IPv6 text; any other length makes it throw. Port ends up 0 on this path.
            ReaderIPInfo info = Create(new IPAddress(ip).ToString(), new IPAddress(subnet).ToString(), new IPAddress(gateway).ToString(), 0);
            info.MACADDR = mac;
            return info;
        }

        public static byte[] IPtoBytes(string ip)
        {
            // Parse throws FormatException on text that is not an address. The result has 4 bytes
            // for IPv4 text and 16 for IPv6.
            return IPAddress.Parse(ip).GetAddressBytes();
        }
    }

    /// <summary>
    /// Antenna, power, frequencies and region of a VSWR query (param AntPowerVswr).
    /// </summary>
    public class VswrQueryParam
    {
        public int AntId;
        public ushort Power;
        public int[] Frequencies;
        public Region Rg;
    }

    public class TagRssiFilter
    {
        public byte enabled;
        public sbyte value;
    }

    public class ReaderStatistics
    {
        public uint[] rfOnTime;
        public byte[] noiseFloor;
        public byte[] noiseFloorTxOn;
        public int numPorts;
    }

    public class Ex10FastModeParams
    {
        public byte ex10_type;
        public byte[] ex10Configuration;
    }

    public class DutyRatio
    {
        public ushort continuousTime;
        public ushort referenceTime;
    }

    public class CWTransmitOption
    {
        public int offon;
        public int antid;
        public int power;
        public int frequency;
    }

    public class SingleAntHopTable
    {
        public int AntId;
        public int[] HopFreTable;
    }

    public class ReaderConfiguration
    {
        public enum SaveConfCode
        {
            SaveConf_Save,
            SaveConf_Erase
        }

        public SaveConfCode ReaderConfCode;
    }

    /// <summary>
    /// Lock payload of a tag protocol: the bits to change and their new values.
    /// </summary>
    public abstract class TagLockAction
    {
        /// <summary>
        /// These are internal, so only code in this assembly reads or sets the mask and action
        /// words.
        /// </summary>
        internal ushort _action;
        internal ushort _mask;
    }
}

namespace ModuleAPI.GB
{
    /// <summary>
    /// Declares nothing of its own, so a GB lock payload is just the inherited mask and action
    /// pair.
    /// </summary>
    public class GBLockAction : LanmeBex.TagLockAction
    {
    }
}
