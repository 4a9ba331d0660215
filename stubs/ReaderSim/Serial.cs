namespace ReaderSim
{
    /// <summary>
    /// What the bare-module readers (NeportM5eReader, M6eReader) send beyond the shared set: 0x06, the serial
    /// link's baud rate, and 0x21, one tag.
    /// </summary>
    public partial class Device
    {
        /// <summary>The module's serial baud rate, as 0x06 sets it.</summary>
        public uint Baud = 115200;

        partial void RegisterSerial()
        {
            Ops[0x06] = (s, p) => { Baud = U32(p, 0); return Reply(0x06, new byte[0]); };
            // 0x21 [timeout u16]: the first live tag on the tag-operation antenna, as PC, EPC and CRC.
            Ops[0x21] = (s, p) =>
            {
                SimTag t = Tags.Find(x => !x.Killed && x.Antenna == TagopAnt);
                if (t == null)
                    throw new SimError(NoTagsFound);
                return Reply(0x21, Concat(SimTag.Bytes(t.Epc, 1, t.Epc.Length - 1), BE16(t.Epc[0])));
            };
        }
    }
}
