/*
 * Wraps a TCP connection to a device as a ByteStream. Read and Write open the connection on first
 * use, and any I/O failure closes it so that the next call reconnects. GetUrlAddr and SetUrlAddr
 * send fixed 25-byte command frames over the same connection to read or write the device's IP,
 * subnet, gateway and MAC. SourUrl must be set before Open, because Open builds its endpoint from
 * destip. Open, Close and Read share isGetStream and isjustconn. A read failure before the first
 * successful read after connecting is reported as need_reset_module_err, and later failures as
 * err_IO_By_Accident.
 */
using System ;
using System.Net ;
using System.Net.Sockets ;

namespace ModuleLibrary
{
	internal class ARM7SerialOverTcpByteStream : ByteStream
	{		
		/// <summary>
		/// Sends a five-byte query, then reads a 25-byte reply through ReadAll. The reply bytes 0–4
		/// are not checked. The address fields come from fixed offsets: ip from bytes 5–8, subnet
		/// from 9–12, gateway from 13–16, and the MAC from 17–22, copied into a new six-byte array
		/// that replaces the caller's.
		/// </summary>
		internal override void GetUrlAddr(ref string ip, ref string subnet, 
			ref string gateway, ref byte[] mac)
		{
			byte[] content = new byte[5] ;
			content[0] = 0x49 ;
			content[1] = 0x50 ;
			content[2] = 0x47 ;
			content[3] = 0x45 ;
			content[4] = 0x54 ;

			Write (content , 0 , content.Length);
			byte[] reply = new byte[25];
			ReadAll (this, reply, 0 , 25);
			ip = "";
			for (int i=0; i<4; i++)
			{
				ip += reply[5 + i].ToString();
				ip += ".";
			}
			ip = ip.Substring(0, ip.Length-1);
			subnet = "";
			for (int i=0; i<4; i++)
			{
				subnet += reply[9 + i].ToString();
				subnet += ".";
			}
			subnet = subnet.Substring(0, subnet.Length-1);
			gateway = "";
			for (int i=0; i<4; i++)
			{
				gateway += reply[13 + i].ToString();
				gateway += ".";
			}
			gateway = gateway.Substring(0, gateway.Length-1);
		        mac = new byte [6] ;
			for (int i=0; i<6; i++)
                                mac [i] = reply [17 + i] ;
		}

		/// <summary>
		/// Builds one 25-byte frame and sends it: a five-byte command header, ip at 5–8, subnet at
		/// 9–12, gateway at 13–16, MAC at 17–22, and two fixed bytes at 23–24. No reply is read,
		/// and the caller is blocked for 4 seconds after the write.
		/// </summary>
		internal override void SetUrlAddr(string ip, string subnet, string gateway, byte[] macaddr)
		{
 			if (macaddr != null)
			{
				// A MAC that starts with 0xFF 0xFF means the device's current MAC is read back
				// first. It is copied into the caller's own array, so that array is overwritten in
				// place and needs at least six elements.
				if (macaddr[0] == 0xff && macaddr[1] == 0xff)
				{
                    byte[] content0 = new byte[5] ;
                    content0[0] = 0x49 ;
                    content0[1] = 0x50 ;
                    content0[2] = 0x47 ;
                    content0[3] = 0x45 ;
					content0[4] = 0x54 ;                   
					Write (content0 , 0 , content0.Length);
                    byte[] reply = new byte[25] ;
					ReadAll (this, reply , 0 , 25);
					Array.Copy (reply, 17, macaddr, 0, 6);
				}
			}
			byte[] content = new byte[25] ;
			content[0] = 0x49 ;
			content[1] = 0x50 ;
			content[2] = 0x53 ;
			content[3] = 0x45 ;
			content[4] = 0x54 ;
			
			char[] c = new char [1]{'.'} ;
			
			// Each address must split into at least four dot-separated decimal parts of 0–255.
			// Fewer parts throw IndexOutOfRangeException, and a non-numeric or out-of-range part
			// throws from byte.Parse. Parts beyond the fourth are ignored.
			string[] strIp = ip.Split (c) ;  
			byte[] bytIp = new byte[4] ;
			bytIp[0] = byte.Parse (strIp[0]);
			bytIp[1] = byte.Parse (strIp[1]);
			bytIp[2] = byte.Parse (strIp[2]);
			bytIp[3] = byte.Parse (strIp[3]);
			Array.Copy (bytIp, 0, content, 5, 4);
			
			string[] strSubnet = subnet.Split (c) ;
			byte[] bytSubnet = new byte[4] ;
			bytSubnet[0] = byte.Parse (strSubnet[0]);
			bytSubnet[1] = byte.Parse (strSubnet[1]);
			bytSubnet[2] = byte.Parse (strSubnet[2]);
			bytSubnet[3] = byte.Parse (strSubnet[3]);
			Array.Copy (bytSubnet, 0, content, 9, 4);
			
			string[] strGateway = gateway.Split (c) ;
			byte[] bytGateway = new byte[4] ;
			bytGateway[0] = byte.Parse (strGateway[0]);
			bytGateway[1] = byte.Parse (strGateway[1]);
			bytGateway[2] = byte.Parse (strGateway[2]);
			bytGateway[3] = byte.Parse (strGateway[3]);
			Array.Copy (bytGateway, 0, content, 13, 4);
	        
			
			// When no MAC is given, one is generated from two fixed leading bytes and the whole
			// seconds elapsed since the reference date, using local time. Ticks count 100 ns, so
			// dividing by 10,000,000 gives seconds. The seconds value is stored big-endian, so
			// 0x2A3B4C5D becomes bytes 0x2A, 0x3B, 0x4C, 0x5D at 19–22.
			DateTime newstart = new DateTime(2000,1,1) ;
			TimeSpan ts = DateTime.Now-newstart;
			UInt32 timenow=(UInt32)(ts.Ticks/10000000);
            if (macaddr == null)
            {
                content[17] = 0xFC;
                content[18] = 0xFF;
                content[19] = (byte)((timenow >> 24) & 0xFF);
                content[20] = (byte)((timenow >> 16) & 0xFF);
                content[21] = (byte)((timenow >> 8) & 0xFF);
                content[22] = (byte)(timenow & 0xFF);
            }
            else
            {
                for (int i = 0; i < 6; i++)
                    content[17 + i] = macaddr[i];
               
            }
            content[23] = 31 ;
			content[24] = 144 ;      

			Write (content , 0 , content.Length);
			System.Threading.Thread.Sleep (4000);		
		}	

		/// <summary>
		/// Read and Write call this first, so after an error-triggered Close the next call opens a
		/// fresh connection.
		/// </summary>
		protected void CheckConnect()
		{
			if (!isGetStream) 
			{
				Open ();
			}
		}

		/// <summary>
		/// tcpClient and tcpstream are protected so that SLTcpByteStream's Read can use them
		/// directly. destip holds the host part from SourUrl. isGetStream is true from a successful
		/// Open until Close.
		/// </summary>
		protected TcpClient tcpClient = null ;
		string  destip = null ;
		protected NetworkStream tcpstream = null ;
		bool isGetStream = false ;

		/// <summary>
		/// Pending input is discarded by dropping the socket and opening a new one, so anything
		/// still buffered on the old connection is lost.
		/// </summary>
		internal override void ClearRecvBuffer()
		{
            Close () ;
            System.Threading.Thread.Sleep (200) ;
            Open () ;
		}

		/// <summary>
		/// Socket.Connected reflects the outcome of the most recent socket operation, whereas
		/// IsOpen only reflects whether Open succeeded and Close has not run since.
		/// </summary>
		internal override bool IsConnect
		{
			get
			{
                return tcpClient != null && tcpClient.Connected;
			}
		}

		/// <summary>
		/// Read and write timeouts in milliseconds. Open applies them to each new stream, and they
		/// are kept while closed, so values set before Open, or before a reconnect, still take
		/// effect.
		/// </summary>
		int m_wtimeout = 2500 ;
		int m_rtimeout = 2500 ;

		/// <summary>
		/// Reads directly from the stream, with no connect check and no error mapping. The
		/// connection must already be open.
		/// </summary>
		internal override int Atom_Read(byte[] buffer, int offset, int count)
        {
            
            tcpClient.Client.Blocking = true ;
            return tcpstream.Read (buffer , offset , count ) ;
        }
        
		/// <summary>
		/// Holds the Environment.TickCount of the last connect, successful read or successful
		/// write.
		/// </summary>
		protected int lastCommtime ;

		/// <summary>
		/// Returns the count from a single stream read. Any exception, including a read timeout,
		/// closes the connection and is rethrown as OpFaidedException.
		/// </summary>
		internal override int Read(byte[] buffer, int offset, int count)
		{
			CheckConnect () ;
			
			int bytenum;
			
			try
			{
                tcpClient.Client.Blocking = true;  
                bytenum = tcpstream.Read(buffer, offset, count);

				System.Console.WriteLine("cnt=================="+bytenum);    	                                            
			}
			catch (System.Exception error)
			{
                // isjustconn is captured before Close, because Close resets it to false and the
                // reset choice would otherwise be lost.
                bool temp = isjustconn;
                System.Diagnostics.Debug.WriteLine("readtimeout:" + this.readTimeout.ToString() + "  "+error.ToString());
				Close() ;
                if (temp)
                {
                    System.Diagnostics.Debug.WriteLine("ssssssssssssssssssssssssssssssssssssssssssss");
					throw new OpFaidedException(Reader_ErrCode.need_reset_module_err);
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
					throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
                }
			}        
			// A zero-byte read means the peer closed the connection, so it is treated as an I/O
			// failure.
			if (0 == bytenum) 
			{
                System.Diagnostics.Debug.WriteLine("vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv");
				Close() ;
				throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident);
			}     
			lastCommtime = System.Environment.TickCount;				
            // Once one read has succeeded, later failures on this connection are no longer
            // reported as needing a module reset.
            isjustconn = false ;
			return bytenum;		
		}

		/// <summary>
		/// If destip still carries a ":port" suffix, that port overrides tcpport, and an
		/// unparseable port throws Invalid_func_param. A host that is not an IP literal makes
		/// IPAddress.Parse throw before any connect attempt.
		/// </summary>
		internal override void Open()
		{
			char[] c=new char[1]{':'};
			string[] strIp = destip.Split (c) ;  

			if (strIp.Length > 1)
			{
				try
				{
					tcpport = Int32.Parse(strIp[1]);
				}
				catch
				{
					throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
				}
			}
			IPAddress ip = IPAddress.Parse(strIp[0]);
			IPEndPoint iep = new IPEndPoint(ip, tcpport);
			// Makes up to reconnectcnt attempts. Each failed attempt except the last closes the
			// socket and waits 100 ms, and the last failure throws Tcp_Connent_Failed. With
			// reconnectcnt at zero or below, the method returns without connecting.
			for (int i = 0; i < reconnectcnt; i++)
			{
				try
				{
					tcpClient = TimeOutSocket.Connect(iep, connecttimout);
					tcpClient.NoDelay = true ;                
					tcpstream = tcpClient.GetStream ();
					tcpstream.WriteTimeout = m_wtimeout;
					tcpstream.ReadTimeout = m_rtimeout;
					isGetStream = true ; 
					lastCommtime = System.Environment.TickCount;
                    isjustconn = true;
					return;
				}
				catch
				{
					if (i != reconnectcnt - 1)
					{
						Close();
					}
					else
						throw new OpFaidedException(Reader_ErrCode.Tcp_Connent_Failed);
                    System.Threading.Thread.Sleep(100);
				}
			}
		}

		/// <summary>
		/// Does nothing unless a stream is held, so repeated calls are harmless. Every exception is
		/// swallowed, and the 150 ms pause only happens when a connection was actually torn down.
		/// </summary>
		internal override void Close()
		{
			try
			{
                if (isGetStream)
                {
                    if (tcpstream != null)
                    {
                        tcpstream.Dispose();
                        tcpstream.Close();
                        tcpstream = null;
                    }
                    if (tcpClient != null)
                    {
                        tcpClient.Close();
                        tcpClient = null;
                    }
                    isGetStream = false ; 
					isjustconn = false ; 
					System.Threading.Thread.Sleep (150) ;
                }
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// A failed write closes the connection and throws err_IO_com. lastCommtime only advances
		/// on success.
		/// </summary>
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

		/// <summary>
		/// With a colon, destip gets the text before the first colon and tcpport is parsed from the
		/// rest, throwing on non-numeric text. Without a colon, only destip changes and tcpport
		/// keeps its earlier value.
		/// </summary>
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
		/// While open, the getter returns the live stream value. The setter always stores into
		/// m_rtimeout, so the value survives a reconnect.
		/// </summary>
		internal override int readTimeout
		{
			get 
			{
                if (IsOpen)
                    return tcpstream.ReadTimeout;
                return m_rtimeout;
				}
			set 
			{
				{
                    if (IsOpen)
                        tcpstream.ReadTimeout = value;

					m_rtimeout = value;
				}
			}
		}

		internal override int writeTimeout
		{
			get 
			{
                if (IsOpen)
                    return tcpstream.WriteTimeout;
                return m_wtimeout;
				}
			set 
			{
				{
                    if (IsOpen)
                        tcpstream.WriteTimeout = value;
                    
					m_wtimeout = value;
				}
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
		/// <summary>
		/// True from a successful Open until the first successful Read or a Close.
		/// </summary>
		bool isjustconn = false;
	}
}
