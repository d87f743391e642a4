/*
 * Variant of the ARM7 TCP stream that raises the read timeout to 25 seconds after every open. It
 * replaces Read with a version that reports any failure as err_IO_By_Accident, no matter how
 * recently the connection was made. Address get and set are passed straight to the base class.
 */
using System;
using System.Net.Sockets;

namespace ModuleLibrary
{
	internal class SLTcpByteStream : ARM7SerialOverTcpByteStream
	{		
		internal override void GetUrlAddr(ref string ip, ref string subnet, 
			ref string gateway, ref byte[] mac)
		{
			base.GetUrlAddr(ref ip, ref subnet, ref gateway, ref mac);
		}

		internal override void SetUrlAddr(string ip, string subnet, string gateway, byte[] mac)
		{			
			base.SetUrlAddr(ip, subnet, gateway, mac);
		}

		internal override void Open()
		{
			base.Open();
			// Set after base.Open because Open applies m_rtimeout to the new stream. The setter
			// also stores 25000 into m_rtimeout, so later opens start from it too.
			this.readTimeout = 25000;
        }
        internal override int Read(byte[] buffer, int offset, int count)
        {
            CheckConnect() ;
            
            // lastCommtime is stamped before the read, so it changes even when the read fails.
            lastCommtime = System.Environment.TickCount;
            
            int bytenum;
            
            try
            {
                tcpClient.Client.Blocking = true;  
                bytenum = tcpstream.Read(buffer , offset , count) ;           
            }
            catch (System.Exception)
            {
                System.Diagnostics.Debug.WriteLine("readtimeout:" + this.readTimeout.ToString());
                Close() ;
                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
            }        
            if (0 == bytenum) 
            {
                System.Diagnostics.Debug.WriteLine("vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv");
                Close() ;
                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
            }     
            return bytenum;		
        }
	}
}
