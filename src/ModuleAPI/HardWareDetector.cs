/*
 * Probes a reader connection to find out which main board and which radio module sit behind it,
 * and returns the result as a Reader.HardwareDetails value. GetHwVer and GetHwVer_v2 both pick a
 * ByteStream kind from the url and send the "IOGET" board probe. They classify the six-byte reply,
 * then, for boards that need it, try one or two baud rates with a module query. The module reply
 * is length-checked, CRC-checked and decoded into a module type. GetHwVer also calls
 * StopAsyncReading, which writes a break frame and drains the replies through AsyncParseMsgBuffer
 * and AsyncFindNextHeader until a terminating frame, a thrown read or an empty read.
 */
using System;
using System.Text;
using ModuleLibrary;
using System.Threading;
using LanmeBex;
using System.Diagnostics;

namespace LanmeBex
{
    /// <summary>
    /// Static helper with no instance state; the probe frames and model constants below are shared
    /// by both detection methods.
    /// </summary>
    class HardWareDetector
    {
        /// <summary>
        /// Probe frames are written as-is. detecttm starts the module query in GetHwVer_v2, and
        /// detect04 and detect05 do so in GetHwVer. The first two replies must carry the probe's
        /// third byte in their own byte 2.
        /// </summary>
        static byte[] detecttm = { 0xFF, 0x00, 0x03, 0x1D, 0x0C };
        static byte[] detect04 = { 0xFF, 0x00, 0x04, 0x1D, 0x0B };
        static byte[] detect05 = { 0xFF, 0x00, 0x05, 0x1D, 0x0A };
        /// <summary>
        /// The "IOGET" board probe. A reply whose first five bytes echo it is read as an ARM7
        /// board, while "SLPO", "CUTOMD" and "YITIJI" replies name other boards.
        /// </summary>
        static byte[] detectarm7 = { (byte)'I', (byte)'O', (byte)'G', (byte)'E', (byte)'T' };
        static byte[] detectR2000 = { (byte)0xAA, (byte)0x00, (byte)0x45, (byte)0x1D, (byte)0x4A };
        static byte[] detectR902 = { (byte)0xAA, (byte)0x00, (byte)0x45, (byte)0x1D, (byte)0x4A };
        /// <summary>
        /// Written by GetHwVer_v2 only when reading the IOGET reply threw on a non-TCP stream. If
        /// the 16-byte read that follows does not throw, the board is taken as ARM7.
        /// </summary>
        static byte[] detecttmarm7bt = { (byte)0xFF, (byte)0x00, (byte)0x00, (byte)0x01, (byte)0xCC, (byte)0x9D };
        /// <summary>
        /// Written by GetHwVer after a module answered at the second baud rate, followed by a 150
        /// ms pause; no reply is read.
        /// </summary>
        static byte[] setbaudto115200 = { 255, 04, 06, 00, 01, 0xc2, 00, 0xa4, 0x60 };

        /// <summary>
        /// MODEL_SLR5300 is compared with byte 9 of the module reply to select the branch that
        /// splits SLR5300, SQM5100 and SQM5300 on bytes 11 and 12.
        /// </summary>
        const byte MODEL_M5E = 0;
        const byte MODEL_M5E_COMPACT = 1;
        const byte MODEL_M5E_PRC = 2;
        const byte MODEL_M4E = 0x3;
        const byte MODEL_M6E = 0x18;
        const byte MODEL_M6E_PRC = 0x19;
        const byte MODEL_M6E_MICRO = 0x20;
        const byte MODEL_SLR1100 = 160;  //default power is 27dBm
        const byte MODEL_SLR1200 = 161;  //default power is 30dBm
        const byte MODEL_SLR3000 = 162;  //default power is 27dBm
        const byte MODEL_SLR5100 = 163;  //default power is twiece 27dBm
        const byte MODEL_SLR5200 = 164;  //default power is twiece 30dBm
        const byte MODEL_SLR3100 = 165;  //default power is 30dBm
        const byte MODEL_SLR5300 = 166;  //default power is 31dBm
        const byte MODEL_SLR3200 = 167;  //default power is 31dBm
        const byte MODEL_SLR5900 = 169;  //default power is 30dBm
        const byte MODEL_SLR5800 = 168;  //default power is 29dBm
        const byte MODEL_SLR6000 = 170; //default power is 30dBm
        const byte MODEL_SLR6100 = 171;  //default power is 30dBm
        const byte MODEL_SFM2100 = 177;
        const byte MODEL_SQM5800 = 192;
        const byte MODEL_FDMA100 = 179;
        const byte MODEL_E710 = 49;
        const byte MODEL_E510 = 50;
        const byte MODEL_E310 = 51;
        const byte MODEL_E910 = 52;

        /// <summary>
        /// Values count up implicitly from RFIDMOD_TYPE_NONE = 0, so RFIDMOD_TYPE_M5E is 1, and
        /// inserting a member shifts every later implicit value up to RFIDMOD_TYPE_SIM3110. The
        /// last two are pinned to 177 and 179, the same numbers as MODEL_SFM2100 and MODEL_FDMA100.
        /// </summary>
        internal enum SLRfidEgType_Code
        {
            RFIDMOD_TYPE_NONE = 0,
            /*NEW MODEL TYPES */

            RFIDMOD_TYPE_M5E,
            RFIDMOD_TYPE_M5E_PRC,
            RFIDMOD_TYPE_M5E_C,
            RFIDMOD_TYPE_M6E,
            RFIDMOD_TYPE_M6E_PRC,
            RFIDMOD_TYPE_R902_M1S,
            RFIDMOD_TYPE_R902_M2S,

            RFIDMOD_TYPE_SLR1100,    //default power is 27dBm
            RFIDMOD_TYPE_M6E_MICRO,
            RFIDMOD_TYPE_SLR1200,    //default power is 30dBm
            RFIDMOD_TYPE_SLR3000,    //default power is 27dBm
            RFIDMOD_TYPE_SLR3100,    //default power is 30dBm
            RFIDMOD_TYPE_SLR3200,    //default power is 31dBm
            RFIDMOD_TYPE_SLR5100,    //default power is twiece 27dBm
            RFIDMOD_TYPE_SLR5200,    //default power is twiece 30dBm
            RFIDMOD_TYPE_SLR5300,    //default power is 31dBm
            RFIDMOD_TYPE_SIM3200,//sim money module
            RFIDMOD_TYPE_SIM5200,
            RFIDMOD_TYPE_SIM7200,
            RFIDMOD_TYPE_SIM3100,
            RFIDMOD_TYPE_SIM5100,
            RFIDMOD_TYPE_SIM7100,
            RFIDMOD_TYPE_SIM3300,
            RFIDMOD_TYPE_SIM5300,
            RFIDMOD_TYPE_SIM7300,
            RFIDMOD_TYPE_SIM3400,
            RFIDMOD_TYPE_SIM5400,
            RFIDMOD_TYPE_SIM7400,
            RFIDMOD_TYPE_SIM3110,
            RFIDMOD_TYPE_SFM2100 = 177,
            RFIDMOD_TYPE_FDMA100 = 179,
        }

        /// <summary>
        /// get module hardware inforamtion
        /// </summary>
        internal static Reader.HardwareDetails GetHwVer_v2(string url)
        {
            
            // Forty bytes bound the module reply: a header whose length byte l makes l + 7 exceed
            // this size is refused rather than read.
            byte[] data = new byte[40];
            // Baud rates are tried in this order for the module query; ARM7 boards get only the
            // first.
            Int32[] tbaud = { 115200, 9600 };
            Reader.HardwareDetails hd;

            // hd is a struct local declared without an initializer, so every field is set here
            // before any return can hand it back; the defaults describe no board and no module.
            hd.IsSelfcheckants = false;
            hd.board = Reader.MaindBoard_Type.MAINBOARD_NONE;
            hd.module = Reader.Module_Type.MODOULE_NONE;
            hd.moduleToString = "";
            hd.logictype = ReaderType.MT_TWOANTS;
            hd.selfcheckants = 0;

            // Set only when the url names neither a serial port nor a USB device; it changes how
            // open failures and probe timeouts are handled below.
            bool isArm7OverTcp = false;

            ByteStream bs = null;
            // The choice goes by substring, so any url containing "com" anywhere, in any case,
            // opens a serial stream; the "usb" test runs only when "com" is absent.
            if (url.ToLower().Contains("com")) bs = new SerialByteStream();
            else if (url.ToLower().Contains("usb")) bs = new UsbHidBytesStream();
            else { bs = new ARM7SerialOverTcpByteStream(); isArm7OverTcp= true; }
            bs.SourUrl = url.ToLower();
            // Two reconnect attempts and a 1000 ms connect timeout bound how long a missing device
            // can stall detection.
            bs.SetReconnectCnt(2);
            bs.SetConnectTimeout(1000);
            
            try { bs.Open(); }
            catch (Exception ex)
            {
                // Over TCP, a failed open is retried once with a fresh stream on port 8090. If
                // that port accepts, the reader is taken as an ARM9 board. Either way hd is
                // returned without any module probe, and a failed retry leaves board at
                // MAINBOARD_NONE.
                if (isArm7OverTcp)
                { 
                    
                    
                    try
                    {
                        bs.Close();
                        bs = new ARM7SerialOverTcpByteStream();
                        bs.SourUrl = url.ToLower();
                        bs.SetPort(8090);
                       
                        bs.SetReconnectCnt(2);
                        bs.SetConnectTimeout(1000);
                        bs.Open();
                        hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM9;
                        
                        
                        bs.Close();
                    }
                    catch { }
                    return hd;
                }
                else throw ex;
            }

            // These 800 ms timeouts apply to the board probe and to every module probe that
            // follows in this method.
            bs.writeTimeout = 800;
            bs.readTimeout = 800;
            bs.PhySpeed = 115200;
            // The board probe always goes out at 115200 baud; only the module query below may fall
            // back to 9600.
            bs.Write(detectarm7, 0, detectarm7.Length);

            try
            {
                // If ReadAll throws, control moves to the catch below; otherwise the six bytes are
                // classified by the chain that follows.
                ByteStream.ReadAll(bs, data, 0, 6);
                // An "SLPO" reply carries the board in byte 4 and the module code in byte 5, so no
                // module query is needed; an unlisted byte keeps the default. Example: 'W' and 4
                // give MAINBOARD_ARM9_WIFI with MODOULE_M6E.
                if (data[0] == (byte)'S' && data[1] == (byte)'L' && data[2] == (byte)'P' && data[3] == (byte)'O')
                {

                    if (data[4] == (byte)'T') hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM9;
                    else if (data[4] == (byte)'W') hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_WIFI;
                    else if (data[4] == (byte)'X') hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_V2;
                    else if (data[4] == (byte)'Y') hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2;

                    if (data[5] == 1) hd.module = Reader.Module_Type.MODOULE_M5E;
                    else if (data[5] == 3) hd.module = Reader.Module_Type.MODOULE_M5E_C;
                    else if (data[5] == 2) hd.module = Reader.Module_Type.MODOULE_M5E_PRC;
                    else if (data[5] == 4) hd.module = Reader.Module_Type.MODOULE_M6E;
                    else if (data[5] == 5) hd.module = Reader.Module_Type.MODOULE_M6E_PRC;
                    else if (data[5] == 6) hd.module = Reader.Module_Type.MODOULE_R902_MT100;
                    else if (data[5] == 7) hd.module = Reader.Module_Type.MODOULE_R902_MT200;
                    else if (data[5] == 8) hd.module = Reader.Module_Type.MODOULE_SLR1100;
                    else if (data[5] == 9) hd.module = Reader.Module_Type.MODOULE_M6E_MICRO;
                    else if (data[5] == 10) hd.module = Reader.Module_Type.MODOULE_SLR1200;
                    else if (data[5] == 11) hd.module = Reader.Module_Type.MODOULE_SLR3000;
                    else if (data[5] == 12) hd.module = Reader.Module_Type.MODOULE_SLR3100;
                    else if (data[5] == 13) hd.module = Reader.Module_Type.MODOULE_SLR3200;
                    else if (data[5] == 14) hd.module = Reader.Module_Type.MODOULE_SLR5100;
                    else if (data[5] == 15) hd.module = Reader.Module_Type.MODOULE_SLR5200;
                    else if (data[5] == 16) hd.module = Reader.Module_Type.MODOULE_SLR5300;
                    else if (data[5] == 17) hd.module = Reader.Module_Type.MODOULE_SIM3200;
                    else if (data[5] == 18) hd.module = Reader.Module_Type.MODOULE_SIM5200;
                    else if (data[5] == 19) hd.module = Reader.Module_Type.MODOULE_SIM7200;
                    else if (data[5] == 20) hd.module = Reader.Module_Type.MODOULE_SIM3100;
                    else if (data[5] == 29) hd.module = Reader.Module_Type.MODOULE_SIM3110;
                    else if (data[5] == 21) hd.module = Reader.Module_Type.MODOULE_SIM5100;
                    else if (data[5] == 22) hd.module = Reader.Module_Type.MODOULE_SIM7100;
                    else if (data[5] == 0xB1) hd.module = Reader.Module_Type.MODOULE_SFM2100;

                    bs.Close();
                    return hd;
                }
                else if (data[0] == 'C' && data[1] == 'U' && data[2] == 'T' && data[3] == 'O' && data[4] == 'M' && data[5] == 'D')
                {
                    // A "CUTOMD" reply ends detection with an ARM7 board in A7_CUSTOM logic mode
                    // and no module.
                    bs.Close();
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                    hd.logictype = ReaderType.A7_CUSTOM;
                    return hd;
                }
                else if (data[0] == 'Y' && data[1] == 'I' && data[2] == 'T' && data[3] == 'I' && data[4] == 'J' && data[5] == 'I')
                {
                    // A "YITIJI" reply is taken as an integrated serial reader and ends detection
                    // here.
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL;
                    hd.logictype = ReaderType.INTEGRATEDREADER_SERIAL;
                    bs.Close();
                    return hd;
                }

                else if (data[0] == (byte)'I' && data[1] == (byte)'O' && data[2] == (byte)'G' && data[3] == (byte)'E' && data[4] == (byte)'T')
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                else
                {
                    // Any other six-byte reply is also treated as an integrated serial reader.
                    // Only an echo of the five probe bytes, tested just above, lets an ARM7 board
                    // go on to the module query.
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL;
                    hd.logictype = ReaderType.INTEGRATEDREADER_SERIAL;
                    bs.Close();
                    return hd;
                }

            }
            catch
            {
                // Over TCP, a silent or failed board probe still counts as an ARM7 board, and
                // detection stops without a module query.
                if (isArm7OverTcp)
                {
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                    bs.Close();
                    return hd;
                }

                // On other links a second probe decides the board: a 16-byte read that returns
                // means ARM7, and one that throws means plain serial.
                bs.Write(detecttmarm7bt, 0, detecttmarm7bt.Length);
                try
                {
                    ByteStream.ReadAll(bs, data, 0, 16);
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                }
                catch
                {
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_SERIAL;
                }
            }

           
            // ARM7 boards are queried at 115200 only; other boards get a second try at 9600 if the
            // first finds nothing.
            int trycnt;
            if (hd.board == Reader.MaindBoard_Type.MAINBOARD_ARM7) trycnt = 1;
            else trycnt = 2;

            for (int i = 0; i < trycnt; i++)
            {
                // Only the line speed changes between tries; the same open stream is reused.
                bs.PhySpeed = tbaud[i];

                //detect TM
                bs.Write(detecttm, 0, detecttm.Length);
                try
                {
                    // Reads the five header bytes; byte 1 is the payload length used below.
                    ByteStream.ReadAll(bs, data, 0, 5);
                }
                catch
                {
                    // No header came back at this speed, so the other module family's probe is
                    // tried on the same speed before moving on.
                    Debug.WriteLine("33333333:" + Environment.TickCount.ToString());
                    
                    //detect R2000
                    bs.Write(detectR2000, 0, detectR2000.Length);
                    try
                    {
                        // The 7-byte answer to detectR2000 is not inspected; it only shows that
                        // something answered. cmd2's reply then decides: bytes 4 and 5 equal to
                        // 'R' and 1 give MODOULE_R2000, and anything else gives
                        // MODOULE_R902_MT100.
                        ByteStream.ReadAll(bs, data, 0, 7);
                        byte[] cmd2 = new byte[] { 0xaa, 0x00, 0x44, 0x1d, 0x4b };
                        bs.Write(cmd2, 0, cmd2.Length);
                        byte[] cmd2rsp = new byte[10];
                        ByteStream.ReadAll(bs, cmd2rsp, 0, cmd2rsp.Length);
                        if (cmd2rsp[4] == 'R' && cmd2rsp[5] == 0x01)
                        {
                            hd.module = Reader.Module_Type.MODOULE_R2000;
                        }
                        else
                        {
                            hd.module = Reader.Module_Type.MODOULE_R902_MT100;
                        }
                        // Either family result ends the baud loop.
                        break;
                    }
                    catch
                    {
                        Debug.WriteLine("444444444444:" + Environment.TickCount.ToString());
                    }

                    // Neither probe answered, so the next speed is tried; after the last one the
                    // loop ends with the module still unset.
                    continue;
                }

                // A frame is l payload bytes plus 5 header and 2 CRC bytes. Example: l = 20 needs
                // 27 bytes, fits in 40, and puts the CRC at data[25] and data[26]; l = 34 needs 41
                // and is refused.
                int l = data[1];
                if (l + 7 > data.Length)
                {
                    bs.Close();
                    return hd;
                }
                try
                {
                    // Payload and CRC are appended after the header at offset 5, l + 2 bytes in
                    // all.
                    ByteStream.ReadAll(bs, data, 5, l + 2);
                }
                catch (Exception ex)
                {
                    // A failure in the middle of a frame is not retried at another speed; the
                    // stream is closed and the exception reaches the caller.
                    bs.Close();
                    throw ex;
                }
                // calcReturnCRC is given the whole buffer, and its two result bytes are compared
                // with the two bytes after the payload.
                byte[] crc = m5eCommands.calcReturnCRC(data);

                // The frame is accepted only with a matching CRC, a 0xFF start byte, a non-zero
                // length, the probe's third byte echoed in byte 2 and zero in bytes 3 and 4;
                // otherwise detection stops with what is known so far.
                if (crc[0] != data[5 + l] || crc[1] != data[6 + l]
                    || data[0] != 0xFF || data[1] == 0 || data[2] != 0x03 || data[3] != 0x00
                    || data[4] != 0)
                {
                    bs.Close();
                    return hd;
                }

                // The model key packs byte 9 into bits 24–31, byte 10 into bits 16–23 and byte 12
                // into bits 0–7; byte 11 is left out. Example: bytes 9, 10 and 12 of 0x33, 0x31
                // and 0x00 give 0x33310000, which the chain below maps to MODOULE_SIM3700.
                int st = data[9] << 24 | data[10] << 16 | data[12];
                hd.module = Reader.ModuleTypeParse((uint)(st));
                // Any value from ModuleTypeParse that is not a Module_Type member is reset to
                // MODOULE_NONE.
                if (!Enum.IsDefined(typeof(Reader.Module_Type), hd.module))
                {
                    hd.module = Reader.Module_Type.MODOULE_NONE;
                }

                if (hd.moduleToString != "") hd.module = Reader.Module_Type.MODOULE_SIM7100;
                // Exact key matches override the parsed type; keys not listed keep it.
                if (st == 0x33310000) hd.module = Reader.Module_Type.MODOULE_SIM3700;
                else if (st == 0x33300000) hd.module = Reader.Module_Type.MODOULE_SIM3700V1;
                else if (st == 0x33300001) hd.module = Reader.Module_Type.MODOULE_SIM3700V2;
                else if (st == 0x33300002) hd.module = Reader.Module_Type.MODOULE_SIM3700V3;

                else if (st == 0x32300000) hd.module = Reader.Module_Type.MODOULE_SIM5700;
                else if (st == 0x32200000) hd.module = Reader.Module_Type.MODOULE_SIM5700V1;
                else if (st == 0x32200001) hd.module = Reader.Module_Type.MODOULE_SIM5700V2;

                else if (st == 0x31300000) hd.module = Reader.Module_Type.MODOULE_SIM7700;
                else if (st == 0x31200000) hd.module = Reader.Module_Type.MODOULE_SIM7700V1;
                else if (st == 0x31200001) hd.module = Reader.Module_Type.MODOULE_SIM7700V2;

                // A model byte equal to MODEL_SLR5300 (166) sets selfcheckants to 1 and lets bytes
                // 11 and 12 refine the type; other combinations keep the type found above.
                if (data[9] == MODEL_SLR5300)
                {
                    hd.selfcheckants = 1;
                    if (data[11] == 2 && data[12] == 0)
                    {
                        hd.module = Reader.Module_Type.MODOULE_SQM5100;
                    }
                    else if (data[11] == 2 && data[12] == 1)
                    {
                        hd.module = Reader.Module_Type.MODOULE_SQM5300;
                    }
                    else if (data[11] == 0 && data[12] == 1)
                    {
                        hd.module = Reader.Module_Type.MODOULE_SLR5300;
                    }
                }
                // One valid module reply is enough; remaining speeds are skipped.
                break;
            }
            // Reached after a break or after every speed failed; hd then holds whatever board and
            // module were found.
            if (bs != null) bs.Close();
            Debug.WriteLine("6666666666:" + Environment.TickCount.ToString());
            return hd;

        }
        /// <summary>
        /// Returns true when every character is a digit, '.' or ':', so "12.34:56" passes and
        /// "com3" fails. An empty string also passes, since the loop never runs. The number and
        /// range of the parts are not checked.
        /// </summary>
        internal static bool IsIPAddress(string url)
        {
            bool bo = true;
            for (int i = 0; i < url.Length; i++)
            {
                if (url[i] == '.' || url[i] == ':') continue;
                if (url[i] >= '0' && url[i] <= '9') continue;
                // Scanning goes on after a rejected character, but the result cannot turn back to
                // true.
                bo = false;
            }
            return bo;
           
        }
       #region Test
        /// <summary>
        /// Start byte of every frame handled by the parser below.
        /// </summary>
        const int MSG_HEADER = 0xff;

        /// <summary>
        /// Scans at most datalen bytes from start for the next MSG_HEADER and reports how many
        /// bytes were passed, the header included. Example: with the header two bytes after start,
        /// nextpos is 3; with none in range, nextpos equals datalen.
        /// </summary>
        static void AsyncFindNextHeader(byte[] MsgBuffer, int start, int datalen, out int nextpos)
        {
            nextpos = 0;

            while (nextpos != datalen)
            {
                if (MsgBuffer[start + nextpos] == MSG_HEADER)
                {
                    nextpos++;
                    break;
                }

                nextpos++;
            }

            return;
        }

        /// <summary>
        /// Walks framed replies in MsgBuffer from offset 0; a frame is header, length n, opcode,
        /// two status bytes, n data bytes and two CRC bytes, n + 7 in all. It returns 1 when a
        /// CRC-valid frame has an opcode other than 0xAA, a non-zero status, or data starting
        /// 'M','o'. Otherwise it returns 0 with TotMsglen set to the bytes fully consumed, leaving
        /// a partial frame for the next read.
        /// </summary>
        static int AsyncParseMsgBuffer(byte[] MsgBuffer, int TotDatalen, out int TotMsglen)
        {
            int i;
            int a;
            int j = 0;
            TotMsglen = 0; // A command total long

            while (true)
            {
                a = 0; // sub array

                // Fewer than seven bytes cannot hold even an empty frame, so parsing waits for
                // more data.
                if (TotDatalen - j < 7)
                    break;

                if (MsgBuffer[j + a] != MSG_HEADER)
                {
                    // The search starts one byte past j, so adding the count moves j onto the next
                    // header. With no header, j lands on the last byte and the length test then
                    // stops the loop.
                    AsyncFindNextHeader(MsgBuffer, j + 1, TotDatalen - j - 1, out i);
                    j += i;
                    Debug.WriteLine("AsyncFindNextHeader 1 " + Environment.TickCount);
                    continue;
                }
                a++;

                int datalen = MsgBuffer[j + a++];

                // The length byte promises more than is buffered, so parsing stops and the caller
                // keeps these bytes. Example: n = 10 needs 17 bytes, so with 12 left the loop
                // breaks.
                if (datalen + 7 > TotDatalen - j)
                {
                    Debug.WriteLine("short bytes  " + Environment.TickCount);
                    break; 
                }

                byte[] t_crc = new byte[2];
                // The CRC covers header, length, opcode, status and data, n + 5 bytes, and is
                // compared with the two bytes that follow them.
                byte[] crcdata = new byte[datalen + 5];
                Array.Copy(MsgBuffer, j, crcdata, 0, datalen + 5);
                t_crc = ModuleLibrary.m5eCommands.calcReturnCRC(crcdata);
                // A CRC mismatch is treated as a false header, and scanning resumes at the next
                // 0xFF after it.
                if ((t_crc[0] != MsgBuffer[j + datalen + 5]) || (t_crc[1] != MsgBuffer[j + datalen + 6]))
                {
                    AsyncFindNextHeader(MsgBuffer, j + 1, TotDatalen - j - 1, out i);
                    j += i;
                    Debug.WriteLine("AsyncFindNextHeader 2 " + Environment.TickCount);
                    continue;
                }

                // A valid frame whose opcode is not 0xAA ends reading; the post-increment moves a
                // past the opcode for the status read.
                if (MsgBuffer[j + a++] != 0xAA)
                {
                    Debug.WriteLine("op not be supported 1 " + Environment.TickCount);
                    return 1;
                }

                // get data value
                int opsuccessful = MsgBuffer[j + a] << 8 | MsgBuffer[j + a + 1];

                // The status is read big-endian from the two bytes after the opcode, and any
                // non-zero value ends reading.
                if (opsuccessful != 0)
                {
                    Debug.WriteLine("op not be supported 2 " + Environment.TickCount);
                    return 1;
                }
                a += 2;

                // With a zero status, data beginning 'M','o' is the terminating reply; any other
                // good frame is skipped whole.
                if (MsgBuffer[j + a] == 'M' && MsgBuffer[j + a + 1] == 'o')
                {
                    Debug.WriteLine("return successfully " + Environment.TickCount);
                    return 1;
                }

                // Advances past the whole frame. Example: n = 2 moves j forward by 9.
                j += datalen + 7;
            }

            // On a 0 return TotMsglen marks where unconsumed bytes start; on a 1 return it stays
            // 0.
            TotMsglen = j;
            return 0;
        }

        /// <summary>
        /// Sends the download_break frame at 115200 baud with a 300 ms read timeout, then reads
        /// replies until the parser reports a terminating frame, a read throws, or a read returns
        /// nothing. The stream's speed and timeout are left changed.
        /// </summary>
        static void StopAsyncReading(ByteStream bs)
        {
            byte[] buff = new byte[1000];
            // Sent byte for byte; the replies are what this method interprets.
            byte[] download_break = { 0xff, 0x0e, 0xaa, 0x4d, 0x6f, 0x64, 0x75, 0x6c, 0x65, 0x74, 0x65, 0x63, 0x68, 0xaa, 0x49, 0xf3, 0xbb, 0x03, 0x91 };
            int nRead;
            int offset = 0;
            int TotMsglen, funret;
            bs.readTimeout = 300;
            bs.PhySpeed = 115200;

            Debug.WriteLine("start stop reading :" + Environment.TickCount.ToString() + " FF0EAA4D6F64756C6574656368AA49F3BB0391");
            bs.Write(download_break, 0, download_break.Length);
            nRead = 0;

            while (true)
            {
                try
                {
                    // New bytes go after any leftover partial frame, and the read never asks for
                    // more than the 1000-byte buffer has left.
                    nRead = bs.Atom_Read(buff, offset, 1000 - offset);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.ToString());
                    Debug.WriteLine("port timeout " + Environment.TickCount);
                    return;
                }

                // A read of zero bytes is taken as the end of the replies.
                if (nRead == 0)
                {
                    Debug.WriteLine("nread == 0");
                    return;
                }

                // The parser sees the leftover and new bytes as one buffer starting at 0.
                funret = AsyncParseMsgBuffer(buff, offset + nRead, out TotMsglen);
                if (funret == 1)
                {
                    break;
                }
                else
                {
                    // Shifts the unconsumed tail to the front so the next read extends it.
                    // Example: offset 0, nRead 30 and TotMsglen 27 move 3 bytes down and set
                    // offset to 3.
                    Array.Copy(buff, TotMsglen, buff, 0, offset + nRead - TotMsglen);
                    offset += nRead - TotMsglen;
                }
            }
        }
        #endregion Test

        /// <summary>
        /// Same board-then-module detection as GetHwVer_v2, with these differences. The url may
        /// carry ":baud", and open failures propagate. An ARM7 echo with byte 5 of 0x80 raises
        /// err_reader_atWork, and a YITIJI board goes on to the module query. StopAsyncReading runs
        /// between the two stages. A module reply with byte 12 of 0x80 triggers a detect05 query
        /// that supplies the model bytes, a name and selfcheck data.
        /// </summary>
        internal static Reader.HardwareDetails GetHwVer(string url)
        {
            // Holds the board reply and the first module reply; it is replaced by a 100-byte
            // buffer when the follow-up query runs.
            byte[] data = new byte[40];
            Int32[] tbaud = { 115200, 9600 };
            Reader.HardwareDetails hd;

            // hd is a struct local, so each field is assigned before it can be returned.
            hd.board = Reader.MaindBoard_Type.MAINBOARD_NONE;
            hd.module = Reader.Module_Type.MODOULE_NONE;
            hd.moduleToString = "";
            hd.logictype = ReaderType.MT_TWOANTS;
            hd.selfcheckants = 0;

            hd.IsSelfcheckants = false;

            int trycnt;
            
            ByteStream bs=null;
            // True when the url carries an explicit baud rate after a colon.
            bool isUserPort = false;
            if (url.ToLower().Contains("com")) bs = new SerialByteStream();
            else if (url.ToLower().Contains("usb")) bs = new UsbHidBytesStream();
            else bs = new ARM7SerialOverTcpByteStream();
            bs.SourUrl = url.ToLower();

            // "name:baud" splits into the stream name and a single baud rate; for example,
            // "com3:9600" opens com3 at 9600 only. The stream kind was already chosen from the
            // whole url, and a non-numeric baud part makes int.Parse throw.
            if (url.Contains(":"))
            {
                bs.SourUrl = url.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[0].ToLower();
                tbaud = new Int32[] { int.Parse(url.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1]) };
                isUserPort = true;
            }

                // There is no catch here, so an open failure propagates to the caller.
                bs.Open();

                   if (bs is ARM7SerialOverTcpByteStream)
                {
                    // A TCP stream that reports no connection after Open gets one
                    // close-and-reopen; the second attempt's result is not checked here.
                    if (!(bs as ARM7SerialOverTcpByteStream).IsConnect)
                    {

                        Debug.WriteLine("bs is ARM7SerialOverTcpByteStream");
                        bs.Close();
                        bs.Open();

                    }

                }


            // The board probe uses shorter timeouts than GetHwVer_v2; the module loop sets its own
            // read timeout.
            bs.writeTimeout = 400;
            bs.readTimeout = 600;
            if (isUserPort) bs.PhySpeed = tbaud[0];
            else bs.PhySpeed = 115200;
            // A user-chosen port gets a one-second pause after the speed is set and before the
            // first write.
            if (isUserPort) Thread.Sleep(1000);

            //detect arm7
            bs.Write(detectarm7, 0, detectarm7.Length);
            Debug.WriteLine("494F474554");
            try
            {
                
                ByteStream.ReadAll(bs, data, 0, 6);
                // SLPO replies are decoded as in GetHwVer_v2, here with module codes 23 to 28 also
                // mapped, and detection ends at once.
                if (data[0] == (byte)'S' && data[1] == (byte)'L' && data[2] == (byte)'P' && data[3] == (byte)'O')
                {

                    if (data[4] == (byte)'T') hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM9;
                    else if (data[4] == (byte)'W') hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_WIFI;
                    else if (data[4] == (byte)'X') hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_V2;
                    else if (data[4] == (byte)'Y') hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2;

                    if (data[5] == 1) hd.module = Reader.Module_Type.MODOULE_M5E;
                    else if (data[5] == 3) hd.module = Reader.Module_Type.MODOULE_M5E_C;
                    else if (data[5] == 2) hd.module = Reader.Module_Type.MODOULE_M5E_PRC;
                    else if (data[5] == 4) hd.module = Reader.Module_Type.MODOULE_M6E;
                    else if (data[5] == 5) hd.module = Reader.Module_Type.MODOULE_M6E_PRC;
                    else if (data[5] == 6) hd.module = Reader.Module_Type.MODOULE_R902_MT100;
                    else if (data[5] == 7) hd.module = Reader.Module_Type.MODOULE_R902_MT200;
                    else if (data[5] == 8) hd.module = Reader.Module_Type.MODOULE_SLR1100;
                    else if (data[5] == 9) hd.module = Reader.Module_Type.MODOULE_M6E_MICRO;
                    else if (data[5] == 10) hd.module = Reader.Module_Type.MODOULE_SLR1200;
                    else if (data[5] == 11) hd.module = Reader.Module_Type.MODOULE_SLR3000;
                    else if (data[5] == 12) hd.module = Reader.Module_Type.MODOULE_SLR3100;
                    else if (data[5] == 13) hd.module = Reader.Module_Type.MODOULE_SLR3200;
                    else if (data[5] == 14) hd.module = Reader.Module_Type.MODOULE_SLR5100;
                    else if (data[5] == 15) hd.module = Reader.Module_Type.MODOULE_SLR5200;
                    else if (data[5] == 16) hd.module = Reader.Module_Type.MODOULE_SLR5300;
                    else if (data[5] == 17) hd.module = Reader.Module_Type.MODOULE_SIM3200;
                    else if (data[5] == 18) hd.module = Reader.Module_Type.MODOULE_SIM5200;
                    else if (data[5] == 19) hd.module = Reader.Module_Type.MODOULE_SIM7200;
                    else if (data[5] == 20) hd.module = Reader.Module_Type.MODOULE_SIM3100;
                    else if (data[5] == 29) hd.module = Reader.Module_Type.MODOULE_SIM3110;
                    else if (data[5] == 21) hd.module = Reader.Module_Type.MODOULE_SIM5100;
                    else if (data[5] == 22) hd.module = Reader.Module_Type.MODOULE_SIM7100;
                    else if (data[5] == 23) hd.module = Reader.Module_Type.MODOULE_SIM3300;
                    else if (data[5] == 24) hd.module = Reader.Module_Type.MODOULE_SIM5300;
                    else if (data[5] == 25) hd.module = Reader.Module_Type.MODOULE_SIM7300;
                    else if (data[5] == 26) hd.module = Reader.Module_Type.MODOULE_SIM3400;
                    else if (data[5] == 27) hd.module = Reader.Module_Type.MODOULE_SIM5400;
                    else if (data[5] == 28) hd.module = Reader.Module_Type.MODOULE_SIM7400;
                    else if (data[5] == 0xB1) hd.module = Reader.Module_Type.MODOULE_SFM2100;

                    bs.Close();
                    return hd;
                }
                else if (data[0] == 'C' && data[1] == 'U' && data[2] == 'T' && data[3] == 'O' && data[4] == 'M' && data[5] == 'D')
                {
                    bs.Close();
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                    hd.logictype = ReaderType.A7_CUSTOM;
                    return hd;
                }
                else if (data[0] == 'Y' && data[1] == 'I' && data[2] == 'T' && data[3] == 'I' && data[4] == 'J' && data[5] == 'I')
                {
                    // Unlike GetHwVer_v2, a YITIJI board does not return here; it falls through to
                    // StopAsyncReading and the module query.
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL;
                    hd.logictype = ReaderType.INTEGRATEDREADER_SERIAL;
                }

                else if (data[0] == (byte)'I' && data[1] == (byte)'O' && data[2] == (byte)'G' && data[3] == (byte)'E' && data[4] == (byte)'T')
                {
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;

                    // Byte 5 equal to 0x80 raises err_reader_atWork, which the catch just below
                    // closes the stream for and rethrows.
                    if (data[5] == 0x80) throw new OpFaidedException(Reader_ErrCode.err_reader_atWork);
                }
                else
                {
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL;
                    hd.logictype = ReaderType.INTEGRATEDREADER_SERIAL;
                    bs.Close();
                    return hd;
                }

            }
            catch (OpFaidedException ex)
            {
                // Other OpFaidedException codes are treated as a plain serial board, and detection
                // continues.
                if (ex.ErrCode == (int)Reader_ErrCode.err_reader_atWork) { bs.Close(); throw ex; }
                else
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_SERIAL;
            }
            catch
            {
                    // Reached when the probe read or its checks throw. With Is_No_DetectArm7 set
                    // and an IP-like url, detection gives up with err_unknown_rdr_type; otherwise
                    // the board is taken as plain serial.
                    if (ReaderConfig.Is_No_DetectArm7)
                    {
                        if (IsIPAddress(url) )
                        {
                            bs.Close();
                            throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
                        }
                    }
                    hd.board = Reader.MaindBoard_Type.MAINBOARD_SERIAL;
                    
            }
            Debug.WriteLine("22222222:" + hd.board.ToString() + "  " + Environment.TickCount.ToString());
            // Runs for every board that gets this far and leaves the stream at 115200 with a 300
            // ms read timeout; the loop below resets both before each query.
            StopAsyncReading(bs);

            // One speed for ARM7 and two otherwise. With a user port tbaud has a single entry, so
            // the try count of one keeps tbaud[i] in range.
            if (hd.board == Reader.MaindBoard_Type.MAINBOARD_ARM7) trycnt = 1;
            else trycnt = 2;
            if (isUserPort) trycnt = 1;

            for (int i = 0; i < trycnt; i++)
            {
                // A 2000 ms timeout covers the first module header, then 600 ms applies to the
                // rest of the exchange.
                bs.readTimeout = 2000;
                bs.PhySpeed = tbaud[i];

                //detect TM
                bs.Write(detect04, 0, detect04.Length);
                Debug.WriteLine("send detectm ff00041d0b");
                try
                {
                    ByteStream.ReadAll(bs, data, 0, 5);
                    bs.readTimeout = 600;
                }
                catch
                {
                    // For IP-like urls the other module family is not probed; the next speed is
                    // tried directly.
                    if (IsIPAddress(url)) continue;

                    Debug.WriteLine("33333333:" + Environment.TickCount.ToString());
                    //detect R2000
                    bs.Write(detectR2000, 0, detectR2000.Length);
                    try
                    {
                        // As in GetHwVer_v2, the 7-byte answer only shows a response, and cmd2's
                        // reply bytes 4 and 5 choose between MODOULE_R2000 and MODOULE_R902_MT100.
                        ByteStream.ReadAll(bs, data, 0, 7);
                        byte[] cmd2 = new byte[] { 0xaa, 0x00, 0x44, 0x1d, 0x4b };
                        bs.Write(cmd2, 0, cmd2.Length);
                        byte[] cmd2rsp = new byte[10];
                        ByteStream.ReadAll(bs, cmd2rsp, 0, cmd2rsp.Length);
                        if (cmd2rsp[4] == 'R' && cmd2rsp[5] == 0x01)
                        {
                            hd.module = Reader.Module_Type.MODOULE_R2000;
                        }
                        else
                        {
                            hd.module = Reader.Module_Type.MODOULE_R902_MT100;
                        }
                        break;
                    }catch
                    {
                        Debug.WriteLine("444444444444:" + Environment.TickCount.ToString());
                    }

                    continue;
                }

                // The write timeout rises from 400 to 600 ms for the rest of this exchange.
                bs.writeTimeout = 600;

                int l = data[1];
                // The same length bound as in GetHwVer_v2: l + 7 must fit the 40-byte buffer.
                if (l + 7 > data.Length)
                {
                    bs.Close();
                    return hd;
                }
                try
                {
                    ByteStream.ReadAll(bs, data, 5, l + 2);

                    
                }
                catch (Exception ex)
                {
                    bs.Close();
                    throw ex;
                }

                byte[] crc = m5eCommands.calcReturnCRC(data);

                // The reply is accepted only with a matching CRC and a header that echoes
                // detect04's third byte with zeros in bytes 3 and 4; any mismatch ends detection
                // with the board already found.
                if (crc[0] != data[5 + l] || crc[1] != data[6 + l]
                    || data[0] != 0xFF || data[1] == 0 || data[2] != 0x04 || data[3] != 0x00
                    || data[4] != 0)
                {
                    bs.Close();
                    return hd;
                }

                // When byte 12 is 0x80, a detect05 query follows, and its reply replaces the model
                // bytes and may supply a name.
                if (data[12] == 0x80)
                {
                    // The follow-up reply is read at offsets up to 64, past the old 40-byte
                    // buffer; bytes the reply does not fill stay zero.
                    data = new byte[100];
                    //detect TM heartbeat
                    bs.Write(detect05, 0, detect05.Length);
                    Debug.WriteLine("send detectm ff00051d0a");
                    // The 500 ms pause comes between the write and the first read, and the read
                    // timeout is raised to 1000 ms until the reply is in.
                    Thread.Sleep(500);
                    try
                    {
                        int rt = bs.readTimeout;
                        bs.readTimeout = 1000;
                        ByteStream.ReadAll(bs, data, 0, 5);
                        l = data[1];
                        // Here l + 7 is checked against the 100-byte buffer.
                        if (l + 7 > data.Length)
                        {
                            bs.Close();
                            return hd;
                        }
                        ByteStream.ReadAll(bs, data, 5, l + 2);
                        // Set once the whole follow-up reply is read, even if no name is found.
                        hd.IsSelfcheckants = true;
                        byte[] unistr = new byte[8];
                        // Bytes 57 to 64 hold an optional name; if the reply was shorter they are
                        // still zero and no name is set.
                        Array.Copy(data, 57, unistr, 0, 8);
                        // Bytes 25 to 28 are moved into 9 to 12, so the model key, tap nibble and
                        // SLR5300 checks below read the follow-up reply's values.
                        Array.Copy(data, 25, data, 9, 4);

                        bool valueAreNull = Array.TrueForAll(unistr, b => b == 0);

                        if (!valueAreNull)
                        {
                            int count = unistr.Length;
                            while (count > 0 && unistr[count - 1] == 0) count--;
                            hd.moduleToString = Encoding.ASCII.GetString(unistr, 0, count).TrimEnd(new char[0]);
                        }

                        // Restored only on success; on failure the stream is closed and the
                        // exception rethrown.
                        bs.readTimeout = rt;
                    }
                    catch (Exception ex)
                    {
                        bs.Close();
                        throw ex;
                    }
                }

                // The low nibble of byte 10 sets selfcheckants to a power of two: values 0 to 5
                // give 1, 2, 4, 8, 16 and 32, and 6 to 15 leave it at 0. Example: byte 10 of 0x23
                // gives 3 and so 8.
                byte tap = (byte)(data[10] & 0x0f);

                //Antenna selfcheck status
                if (tap == 0x00) hd.selfcheckants = 1;
                else if (tap == 0x01) hd.selfcheckants = 2;
                else if (tap == 0x02) hd.selfcheckants = 4;
                else if (tap == 0x03) hd.selfcheckants = 8;
                else if (tap == 0x04) hd.selfcheckants = 16;
                else if (tap == 0x05) hd.selfcheckants = 32;
                
                // The same key as in GetHwVer_v2: bytes 9, 10 and 12, with byte 11 left out.
                int st = data[9] << 24 | data[10] << 16 | data[12];
                hd.module = Reader.ModuleTypeParse((uint)(st));
                if (!Enum.IsDefined(typeof(Reader.Module_Type), hd.module))
                {
                    hd.module = Reader.Module_Type.MODOULE_NONE;
                }

                // A non-empty name from the follow-up reply forces MODOULE_SIM7100, but an exact
                // key match in the chain that follows still overrides it.
                if (hd.moduleToString != "") hd.module = Reader.Module_Type.MODOULE_SIM7100;
                if (st == 0x33310000) hd.module = Reader.Module_Type.MODOULE_SIM3700;
                else if (st == 0x33300000) hd.module = Reader.Module_Type.MODOULE_SIM3700V1;
                else if (st == 0x33300001) hd.module = Reader.Module_Type.MODOULE_SIM3700V2;
                else if (st == 0x33300002) hd.module = Reader.Module_Type.MODOULE_SIM3700V3;

                else if (st == 0x32300000) hd.module = Reader.Module_Type.MODOULE_SIM5700;
                else if (st == 0x32200000) hd.module = Reader.Module_Type.MODOULE_SIM5700V1;
                else if (st == 0x32200001) hd.module = Reader.Module_Type.MODOULE_SIM5700V2;

                else if (st == 0x31300000) hd.module = Reader.Module_Type.MODOULE_SIM7700;
                else if (st == 0x31200000) hd.module = Reader.Module_Type.MODOULE_SIM7700V1;
                else if (st == 0x31200001) hd.module = Reader.Module_Type.MODOULE_SIM7700V2;

                // This branch also resets selfcheckants to 1, replacing the value just taken from
                // the tap nibble.
                if (data[9] == MODEL_SLR5300) //SLR5300
                {
                    hd.selfcheckants = 1;
                    if (data[11] == 2 && data[12] == 0)
                    {
                        hd.module = Reader.Module_Type.MODOULE_SQM5100;
                    }
                    else if (data[11] == 2 && data[12] == 1)
                    {
                        hd.module = Reader.Module_Type.MODOULE_SQM5300;
                    }
                    else if (data[11] == 0 && data[12] == 1)
                    {
                        hd.module = Reader.Module_Type.MODOULE_SLR5300;
                    }
                }
                //e set baud rate 
                if (i == 1)
                {
                    // Runs only after a module answered at the second speed; the frame is written,
                    // 150 ms pass, and no reply is read before the stream is closed.
                    bs.Write(setbaudto115200, 0, setbaudto115200.Length);
                    Thread.Sleep(150);
                }
                break;
            }
            // Reached after a break or after every speed failed; hd holds whatever was found.
            if (bs != null) bs.Close();
            Debug.WriteLine("6666666666:" + Environment.TickCount.ToString());
            return hd;

        }
    }
}
