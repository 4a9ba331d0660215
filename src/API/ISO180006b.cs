using ModuleLibrary;

namespace LanmeBex.ISO180006b
{
    public enum ISO180006B_ModulationDepth
    {
        ISO180006B_ModulationDepth99percent = 0,
        ISO180006B_ModulationDepth11percent = 1
    }

    ///Delimiter before SOF header.
    public enum ISO180006B_Delimiter
    {
        /// <summary>
        /// Each member's value is set explicitly, so it does not depend on its position.
        /// </summary>
        ISO180006B_Delimiter1 = 1,
        ISO180006B_Delimiter4 = 4

    }

    /// <summary>
    /// Members are numbered 0 to 3 by position, so reordering or inserting one changes their
    /// integer values.
    /// </summary>
    public enum SelectOp
    {
        /// equal
        EQUALS,
        /// not equal
        NOTEQUALS,
        /// less than
        LESSTHAN,
        /// greater than
        GREATERTHAN
    }

    public enum MemBank
    {
		/// ISO18000-6B memory bank
        ISO180006BMEM = 4
    }
}
