/*
 * Plain data holders for reader state: antenna selection, hardware identity, transmit power
 * figures and version details. The values are filled elsewhere and read through fields or getters.
 */
using System;

namespace ModuleLibrary
{
    internal class AntennaConfiguration
	{
		internal short pvtTxAntenna ;
		internal short pvtRxAntenna ;
		/// <summary>
		/// Two entries, all false after construction. PortTerminated returns this same array, so
		/// changes made by callers are visible here.
		/// </summary>
		internal bool[] pvtPortTerminated ;

		internal AntennaConfiguration()
		{
            pvtTxAntenna = 0 ;
            pvtRxAntenna = 0 ;
			pvtPortTerminated = new bool[2]; 
		}

		public short TxAntenna
		{
			get
			{
                return pvtTxAntenna ;
			}
		}
        
		public short RxAntenna
		{
			get
			{
                return pvtRxAntenna ;
			}
		}
        
		public bool[] PortTerminated
		{
			get
			{
				return pvtPortTerminated;
			}
		}
	}

	internal class HardwareInfo
	{
		public string PartNumber;
		public string AgileAssemblyRevision;
		public string SerialNumber;
	}

    internal class TxPowerInfo
    {
        public Int32 Cur;
        public Int32 Min;
        public Int32 Max;
    }

    internal class VersionInfo
    {
        public string Bootloader;
        public string Hardware;
        public string Model;
        public string Firmware;
        public string FirmwareDate;
        public TagProtocol[] SupportedProtocols;
    }
}
