/*
 * Drives reader modules through Neportm5eCommands, covering module reset, serial speed setup and
 * construction of the antenna table. The two-argument InitMrdr opens the link and runs
 * SendInitCommands, marking the firmware version unknown if that fails. The three-argument form
 * opens the link, resets the reader and builds tabAntsByGPO by reader type and module, then
 * publishes AntennaPorts and records which entries are connected.
 */
using System;

using ModuleLibrary;

namespace LanmeBex
{
    class NeportM5eReader : M5eReader
    {
        internal override void ResetModule()
        {
            byte[] txbuff = new byte[50];
            for (int i = 0; i < 50; i++)
                txbuff[i] = 0xff;
            // The port is forced to 9600 before the 50 bytes of 0xFF are written, so the reset
            // goes out at that speed whatever speed was in use. The speed is not restored here.
            pvtM5e.m5e.PhySpeed = 9600;//这个函数主要是为了不同波特率的UHF模块复位，比如样机复位
            pvtM5e.m5e.Write(txbuff, 0, 50);
        }
        protected override void SendInitCommands(m5eCommands m5e, Region region)
        {
            // Only paths starting with "com" are changed. A path containing ':' counts as already
            // configured for baud rate; otherwise the module link is set to 115200.
            System.Diagnostics.Debug.WriteLine("after bootFirmware:" + Environment.TickCount.ToString());
            //判断如果是串口
           if (path_.StartsWith("com"))
            {
                //初始化波特率
                bool _isbaudrateConfiged = false;
                bs = new SerialByteStream();
                if (path_.Contains(":"))
                {
                    _isbaudrateConfiged = true;
                }

                if (!_isbaudrateConfiged)
                {
                    m5e.setPhySpeed(115200);//115200
                }
                }
            Console.WriteLine();
        }

        internal override void InitMrdr(string path, ReaderType type)
        {
            path_ = path.ToLower();
            pvtM5e = new Neportm5eCommands();

            pvtM5e.Init(path_, type);
            Type_ = type;
            pvtM5e.Open(path_);
            // Any failure sets Version.Firmware to "unknown" (when Version exists) and rethrows
            // the original exception.
            try
            {
                SendInitCommands(pvtM5e, _region);
                Msp = new ModuleSaveParams(this, hwdtls_.module, hwdtls_.logictype);
            }
            catch
            {
                if (Version != null)
                    Version.Firmware = "unknown";
                throw;
            }
        }
        /// <summary>
        /// Opens and resets the link without calling SendInitCommands, then clears cached state and
        /// rebuilds the antenna table from the MT_ reader type.
        /// </summary>
        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            path_ = path.ToLower();
            _region = region;
            pvtM5e = new Neportm5eCommands();
            pvtM5e.m5eunitype = hwdtls_;
            pvtM5e.Init(path_, type);
            pvtM5e.Open(path_);
            ResetReader();

            Type_ = type;
            Msp = new ModuleSaveParams(this, hwdtls_.module, hwdtls_.logictype);

            lastSearchAnts.Clear();
            lastChanid = -1;
            lastGPO1state = -1;
            lastGPO2state = -1;
            lastLogAnt = -1;
            lastReaderOpType = -1;

            tabAntsByGPO.Clear();

            switch (type)
            {
                case ReaderType.MT_TWOANTS:
                    tabAntsByGPO.Add(1, new AntByGPO(1, 0, 0, 1));
                    tabAntsByGPO.Add(2, new AntByGPO(2, 0, 0, 2));
                    break;
                // Same rule as the ARM7 reader: SLR1100 gets a fixed four-entry table with
                // setReaderConfiguration(3, 2), SLR5800 and SLR6000 get 8 entries, SLR5900 and
                // SLR6100 get 16, and other modules get none.
                case ReaderType.MT_FOURANTS:
                    if (hwdtls_.module == Reader.Module_Type.MODOULE_SLR1100)
                    {
                        tabAntsByGPO.Add(1, new AntByGPO(1, 2, 0, 1));
                        tabAntsByGPO.Add(2, new AntByGPO(1, 2, 1, 3));
                        tabAntsByGPO.Add(3, new AntByGPO(2, 2, 0, 2));
                        tabAntsByGPO.Add(4, new AntByGPO(2, 2, 1, 4));
                        pvtM5e.setReaderConfiguration(3, 2);
                    }
                    else if (hwdtls_.module == Reader.Module_Type.MODOULE_SLR5900 || hwdtls_.module == Reader.Module_Type.MODOULE_SLR5800 || hwdtls_.module == Reader.Module_Type.MODOULE_SLR6000 || hwdtls_.module == Reader.Module_Type.MODOULE_SLR6100)
                    {
                        int num = 0;
                        if (hwdtls_.module == Reader.Module_Type.MODOULE_SLR5800 || hwdtls_.module == Reader.Module_Type.MODOULE_SLR6000)
                            num = 8;
                        else
                            num = 16;
                        for (int i = 0; i < num; i++)
                            tabAntsByGPO.Add(i + 1, new AntByGPO(i + 1, 0, 0, i + 1));
                    }
                    break;
                // Fixed three-entry table with setReaderConfiguration(3, 1).
                case ReaderType.MT_THREEANTS:
                    tabAntsByGPO.Add(1, new AntByGPO(2, 0, 0, 2));
                    tabAntsByGPO.Add(2, new AntByGPO(1, 1, 1, 5));
                    tabAntsByGPO.Add(3, new AntByGPO(1, 1, 0, 1));
                    pvtM5e.setReaderConfiguration(3, 1);
                    break;
                case ReaderType.MT_ONEANT:
                    // The module checks match substrings of the enum name, so any name containing
                    // SIM, SFM or FDM, a module value of 0, or IsSelfcheckants takes the
                    // selfcheckants count. A count of 0 leaves the table empty.
                    if (hwdtls_.module.ToString().IndexOf("SIM") != -1 || hwdtls_.module.ToString().IndexOf("SFM") != -1
                        || hwdtls_.module.ToString().IndexOf("FDM") != -1 || hwdtls_.module == 0 || hwdtls_.IsSelfcheckants)
                    {
                        for (int i = 0, j = hwdtls_.selfcheckants; i < j; i++)
                            tabAntsByGPO.Add(i + 1, new AntByGPO(i + 1, 0, 0, i + 1));
                    }
                    else
                        tabAntsByGPO.Add(1, new AntByGPO(1, 0, 0, 1));
                    break;
            }

            System.Collections.Generic.List<int> ants = new System.Collections.Generic.List<int>();
            foreach (int ant in tabAntsByGPO.Keys)
            {
                ants.Add(ant);
            }
                // There is no single-port override here: AntennaPorts lists every key in the
                // table, and an unlisted reader type gives an empty array.
                ParamAdd("AntennaPorts", new Setting(typeof(int[]), ants.ToArray()));

            // An entry is marked connected when its LogAntid appears in the module's reported
            // list. Keys run 1 to Count in every table built above.
            int[] logants = pvtM5e.GetConnectLogAnts();

            for (int i = 1; i <= tabAntsByGPO.Count; i++)
            {
                bool flags = false;
                foreach (int x in logants)
                {
                    if (x == tabAntsByGPO[i].LogAntid)
                    {
                        flags = true;
                        break;
                    }
                }
                tabAntsByGPO[i].isConnect = flags;
            }
        }

    }
}
