/*
 * Opens a module connection by trying candidate baud rates until the module answers a liveness
 * test. For serial-style sources a rate can be pinned after a colon in the URL. The first rate
 * that answers is kept, and for some serial mainboard module types a saved configuration block is
 * then read from flash. ReadSaveConfigM5e reads that block in 200-byte chunks. Its first two bytes
 * give the total length, and it returns an empty array on any failure.
 */
using System;

#pragma warning disable 675

namespace ModuleLibrary
{
    class Neportm5eCommands : m5eCommands
    {
        public override void Open(string source)
        {
            m5e.SourUrl = source;
            m5e.Open();
            m5e.writeTimeout = 2500;

            int[] speedlist = null;
            Exception last = null;

            bool bfindSpeed = false;
            int defaultspeed = 115200;
            
            if(source.StartsWith("com")|| source.StartsWith("$")) 
            {
                 if (source.Contains(":"))
                {
                    // The text after the first colon is parsed as the only speed to try, e.g.
                    // "com3:57600" gives 57600.
                    defaultspeed = int.Parse(source.Substring(source.IndexOf(":") + 1));
                    bfindSpeed = true;
                }

                if (!bfindSpeed)
                {
                    // Without a pinned speed the two common rates are tried alternately, twice
                    // each, for four attempts.
                    speedlist = new int[] { 115200, 9600 , 115200,9600};
                }
                else
                    speedlist = new int[] { defaultspeed};
            }
            else
            {
                 // Sources that are not "com" or "$" are tried at 9600 only.
                 speedlist = new int[] { 9600};
            }
            for (int i = 0; i < speedlist.Length; i++)
            {
                System.Diagnostics.Debug.WriteLine("ccccccccccc:" + Environment.TickCount.ToString());
                m5e.PhySpeed = speedlist[i]; // because some neport set to 9600 ; M7E hc set to 115200
               
                m5e.readTimeout = 2000;
                try
                {
                    System.Diagnostics.Debug.WriteLine("before FlushDummyData2Mod:" + Environment.TickCount.ToString());
                    FlushDummyData2Mod();
                    System.Diagnostics.Debug.WriteLine("after FlushDummyData2Mod:" + Environment.TickCount.ToString());

                        testModlive();
                     System.Diagnostics.Debug.WriteLine("after getVersion:" + Environment.TickCount.ToString());

                }
                catch (System.IO.IOException ex)
                {
                    // An IOException is remembered and the next speed is tried, whatever position
                    // it had in the list.
                    last = ex;
                    System.Diagnostics.Debug.WriteLine("888888888:" + Environment.TickCount.ToString());
                    continue;
                }
                catch(Exception fex)
                {
                    System.Diagnostics.Debug.WriteLine("999999999:" + Environment.TickCount.ToString());
                    // Other exceptions skip to the next speed, but on the last speed they close
                    // the stream and propagate at once.
                    if (i >= speedlist.Length - 1)
                    {
                        m5e.Close();
                        throw fex;
                    }

                    continue;
                }

                try
                {
                    // The condition holds on a serial mainboard when the module is M5E, M5E_C or
                    // M5E_PRC. Any failure in this block is swallowed so that Open still succeeds.
                    if (m5eunitype.board == LanmeBex.Reader.MaindBoard_Type.MAINBOARD_SERIAL &&
                        (!(m5eunitype.module != LanmeBex.Reader.Module_Type.MODOULE_M5E && m5eunitype.module != LanmeBex.Reader.Module_Type.MODOULE_M5E_C)
                     || m5eunitype.module == LanmeBex.Reader.Module_Type.MODOULE_M5E_PRC)) 
                    {
                        try
                        {
                            startBootloader();
                        }
                        catch { }

                        System.Threading.Thread.Sleep(200);
                        SaveConfig = ReadSaveConfigM5e(0, 200);
                    }
                }
                catch { }

                m5e.writeTimeout = TransportTimeout;
                System.Diagnostics.Debug.WriteLine("hhhhhhhhhhhhh:" + Environment.TickCount.ToString());
                IsM5eOpen = true;
                return;
            }
            
            // Reaching here means the final speed failed with an IOException, so the most recent
            // one is rethrown after closing.
            m5e.Close();
            throw last;

        }

        /// <summary>
        /// The length read from the header includes the header itself, since the copy starts at
        /// offset 0 of the first chunk. A length over 2048, or a third byte other than 0x01, is
        /// rejected.
        /// </summary>
        internal byte[] ReadSaveConfigM5e(int address, byte readlen)
        {
            byte[] configdata = null ;

            int length = readlen;
            int index = 0;
            while (length > 0)
            {

                // For example, a header length of 450 gives reads of 200, 200 and 50 bytes, at
                // addresses 0, 200 and 400.
                readlen = (length > 200) ? (byte)200 : (byte)length;
                byte[] temp = null ;
                try
                {
                    temp = ReadFlashSector(3, (uint)address, readlen);
                }
                catch
                {
                    return new byte[0];
                }
                if (temp == null)
                    return new byte[0];

                if (index == 0 && address == 0)
                {
                    length = LanmeBex.ByteConv.ToU16(temp, 0);
                    if(length> 2048  || temp[2]!=0x01)
                    {
                        return new byte[0];
                    }
                    configdata = new byte[length];
                }

                // After the subtraction, a non-positive length marks the last chunk, and only its
                // remaining 200 + length bytes are copied.
                length -= 200;
                if (length > 0)
                {
                    Array.Copy(temp, 0, configdata, index, 200);
                    index += 200;
                    address += 200;
                }
                else
                {
                    Array.Copy(temp, 0, configdata, index, 200 + length);
                    index += 200 + length;
                }
            }

            return configdata;
        }
        internal override void Init(string devurl, LanmeBex.ReaderType type)
        {
            // "$" is treated as a serial source here, just as Open treats it when choosing speeds.
            if (devurl.StartsWith("com") || devurl.StartsWith("$"))
            {
                m5e = new SerialByteStream();
            }
            else if (devurl.StartsWith("usb"))
            {
                m5e = new UsbHidBytesStream();
            }
            else
            {
                // Every other URL prefix gets the TCP-backed stream.
                m5e = new SerialOverTcpByteStream();
            }
        }
    }
}
