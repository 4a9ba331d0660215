using System;
using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// A reader on an integrated serial board (IOGET answers YITIJI); used to load the module's firmware.
    /// </summary>
    internal class IntegratedReader
    {
        /// <summary>
        /// A module reply: status and data, as the R2000 command set parses it.
        /// </summary>
        public class DataCmdReturn : M5eReader.R2000Command.R2000DataCmdReturn
        {
        }

        public static IntegratedReader Create(string uri, int baudrate)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public void FirmwareLoad(string file, Reader.FirmwareUpdate uiupdate)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
    }
}
