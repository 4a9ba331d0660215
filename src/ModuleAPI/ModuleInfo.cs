namespace ModuleLibrary
{
    /// <summary>
    /// What the module reports in its version reply.
    /// </summary>
    internal class VersionInfo
    {
        public string Bootloader;
        public string Hardware;
        public string FirmwareDate;
        public string Firmware;
        public string Model;
        public TagProtocol[] SupportedProtocols;
    }

    /// <summary>
    /// Current, maximum and minimum power in centi-dBm.
    /// </summary>
    internal class TxPowerInfo
    {
        public ushort Cur;
        public ushort Max;
        public ushort Min;
    }

    internal class HardwareInfo
    {
        public string PartNumber;
        public string AgileAssemblyRevision;
        public string SerialNumber;
    }

    internal class AntennaConfiguration
    {
        public byte pvtTxAntenna;
        public byte pvtRxAntenna;
        public bool[] pvtPortTerminated;
    }
}
