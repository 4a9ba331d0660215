namespace LanmeBex
{
    public class ReaderConfig
    {
        /// <summary>
        /// If Module Reader poweron from PDA
        /// </summary>
        public static bool PDA_BRANONIX_POWER = false;
        /// <summary>
        /// PDA Barcode Port use COM2
        /// </summary>
        public static bool PDA_BRANONIX_BARCODE_COM2 = false;
        /// <summary>
        /// PDA bluetooth module use COM3
        /// </summary>
        public static bool PDA_BRANONIX_BLUETOOTH_COM3 = false;

        /// <summary>
        /// Whether the judgement of model version number is skipped in the debugging phase of factory
        /// </summary>
        public static bool Is_No_DetectArm7 = false;

        //sg0x21, command code of SearchTagId cmd
        public static byte CmdCode_readTagIdSingle = 0x21;

        //sg0x22, command code of GetTagIdBundle cmd
        public static byte CmdCode_readTagIdMultiple = 0x22;
        
        //sg0x28, command code of Gen2_Read cmd
        public static byte CmdCode_readTagData = 0x28;

        //sg0x48, sub-command code of searchTagIdAsync cmd
        public static byte SubCmdCode_AsyncStartReading = 0x48;

        //sg0x58, sub-command code of searchTagIdAsync cmd for EfSearch mode
        public static byte SubCmdCode_AsyncStartReading_EFMode = 0x58;
    }
}
