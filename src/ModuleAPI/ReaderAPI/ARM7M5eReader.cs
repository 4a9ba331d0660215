/*
 * Drives a reader module over the serial link held in pvtM5e, adding GPIO, reset, board EE and
 * firmware-loading paths on top of M5eReader. GPI and GPO requests are serialized through
 * pvtM5e._commLock and take one of two routes. While an asynchronous read is running, the command
 * is written and a flag that this code clears first is then polled. Otherwise the reply is read
 * synchronously and its header is checked. The three-argument InitMrdr builds tabAntsByGPO,
 * publishes AntennaPorts from it and marks which entries match the connected logical antennas.
 * Firmware loading and version queries go through ARM7BootLoaderCommands, which Disconnect closes
 * before the base disconnect.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.IO;

using ModuleLibrary;

namespace LanmeBex
{
    class ARM7M5eReader : M5eReader
    {
        /// <summary>
        /// Bootloader channel, created by the two-argument InitMrdr or on the first FirmwareLoad.
        /// After the three-argument InitMrdr it stays null until FirmwareLoad runs, so in that case
        /// Getbytestream__arm7 returns null and Disconnect skips Close.
        /// </summary>
        private ARM7BootLoaderCommands btcommands = null;

        internal override void ResetModule()
        {
            // Writes 32 bytes of 0xFF straight to the port without taking _commLock and without
            // reading any reply.
            byte[] txbuff = new byte[32];
            for (int i = 0; i < 32; i++)
                txbuff[i] = 0xff;
            pvtM5e.m5e.Write(txbuff, 0, 32);
        }

        public override byte[] BoardEECommand(int cmdid, int timeout, byte[] content)
        {
            // Hands the request to the static helper on the raw port; timeout and cmdid swap
            // places to match the helper's parameter order.
            return ARM7BootLoaderCommands.Hc32f460_EE_Commond(pvtM5e.m5e, timeout, cmdid, content);
        }

        internal override GPIState[] GPIGet__()
        {
            lock (pvtM5e._commLock)
            {
                // In async mode no reply is read here: the request is written, IsAsyncRecvGPIGet
                // is polled until it turns true, and then the bit mask in AsyncGPIState is
                // decoded.
                if (m_IsAsyncReading)
                {
                    int num = 3;
                    // Makes up to three attempts. Each waits 20 polls of 10 ms (about 200 ms)
                    // before counting as failed, and an IOException on the third attempt throws at
                    // once.
                    for (int i = 0; i < num; )
                    {
                        byte[] commandSend = { 0x47, 0x49, 0x4F };    //GIO
                        try
                        {
                            // Cleared before each write so that a flag left over from an earlier
                            // reply is not taken as the answer to this request.
                            IsAsyncRecvGPIGet = false;
                            pvtM5e.m5e.Write(commandSend, 0, commandSend.Length);

                            for (int j = 0; j < 20; j++)
                            {
                                if (IsAsyncRecvGPIGet)
                                {
                                    GPIState[] states = new GPIState[4];
                                    for (int k = 0; k < 4; k++)
                                    {
                                        // Bit k of AsyncGPIState gives input k+1; for example, a
                                        // mask of 0x05 reports inputs 1 and 3 high and inputs 2
                                        // and 4 low.
                                        states[k] = new GPIState { GpiId = k + 1, State = ((AsyncGPIState >> k) & 1) == 1 };
                                    }
                                    return states;
                                }
                                System.Threading.Thread.Sleep(10);
                            }
                            i++;
                        }
                        catch (System.IO.IOException)
                        {
                            i++;
                            if (i >= num)
                                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
                        }
                    }
                    // Reached when all three attempts time out without an IOException on the last
                    // one.
                    throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
                }
                else
                {
                    // The 6-byte reply must start with the same five bytes as this command,
                    // followed by one status byte whose low four bits hold inputs 1 to 4. Any
                    // header mismatch throws MSG_FORMAT_ERROR.
                    byte[] commandSend = { 0x49, 0x4F, 0x47, 0x45, 0x54 };    //IOGET
                    pvtM5e.m5e.Write(commandSend, 0, commandSend.Length);

                    byte[] getBytes = new byte[6];
                    ByteStream.ReadAll(pvtM5e.m5e, getBytes, 0, 6);
                    if (!(getBytes[0] == 0x49 && getBytes[1] == 0x4F && getBytes[2] == 0x47 && getBytes[3] == 0x45) || !(getBytes[4] == 0x54))
                        throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);

                    GPIState[] states = new GPIState[4];

                    for (int i = 0; i < 4; i++)
                    {
                        states[i] = new GPIState();
                        states[i].GpiId = i + 1;
                        if (((getBytes[5] >> i) & 1) == 1)
                            states[i].State = true;
                        else
                            states[i].State = false;
                    }

                    return states;
                }
            }
        }

        /// <summary>
        /// Single-pin read. The pin is 1-based and must be 1 to 4, and this is checked inside the
        /// lock before any I/O.
        /// </summary>
        internal override bool GPIGet__(int pin)
        {
            lock (pvtM5e._commLock)
            {
                if (pin < 1 || pin > 4)
                    throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                // Reuses the four-input async read and picks index pin-1, so it inherits that
                // path's retries and timeouts. Re-entering _commLock on the same thread is allowed
                // by C# lock.
                if (m_IsAsyncReading)
                    return GPIGet__()[pin - 1].State;

                byte[] commandSend = { 0x49, 0x4F, 0x47, 0x45, 0x54 };    //IOGET
                pvtM5e.m5e.Write(commandSend, 0, commandSend.Length);

                byte[] getBytes = new byte[6];
                ByteStream.ReadAll(pvtM5e.m5e, getBytes, 0, 6);
                if (!(getBytes[0] == 0x49 && getBytes[1] == 0x4F && getBytes[2] == 0x47 && getBytes[3] == 0x45) || !(getBytes[4] == 0x54))
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);

                // For pin 3, bit 2 of the status byte is tested; for example, a status byte of
                // 0x04 returns true.
                if (((getBytes[5] >> (pin - 1)) & 1) == 1)
                    return true;
                else
                    return false;
            }
        }

        internal override void GPOSet__(int pin, bool state)
        {
            lock (pvtM5e._commLock)
            {
                // When the GpoTarget parameter is 1, the base class sets the output instead, and
                // the call returns before the 1 to 5 range check below.
                int gpoTarget = (int)ParamGet__("GpoTarget");
                if (gpoTarget == 1)
                {
                    base.GPOSet__(pin, state);
                    return;
                }

                // Outputs accept pins 1 to 5, one more than the inputs.
                if (pin < 1 || pin > 5)
                    throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);

                if (m_IsAsyncReading)
                {
                    byte[] txBytes = new byte[6];
                    txBytes[0] = 0x53;
                    txBytes[1] = 0x49;
                    txBytes[2] = 0x4F;
                    txBytes[3] = 0x01;
                    txBytes[4] = (byte)pin;
                    if (state)
                        txBytes[5] = 1;
                    else
                        txBytes[5] = 0;
                    // Cleared before writing so that the loop waits for the acknowledgement to
                    // this request only.
                    IsAsyncRecvGPOSet = false;
                    pvtM5e.m5e.Write(txBytes, 0, txBytes.Length);

                    // Sleeps 10 ms before each check and gives up when i reaches 150, about 1.5 s
                    // in total. Unlike the GPI path, there is no retry.
                    for (int i = 0; true; i++)
                    {
                        if (i == 150)
                            throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);

                        System.Threading.Thread.Sleep(10);
                        if (IsAsyncRecvGPOSet)
                            break;
                    }
                    return;
                }

                // Byte 6 carries the pin and byte 7 the level (1 or 0). Success requires a 7-byte
                // reply that matches a fixed header and fixed trailing bytes, otherwise
                // MSG_FORMAT_ERROR is thrown.
                byte[] commandSend = { 0x49, 0x4F, 0x53, 0x45, 0x54, 0x01, 0x0F, 0x01 };  //IOSET
                commandSend[0] = 0x49;
                commandSend[1] = 0x4F;
                commandSend[2] = 0x53;
                commandSend[3] = 0x45;
                commandSend[4] = 0x54;
                commandSend[5] = 0x01;
                commandSend[6] = (byte)pin;
                if (state)
                    commandSend[7] = 1;
                else
                    commandSend[7] = 0;

                pvtM5e.m5e.Write(commandSend, 0, commandSend.Length);

                byte[] getBytes = new byte[7];
                ByteStream.ReadAll(pvtM5e.m5e, getBytes, 0, 7);

                if (!(getBytes[0] == 0x49 && getBytes[1] == 0x4F && getBytes[2] == 0x53 && getBytes[3] == 0x45 && getBytes[4] == 0x54 && getBytes[5] == 0x4F) || !(getBytes[6] == 0x4B))
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
            }
        }


        /// <summary>
        /// Sends a fixed four-byte request and expects a fixed two-byte reply, throwing opcode_err
        /// on anything else. It carries no baud value and takes no lock.
        /// </summary>
        public void cmdSetFWBaudRate()
        {
            byte[] commandSend = { 0x53, 0x4d, 0x36, 0x45 };
            byte[] getBytes = new byte[2];
            pvtM5e.m5e.Write(commandSend, 0, commandSend.Length);
            
            ByteStream.ReadAll(pvtM5e.m5e, getBytes, 0, 2);
            
            if (!(getBytes[0] == 0x4f && getBytes[1] == 0x4b))
                throw new OpFaidedException(Reader_ErrCode.opcode_err);
        }

        protected override void SendInitCommands(m5eCommands m5e, Region region)
        {
            try
            { 
            }
            catch (ModuleLibrary.ModuleException)
            {
            }
            
              try
            {
            }
            catch
            {
            }
        

            // Only for paths that do not contain "com" (InitMrdr lower-cases the path), this
            // registers FwBaudRate2. Its setter rejects every value except 230400 with
            // INVALID_READER_PARAMETER; otherwise it sends cmdSetFWBaudRate and returns the value
            // unchanged.
            if (!path_.Contains("com"))
            {
                ParamAdd("FwBaudRate2", new Setting(typeof(int), null, true, null, delegate(object val)
                {
                    if (230400 != ((int)val))
                    {
                        throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                    }
                    cmdSetFWBaudRate();
                    return val;
                }
                ));
            }
        }

        public override void FirmwareLoad(string filename, FirmwareUpdate uiupdate)
        {
            if (btcommands == null)
                btcommands = new ARM7BootLoaderCommands(path_);
            // The listed UpFw types load at 115200 and pass their own type. Every other type loads
            // at 9600 as MT_A7_FOURANTS.
            if (Type_ == ReaderType.UpFw_SLR1100 || Type_ == ReaderType.UpFw_SLR3200
          || Type_ == ReaderType.UpFw_SLR3000 || Type_ == ReaderType.UpFw_SLR3100 || Type_ == ReaderType.UpFw_SLR5100 || Type_ == ReaderType.UpFw_SLR5200)
                btcommands.FirmwareLoad(filename, uiupdate, 115200, Type_);
            else
                btcommands.FirmwareLoad(filename, uiupdate, 9600, ReaderType.MT_A7_FOURANTS);
        }

        public ByteStream Getbytestream__arm7()
        {
            if (btcommands != null)
                return btcommands.bstream;
            else
                return null;
        }

        public override void Disconnect()
        {
            // Closes the bootloader channel first, when one exists, and then the base connection.
            if (btcommands != null)
                btcommands.Close();
            base.Disconnect();
        }

        /// <summary>
        /// Bootloader-only setup: it builds ARM7BootLoaderCommands on the path but not pvtM5e, and
        /// registers the SoftwareVersion and BootFirmware settings that go through that channel.
        /// </summary>
        internal override void InitMrdr(string path, ReaderType type)
        {
            path_ = path.ToLower();
            Type_ = type;
            btcommands = new ARM7BootLoaderCommands(path_);

            ParamAdd("SoftwareVersion", new Setting(typeof(string), null, false, delegate(object val)
            {
                string moduleOS;
                // The read timeout is lowered to 1000 for the version query and restored in
                // finally, even when both queries fail.
                int readTimeout_set = btcommands.bstream.readTimeout;
                btcommands.bstream.readTimeout = 1000;
                try
                {
                    // Tries the firmware-side version command first and falls back to
                    // cmdGetSoftVersion on any exception; an exception from the fallback
                    // propagates.
                    moduleOS = btcommands.cmdGetSoftVersion_fw();
                }
                catch
                {
                    moduleOS = btcommands.cmdGetSoftVersion();
                }
                finally 
                {
                    btcommands.bstream.readTimeout = readTimeout_set;
                }
                return moduleOS;
            }, null));


            // Write-only setting: any value triggers cmdBootFirmware, and the setter returns null.
            ParamAdd("BootFirmware", new Setting(typeof(bool), null, true, null, delegate(object val)
            {
                btcommands.cmdBootFirmware();
                return null;
            }));
        }

        /// <summary>
        /// Full setup: it creates and opens ARM7m5eCommands, shares hwdtls_ with it and resets the
        /// reader, then rebuilds the antenna state. pvtM5e must be open before ResetReader,
        /// setReaderConfiguration and GetConnectLogAnts run.
        /// </summary>
        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            path_ = path.ToLower();
            _region = region;
            pvtM5e = new ARM7m5eCommands();
            pvtM5e.m5eunitype = hwdtls_;

            pvtM5e.Init(path_, type);
            pvtM5e.Open(path_);
            ResetReader();
            hwdtls_.moduleToString = pvtM5e.m5eunitype.moduleToString;
            Type_ = type;
            Msp = new ModuleSaveParams(this, hwdtls_.module, hwdtls_.logictype);

            // Cached last antenna, channel, GPO and operation values are reset to -1 or emptied
            // before the table is rebuilt.
            lastSearchAnts.Clear();
            lastChanid = -1;
            lastGPO1state = -1;
            lastGPO2state = -1;
            lastLogAnt = -1;
            lastReaderOpType = -1;

            tabAntsByGPO.Clear();

            // Only MT_A7_TWOANTS and MT_A7_FOURANTS fill the table. Any other type leaves it
            // empty, so AntennaPorts becomes an empty array unless the module is in the
            // single-port list below.
            switch (type)
            {
                case ReaderType.MT_A7_TWOANTS:
                    for (int i = 0, j = hwdtls_.selfcheckants; i < j; i++)
                        tabAntsByGPO.Add(i + 1, new AntByGPO(i + 1, 0, 0, i + 1));
                    break;
                case ReaderType.MT_A7_FOURANTS:
                    // SLR1100 gets a fixed four-entry table plus setReaderConfiguration(3, 2).
                    // SLR5800 and SLR6000 get 8 direct entries, SLR5900 and SLR6100 get 16, and
                    // any other module of this type gets none.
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
            }

            List<int> ants = new List<int>();
            foreach (int ant in tabAntsByGPO.Keys)
            {
                ants.Add(ant);
            }
            // These modules publish AntennaPorts as just {1}, whatever the table built above
            // holds.
            if (hwdtls_.module == Reader.Module_Type.MODOULE_SLR3000 || hwdtls_.module == Reader.Module_Type.MODOULE_SLR3100
                || hwdtls_.module == Reader.Module_Type.MODOULE_SLR3200 || hwdtls_.module == Reader.Module_Type.MODOULE_SLR5100
                || hwdtls_.module == Reader.Module_Type.MODOULE_SLR5200 || hwdtls_.module == Reader.Module_Type.MODOULE_SLR5300
                || hwdtls_.module == Reader.Module_Type.MODOULE_SLR1200 || hwdtls_.module == Reader.Module_Type.MODOULE_SFM2100)
                ParamAdd("AntennaPorts", new Setting(typeof(int[]), new int[] { 1 }));
            else
                ParamAdd("AntennaPorts", new Setting(typeof(int[]), ants.ToArray()));


            // Marks each table entry connected when its LogAntid appears in the module's reported
            // list. The loop indexes keys 1 to Count, which matches every table built above.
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
