using System;
using System.IO;
using System.Threading.Tasks;

namespace ModuleLibrary
{
	/// <summary>
	/// Link to a reader on a USB HID device node: the address is "usb" followed by the node, with
	/// no ':' (for example "usb/dev/hidraw0"), so the address parsers, which read the text after ':'
	/// as a baud rate, pass it whole; the node reads and writes reports as a file.
	/// </summary>
	internal class UsbHidBytesStream : ByteStream
	{
		FileStream hid = null ;
		string path = null ;
		int m_rtimeout = 2500 ;
		int m_wtimeout = 2500 ;
		Task<int> pending = null ;
		byte[] pendbuf = null ;
		int pendoff = 0 ;

		internal override void ClearRecvBuffer()
		{
			Close () ;
			System.Threading.Thread.Sleep (200) ;
			Open () ;
		}

		internal override int Atom_Read(byte[] buffer, int offset, int count)
		{
			if (pending == null)
			{
				pendbuf = new byte[count] ;
				pendoff = 0 ;
				pending = hid.ReadAsync (pendbuf , 0 , count) ;
			}
			if (!pending.Wait (m_rtimeout))
				throw new TimeoutException () ;
			// bytes past count stay for the next read
			int n = Math.Min (pending.Result - pendoff , count) ;
			Array.Copy (pendbuf , pendoff , buffer , offset , n) ;
			pendoff += n ;
			if (pendoff >= pending.Result)
				pending = null ;
			return n ;
		}

		internal override int Read(byte[] buffer, int offset, int count)
		{
			if (!IsOpen)
				Open () ;
			try
			{
				return Atom_Read (buffer , offset , count) ;
			}
			catch (System.Exception)
			{
				throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
			}
		}

		internal override void Write(byte[] buffer, int offset, int count)
		{
			if (!IsOpen)
				Open () ;
			try
			{
				hid.Write (buffer , offset , count) ;
				hid.Flush () ;
			}
			catch (System.Exception)
			{
				throw new OpFaidedException(Reader_ErrCode.err_IO_com);
			}
		}

		internal override void GetUrlAddr(ref string ip, ref string subnet, ref string gateway, ref byte[] mac)
		{
			throw new OpFaidedException( Reader_ErrCode.err_Not_Support_Op ) ;
		}

		internal override void SetUrlAddr(string ip, string subnet, string gateway, byte[] mac)
		{
			throw new OpFaidedException( Reader_ErrCode.err_Not_Support_Op ) ;
		}

		internal override void Open()
		{
			try
			{
				hid = new FileStream (path , FileMode.Open , FileAccess.ReadWrite , FileShare.ReadWrite , 1 , true) ;
			}
			catch (System.Exception)
			{
				throw new OpFaidedException( Reader_ErrCode.err_IO_com );
			}
		}

		internal override void Close()
		{
			try
			{
				if (hid != null)
					hid.Dispose () ;
			}
			catch (System.Exception)
			{
			}
			hid = null ;
			pending = null ;
		}

		internal override int readTimeout
		{
			get { return m_rtimeout ; }
			set { m_rtimeout = value ; }
		}

		internal override int writeTimeout
		{
			get { return m_wtimeout ; }
			set { m_wtimeout = value ; }
		}

		internal override int PhySpeed
		{
			set { }
		}

		internal override string SourUrl
		{
			set { path = value.Substring (value.IndexOf ("usb") + 3) ; }
		}

		internal override bool IsOpen
		{
			get { return hid != null ; }
		}

		internal override StreamType SourType
		{
			get { return StreamType.byUsb ; }
		}
	}
}
