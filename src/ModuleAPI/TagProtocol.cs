namespace LanmeBex
{
    /// <summary>
    /// Specifies the tag protocol.
    /// </summary>
    public enum TagProtocol
    {
        /// <summary>No Tag Protocol.</summary>
        NONE = 0x0,
        /// <summary>ISO 18K-6C/EPCGen2.</summary>
        GEN2 = 0x01,
        /// <summary>ISO 18K-6B </summary>
        ISO180006B = 0x02,
        /// <summary>ISO 18K-6B UCode</summary>
        ISO180006B_UCODE = 0x03,
        /// <summary>IPX64 Tag Protocol</summary>
        IPX64 = 0x04,
        /// <summary>IPX256 Tag Protocol</summary>
        IPX256 = 0x05,
        /// <summary> GB protocol </summary> 
        GB = 0x07
    }

    internal enum StreamType
    {
        bySerial = 0,
        byTcp = 1,
        byPci = 2
    }
    
    /// <summary> 
    /// Interface for matching tag data 
    /// </summary> 
    public interface TagFilter
    {
        int FilterBank { get; }
        int FilterAddress { get; }
        int FilterLength { get; }
        byte[] FilterData { get; }
        bool IsInvert { get; }
    }
}
