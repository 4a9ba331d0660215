/*
 * Two command classes differ mainly in how they open a link to a reader module: Init picks a byte
 * stream from the prefix of the device string, and Open must come after it, since Open uses the
 * stream Init stored in m5e. The Neport variant may walk a list of baud rates, then for a serial
 * mainboard with an M5E-type module calls startBootloader and loads a saved configuration block
 * from flash. The ARM7 variant opens at one fixed speed.
 */
namespace ModuleLibrary
{

    
    

#region NeportCommands
    
    internal class Neportm5eCommands : m5eCommands
    {
        public override void Open(string source)
        {
            m5e.SourUrl = source;
            m5e.Open();
            System.Threading.Thread.Sleep(200);
            m5e.writeTimeout = 2500;
            int[] Speed = null;
            System.Exception TestResult = null;
            bool comspecify = false;
            int specifyspeed = 115200;
            // Serial sources can name a speed after a colon. For example, "com3:57600" yields the
            // single speed 57600. "com3" alone yields the list 115200, 9600, 115200, 9600. Any
            // other source uses only 9600.
            if ((source.StartsWith("com")) || (source.StartsWith("$")) )
            {
                if (source.Contains(":"))
                {
                    specifyspeed = int.Parse(source.Substring(source.IndexOf(":") + 1));
                    comspecify = true;
                }
                if (!comspecify)
                    Speed = new int[] { 115200, 9600, 115200, 9600 };
                else
                    Speed = new int[] { specifyspeed };
            }
            else
            {
                Speed = new int[] { 9600 };
            }
            for (int spdi = 0; spdi < Speed.Length; spdi++)
            {
                System.Diagnostics.Debug.WriteLine("ccccccccccc:" + System.Environment.TickCount.ToString());
                m5e.PhySpeed = Speed[spdi];
                m5e.readTimeout = 4000;
                try
                {
                    
                }
                catch (System.IO.IOException ioe)
                {
                    TestResult = ioe;
                    System.Diagnostics.Debug.WriteLine("888888888:" + System.Environment.TickCount.ToString());
                    continue;
                }
                catch (System.Exception err)
                {
                    System.Diagnostics.Debug.WriteLine("999999999:" + System.Environment.TickCount.ToString());
                    System.Diagnostics.Debug.WriteLine(err.ToString());
                    if (spdi < Speed.Length - 1)
                        continue;
                    throw err;
                }

                try
                {
                    // Only a serial mainboard with one of the three M5E module types gets this
                    // step. A failure inside it is swallowed, so Open still succeeds without a
                    // saved configuration.
                    if (((m5eunitype.board == LanmeBex.Reader.MaindBoard_Type.MAINBOARD_SERIAL)
                        && (m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_M5E
                        || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_M5E_C
                        || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_M5E_PRC))
                        )
                    {
                        try
                        {
                            startBootloader();
                        }
                        catch { }
                        System.Threading.Thread.Sleep(200);
                        // Reading from address 0 makes the first chunk's header set the real
                        // length, so the 200 passed here only sizes that first read.
                        SaveConfig = ReadSaveConfigM5e(0, 200);
                    }
                }
                catch
                { }
                m5e.writeTimeout = TransportTimeout;
                System.Diagnostics.Debug.WriteLine("hhhhhhhhhhhhh:" + System.Environment.TickCount.ToString());
                IsM5eOpen = true;
                return;
            }
            m5e.Close();
            //if we didnt return, it wasnt a success
            throw TestResult;
        }
        /// <summary>
        /// Reads flash sector 3 in chunks of at most 200 bytes and returns an empty array on any
        /// read failure or bad header.
        /// </summary>
        internal byte[] ReadSaveConfigM5e(int address, byte readlen)
        {
            byte[] databuf = null;
            int remainrealen = (int)readlen;
            int copiedlen = 0;
            while (remainrealen > 0)
            {
                if (remainrealen > 200)
                    readlen = 200;
                else
                    readlen = (byte)remainrealen;

                byte[] savedata = null;
                try
                {
                    savedata = ReadFlashSector(3,
                                (uint)(address), readlen);
                }
                catch 
                {
                    return new byte[0];
                }
                if (savedata == null)
                    return new byte[0];
                // When reading from address 0, the first two bytes give the total length,
                // including this header. The length must be at most 2048, and byte 2 must be 1.
                if (copiedlen == 0 && address == 0)
                {
                    remainrealen = LanmeBex.ByteConv.ToU16(savedata, 0);
                    if (remainrealen > 2048 || (savedata[2] != 1))
                    {
                        return new byte[0];
                    }
                    databuf = new byte[remainrealen];
                }

                // For example, a header length of 450 gives chunks of 200, 200 and 50. The third
                // read asks for 50 bytes, leaving a remainder of -150, so 200 + (-150) = 50 bytes
                // are copied.
                remainrealen -= 200;
                if (remainrealen > 0)
                {
                    System.Array.Copy(savedata, 0, databuf, copiedlen, 200);
                    copiedlen += 200;
                    address += 200;
                }
                else
                {
                    System.Array.Copy(savedata, 0, databuf, copiedlen, 200 + remainrealen);
                    copiedlen += 200 + remainrealen;
                }
            }
            return databuf;
        }

        internal override void Init(string devurl, LanmeBex.ReaderType type)
        {
            // Both "com" and "$" select a serial stream here, matching the prefixes that Open
            // treats as serial. Anything that is neither serial nor "usb" goes over TCP.
            if ((devurl.StartsWith("com")) || (devurl.StartsWith("$")) )
            {
                m5e = new SerialByteStream();
            }
            else if (devurl.StartsWith("usb"))
            {
                m5e = new UsbHidBytesStream();
            }
            else
            {
                m5e = new SerialOverTcpByteStream();
            }
        }
    }
#endregion
    
 #region ARM7
    internal class ARM7m5eCommands : m5eCommands
    {

        public override void Open(string source)
        {
            m5e.SourUrl = source;
            m5e.Open();
            System.Threading.Thread.Sleep(200);
            // There is no speed search: the link is set to 115200 right after opening. An
            // IOException closes the stream before being rethrown.
            m5e.PhySpeed = 115200;
            m5e.readTimeout = 2500;
            System.Diagnostics.Debug.WriteLine("tttttttttttttttttttttttttttttttttttttt\n");
            try
            {
                m5e.writeTimeout = TransportTimeout;
                IsM5eOpen = true;
                return;
             }
             catch (System.IO.IOException ioe)
             {
                 System.Diagnostics.Debug.WriteLine( "not find module-------------");
                 m5e.Close();
                 throw ioe;
             }
        }
        internal override void Init(string devurl, LanmeBex.ReaderType type)
        {

            // Unlike the Neport variant, only "com" selects serial, so a "$" source falls through
            // to the ARM7 TCP stream.
            if (devurl.StartsWith("com"))
            {
                m5e = new SerialByteStream();
            }
            else if (devurl.StartsWith("usb"))
            {
                m5e = new UsbHidBytesStream();
            }
            else
            {
                m5e = new ARM7SerialOverTcpByteStream();
            }
        }
    }
#endregion
    
}
