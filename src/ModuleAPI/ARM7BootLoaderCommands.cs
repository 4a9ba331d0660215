using System;
using System.Collections.Generic;
using System.IO;
using LanmeBex;

namespace ModuleLibrary
{
    /// <summary>
    /// Bootloader commands of the ARM7 mainboard, on its own link to the board: the module-bootloader frames of
    /// m5eCommands (version 03, boot firmware 04, start bootloader 09, erase 07, write sector 0D). A board image
    /// starts FD 19 78 01 26; the bytes after it go to sector 2 (application), or to sector 1 (bootloader) for the
    /// image BootloaderLoad does not boot.
    /// </summary>
    internal class ARM7BootLoaderCommands
    {
        internal ByteStream bstream;
        private ARM7m5eCommands cmds = new ARM7m5eCommands();

        public ARM7BootLoaderCommands(string url)
        {
            cmds.Init(url, ReaderType.MT_A7_TWOANTS);
            cmds.Open(url);
            bstream = cmds.m5e;
        }

        public void Close()
        {
            if (bstream != null)
                bstream.Close();
        }

        public void FirmwareLoad(string file, Reader.FirmwareUpdate uiupdate, bool isBoot, int timeoutMs)
        {
            Load(file, uiupdate, isBoot ? (byte)2 : (byte)1);
            if (isBoot)
                cmdBootFirmware();
        }

        public void FirmwareLoad(string file, Reader.FirmwareUpdate uiupdate, int baud, ReaderType type)
        {
            bstream.PhySpeed = baud;
            Load(file, uiupdate, 2);
        }

        private void Load(string file, Reader.FirmwareUpdate uiupdate, byte sector)
        {
            byte[] img = File.ReadAllBytes(file);
            if (img.Length < 5 || img[0] != 0xFD || img[1] != 0x19 || img[2] != 0x78 || img[3] != 0x01 || img[4] != 0x26)
                throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            try
            {
                cmds.startBootloader();
            }
            catch (Exception)
            {
            }
            cmds.EraseFlash(sector, 0x08959121);
            for (int pos = 5; pos < img.Length; pos += 240)
            {
                byte[] chunk = new byte[Math.Min(240, img.Length - pos)];
                Array.Copy(img, pos, chunk, 0, chunk.Length);
                cmds.WriteFlashSector(sector, (uint)(pos - 5), chunk, 0x02254410);
                if (uiupdate != null)
                    uiupdate((float)(pos - 5 + chunk.Length) / (float)(img.Length - 5));
            }
        }

        /// <summary>
        /// The firmware version of the version reply (03), as m5eCommands writes versions.
        /// </summary>
        public string cmdGetSoftVersion_fw()
        {
            return BitConverter.ToString(cmds.getVersion_2(), 17, 4).Replace('-', '.');
        }

        /// <summary>
        /// The board's own software version (VER), as M5eReader.MainboardSoftVersion reads it.
        /// </summary>
        public string cmdGetSoftVersion()
        {
            byte[] ver = new byte[4];
            bstream.Write(new byte[] { 0x56, 0x45, 0x52 }, 0, 3);
            ByteStream.ReadAll(bstream, ver, 0, 4);
            return ver[0] + "." + ver[1] + "." + ver[2] + "." + ver[3];
        }

        public void cmdBootFirmware()
        {
            cmds.bootFirmware();
        }

        /// <summary>
        /// A board EEPROM command: frame FF N EE [cmdid] [content] CRC; returns the reply's data.
        /// </summary>
        public static byte[] Hc32f460_EE_Commond(ByteStream bs, int timeout, int cmdid, byte[] content)
        {
            List<byte> data = new List<byte> { 0xEE, (byte)cmdid };
            data.AddRange(content);
            byte[] req = m5eCommands.buildM5eMessage(data.ToArray());
            int oldtimeout = bs.readTimeout;
            bs.readTimeout = timeout;
            try
            {
                bs.Write(req, 0, req.Length);
                byte[] rsp = new byte[256 + 7];
                ByteStream.ReadAll(bs, rsp, 0, 5);
                ByteStream.ReadAll(bs, rsp, 5, rsp[1] + 2);
                if (rsp[0] != 0xFF || rsp[2] != 0xEE || ByteConv.ToU16(rsp, rsp[1] + 5) != ByteConv.ToU16(m5eCommands.calcReturnCRC(rsp), 0))
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                if (ByteConv.ToU16(rsp, 3) != 0)
                    throw new OpFaidedException((Reader_ErrCode)ByteConv.ToU16(rsp, 3));
                byte[] ret = new byte[rsp[1]];
                Array.Copy(rsp, 5, ret, 0, ret.Length);
                return ret;
            }
            finally
            {
                bs.readTimeout = oldtimeout;
            }
        }
    }
}
