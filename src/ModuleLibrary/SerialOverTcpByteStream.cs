/*
 * Wraps a TCP connection to a serial-to-network device as a ByteStream, and uses native
 * ModuleConf.dll calls for that device's management interface. Open connects directly. If that
 * fails, once per instance it logs in to management, applies reader configuration (rebooting when
 * told to), and then connects again, letting that second attempt throw. GetUrlAddr and SetUrlAddr
 * run an open, login, action, close sequence against the same management interface. Read and Write
 * reconnect lazily and close the connection on failure.
 */
using System ;
using System.Net ;
using System.Net.Sockets ;
using System.Runtime.InteropServices ;
using System.Text;

namespace ModuleLibrary
{
	internal class SerialOverTcpByteStream : ByteStream
	{
		/// <summary>
		/// Management handle filled by OpenNeport in GetUrlAddr and SetUrlAddr.
		/// </summary>
		private Int32 hNeport ;
		private int lastCommtime ;

		/// <summary>
		/// Callers treat any nonzero return from these entry points as failure.
		/// </summary>
		[DllImport ("ModuleConf.dll", EntryPoint= "SetBaud")]
		private static extern Int32 SetBaud(Int32 hNeport , byte baud ,Int32 timeout);
		[DllImport ("ModuleConf.dll", EntryPoint= "OpenNeport")]
		private static extern Int32 OpenNeport(string ip, out Int32 hdev, Int32 timeout);
		[DllImport ("ModuleConf.dll", EntryPoint= "LoginDM")]
		private static extern Int32 LoginDM(Int32 hNeport, string user, string passwd ,Int32 timeout);
		[DllImport ("ModuleConf.dll", EntryPoint= "LogoutDM")]
		private static extern Int32 LogoutDM(Int32 hNeport ,Int32 timeout);
		[DllImport ("ModuleConf.dll", EntryPoint= "CloseNeport")]
		private static extern Int32 CloseNeport(Int32 hNeport );
		[DllImport ("ModuleConf.dll", EntryPoint= "Reboot")] 
		private static extern Int32 Reboot(Int32 hNeport ,Int32 timeout);
		[DllImport ("ModuleConf.dll", EntryPoint= "GetBaud")]
		private static extern Int32 GetBaud(Int32 hNeport, out byte baud ,Int32 timeout);
		[DllImport ("ModuleConf.dll", EntryPoint= "SetIp")]
		private static extern Int32 SetIp(Int32 hNeport ,string ip, string subnet, string gateway ,Int32 timeout);
		[DllImport ("ModuleConf.dll", EntryPoint= "GetIp")]
		private static extern Int32 GetIp(Int32 hNeport ,[MarshalAs (UnmanagedType.LPStr)]System.Text.StringBuilder ip, 
			[MarshalAs (UnmanagedType.LPStr)]System.Text.StringBuilder subnet, 
			[MarshalAs (UnmanagedType.LPStr)]System.Text.StringBuilder gateway,Int32 timeout);
		[DllImport ("ModuleConf.dll", EntryPoint= "SetReaderConf")]
		private static extern Int32 SetReaderConf(Int32 hNeport, out Int32 isReboot ,Int32 timeout);

		/// <summary>
		/// Logs in with fixed credentials and fills 50-character buffers with the address strings.
		/// The mac argument is left untouched. A failing step throws before the later steps run.
		/// </summary>
		internal override void GetUrlAddr(ref string ip, ref string subnet, 
			ref string gateway, ref byte[] mac)
		{		
			StringBuilder stip = new StringBuilder (50);
			StringBuilder tgsubnet = new StringBuilder (50);
			StringBuilder tggateway = new StringBuilder (50);

			string[] str = destip.Split (new char[]{ ':' });

			if (0 != OpenNeport (str [0] , out hNeport, 500))
				throw new FatalInternalException (Reader_ErrCode.err_Open_Neport);
			if (0 != LoginDM (hNeport, "admin" , "admin" , 3000))
				throw new FatalInternalException (Reader_ErrCode.err_Log_In);
			if (0 != GetIp (hNeport, stip , tgsubnet , tggateway , 2000))
				throw new FatalInternalException (Reader_ErrCode.err_Get_Ip);
			ip =  stip.ToString () ;
			subnet = tgsubnet.ToString () ;
			gateway = tggateway.ToString () ;
			
			if (0 != LogoutDM (hNeport, 2000))
				throw new FatalInternalException (Reader_ErrCode.err_Log_Out);
			if (0 != CloseNeport (hNeport))
				throw new FatalInternalException (Reader_ErrCode.err_Close_Neport);	
		}

		/// <summary>
		/// Uses only the host part of destip. After SetIp, a reboot is sent with its result
		/// unchecked, and isJustReboot is set. The method then waits 7 seconds before returning.
		/// The mac argument is not used.
		/// </summary>
		internal override void SetUrlAddr(string ip, string subnet, string gateway, byte[] mac)
		{			
			string[] str = destip.Split (new char[]{ ':' });

			if (0 != OpenNeport (str [0] , out hNeport, 500))
				throw new FatalInternalException (Reader_ErrCode.err_Open_Neport);
			if (0 != LoginDM (hNeport, "admin" , "admin" , 3000))
				throw new FatalInternalException (Reader_ErrCode.err_Log_In);
			if (0 != SetIp (hNeport, ip , subnet , gateway , 2000))
				throw new FatalInternalException (Reader_ErrCode.err_Set_Ip);
			Reboot (hNeport , 100);
			isJustReboot  = true ;
			if (0 != CloseNeport (0))
				throw new FatalInternalException (Reader_ErrCode.err_Close_Neport);
			System.Threading.Thread.Sleep (7000) ;
		}
		
		private void CheckConnect()
		{
			if (!isGetStream) 
			{
				Open ();
			}
		}

        TcpClient tcpClient = null ;
        string  destip = null ;
        NetworkStream tcpstream = null ;
        bool isGetStream = false ;
		/// <summary>
		/// Makes the management fallback in Open run at most once per instance; afterwards,
		/// failures only retry the plain connect.
		/// </summary>
		bool isCheckNeportConf = false ;
		bool isJustReboot = false ;

        internal override void ClearRecvBuffer()
        {
            Close() ;
            System.Threading.Thread.Sleep (200) ;
            Open () ;
        }

		int curPhySpeed = 0 ;

		internal override int Atom_Read(byte[] buffer, int offset, int count)
        {    
            tcpClient.Client.Blocking = true ;
            return tcpstream.Read (buffer , offset , count ) ;
        }
        
		/// <summary>
		/// Same error rules as the ARM7 stream: any exception or a zero-byte read closes the
		/// connection. Failures before the first successful read report need_reset_module_err.
		/// </summary>
		internal override int Read(byte[] buffer, int offset, int count)
        {
            CheckConnect () ;
            
			lastCommtime = System.Environment.TickCount;  
      
            int bytenum;

            try
            {
				bytenum = tcpstream.Read(buffer , offset , count) ;                              
            }
            catch (System.Exception err)
			{
				Close();
                if (isjustconn)
                    throw new OpFaidedException(Reader_ErrCode.need_reset_module_err);
                else
					throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
            }        
			if (0 == bytenum) 
			{
				Close() ;
				throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
			}     
          
            isjustconn = false ;
            return bytenum;

        }
		bool isjustconn = false ;
		/// <summary>
		/// IPAddress.Parse runs outside the try, so destip must be a bare IP literal; SourUrl
		/// strips the port.
		/// </summary>
		internal override void Open()
		{
            IPAddress ip = IPAddress.Parse(destip);
            IPEndPoint iep = new IPEndPoint(ip, tcpport);
            bool isFailed = false ;
			// Connects with a 10-second timeout and 4.5-second stream timeouts. Any failure is
			// caught, and Close resets the state before the fallback runs.
			try
			{
                int connTimeout ;  
                if (isJustReboot)
                    connTimeout = 10000  ;
                else
                    connTimeout = ( 10000 ) ;

                tcpClient = TimeOutSocket.Connect(iep , connTimeout );
				tcpClient.NoDelay = true ;                
                tcpstream = tcpClient.GetStream ();
                tcpstream.WriteTimeout = 4500 ;
                tcpstream.ReadTimeout = 4500 ;
                isGetStream = true ; 
                lastCommtime = System.Environment.TickCount;
			}		
			catch(System.Exception)
			{
                isFailed = true ;  
                Close () ;
			}
            if (!isFailed)
            {
                isjustconn = true ;
            }
            else
            {
              
				if (!isCheckNeportConf)
				{
					int now = System.Environment.TickCount;
					//check connect function failed ,try check  
					Int32 hdev ;
					Int32 isRebootNew = 0 ;

					if (0 != OpenNeport (destip, out hdev, 300))
							throw new FatalInternalException (Reader_ErrCode.err_Open_Neport);

                    if ( 0 != LoginDM(hdev , "admin" , "admin" , 3000 ))
                    {
                        System.Diagnostics.Debug.WriteLine ( "at open LoginDM failed") ;
						throw new FatalInternalException (Reader_ErrCode.err_Log_In);
                    }
                    
                    if ( 0 != SetReaderConf ( hdev , out isRebootNew , 2000 ))
						throw new FatalInternalException (Reader_ErrCode.err_Set_net_ReaderConf);

					// A result of 1 from SetReaderConf triggers a reboot and a 7-second wait, and
					// that path skips LogoutDM. Otherwise the session is logged out and closed
					// normally.
					if (isRebootNew == 1) 
					{
						//reboot Reader
						Reboot (hdev , 100);
						System.Threading.Thread.Sleep (7000) ;
						isJustReboot = true ;
						if (0 != CloseNeport (0))
							throw new FatalInternalException (Reader_ErrCode.err_Close_Neport);
					} 
					else 
					{
						if (0 != LogoutDM (hdev, 2000))
							throw new FatalInternalException (Reader_ErrCode.err_Log_Out);
						if (0 != CloseNeport (hdev))
							throw new FatalInternalException (Reader_ErrCode.err_Close_Neport);
					}

					System.Diagnostics.Debug.WriteLine("check neport : " + (System.Environment.TickCount - now).ToString());
                    isCheckNeportConf = true ;
                }
                // This second connect is outside any try, so its exceptions reach the caller
                // directly.
                System.Diagnostics.Debug.WriteLine("re open at open ") ;
                IPAddress resip = IPAddress.Parse(destip);
                IPEndPoint resiep = new IPEndPoint(resip, tcpport);
                tcpClient = TimeOutSocket.Connect(resiep, 10000 );//connect devices again
                tcpstream = tcpClient.GetStream() ;   
                tcpstream.WriteTimeout = 4500 ;
                tcpstream.ReadTimeout = 4500 ;
                isGetStream = true ;
                lastCommtime = System.Environment.TickCount ;
				isjustconn = true ;
            }               
		}

		/// <summary>
		/// Gated on isGetStream, so it does nothing when closed, and all exceptions are swallowed.
		/// </summary>
		internal override void Close()
		{
			try
			{
                if (isGetStream)
                {
                    tcpstream.Dispose() ;  
                    tcpClient.Close() ;
                    tcpstream = null ;
                    tcpClient = null ;
                    isGetStream = false ; 
					isjustconn = false ;  
					System.Threading.Thread.Sleep (150) ;
                }
			}
			catch (System.Exception)
			{
			}
		}

		internal override void Write(byte[] buffer, int offset, int count)
		{         
            CheckConnect () ;        
			try 
			{
				tcpstream.Write (buffer , offset , count) ;              
			}
            catch (System.Exception)
			{
                Close();
                throw new OpFaidedException(Reader_ErrCode.err_IO_com);  
			}           
            lastCommtime = System.Environment.TickCount ; 
        }

		internal override string SourUrl
		{
			set 
			{
				if (value.IndexOf(":") >= 0)
				{	
					int middlenum = value.IndexOf (":");
					destip = value.Substring (0 , middlenum);
					tcpport = int.Parse(value.Substring (middlenum+1,
						value.Length-destip.Length-1)) ;			
				}
				else
					destip = value;
			}
		}

		/// <summary>
		/// While closed, the getter returns 0 and the setter discards the value. Open always
		/// applies 4500 ms, so values set before Open do not carry over to a new connection.
		/// </summary>
		internal override int readTimeout
		{
            get
            {
                if (IsOpen)
                    return tcpstream.ReadTimeout;
                else
                    return 0 ;
            }
            set
            {
                if (IsOpen)
                    tcpstream.ReadTimeout = value;
            }
		}

		internal override int writeTimeout
		{
			get 
			{
                if (IsOpen)
                    return tcpstream.WriteTimeout;
                else
                    return 0 ;
			}
			set 
			{
                if (IsOpen)
                    tcpstream.WriteTimeout = value;
                
			}
		}

		internal override int PhySpeed
		{
			set {
			}
		}
		
		internal override bool IsOpen 
		{ 
			get { return isGetStream; }
		}

		internal override StreamType  SourType
		{  
			get {  return StreamType.byTcp ; }
		}

	}
}
