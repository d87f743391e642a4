/*
 * Swaps a stream's read timeout for the span of a using block and restores the saved value on
 * Dispose.
 */
using System;

using System.IO.Ports;

namespace ModuleLibrary
{
	internal class TempSerTimeout : IDisposable
	{
		ByteStream SerPort;
		int OldTimeout;
		public TempSerTimeout(ByteStream port, int timeout)
		{
			SerPort = port;
			OldTimeout = SerPort.readTimeout;
			SerPort.readTimeout = timeout;
		}
		void IDisposable.Dispose()
		{
			SerPort.readTimeout = OldTimeout;
		}
	}
}
