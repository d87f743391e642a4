/*
 * Wraps a SerialPort as a ByteStream. SourUrl takes a port name, optionally followed by ":baud". A
 * baud given that way overrides every PhySpeed value set later. Read errors become
 * need_reset_module_err, and write errors become FatalInternalException with err_IO_com. Network
 * address operations throw err_Not_Support_Op.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.IO;
using System.Security.Permissions;
using System.Security;

namespace ModuleLibrary
{
	internal class SerialByteStream : ByteStream
	{
		SerialPort  port = new SerialPort () ;
		Stream comPortStream = null ;
		int custombaud = -1 ;

		/// <summary>
		/// Only bytes already in the driver's input buffer are dropped. The 150 ms pause beforehand
		/// extends that to data arriving during the pause.
		/// </summary>
		internal override void ClearRecvBuffer()
		{           
			System.Threading.Thread.Sleep (150) ;
            port.DiscardInBuffer () ;    
            System.Threading.Thread.Sleep (100) ;
		}

		/// <summary>
		/// Unlike Read, exceptions such as TimeoutException from SerialPort.Read reach the caller
		/// unchanged.
		/// </summary>
		internal override int Atom_Read(byte[] buffer, int offset, int count)
		{			
			return port.Read (buffer , offset , count) ;
		}

		/// <summary>
		/// SerialPort.Read returns at least one byte or throws after ReadTimeout. Every exception,
		/// including a plain timeout, is mapped to need_reset_module_err.
		/// </summary>
		internal override int Read(byte[] buffer, int offset, int count)
		{	
			try
			{
				return port.Read (buffer , offset , count) ;
			}
			catch (System.Exception )
			{
				throw new OpFaidedException(Reader_ErrCode.need_reset_module_err);       
			}
		}

		internal override void Write(byte[] buffer, int offset, int count)
		{
			try
			{  
				port.Write (buffer , offset , count) ;              
			}
			catch (System.Exception )
			{             
                throw new FatalInternalException(Reader_ErrCode.err_IO_com);
			}
          
		}


		internal override void GetUrlAddr(ref string ip, ref string subnet, ref string gateway, ref byte[] mac)
		{
            throw new OpFaidedException( Reader_ErrCode.err_Not_Support_Op ) ;
		}

        internal override void SetUrlAddr(string ip, string subnet, string gateway, byte[] mac)
        {
            throw new OpFaidedException( Reader_ErrCode.err_Not_Support_Op) ;
		}

		internal override  void Open()
		{
			try
			{
				port.Open() ;                
                comPortStream = port.BaseStream ;
				
			}				
			catch(System.Exception)
			{                
                throw new OpFaidedException( Reader_ErrCode.err_IO_com );
			}	
		}
        
		/// <summary>
		/// The two steps are guarded separately so that the port is still disposed when closing the
		/// base stream throws, for example when it is null because Open never succeeded.
		/// </summary>
		internal override void Close()
		{
           
			try
			{  
                comPortStream.Close ();
			}
			catch 
			{
			}
			try
			{  
				port.Dispose () ;
			}
			catch (System.Exception )
			{
			}
		}

		internal override int readTimeout
		{
			get 
			{
				return port.ReadTimeout ;
			}
			set 
			{
				port.ReadTimeout  = value;
			}
		}

		internal override int writeTimeout
		{
			get 
			{
				return port.WriteTimeout ;
			}
			set 
			{
				port.WriteTimeout  = value;
			}
		}

		/// <summary>
		/// A baud parsed from SourUrl wins over every requested speed. For example, with
		/// "name:9600" set, assigning 115200 still sets 9600.
		/// </summary>
		internal override int PhySpeed
		{
			set 
			{
				Debug.WriteLine ("set custombaud:" + custombaud.ToString() + "  value:" + value.ToString() ) ;
				if (custombaud != -1)
					port.BaudRate = custombaud ;
				else
					port.BaudRate = value;			
			}
		}
        
		internal override int BytesToread
		{
			get
			{
				return port.BytesToRead ;
			}
		}

		/// <summary>
		/// The part after the first colon must parse as an int, and any further colon-separated
		/// parts are ignored. Without a colon, custombaud keeps whatever it held before.
		/// </summary>
		internal override string SourUrl
		{ 
			set 
			{
				string[] comsetting = null ;
				if (value.IndexOf(':') >= 0)
				{
					comsetting = value.Split (new char[]{ ':' });     
					custombaud = int.Parse (comsetting [1]);
				}
				
				if (comsetting != null )
					port.PortName = comsetting [ 0 ] ;
				else 
					port.PortName = value;
				
			}
		}
		
		internal override bool IsOpen 
		{ 
			get 
			{
				return port.IsOpen ; 
			}
		}
		
		internal override StreamType  SourType
		{  
			get {  return StreamType.bySerial ; }
		}

	}
}
