/*
 * Two TagData subclasses differ only in the TagProtocol they report, IPX64 or IPX256, and each
 * passes its EPC bytes unchanged to the base constructor.
 */
using ModuleLibrary;

namespace LanmeBex.Ipx
{
    public class IPX64TagData : TagData
    {
         public override TagProtocol Protocol
        {
            get { return TagProtocol.IPX64; }
        }

        public IPX64TagData(byte[] epcBytes)
            : base(epcBytes)
        { }
    }

     public class IPX256TagData : TagData
    {
        public override TagProtocol Protocol
        {
            get { return TagProtocol.IPX256; }
        }

        public IPX256TagData(byte[] epcBytes)
            : base(epcBytes)
        { }
    }
}
