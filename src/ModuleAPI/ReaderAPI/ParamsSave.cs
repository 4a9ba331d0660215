using System;
using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// The reader's settings as the bytes kept on the reader (SaveConfiguration), and back.
    /// </summary>
    internal static class ParamsSave
    {
        public static void BytesToParams(Reader rd, byte[] data)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public static byte[] ParamsTobytes(Reader rd, PARAMLS ls)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
    }
}
