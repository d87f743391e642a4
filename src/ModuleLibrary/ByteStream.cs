/*
 * Abstract link to a reader that each transport implements. Its fields hold TCP port 8080, one
 * reconnect and a connect timeout of 3000 until SetPort, SetReconnectCnt or SetConnectTimeout
 * replace them. ReadAll builds on Read to gather an exact byte count.
 */
using System;

namespace ModuleLibrary
{
	/// <summary>
	/// Base of the links to a reader: serial port, TCP and USB HID streams.
	/// </summary>
	internal abstract class ByteStream
	{
		protected int tcpport = 8080 ;
		protected int reconnectcnt = 1 ;
		protected int connecttimout = 3000 ;

		internal abstract void ClearRecvBuffer();
		internal abstract int Atom_Read(byte[] buffer, int offset, int count);
		internal abstract int Read(byte[] buffer, int offset, int count);
		internal abstract void Write(byte[] buffer, int offset, int count);
		internal abstract void GetUrlAddr(ref string ip, ref string subnet, ref string gateway, ref byte[] mac);
		internal abstract void SetUrlAddr(string ip, string subnet, string gateway, byte[] mac);
		internal abstract void Open();
		internal abstract void Close();
		internal abstract int readTimeout { get; set; }
		internal abstract int writeTimeout { get; set; }
		internal abstract int PhySpeed { set; }
		internal abstract string SourUrl { set; }
		internal abstract bool IsOpen { get; }
		internal abstract StreamType SourType { get; }

		/// <summary>
		/// Links that do not override this report zero waiting bytes.
		/// </summary>
		internal virtual int BytesToread
		{
			get { return 0 ; }
		}

		internal virtual bool IsConnect
		{
			get { return IsOpen ; }
		}

		internal void SetPort(int port)
		{
			tcpport = port ;
		}

		internal void SetReconnectCnt(int cnt)
		{
			reconnectcnt = cnt ;
		}

		internal void SetConnectTimeout(int timeout)
		{
			connecttimout = timeout ;
		}

		/// <summary>
		/// Reads until count bytes are stored at offset.
		/// </summary>
		internal static int ReadAll(ByteStream bs, byte[] buf, int offset, int count)
		{
			int got = 0 ;
			while (got < count)
			{
				// Read may deliver fewer bytes than asked, so each pass continues at offset+got;
				// count 5 met by reads of 3 and 2 ends after two passes. A result of zero or less
				// throws instead of looping, so a return is always the full count.
				int n = bs.Read (buf , offset + got , count - got) ;
				if (n <= 0)
					throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
				got += n ;
			}
			return count ;
		}
	}
}
