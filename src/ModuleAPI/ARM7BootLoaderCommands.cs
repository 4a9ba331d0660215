using System;
using LanmeBex;

namespace ModuleLibrary
{
    /// <summary>
    /// Bootloader commands of the ARM7 mainboard, on its own link to the board.
    /// </summary>
    internal class ARM7BootLoaderCommands
    {
        internal ByteStream bstream;

        public ARM7BootLoaderCommands(string url)
        {
        }

        public void Close()
        {
            if (bstream != null)
                bstream.Close();
        }

        public void FirmwareLoad(string file, Reader.FirmwareUpdate uiupdate, bool isBoot, int timeoutMs)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public void FirmwareLoad(string file, Reader.FirmwareUpdate uiupdate, int baud, ReaderType type)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public string cmdGetSoftVersion_fw()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public string cmdGetSoftVersion()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public void cmdBootFirmware()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public static byte[] Hc32f460_EE_Commond(ByteStream bs, int timeout, int cmdid, byte[] content)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
    }
}
