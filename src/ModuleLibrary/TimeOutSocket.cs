using System;
using System.Net;
using System.Net.Sockets;

namespace ModuleLibrary
{
	/// <summary>
	/// TCP connect that gives up after a time out.
	/// </summary>
	internal class TimeOutSocket
	{
		internal static TcpClient Connect(IPEndPoint ep, int timeout)
		{
			TcpClient client = new TcpClient (ep.AddressFamily) ;
			try
			{
				if (!client.ConnectAsync (ep.Address , ep.Port).Wait (timeout))
					throw new TimeoutException ("connect " + ep.ToString() + " time out") ;
			}
			catch
			{
				client.Close () ;
				throw ;
			}
			return client ;
		}
	}
}
