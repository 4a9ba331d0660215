/*
 * An M6e-module reader, on an ARM7 board or a serial board, built on M5eReader. OpenModule picks
 * the command class from the board type, then Init and Open it on the lowercased path. Of the two
 * InitMrdr overloads, the one without a region keeps the current _region and only sends the init
 * commands; the one with a region resets the reader, clears the cached last-used antenna, channel,
 * GPO and operation state, and builds the antenna table that becomes the AntennaPorts setting.
 */
using System;
using System.Collections.Generic;
using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// A reader with an M6e module (M6E: 4 antennas, M6E_MICRO: 2), on an ARM7 board or behind a serial link.
    /// </summary>
    class M6eReader : M5eReader
    {
        internal override void ResetModule()
        {
            byte[] txbuff = new byte[50];
            for (int i = 0; i < 50; i++)
                txbuff[i] = 0xff;
            // Writes a run of 0xFF bytes to the module link: 32 on the ARM7 path, all 50
            // otherwise.
            pvtM5e.m5e.Write(txbuff, 0, pvtM5e is ARM7m5eCommands ? 32 : 50);
        }

        protected override void SendInitCommands(m5eCommands m5e, Region region)
        {
            // Only a bare serial name such as "com3" gets 115200; a path with ":" already carries
            // its own baud rate. path_ is lowercased in OpenModule, so "COM3" matches too.
            if (path_.StartsWith("com") && !path_.Contains(":"))
                m5e.setPhySpeed(115200);
        }

        private void OpenModule(string path, ReaderType type)
        {
            path_ = path.ToLower();
            Type_ = type;
            if (hwdtls_.board == Reader.MaindBoard_Type.MAINBOARD_SERIAL)
                pvtM5e = new Neportm5eCommands();
            else
                pvtM5e = new ARM7m5eCommands();
            pvtM5e.m5eunitype = hwdtls_;
            pvtM5e.Init(path_, type);
            pvtM5e.Open(path_);
        }

        internal override void InitMrdr(string path, ReaderType type)
        {
            OpenModule(path, type);
            SendInitCommands(pvtM5e, _region);
            Msp = new ModuleSaveParams(this, hwdtls_.module, hwdtls_.logictype);
        }

        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            _region = region;
            OpenModule(path, type);
            ResetReader();
            Msp = new ModuleSaveParams(this, hwdtls_.module, hwdtls_.logictype);

            lastSearchAnts.Clear();
            lastChanid = -1;
            lastGPO1state = -1;
            lastGPO2state = -1;
            lastLogAnt = -1;
            // -1 marks each cached value as unknown, so the next operation cannot take it as
            // already set.
            lastReaderOpType = -1;

            tabAntsByGPO.Clear();
            // The micro module has 2 antenna ports and every other module 4; each port starts
            // mapped to itself with both GPO values 0.
            int num = hwdtls_.module == Reader.Module_Type.MODOULE_M6E_MICRO ? 2 : 4;
            for (int i = 1; i <= num; i++)
                tabAntsByGPO.Add(i, new AntByGPO(i, 0, 0, i));
            ParamAdd("AntennaPorts", new Setting(typeof(int[]), new List<int>(tabAntsByGPO.Keys).ToArray()));
        }

        /// <summary>
        /// One tag through 0x21 on the module's current antenna: the reply data is PC, EPC and the tag's CRC.
        /// No tag gives null.
        /// </summary>
        internal override TagReadData ReadSingle_(ushort timeout)
        {
            byte[] rsp = pvtM5e.readTagIdSingle(timeout);
            // A reply too short to hold the 2-byte PC and the 2-byte CRC means no tag was read.
            if (rsp.Length < 4)
                return null;
            TagReadData trd = new TagReadData();
            trd.pvtPC = ByteConv.ToU16(rsp, 0);
            // A 16-byte reply yields a 12-byte EPC between the PC and the CRC.
            byte[] epc = new byte[rsp.Length - 4];
            Array.Copy(rsp, 2, epc, 0, epc.Length);
            trd.pvtTagData = new Gen2.Gen2TagData(epc);
            trd.pvtCRC = ByteConv.ToU16(rsp, rsp.Length - 2);
            trd.pvtReadCount = 1;
            return trd;
        }
    }
}
