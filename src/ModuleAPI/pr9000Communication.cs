using System;
using System.Collections.Generic;
using LanmeBex;
using System.Diagnostics;

namespace ModuleLibrary
{
    internal class pr9000Commands
    {
        internal const byte Msg_Preamble = 0xBB;
        internal const byte End_Mark = 0x7E;
        internal const byte Msg_Type_Cmd = 0x00;
        internal const byte Msg_Type_Resp = 0x01;
        internal const byte Msg_Type_Notif = 0x02;
        internal const byte Get_Reader_Information_Code = 0x03;
        internal const byte Get_Region_Code = 0x06;
        internal const byte Set_Region_Code = 0x07;
        internal const byte Get_TypeC_A_I_Select_Parameters_Code = 0x0B;
        internal const byte Set_TypeC_A_I_Select_Parameters_Code = 0x0C;
        internal const byte Get_TypeC_A_I_Query_Related_Parameters_Code = 0x0D;
        internal const byte Set_TypeC_A_I_Query_Related_Parameters_Code = 0x0E;
        internal const byte Read_TypeC_Tag_ID_Single = 0x22;
        internal const byte Read_TypeC_Tag_ID_Multiple_Code = 0x27;
        internal const byte Stop_Read_TypeC_Tag_ID_Multiple_Code = 0x28;
        internal const byte Read_TypeC_Tag_Memory_Code = 0x39;
        internal const byte Write_TypeC_Tag_Data_Code = 0x49;
        internal const byte Kill_TypeC_Tag_Code = 0x65;
        internal const byte Lock_TypeC_Tag_Code = 0x82;
        internal const byte Get_current_RF_channel_Code = 0xAA;
        internal const byte Set_current_RF_channel_Code = 0xAB;
        internal const byte Set_FHSS_LBT_control_Code = 0xAD;
        internal const byte RF_CW_signal_control_Code = 0xB0;
        internal const byte Set_Tx_PA_Power_Code = 0xB2;
        internal const byte Set_Tx_DA_Power_Code = 0xB6;
        internal const byte Set_Tx_Offset_Code = 0xB8;
        internal const byte Set_Backscattering_Link_Frequency_Code = 0xBF;
        internal const byte Get_RSSI_Code = 0xC5;
        internal const byte Scan_RSSI_Code = 0xC6;
        internal const byte Set_EEPROM_Code = 0xD2;
        internal const byte Set_FWUD_StartCode = 0x99;
        internal const byte Send_FW_Pkg = 0x57;
        internal const byte Command_Failure_Code = 0xFF;
        internal const int InvRC_time = 50;

        internal int NotifyTimeout;
        internal int CmdRespTimeout = 2500;

        internal ByteStream bstream = null;
        private PR9000Reader rd_ = null;

        #region communication
        private byte[] RecvBuffer = null;
        public pr9000Commands(string devurl,PR9000Reader rd)
        {
            rd_ = rd;
            if (devurl.StartsWith("com"))
            {
                bstream = new SerialByteStream();
            }
            else
            {
                bstream = new SerialOverTcpByteStream();
            }
            RecvBuffer = new byte[1024];
        }

        private void EnsureRecvCapacity(int count)
        {
            if (count > RecvBuffer.Length)
                RecvBuffer = new byte[count];
        }

        private void getError(byte errcode)
        {
            Reader_ErrCode ec = (Reader_ErrCode)errcode;
            switch (ec)
            {
                case Reader_ErrCode.Failure_to_read_the_tag_memory:
                case Reader_ErrCode.Read_TypeC_Tag_ID_Multiple_in_Operation:
                case Reader_ErrCode.Not_in_mode_Read_TypeC_Tag_ID_Multiple:
                case Reader_ErrCode.Invalid_parameter:
                case Reader_ErrCode.Failure_to_write_data:
                case Reader_ErrCode.Failure_to_kill_a_tag:
                case Reader_ErrCode.Failure_to_lock_a_tag:
                case Reader_ErrCode.Failure_to_read_a_tag:
                    Debug.WriteLine("getError throw");
                    throw new OpFaidedException(ec);
                default:
                    Debug.WriteLine("getError throw default");
                    throw new OpFaidedException(ec);
            }
        }

        public byte[] GetPr9000NotifyMsg(byte code)
        {
            int i=0;
            for (; i < 5; i++) RecvBuffer[i] = 0;
            int oldrdtimeout = bstream.readTimeout;
            bstream.readTimeout = NotifyTimeout;
            Debug.WriteLine("bstream.readTimeout: " + NotifyTimeout);
            int len = 0;
            byte msgcode;

            try
            {
                ByteStream.ReadAll(bstream, RecvBuffer, 0, 5);

#if DEBUG
                Console.WriteLine("notify to host header");
                for (i = 0; i < 5; i++)
                {
                    Console.Write("{0:X2} ", RecvBuffer[i]);
                }
                Console.WriteLine("");
#endif

                msgcode = RecvBuffer[2];
                if (RecvBuffer[0] != Msg_Preamble || RecvBuffer[1] != Msg_Type_Notif)
                {
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                }
                len = (RecvBuffer[3] << 8) | RecvBuffer[4];

                EnsureRecvCapacity(len + 1);
                ByteStream.ReadAll(bstream, RecvBuffer, 0, len + 1);

#if DEBUG
                Console.WriteLine("notify to host payload");
                for (i = 0; i < len + 1; i++)
                {
                    Console.Write("{0:X2} ", RecvBuffer[i]);
                }
                Console.WriteLine("");
#endif

                if (msgcode != code)
                {
                    return null;
                }
            }
            catch (TimeoutException)
            {
                Debug.WriteLine("+++++++++++++++++");
                return null;
            }
            finally
            {
                bstream.readTimeout = oldrdtimeout;
            }

            if (RecvBuffer[len] != End_Mark)
                throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);

            if (msgcode == Command_Failure_Code)
                getError(RecvBuffer[0]);

            byte[] resp = new byte[len];
            Array.Copy(RecvBuffer, 0, resp, 0, len);
            return resp;
        }

        /// <summary>
        /// send the command
        /// </summary>
        /// <param name="MsgCode"></param>
        /// <param name="Payload"></param>
        private void SendPr9000Command(byte MsgCode, byte[] Payload)
        {
            ushort payloadlen = (ushort)Payload.Length;
            List<byte> bytes = new List<byte>();
            bytes.Add(Msg_Preamble);
            bytes.Add(pr9000Commands.Msg_Type_Cmd);
            bytes.Add(MsgCode);
            bytes.Add((byte)((payloadlen >> 8) & 0xFF));
            bytes.Add((byte)(payloadlen & 0xFF));
            bytes.AddRange(Payload);
            bytes.Add(End_Mark);
            byte[] nbytes = bytes.ToArray();

#if DEBUG
            Console.WriteLine("host to reader");
            for (int i = 0; i < nbytes.Length; i++)
            {
                Console.Write("{0:X2} ", nbytes[i]);
            }
            Console.WriteLine("");
#endif

            bstream.Write(nbytes, 0, nbytes.Length);
        }

        private byte[] SendRecvPr9000Command(byte MsgCode, byte[] Payload)
        {
            int payloadlen = 0;
            byte msgtype = 0;
            byte msgcode = 0;

            SendPr9000Command(MsgCode, Payload);
            int oldrdtimeout = bstream.readTimeout;
            bstream.readTimeout = CmdRespTimeout;
            int j;
            try
            {
                while(true)
                {
                    Debug.WriteLine("SendRecvPr9000Command while true");
                    for (j = 0; j < 5; j++) RecvBuffer[j] = 0;
                    ByteStream.ReadAll(bstream, RecvBuffer, 0, 5);

#if DEBUG
                    Console.WriteLine("reader to host header");
                    for (j = 0; j < 5; j++)
                    {
                        Console.Write("{0:X2} ", RecvBuffer[j]);
                    }
                    Console.WriteLine("");
#endif

                    msgcode = RecvBuffer[2];
                    msgtype = RecvBuffer[1];
                    if (RecvBuffer[0] != Msg_Preamble)
                    {
                        throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                    }
                    payloadlen = (RecvBuffer[3] << 8) | RecvBuffer[4];

                    EnsureRecvCapacity(payloadlen + 1);
                    ByteStream.ReadAll(bstream, RecvBuffer, 0, payloadlen + 1);

#if DEBUG
                    Console.WriteLine("reader to host payload");
                    for (j = 0; j < payloadlen + 1; j++)
                    {
                        Console.Write("{0:X2} ", RecvBuffer[j]);
                    }
                    Console.WriteLine("");
#endif

                    if (msgtype == Msg_Type_Resp)
                    {
                        Debug.WriteLine("enter msgtype == Msg_Type_Resp");
                        if (RecvBuffer[payloadlen] != End_Mark)
                            throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                        if (msgcode == MsgCode)
                        {
                            break;
                        }
                        else if (msgcode == Command_Failure_Code)
                        {
                            Debug.WriteLine("Command_Failure_Code: " + RecvBuffer[0]);
                            getError(RecvBuffer[0]);
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                throw new FatalInternalException(Reader_ErrCode.err_IO_com);
            }
            finally
            {
                bstream.readTimeout = oldrdtimeout;
            }

            byte[] resp = new byte[payloadlen];
            Array.Copy(RecvBuffer, 0, resp, 0, payloadlen);
            return resp;
        }
        #endregion communication

        #region Pr9000 commands
        // for Get Reader Information Code
        internal enum ReaderInfoKey
        {
            Model = 0x00,
            SN = 0x01,
            Manufacturer = 0x02,
        }

        // for Region
        public enum Pr9000Region
        {
            Korea = 0x01,
            US = 0x02,
            Europe = 0x04,
            Japan = 0x08,
            China1 = 0x16,
            China2 = 0x32,
            Cannotgetregion = 0x07
        }

        internal enum EEPROMop
        {
            Erase = 0xFF,
            Store = 0x01
        }
        
        // value to send: when select
        internal class SelectParas
        {
            internal TargetVal Target;
            internal ActionVal Action = ActionVal.a_A_d_B;
            internal Gen2.MemBank Bank = Gen2.MemBank.MB_Resrv;
            internal uint Pointer = 0;
            internal byte Length = 0;
            internal TruncateVal Truncate = TruncateVal.Disable;
            internal byte[] Mask = null;

            internal byte[] MakeSelectParasBytes()
            {
                byte[] selectparasbytes = null;
                if (Length > 0)
                    selectparasbytes = new byte[7 + ((Length - 1) / 8 + 1)];
                else
                    selectparasbytes = new byte[7];
                selectparasbytes[0] = (byte)(((((int)Target) & 0x07) << 5) | ((((int)Action) & 0x07) << 2) | (int)Bank & 0x03);
                ByteConv.FromU32(selectparasbytes, 1, Pointer);
                selectparasbytes[5] = Length;
                selectparasbytes[6] = (byte)((((int)Truncate) & 0x01) << 7);
                if (Mask != null)
                    Array.Copy(Mask, 0, selectparasbytes, 7, Mask.Length);
                return selectparasbytes;
            }

            internal void ParseSelectBytes(byte[] selectparas)
            {
                Target = (TargetVal)(selectparas[0] >> 5);
                Action = (ActionVal)((selectparas[0] >> 2) & 0x07);
                Bank = (Gen2.MemBank)(selectparas[0] & 0x03);
                Pointer = ByteConv.ToU32(selectparas, 1);
                Length = selectparas[5];
                Truncate = (TruncateVal)((selectparas[6] >> 7) & 0x01);
                if (Length > 0)
                {
                    Mask = new byte[(Length - 1) / 8 + 1];
                    Array.Copy(selectparas, 7, Mask, 0, (Length - 1) / 8 + 1);
                }
            }

            internal enum TargetVal
            {
                Inventoried_S0 = 0x00,
                Inventoried_S1 = 0x01,
                Inventoried_S2 = 0x02,
                Inventoried_S3 = 0x03,
                SL = 0x04,
            }

            internal enum ActionVal
            {
                a_A_d_B = 0x00,
                a_A_n_n = 0x01,
                n_n_d_B = 0x02,
                r_r_n_n = 0x03,
                d_B_a_A = 0x04,
                d_B_n_n = 0x05,
                n_n_a_A = 0x06,
                n_n_r_r = 0x07,
            }

            internal enum TruncateVal
            {
                Disable = 0x00,
                Enable = 0x01,
            }
        }  // end SelectParas

        // value to send: when query
        internal class QueryParas
        {
            internal TRcalDivRat DR = TRcalDivRat.Val8;
            internal MCylPerSybl M = MCylPerSybl.Val1;
            internal TRextVal TRext = TRextVal.No_Pilot_Tone;
            internal SelVal Sel = SelVal.ValAll1;
            internal Gen2.Session ses = Gen2.Session.Session0;
            internal TargetVal Target = TargetVal.ValA;
            internal byte QVal = 0;

            internal enum TRcalDivRat
            {
                Val8 = 0x00,
                Val64_3 = 0x01,
            }

            internal enum MCylPerSybl
            {
                Val1 = 0x00,
                Val2 = 0x01,
                Val4 = 0x02,
                Val8 = 0x03,
            }

            internal enum TRextVal
            {
                No_Pilot_Tone = 0x00,
                Use_Pilot_Tone = 0x01,
            }

            internal enum SelVal
            {
                ValAll1 = 0x00,
                ValAll2 = 0x01,
                ValNotSL = 0x02,
                ValSl = 0x03,
            }

            internal enum TargetVal
            {
                ValA = 0x00,
                ValB = 0x01,
            }

            internal byte[] MakeQueryParasBytes()
            {
                byte[] queryparasbytes = new byte[2];
                queryparasbytes[0] = (byte)((((int)DR) & 0x01) << 7 | (((int)M) & 0x03) << 5 | (((int)TRext) & 0x01) << 4 | (((int)Sel) & 0x03) << 2 | ((int)ses) & 0x03);
                queryparasbytes[1] = (byte)((((int)Target) & 0x01) << 7 | (QVal & 0x0f) << 3);
                return queryparasbytes;
            }

            internal void ParseQueryBytes(byte[] parasbytes)
            {
                if (parasbytes.Length != 2)
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                DR = (TRcalDivRat)((parasbytes[0] >> 7) & 0x01);
                M = (MCylPerSybl)((parasbytes[0] >> 5) & 0x03);
                TRext = (TRextVal)((parasbytes[0] >> 4) & 0x01);
                Sel = (SelVal)((parasbytes[0] >> 2) & 0x03);
                ses = (Gen2.Session)(parasbytes[0] & 0x03);
                Target = (TargetVal)((parasbytes[1] >> 7) & 0x01);
                QVal = (byte)((parasbytes[1] >> 3) & 0x0F);
            }
        }  // End QueryParas

        internal class TagOpCommParas
        {
            internal ushort UL = 0;
            internal ushort PC = 0;
            internal byte[] EPC;

            internal TagOpCommParas(int epclen)
            {
                EPC = new byte[epclen];
            }

            internal void AddToPayLoad(byte[] pld, int offset)
            {
                ByteConv.FromU16(pld, offset, UL);
                ByteConv.FromU16(pld, offset + 2, PC);
                Array.Copy(EPC, 0, pld, offset + 4, EPC.Length);
            }
        }

        // value to receive: epc bank info
        internal class EPCBankInfo
        {
            internal byte[] CRC;
            internal byte[] PC;
            internal byte[] EPC;

            internal EPCBankInfo(int epclen)
            {
                CRC = new byte[2];
                PC = new byte[2];
                EPC = new byte[epclen];
            }
        }  // End EPCBankInfo

        // class value to receive: when FHSS control cmd returns
        internal class ChannelsRssi
        {
            internal byte scn;
            internal byte ecn;
            internal byte bcn;
            internal byte[] Rssis;

            internal ChannelsRssi(byte scn_, byte ecn_)
            {
                scn = scn_;
                ecn = ecn_;
                Rssis = new byte[ecn_ - scn_+ 1];
            }
        }// End ChannlesRssi

        // enum value to send
        internal enum RFCWContl
        {
            RFCWon = 0xFF,
            RFCWoff = 0x00
        }

        #endregion

        public class HardwareInfo
        {
            internal byte[] Model;
            internal byte[] Serialnum;
            internal byte[] Manufacturer;
        }

        // Setup the module. 
        public void Open(string source)
        {
            bstream.SourUrl = source;
            bstream.Open();
            bstream.writeTimeout = 2500;
            bstream.readTimeout = 2500;
            bstream.PhySpeed = 19200;
        }
        public void Close()
        {
            bstream.Close();
        }

        public HardwareInfo InitModule()
        {
            HardwareInfo info = new HardwareInfo();
            info.Model = cmdGetReaderInfo(ReaderInfoKey.Model);
            info.Manufacturer = cmdGetReaderInfo(ReaderInfoKey.Manufacturer);
            info.Serialnum = cmdGetReaderInfo(ReaderInfoKey.SN);
            return info;
        }

        public byte[] cmdGetReaderInfo(ReaderInfoKey infokey)
        {
            byte[] Payload = new byte[1];
            Payload[0] = (byte)infokey;
            return SendRecvPr9000Command(Get_Reader_Information_Code, Payload);
        }

        public Pr9000Region cmdGetCurrentRegion()
        {
            byte[] info = SendRecvPr9000Command(Get_Region_Code, new byte[0]);
            return (Pr9000Region)info[0];
        }

        public void cmdSetRegion(Pr9000Region rg)
        {
            byte[] Payload = new byte[1];
            Payload[0] = (byte)rg;
            SendRecvPr9000Command(Set_Region_Code, Payload);
        }

        public SelectParas cmdGetTypeCSelectParas()
        {
            byte[] info = SendRecvPr9000Command(Get_TypeC_A_I_Select_Parameters_Code, new byte[0]);
            SelectParas paras = new SelectParas();
            paras.ParseSelectBytes(info);
            return paras;
        }
        public void cmdSetTypeCSelectParas(SelectParas paras)
        {
            SendRecvPr9000Command(Set_TypeC_A_I_Select_Parameters_Code, paras.MakeSelectParasBytes());
        }

        public QueryParas cmdGetTypeCQueryParas()
        {
            byte[] resp = SendRecvPr9000Command(Get_TypeC_A_I_Query_Related_Parameters_Code, new byte[0]);
            QueryParas para = new QueryParas();
            para.ParseQueryBytes(resp);
            return para;
        }

        public void cmdSetTypeCQueryParas(QueryParas paras)
        {
            SendRecvPr9000Command(Set_TypeC_A_I_Query_Related_Parameters_Code, paras.MakeQueryParasBytes());
        }

        public void cmdReadTypeCTagIDMultiple(ushort rc)
        {
            byte[] payload = new byte[3];
            payload[0] = 0x22;
            payload[1] = (byte)((rc >> 8) & 0xFF);
            payload[2] = (byte)(rc & 0xFF);
            SendRecvPr9000Command(Read_TypeC_Tag_ID_Multiple_Code, payload);
        }

        public void cmdStopReadTypeCTagIDMultiple()
        {
            SendRecvPr9000Command(Stop_Read_TypeC_Tag_ID_Multiple_Code, new byte[0]);
        }

        public byte[] cmdReadTypeCTagMemory(uint passwd, TagOpCommParas opparas, Gen2.MemBank mbk, ushort startaddr, ushort datalen)
        {
            byte[] payload = new byte[4 + 4 + opparas.EPC.Length + 1 + 2 + 2];
            ByteConv.FromU32(payload, 0, passwd);                           //passwd
            opparas.AddToPayLoad(payload, 4);                               //opparas
            payload[8 + opparas.EPC.Length] = (byte)mbk;                        //membank
            ByteConv.FromU16(payload, opparas.EPC.Length + 9, startaddr);         //startaddr
            ByteConv.FromU16(payload, opparas.EPC.Length + 11, datalen);          //datalen
            return SendRecvPr9000Command(Read_TypeC_Tag_Memory_Code, payload);
        }

        public void cmdWriteTypeCTagData(uint passwd, TagOpCommParas opparas, Gen2.MemBank mbk, ushort startaddr, byte[] data)
        {
            byte[] payload = new byte[4 + 4 + opparas.EPC.Length + 1 + 2 + 2 + data.Length];
            ByteConv.FromU32(payload, 0, passwd);                           //passwd
            opparas.AddToPayLoad(payload, 4);                               //opparas        
            payload[8 + opparas.EPC.Length] = (byte)mbk;                        //membank
            ByteConv.FromU16(payload, opparas.EPC.Length + 9, startaddr);         //startaddr
            ByteConv.FromU16(payload, opparas.EPC.Length + 11, (ushort)data.Length);    //datalen
            Array.Copy(data, 0, payload, 13 + opparas.EPC.Length, data.Length);          //datawords
            SendRecvPr9000Command(Write_TypeC_Tag_Data_Code, payload);
        }

        public void cmdKillTypeCTag(uint kp, TagOpCommParas opparas)
        {
            byte[] payload = new byte[4 + 4 + opparas.EPC.Length];
            ByteConv.FromU32(payload, 0, kp);                           //kp
            opparas.AddToPayLoad(payload, 4);                               //opparas
            SendRecvPr9000Command(Kill_TypeC_Tag_Code, payload);
        }

        public void cmdLockTypeCTag(uint passwd, TagOpCommParas opparas, ushort mask, ushort action)
        {
            byte[] payload = new byte[4 + 4 + opparas.EPC.Length + 2 + 1];
            ByteConv.FromU32(payload, 0, passwd);                           //passwd
            opparas.AddToPayLoad(payload, 4);                               //opparas       
            payload[opparas.EPC.Length + 8] = (byte)((mask >> 6) & 0x0F);   //mask
            payload[opparas.EPC.Length + 9] = (byte)(((mask & 0x3F) << 2) | ((action >> 8) & 0x03));//carry at payload[9]  //mask and action        
            payload[opparas.EPC.Length + 10] = (byte)(action & 0xFF);   //action:
            SendRecvPr9000Command(Lock_TypeC_Tag_Code, payload);
        }

        public uint cmdGetcurrentRFchannel()
        {
            byte[] resp = SendRecvPr9000Command(Get_current_RF_channel_Code, new byte[0]);
            return resp[0];
        }

        public void cmdSetcurrentRFchannel(byte cnum, byte cno)
        {
            byte[] payload = new byte[2] { cnum, cno };
            SendRecvPr9000Command(Set_current_RF_channel_Code, payload);
        }

        public void cmdSetFHSSLBTcontrol(bool isFHSS, bool isLBT, ushort rt, ushort it, ushort cst, ushort rfl)
        {
            byte tisFHSS = 0;
            if (isFHSS) tisFHSS = 0x01;
            byte tisLBT = 0;
            if (isLBT) tisLBT = 0x01;
            byte[] payload = new byte[10] { tisFHSS, tisLBT, 0, 0, 0, 0, 0, 0, 0, 0 };
            ByteConv.FromU16(payload, 2, rt);
            ByteConv.FromU16(payload, 4, it);
            ByteConv.FromU16(payload, 6, cst);
            ByteConv.FromU16(payload, 8, rfl);
            SendRecvPr9000Command(Set_FHSS_LBT_control_Code, payload);
        }

        public void cmdRFCWsignalcontrol(RFCWContl on_off)
        {
            byte[] payload = new byte[1];
            payload[0] = (byte)on_off;
            SendRecvPr9000Command(RF_CW_signal_control_Code, payload);
        }

        public uint[] cmdGetFrequencyHopTable()
        {
            Pr9000Region r = cmdGetCurrentRegion();
            uint[] res = null;
            switch (r)
            {
                case Pr9000Region.China1:
                case Pr9000Region.China2:
                    res = new uint[21];
                    break;
                case Pr9000Region.Europe:
                    res = new uint[16];
                    break;
                case Pr9000Region.US:
                    res = new uint[51];
                    break;
                case Pr9000Region.Korea:
                    res = new uint[33];
                    break;
                case Pr9000Region.Japan:
                    res = new uint[15];
                    for (int i = 0; i < res.Length; i++)
                        res[i] = (uint)(i + 7);
                    return res;
                default:
                    throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
            }
            for (int i = 0; i < res.Length - 1; i++)
                res[i] = (uint)(i + 1);
            res[res.Length - 1] = cmdGetcurrentRFchannel();
            return res;
        }

        public void cmdSetTxPAPower(ushort pwr)
        {
            byte[] payload = new byte[2] { 0, 0 };
            ByteConv.FromU16(payload, 0, pwr);
            SendRecvPr9000Command(Set_Tx_PA_Power_Code, payload);
        }

        public void cmdSetTxDAPower(short pwr)
        {
            byte[] payload = new byte[2] { 0, 0 };
            ByteConv.FromU16(payload, 0, (ushort)pwr);
            SendRecvPr9000Command(Set_Tx_DA_Power_Code, payload);
        }

        public void cmdSetTxOffset(ushort val)
        {
            byte[] payload = new byte[2] { 0, 0 };
            ByteConv.FromU16(payload, 0, val);
            SendRecvPr9000Command(Set_Tx_Offset_Code, payload);
        }

        public void cmdSetBackscatteringLinkFrequency(ushort blf)
        {
            byte[] payload = new byte[4] { 0, 0xFA, 0, 0 };
            ByteConv.FromU16(payload, 2, blf);
            SendRecvPr9000Command(Set_Backscattering_Link_Frequency_Code, payload);
        }

        public ushort cmdGetRSSI()
        {
            byte[] resp = SendRecvPr9000Command(Get_RSSI_Code, new byte[0]);
            return ByteConv.ToU16(resp, 0);
        }

        public ChannelsRssi cmdScanRSSI()
        {
            byte[] resp = SendRecvPr9000Command(Scan_RSSI_Code, new byte[0]);
            if (resp.Length - 3 != resp[1] - resp[0] + 1)
                throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
            ChannelsRssi rssiRv = new ChannelsRssi(resp[0], resp[1]);
            rssiRv.bcn = resp[2];
            Array.Copy(resp, 3, rssiRv.Rssis, 0, resp[1] - resp[0] + 1);
            return rssiRv;
        }

        public void cmdSetEEPROM(EEPROMop op)
        {
            byte[] payload = new byte[1];
            payload[0] = (byte)op;
            SendRecvPr9000Command(Set_EEPROM_Code, payload);
        }

        public void cmdSetFWUDStartCode()
        {
            SendRecvPr9000Command(Set_FWUD_StartCode, new byte[0]);
        }

        public void cmdSendFWPkg(ushort address, byte[] data)
        {
            List<byte> sendbytes = new List<byte>();
            sendbytes.Add(Msg_Preamble);
            sendbytes.Add((byte)(address >> 8));
            sendbytes.Add((byte)(address & 0xFF));
            sendbytes.AddRange(data);
            sendbytes.Add(End_Mark);
            byte[] nbytes = sendbytes.ToArray();

#if DEBUG
            Console.WriteLine("host to reader");
            for (int i = 0; i < nbytes.Length; i++)
            {
                Console.Write("{0:X2} ", nbytes[i]);
            }
            Console.WriteLine("");
#endif

            bstream.Write(nbytes, 0, nbytes.Length);

            for (int i = 0; i < 5; i++) RecvBuffer[i] = 0;
            ByteStream.ReadAll(bstream, RecvBuffer, 0, 5);

#if DEBUG
            Console.WriteLine("reader to host header");
            for (int i = 0; i < 5; i++)
            {
                Console.Write("{0:X2} ", RecvBuffer[i]);
            }
            Console.WriteLine("");
#endif

            byte msgcode = RecvBuffer[2];
            if (RecvBuffer[0] != Msg_Preamble)
                throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
            int payloadlen = (RecvBuffer[3] << 8) | RecvBuffer[4];
            EnsureRecvCapacity(payloadlen + 1);
            ByteStream.ReadAll(bstream, RecvBuffer, 0, payloadlen + 1);

#if DEBUG
            Console.WriteLine("reader to host payload");
            for (int i = 0; i < payloadlen + 1; i++)
            {
                Console.Write("{0:X2} ", RecvBuffer[i]);
            }
            Console.WriteLine("");
#endif
            if (RecvBuffer[payloadlen] != End_Mark)
                throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
            if (msgcode == Command_Failure_Code)
                getError(RecvBuffer[0]);
        }
    }
}
