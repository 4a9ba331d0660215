using System;
using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// A reader with an M6e module.
    /// </summary>
    class M6eReader : M5eReader
    {
        internal override void ResetModule()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        protected override void SendInitCommands(m5eCommands m5e, Region region)
        {
        }

        internal override void InitMrdr(string path, ReaderType type)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
    }
}
