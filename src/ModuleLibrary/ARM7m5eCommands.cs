/*
 * Picks a byte stream from the device URL prefix in Init, then Open connects it at 115200 baud
 * with a 2500 ms read timeout. It then probes the module with a version query, and only then marks
 * the connection open.
 */
using System;

#pragma warning disable 675

namespace ModuleLibrary
{
    class ARM7m5eCommands : m5eCommands
    {

        public override void Open(string source)
        {
            m5e.SourUrl = source;
            System.Diagnostics.Debug.WriteLine("before m5e.Open()");
            m5e.Open();
            System.Diagnostics.Debug.WriteLine("after m5e.Open()");
            // Speed and read timeout are assigned after m5e.Open() returns, before any traffic is
            // sent.
            m5e.PhySpeed = 115200;
            m5e.readTimeout = 2500;

            System.Diagnostics.Debug.WriteLine("tttttttttttttttttttttttttttttttttttttt\n");
            try
            {
                FlushDummyData2Mod();
                getVersion();
                // The write timeout switches to TransportTimeout, and IsM5eOpen is set, only once
                // the flush and the version query have both succeeded.
                m5e.writeTimeout = TransportTimeout;

                 IsM5eOpen = true;
            }
            catch (System.IO.IOException ex)
            {
                System.Diagnostics.Debug.WriteLine("not find module-------------");
                // An IOException closes the stream before it is rethrown, so a failed probe does
                // not leave the stream open.
                m5e.Close();
                throw ex;
            }
        }


        internal override void Init(string devurl, LanmeBex.ReaderType type)
        {
            // The prefix match is case-sensitive, and any URL not starting with "com" or "usb"
            // gets the TCP-backed stream.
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
}
