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

        private NeportM5eReader rd = new NeportM5eReader();

        /// <summary>
        /// Opens the board's module as the maintenance handle of Reader.Create does (a serial port at baudrate).
        /// </summary>
        public static IntegratedReader Create(string uri, int baudrate)
        {
            IntegratedReader ir = new IntegratedReader();
            ir.rd.InitMrdr(uri.ToLower().StartsWith("com") && !uri.Contains(":") ? uri + ":" + baudrate : uri, ReaderType.INTEGRATEDREADER_SERIAL);
            ir.rd.bs = ir.rd.Getbytestream__();
            return ir;
        }

        /// <summary>
        /// The module's firmware, through M5eReader.FirmwareLoad; the link closes afterwards.
        /// </summary>
        public void FirmwareLoad(string file, Reader.FirmwareUpdate uiupdate)
        {
            try
            {
                rd.FirmwareLoad(file, uiupdate);
            }
            finally
            {
                rd.Disconnect();
            }
        }
    }
}
