using System;
using System.Collections.Generic;
using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// Reader on an ARM9 main board. The board takes the module's commands in its own two-byte
    /// length frames on port 8090 (SLm5eCommands); everything else is the M5eReader's, with one
    /// table antenna for each antenna port of the module.
    /// </summary>
    class SLReader : M5eReader
    {
        /// <summary>
        /// The board has no reset line for the module here.
        /// </summary>
        internal override void ResetModule()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        protected override void SendInitCommands(m5eCommands m5e, Region region)
        {
            try
            {
                m5e.bootFirmware();
            }
            catch (ModuleException)
            {
            }
            m5e.setProtocol(ModuleLibrary.TagProtocol.GEN2);
            m5e.setRegion(RegionToM5e(region));
        }

        /// <summary>
        /// The board link, which takes the board's frames as they are (SendandRev, ReadBytes,
        /// WriteBytes).
        /// </summary>
        internal override ByteStream Getbytestream__()
        {
            if (pvtM5e != null)
                return ((SLm5eCommands)pvtM5e).Link;
            return null;
        }

        internal override void InitMrdr(string path, ReaderType type)
        {
            InitMrdr(path, Region.NA, type);
        }

        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            path_ = path.ToLower();
            _region = region;
            Type_ = type;

            pvtM5e = new SLm5eCommands();
            pvtM5e.m5eunitype = this.hwdtls_;
            pvtM5e.Init(path_, type);
            pvtM5e.Open(path_);
            bs = Getbytestream__();
            ResetReader();

            Msp = new ModuleSaveParams(this, hwdtls_.module, hwdtls_.logictype);
            // ModuleSaveParams writes module frames, which go through the board's frames as the
            // reader's own commands do.
            Msp.bs = pvtM5e.m5e;
            lastSearchAnts.Clear();
            lastChanid = -1;
            lastGPO1state = -1;
            lastGPO2state = -1;
            lastLogAnt = -1;
            lastReaderOpType = -1;

            tabAntsByGPO.Clear();
            List<int> lstants = new List<int>();
            foreach (AntPower ap in pvtM5e.GetLogAntConf())
            {
                tabAntsByGPO.Add(ap.AntId, new AntByGPO(ap.AntId, 0, 0, ap.AntId));
                lstants.Add(ap.AntId);
            }
            ParamAdd("AntennaPorts", new Reader.Setting(typeof(int[]), lstants.ToArray(), false));
            // Starts the module's application, as after a firmware update (Reader.FirmwareLoadEx).
            ParamAdd("BootFirmware", new Reader.Setting(typeof(Boolean), null, true, null, val =>
            {
                pvtM5e.bootFirmware();
                return null;
            }));
        }

        /// <summary>
        /// The sensor-tag frames are module frames sent through SendandRev, which on this reader
        /// takes the board's frames.
        /// </summary>
        internal override R2000_calibration.Tagtemperture_DATA ReadTagTemperture__(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount, int alltime, int timeselwait, int timereadwait, ushort metaflag)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override R2000_calibration.TagLED_DATA ReadTagLED__(TagFilter target, int timeout, ushort metaflag)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
    }
}
