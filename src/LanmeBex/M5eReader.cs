/*
 * Implements the shared driver for this reader family on top of an m5eCommands link held in
 * pvtM5e. ResetReader reads the version, then InitParams registers every named setting as a
 * getter/setter pair that talks to the module through pvtM5e or through the saved-parameter store
 * Msp, and then the subclass sends its init commands. Inventory, background reading and tag
 * operations first translate the caller's table antenna ids into logical antennas through
 * tabAntsByGPO. They cache the last antenna table or switch state, so the module is only
 * reprogrammed when the selection changes. Background reading runs on its own thread, which parses
 * framed replies into a shared tag pool until a stop frame, an error or a lost heartbeat ends it.
 * Firmware loading, saving configuration to flash and framed sub-commands build raw frames by hand
 * here and check their checksums.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

using System.Collections;

using System.IO;

using System.Threading;

using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// TM5e reader
    /// </summary>
    internal abstract class M5eReader : Reader
    {

#region param

        /// <summary>
        /// Called last by ResetReader, after the version has been read and every setting
        /// registered. An implementation can therefore rely on pvtM5e, Version and the settings
        /// table being ready.
        /// </summary>
        protected abstract void SendInitCommands(m5eCommands m5e, Region region);

        protected HardwareInfo HwInfo;

        /// <summary>
        /// Command link to the module. Nearly every setting getter and setter and every tag
        /// operation goes through it, so they all assume it is assigned before InitParams runs.
        /// Getbytestream__ falls back to the ARM7 subclass's own stream while this is still null.
        /// </summary>
        protected m5eCommands pvtM5e = null;

        protected byte pvtAntennaMask = (byte)0xff;

        /// <summary>
        /// Region handed to SendInitCommands during ResetReader.
        /// </summary>
        internal Region _region;

        /// <summary>
        /// Filled by ProbeHardware. The BootloaderVersion, HardwareVersion, SoftwareVersion and
        /// SoftwareTimestamp settings return fields of this cached object, so they only change when
        /// ProbeHardware runs again; FirmwareLoad runs it after a bootloader-path update.
        /// </summary>
        protected VersionInfo Version;

        internal ReaderType Type_;

        internal string path_;

        /// <summary>
        /// Time of the last heartbeat frame. DoBackRead sets it when the thread starts, and
        /// AsyncParseMsgBuffer refreshes it on every heartbeat.
        /// </summary>
        private DateTime hbstart;

        /// <summary>
        /// Trailer byte that Build_ToSubOp_Cmds appends after the checksum of every sub-command
        /// frame.
        /// </summary>
        private const byte Subendcode = 0xBB;

        /// <summary>
        /// Antenna-selection cache shared by PrepForSearch and SwitchAnt. lastReaderOpType is -1
        /// before any operation, 1 after an inventory programmed a table of the table ids in
        /// lastSearchAnts, and 2 after SwitchAnt selected a single antenna. Both methods compare
        /// against this state to skip resending setAntennaPort when the selection has not changed.
        /// </summary>
        protected List<int> lastSearchAnts = new List<int>();
        protected int lastReaderOpType = -1; 

        /// <summary>
        /// Reset by AsyncStartReading__ and only printed by DoBackRead when a stop frame arrives.
        /// </summary>
        private bool istocheckrevstop = false;
        private bool isrevstoprep = false;
        private int sendstopcmdtime = 0;
        
        private Mutex Mutex_stop = new Mutex();
        #endregion

#region asyncparam

        /// <summary>
        /// Becomes true on the first heartbeat frame of a background read. Only after that does
        /// DoBackRead apply its heartbeat timeout, so a module that never sends heartbeats is never
        /// timed out this way. AsyncStartReading__ clears it.
        /// </summary>
        private bool IsRecvHeartBeat = false;

        // async read
        protected bool IsAsyncRecvGPIGet = false;
        /// <summary>
        /// State byte copied from a GPI reply frame by AsyncParseMsgBuffer, which sets
        /// IsAsyncRecvGPIGet at the same moment. Nothing in this class clears that flag again.
        /// </summary>
        protected byte AsyncGPIState = 0x00;

        /// <summary>
        /// Set when a GPO acknowledgment frame is parsed during a background read.
        /// </summary>
        protected bool IsAsyncRecvGPOSet = false;

#endregion

#region logantmap param

        /// <summary>
        /// Maps the caller's table antenna ids (the keys) to physical routing. Several loops index
        /// it as 1..Count and PrepForTagop rejects ids above Count, so the keys must run
        /// contiguously from 1. A lookup of an id that is not a key throws KeyNotFoundException.
        /// </summary>
        protected Dictionary<int, AntByGPO> tabAntsByGPO = new Dictionary<int, AntByGPO>();

        /// <summary>
        /// Channel and GPO levels that SwitchAnt last programmed for GPO-routed antennas. -1 means
        /// unknown and forces the next SwitchAnt to send the value. SwitchAnt resets all of these
        /// to -1 when any of its commands fails.
        /// </summary>
        protected int lastChanid = -1;
        protected int lastGPO1state = -1;
        protected int lastGPO2state = -1;

        /// <summary>
        /// Logical antenna last selected directly by SwitchAnt. PrepForSearch compares against it
        /// when the previous operation was a single-antenna tag operation.
        /// </summary>
        protected int lastLogAnt = -1;

        /// <summary>
        /// AntByGPO
        /// </summary>
        protected class AntByGPO
        {
            /// <summary>
            /// Routing for one table antenna. An entry is either a direct logical antenna (LogAntid
            /// other than -1) or a channel plus a GPO pin and level (LogAntid == -1), and SwitchAnt
            /// picks its path from that. GPOid 1 or 2 names the pin to drive; any other value means
            /// no pin is set.
            /// </summary>
            public byte GPOid;
            public byte GPOState;
            public int Chanid;
            public bool isConnect;

            public int LogAntid;

            /// <summary>
            /// Argument order is channel, GPO id, GPO level, logical antenna, which differs from
            /// the order of the fields.
            /// </summary>
            public AntByGPO(int cid, byte gid, byte gs, int logid)
            {
                this.GPOid = gid;
                this.GPOState = gs;
                this.Chanid = cid;

                this.isConnect = false;
                this.LogAntid = logid;
            }
        }
        private class AutoSearch
        {
            public int swithantid;
            public int chan1antid;
            public int chan2antid;

            public AutoSearch(int wid, int c1id, int c2id)
            {
                this.swithantid = wid;
                this.chan1antid = c1id;
                this.chan2antid = c2id;
            }
        }
#endregion

#region communication

        internal M5eReader()
        {
        }

        /// <summary>
        /// Returns the byte stream of the command link. Before pvtM5e exists, only an ARM7M5eReader
        /// can supply a stream, through its own method; any other subclass gets null.
        /// </summary>
        internal override ByteStream Getbytestream__()
        {
            if (pvtM5e != null)
                return pvtM5e.m5e;
            else
            {
                if (this is ARM7M5eReader)
                {
                    return ((ARM7M5eReader)this).Getbytestream__arm7();
                }
                else
                    return null;
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="msgstr"></param>
        public void Serialcommprinter(string msgstr)
        {
            // Forwards a message to the printer installed through the SerialCommMsgDebuger
            // setting. Does nothing until both the link and the printer exist.
            if(pvtM5e != null && pvtM5e.serialcommprinter != null)
            {
                pvtM5e.serialcommprinter(msgstr);
            }
        }
        public void PrintCmdLog(string cmdstr)
        {
            // Silently ignored until the command link exists.
            if(pvtM5e != null)
                pvtM5e.m5ectoLog(cmdstr);
        }

#endregion
#region pingmumA

        /// <summary>
        /// Store behind all ModuleSave_* settings. Most of those settings first ask Msp.issupport
        /// about the current module type and turn a false result from Msp into OPFAILED. Disconnect
        /// disposes it.
        /// </summary>
        internal ModuleSaveParams Msp;

        /// <summary>
        /// True after MultiTagFilters was set to a non-null array, false after it was set to null.
        /// ReadTagLED__ passes it into the LED command.
        /// </summary>
        internal bool m_IsMultiSelectors = false;

        /// <summary>
        /// The order is required: ProbeHardware fills Version, InitParams rebuilds the settings
        /// table whose lambdas read Version and pvtM5e, and only then are the init commands sent.
        /// </summary>
        protected void ResetReader()
        {
            ProbeHardware();
            InitParams();
            SendInitCommands(pvtM5e, _region);
        }

        protected void ProbeHardware()
        {
            // Waits 20 ms before the version query, but only for the listed module types or a
            // module that is still unidentified; any other type is queried at once.
            if (pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR1100 || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR1200 ||
                pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SFM2100 ||
                pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR3000 || 
                pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR5100 || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR5200 || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_SLR5300
                || pvtM5e.m5eunitype.module == Reader.Module_Type.MODOULE_NONE)
            {
                System.Threading.Thread.Sleep(20);       
            }
            // Cached for the version-related settings; a failing query propagates and leaves the
            // previous value in place.
            Version = pvtM5e.getVersion();
        }

        /// <summary>
        /// Replaces each null string field of the hardware info with a fixed placeholder text and
        /// returns the same object.
        /// </summary>
        HardwareInfo SanitizeHWInfo(HardwareInfo hwi)
        {
            hwi.AgileAssemblyRevision = SanitizeHwInfoString(hwi.AgileAssemblyRevision);
            hwi.PartNumber = SanitizeHwInfoString(hwi.PartNumber);
            hwi.SerialNumber = SanitizeHwInfoString(hwi.SerialNumber);
            return hwi;
        }

        string SanitizeHwInfoString(string str)
        {
            if (str == null)
            {
                return "<unknown>";
            }
            return str;
        }
        
        /// <summary>
        /// ParamClear discards every setting first, so each call (ResetReader makes one) rebuilds
        /// the table from scratch. Each ParamAdd registers a value type, a default, and where given
        /// a writable flag and getter and setter lambdas. The lambdas run module commands, so
        /// reading or writing most settings costs a round trip to the module. Settings that are
        /// registered with only a type and a default have no lambdas here.
        /// </summary>
        void InitParams()
        {

            ParamClear();

            #region Gen2

            // Read by inventory, by background reading and by the NXPU8 setter. It has no lambdas,
            // so it simply holds the filter the caller sets.
            ParamAdd("Singulation", new Setting(typeof(TagFilter), null));
            ParamAdd("MultiTagFilters", new Setting(typeof(LanmeBex.Gen2.Gen2TagFilter[]), null, true, null,
                (val) =>
                {
                    LanmeBex.Gen2.Gen2TagFilter[] fs = (LanmeBex.Gen2.Gen2TagFilter[])val;
                    if (fs != null)
                    {
                        // At most 16 filters. Each must use bank 1 to 3 and a length of 1 to 255,
                        // otherwise the whole array is rejected before anything is sent to the
                        // module.
                        if (fs.Length > 16)
                            throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                        foreach (LanmeBex.Gen2.Gen2TagFilter f in fs)
                        {
                            if (f.FilterBank < 1 ||
                                f.FilterBank > 3)
                                throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                            if (f.FilterLength < 1 ||
                                f.FilterLength > 255)
                                throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                        }
                        // Filters are loaded in groups of at most six, and each SetMultiFiters
                        // call carries a mask for the group's position. With 5 filters there is
                        // one call with 0xffff. With 10, the first six go with 0x0000 and the
                        // other four with 0x00ff. With 14, six go with 0x0000, six with 0xff00,
                        // and the last two with 0x00ff.
                        if (fs.Length <= 6)
                        {
                            List<LanmeBex.Gen2.Gen2TagFilter> fis = new List<LanmeBex.Gen2.Gen2TagFilter>();
                            fis.AddRange(fs);
                            pvtM5e.SetMultiFiters(fis, 0xffff);
                        }
                        else
                        {
                            List<LanmeBex.Gen2.Gen2TagFilter> fls = new List<LanmeBex.Gen2.Gen2TagFilter>();
                            for (int i = 0; i < 6; i++)
                                fls.Add(fs[i]);
                            pvtM5e.SetMultiFiters(fls, 0x0000);
                            if (fs.Length <= 12)
                            {
                                fls.Clear();
                                for (int i = 6; i < fs.Length; i++)
                                    fls.Add(fs[i]);
                                pvtM5e.SetMultiFiters(fls, 0x00ff);
                            }
                            else
                            {
                                fls.Clear();
                                for (int i = 6; i < 12; i++)
                                    fls.Add(fs[i]);
                                pvtM5e.SetMultiFiters(fls, 0xff00);
                                fls.Clear();
                                for (int i = 12; i < fs.Length; i++)
                                    fls.Add(fs[i]);
                                pvtM5e.SetMultiFiters(fls, 0x00ff);
                            }
                        }
                        // Only a non-null value sets the flag. Null clears it but sends nothing to
                        // the module, so filters loaded earlier are not removed from it by this
                        // setter.
                        m_IsMultiSelectors = true;
                    }
                    else
                        m_IsMultiSelectors = false;
                    return val;
                }));

            // Null is replaced by 0 before it is stored. Inventory and tag operations read this
            // value unless EmdSecureDataOfInventory supplies a password.
            ParamAdd("AccessPassword", new Setting(typeof(UInt32), (UInt32)0, true, null, (val) =>
            {
                    if (val == null)
                    {
                        val = (UInt32)0;
                    }
                    return val;

            }));
            // Default 1000. Tag operations pass it to the module as their timeout, and Read__
            // temporarily replaces it while it runs its own per-tag bank reads.
            ParamAdd("OpTimeout", new Setting(typeof(UInt16), (UInt16)1000));
            #endregion
            #region System

            // Read and written live on the module. The setter returns null instead of the given
            // address.
            ParamAdd("IPAddress", new Setting(typeof(ReaderIPInfo), null, true,
                (val) =>
                {
                    return pvtM5e.getDevAddress();
                },
                (val) =>
                {
                    ReaderIPInfo ipinfo = (ReaderIPInfo)val;
                    pvtM5e.setDevAddress(ipinfo);
                    return null;
                }));
            ParamAdd("BootloaderVersion", new Setting(typeof(string), null, false,
                (val) =>
                {
                    return Version.Bootloader;
                }));


            // Turns the module's connected logical antennas back into table ids. It scans table
            // ids 1..Count in order and keeps each whose LogAntid is in the module's list, so the
            // result is sorted by table id. Example: a table {1→3, 2→1, 3→2} with the module
            // reporting {1,3} gives {1,2}.
            ParamAdd("ConnectedAntennas", new Setting(typeof(int[]), null, false,
                (val) =>
                {
                    int[] ants = pvtM5e.GetConnectLogAnts();

                    List<int> connectedanttabid = new List<int>();

                    for (int tabid = 1; tabid <= tabAntsByGPO.Count; tabid++)
                    {
                        foreach (int connectlogid in ants)
                        {
                            if (connectlogid == tabAntsByGPO[tabid].LogAntid)
                            {
                                connectedanttabid.Add(tabid);
                                break;
                            }
                        }
                    }
                    return connectedanttabid.ToArray();
                }
                ));

            // The setter casts through int to byte, so the module receives the numeric value of
            // the session enum.
            ParamAdd("Gen2Session", new Setting(typeof(LanmeBex.Gen2.Session), null, true,
    (val) =>
    {
        return (LanmeBex.Gen2.Session)pvtM5e.getGen2Session();
    },
    (val) =>
    {
        pvtM5e.setGen2Session((byte)((int)val));
        return val;
    }));

            ParamAdd("HopAntTime", new Setting(typeof(int), null, true,
                (val) =>
                {
                    return pvtM5e.getRfHopAntTime();
                },
                (val) =>
                {
                    pvtM5e.setRfHopAntTime((int)val);
                    return val;
                }
                ));

            // Always two pins, whatever the module; GPIGet__ without a pin still polls four.
            ParamAdd("GpiList", new Setting(typeof(int[]), null, false,
                (val) =>
                {
                    return new int[] { 1, 2 };
                }));
            ParamAdd("GpoList", new Setting(typeof(int[]), null, false,
    (val) =>
    {
        return new int[] { 1, 2 };
    }));

            ParamAdd("HardwareVersion", new Setting(typeof(string), null, false,
                (val) =>
                {
                    return Version.Hardware;
                }));

            // Queried live on every read through MainboardSoftVersion, unlike the cached version
            // settings above.
            ParamAdd("MainboardSoftwareVersion", new Setting(typeof(string), null, false, (val) =>
            {
                 return MainboardSoftVersion();
            }));
            #endregion
            #region RF



            // Embedded commands run during inventory. Read__ uses their presence to decide whether
            // tags carry bank data and, for some modules, to run the bank reads itself after the
            // inventory.
            ParamAdd("EmbededCmdOfInventory", new Setting(typeof(EmbededCmdData[]), null));
            // The default is a plan with no antennas, so PrepForSearch throws NO_ANTENNAS until a
            // plan is set. PrepForSearch casts the value to SimpleReadPlan.
            ParamAdd("ReadPlan", new Setting(typeof(ReadPlan), new SimpleReadPlan(new int[0])));
            // Translated in both directions through the region maps below; a region missing from
            // them makes either direction throw.
            ParamAdd("Region", new Setting(typeof(Region), null, true, 
                (val) =>
                {
                    return RegionToTM(pvtM5e.getCurrentRegion());
                },
                (val) =>
                {
                    pvtM5e.setRegion(RegionToM5e((Region)val));
                    return val;
            }));
            // The setter casts the int to UInt16, so a negative or oversized value wraps here
            // instead of being rejected.
            ParamAdd("ReadTxPower", new Setting(typeof(int), null, true,
                (val) =>
                {
                    return pvtM5e.getReadTxPower().Cur;
                },
                (val) =>
                {
                    pvtM5e.setReadTxPower((UInt16)(int)val);
                    return val;
            }));
            // Each read queries the module's whole power triple and returns one part of it;
            // RfPowerMin works the same way.
            ParamAdd("RfPowerMax", new Setting(typeof(int), null, false,
                (val) =>
                {
                    return pvtM5e.getReadTxPower().Max;
                }));
            ParamAdd("RfPowerMin", new Setting(typeof(int), null, false,
                (val) =>
                {
                    return pvtM5e.getReadTxPower().Min;
                }));

            // When set, ReadTagCount__ and Read__ derive the access password from this object
            // instead of from AccessPassword.
            ParamAdd("EmdSecureDataOfInventory", new Setting(typeof(EmdSecureReadData), null));

            ParamAdd("SoftwareTimestamp", new Setting(typeof(string), null, false,
                (val) =>
                {
                    return Version.FirmwareDate;
                }));
            ParamAdd("SoftwareVersion", new Setting(typeof(string), null, false,
                (val) =>
                {
                    return Version.Firmware;
                }));
            // Only Gen2 is listed.
            ParamAdd("SupportedProtocols", new Setting(typeof(TagProtocol[]), new TagProtocol[] { TagProtocol.GEN2 }, false));
            ParamAdd("SupportedRegions", new Setting(typeof(Region[]), null, false,
                (val) =>
                {
                    return RegionsToTM(pvtM5e.getAvailableRegions());
                }));
            // Table antenna id used by every tag operation. PrepForTagop requires it to be set and
            // to lie between 1 and the table size.
            ParamAdd("TagopAntenna", new Setting(typeof(int), null));
            // The setter stores whatever ValidateProtocol returns for the requested protocol.
            ParamAdd("TagopProtocol", new Setting(typeof(TagProtocol), GetFirstSupportedProtocol(),
                true, null, (val) =>
                {
                    return ValidateProtocol((TagProtocol)val);
                }));
            ParamAdd("WriteTxPower", new Setting(typeof(int), null, true,
                (val) =>
                {
                    return pvtM5e.getWriteTxPower().Cur;
                },
                (val) =>
                {
                    pvtM5e.setWriteTxPower((UInt16)(int)val);
                    return val;
                }));
            // Write-only view of the module value that gen2tagEncoding below both reads and
            // writes.
            ParamAdd("Gen2Mvalue", new Setting(typeof(int), null, true, null,
                (val) =>
                    {
                        pvtM5e.setGen2Mvalue((byte)(int)val);
                    return val;
                }));
            ParamAdd("gen2tagEncoding", new Setting(typeof(int), null, true,
            (val) =>
            {
                return pvtM5e.getGen2Mvalue();
            },
            (val) =>
            {
                pvtM5e.setGen2Mvalue((byte)(int)val);
                return val;
            }));
            // Default WORD_ONLY. WriteTagMemWords__ refuses BLOCK_FALLBACK.
            ParamAdd("Gen2WriteMode", new Setting(typeof(LanmeBex.Gen2.WriteMode), LanmeBex.Gen2.WriteMode.WORD_ONLY));
            ParamAdd("Gen2Target", new Setting(typeof(LanmeBex.Gen2.Target), null, true,
                (val) =>
                {
                    return pvtM5e.getGen2Target();
                },
                (val) =>
                {
                    pvtM5e.setGen2Target((LanmeBex.Gen2.Target)val);
                    return val;
                }
                ));

            // Stored on the command link, where Serialcommprinter and the link itself can call it.
            ParamAdd("SerialCommMsgDebuger", new Setting(typeof(Reader.SerialCommOutput), null, true, null,
                (val) =>
                {
                    pvtM5e.serialcommprinter = (Reader.SerialCommOutput)val;
                    return val;
                }));

            ParamAdd("ReaderStatistics", new Setting(typeof(ReaderStatistics), null, false,
                (val) =>
                {
                    return pvtM5e.CmdGetReaderStatistics((m5eCommands.ReaderStatisticsFlag)11);
                }));
            // Configuration item 0x08 uses inverted logic: 0 reads as true (unique by embedded
            // data) and anything else as false. The setter writes 0 for true and 1 for false.
            // AsyncStartReading__ copies the value into the tag pool.
            ParamAdd("IsTagDataUniqueByEmddata", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    byte ret = pvtM5e.getReaderConfiguration(0x08);
                    if (ret == 0x00)
                        return true;
                    else
                        return false;
                },
                (val) =>
                {
                    byte setval = 0x00;
                    if ((bool)val == true)
                        setval = 0x00;
                    else
                        setval = 0x01;
                    pvtM5e.setReaderConfiguration((byte)0x08, setval);
                    return val;
                }));

            // 0 re-applies the current region with the plain setRegion call. 1 to 3 re-apply it
            // with that mode. Any other value throws before the module is touched.
            ParamAdd("HopFrequencyMode", new Setting(typeof(int), null, true,
                (val) =>
                {
                    return pvtM5e.getHopFreMode();
                },
                (val) =>
                {
                    int setval =(int)val;

                    if(setval == 0)
                    {
                        pvtM5e.setRegion(pvtM5e.getCurrentRegion());
                    }
                    else if(setval >=1 && setval <=3)
                    {
                        pvtM5e.setRegion(pvtM5e.getCurrentRegion(), setval);
                    }
                    else
                    {
                        throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                    }

                    return val;
                }));

            // Same inverted encoding as the embedded-data setting, but on item 0x00.
            ParamAdd("IsTagDataUniqueByAnt", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    byte ret = pvtM5e.getReaderConfiguration(0x00);
                    if (ret == 0x00)
                        return true;
                    else
                        return false;
                },
                (val) =>
                {
                    byte setval = 0x00;
                    if ((bool)val == true)
                        setval = 0x00;
                    else
                        setval = 0x01;
                    pvtM5e.setReaderConfiguration((byte)0x00, setval);
                    return val;
                }));
            // Direct encoding on item 0x06: nonzero reads as true, and the setter writes 1 for
            // true and 0 for false.
            ParamAdd("IsTagdataRecordHighestRssi", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    byte ret = pvtM5e.getReaderConfiguration(0x06);
                    if (ret == 0x00)
                        return false;
                    else
                        return true;
                },
                (val) =>
                {
                    byte setval = 0x00;
                    if ((bool)val == true)
                        setval = 0x01;
                    else
                        setval = 0x00;
                    pvtM5e.setReaderConfiguration((byte)0x06, setval);
                    return val;
                }));

            ParamAdd("setOperatingFrequency", new Setting(typeof(uint), null, true, null,
                (val) =>
                {
                    pvtM5e.setOperatingFrequency((uint)val);
                    return val;
                }));
            // The same value is used for both port arguments of setAntennaPort, and it is passed
            // through without translating table ids.
            ParamAdd("setRegulatoryOpAnt", new Setting(typeof(int), null, true,
                null, (val) =>
                {
                    pvtM5e.setAntennaPort((int)val, (int)val);
                    return val;
                }));
            ParamAdd("turnPRBSOn", new Setting(typeof(UInt16), null, true, null,
                (val) =>
                {
                    pvtM5e.turnPRBSOn((UInt16)val);

                    return val;
                }));
            ParamAdd("GpoTarget", new Setting(typeof(int), 0));

            // Two-step query. The setter only stores the request in curVswrQueryp; the getter then
            // runs it, translating the table antenna id to a logical one and sending an empty
            // frequency list when none was given. Reading before any set throws Invalid_parameter.
            ParamAdd("AntPowerVswr", new Setting(typeof(VswrQueryParam), null, true,
                (val) =>
                {
                    if (curVswrQueryp == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                    return pvtM5e.GetAntPortsVSWR(tabAntsByGPO[curVswrQueryp.AntId].LogAntid, curVswrQueryp.Power, curVswrQueryp.Frequencies == null ? new int[0] : curVswrQueryp.Frequencies, RegionToM5e(curVswrQueryp.Rg));
                },
                (val) =>
                {
                    curVswrQueryp = (VswrQueryParam)val;
                    return val;
                }));
            // 1 turns the carrier on and 0 turns it off. Other values are stored without sending
            // any module command.
            ParamAdd("transmitCWSignal", new Setting(typeof(int),
                null, true, null,
                (val) =>
                {
                    int setval = (int)val;
                    if(setval == 1)
                        pvtM5e.transmitCWSignal();
                    else if(setval == 0)
                        pvtM5e.turnCWOff();
                    return val;
                }));
            ParamAdd("slr_transmitCWSignal", new Setting(typeof(CWTransmitOption), null, true,
                null, 
                (val) =>
                {
                    CWTransmitOption cwsetpara = (CWTransmitOption)val;
                    pvtM5e.slr_transmitCWSignal(cwsetpara.offon, cwsetpara.antid, cwsetpara.power, cwsetpara.frequency);
                    return val;
                }));
            // -1 selects mode byte 0 and casts to a value byte of 0xFF. Any other value selects
            // mode byte 1 with that value, so 4 sends (0x01, 0x04).
            ParamAdd("Gen2Qvalue", new Setting(typeof(int), null, true,
                (val) =>
                {
                    return pvtM5e.getGen2QValue();
                },
                (val) =>
                {
                    int setval = (int)val;
                    byte dyORst = 0;
                    if (setval == -1)
                        dyORst = 0x00;
                    else
                        dyORst = 0x01;
                    pvtM5e.setGen2QValue(dyORst, (byte)setval);
                    return val;
                }));
            // Item 0x09: 1 reads as true, while 0 and any other value read as false.
            // CheckAntConnection below uses the same encoding on item 0x04.
            ParamAdd("reportRssiInDbm", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    bool ret = false;
                    int readval = pvtM5e.getReaderConfiguration(0x09);
                    if (readval == 0x00)
                        ret = false;
                    else if (readval == 0x01)
                        ret = true;
                    return ret;
                },
                (val) =>
                {
                    bool setval = (bool)val;
                    byte setbyte = 0x00;
                    if (setval == true)
                        setbyte = 0x01;
                    else
                        setbyte = 0x00;
                    pvtM5e.setReaderConfiguration((byte)0x09, setbyte);
                    return val;
                }));
           
            ParamAdd("CheckAntConnection", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    bool ret = false;
                    int readval = pvtM5e.getReaderConfiguration(0x04);
                    if (readval == 0x00)
                        ret = false;
                    else if (readval == 0x01)
                        ret = true;
                    return ret;
                },
                (val) =>
                {
                    bool setval = (bool)val;
                    byte setbyte = 0x00;
                    if (setval == true)
                        setbyte = 0x01;
                    else
                        setbyte = 0x00;
                    pvtM5e.setReaderConfiguration((byte)0x04, setbyte);
                    return val;
                }));
            // The getter reindexes the module's per-logical-antenna list by table id. Each table
            // entry takes the record at LogAntid-1, has its AntId overwritten with the table id,
            // and is added in key order. The setter does the reverse, rewriting AntId from table
            // id to logical id inside a copy of the caller's array before sending it.
            ParamAdd("AntPowerConf", new Setting(typeof(AntPower[]), null, true,
                (val) =>
                {
                    List<AntPower> tabantpower = new List<AntPower>();

                    AntPower[] antpower = pvtM5e.GetLogAntConf();
                    // For these two modules only the first eight records are kept before
                    // reindexing.
                    if (this.hwdtls_.module == Module_Type.MODOULE_SLR5800 || this.hwdtls_.module == Module_Type.MODOULE_SLR6000)
                    {
                        AntPower[] bs = new AntPower[8];
                        Array.Copy(antpower, bs, 8);
                        antpower = bs;
                    }
                    foreach(int tabid in tabAntsByGPO.Keys)
                    {
                        antpower[tabAntsByGPO[tabid].LogAntid - 1].AntId = (byte)tabid;
                        tabantpower.Add(antpower[tabAntsByGPO[tabid].LogAntid - 1]);
                    }
                    
                    return tabantpower.ToArray();
                },
                (val) =>
                {
                    AntPower[] setval = (AntPower[])((AntPower[])val).Clone();
                    for(int i = 0; i< setval.Length; i++)
                    {
                        setval[i].AntId = (byte)tabAntsByGPO[setval[i].AntId].LogAntid;
                    }
                    pvtM5e.setAntennaPort(setval);
                    return val;
                }));
            ParamAdd("FrequencyHopTable", new Setting(typeof(uint[]), null, true,
                (val) =>
                {
                    return pvtM5e.getFrequencyHopTable();
                },
                (val) =>
                {
                    uint[] setval = (uint[])val;
                    pvtM5e.SetFrequencyHopTable(setval);
                    return val;
                }));
            // Write-only. The antenna id is passed as given and is not translated through the
            // table.
            ParamAdd("SingleAntHopTable", new Setting(typeof(SingleAntHopTable), null, true,
                null, (val) =>
                {
                    SingleAntHopTable setval = (SingleAntHopTable)val;
                    pvtM5e.SetAntHopFreTab(setval.AntId,setval.HopFreTable);
                    return val;
                }));
            ParamAdd("PowerMode", new Setting(typeof(byte), null, true,
                (val) =>
                {
                    return pvtM5e.getPowerMode()[0];
                },
                (val) =>
                {
                    pvtM5e.setPowerMode((byte)val);
                    return val;
                }));
            // The getter queries with argument 0 and returns the first byte. The setter issues the
            // same query with the given byte and discards the result.
            ParamAdd("Temperature", new Setting(typeof(byte), null, true,
                (val) =>
                {
                    return pvtM5e.getCurrentTemperature(0)[0];
                },
                (val) =>
                {
                    pvtM5e.getCurrentTemperature((byte)val);
                    return val;
                }));

            ParamAdd("ReaderDetails", new Setting(typeof(byte[]), null, false, (val) =>
            {
                return pvtM5e.getReaderDetails();
            }));


            // Read and written directly on the link object, so it takes effect for the following
            // commands.
            ParamAdd("TransportTimeout", new Setting(typeof(int), null, true,
                (val) =>
                {
                    return pvtM5e.TransportTimeout;
                },
                (val) =>
                {
                    pvtM5e.TransportTimeout = (int)val;
                    return val;
                }));

            // Only the M5E variants keep this value, in configuration item 0x02, where 0 means 96
            // and 1 means 496. Every other module reports 496 and accepts any write without
            // sending it. On M5E modules a write other than 96 or 496 throws.
            ParamAdd("MaxEPCLength", new Setting(typeof(int), null, true,
                (val) =>
                {
                    if (hwdtls_.module != Module_Type.MODOULE_M5E && 
                        hwdtls_.module != Module_Type.MODOULE_M5E_C &&
                        hwdtls_.module != Module_Type.MODOULE_M5E_PRC)
                        return 496;
                    else
                    {
                        byte ret = pvtM5e.getReaderConfiguration((byte)0X02);
                        if (ret == 0x00)
                            return 96;
                        else if (ret == 0x01)
                            return 496;
                        else
                            throw new OpFaidedException(Reader_ErrCode.FAULT_SYSTEM_UNKNOWN_ERROR);
                    }
                },
                (val) => 
                {
                    if (hwdtls_.module != Module_Type.MODOULE_M5E &&
                        hwdtls_.module != Module_Type.MODOULE_M5E_C &&
                        hwdtls_.module != Module_Type.MODOULE_M5E_PRC)
                        return val;
                    else
                    {
                        int dat = (int)val;
                        if (dat == 96)
                            pvtM5e.setReaderConfiguration((byte)0X02, (byte)0X00);
                        else if (dat == 496)
                            pvtM5e.setReaderConfiguration((byte)0X02, (byte)0X01);
                        else
                            throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                        return val;
                    }

                }
                ));
            // Reading this setting loads saved bytes and applies them to the settings through
            // ParamsSave.BytesToParams. Serial boards take the bytes from pvtM5e.SaveConfig, ARM7
            // boards read them from flash, and any other board passes null. A ModuleException is
            // swallowed, and the getter returns its incoming value in every case.
            ParamAdd("InternalSaveConfiguration", new Setting(typeof(ReaderConfiguration), null, true,
                (val) =>
                {
                    byte[] parss = null;
                    try
                    {

                        if(this.hwdtls_.board == MaindBoard_Type.MAINBOARD_SERIAL)
                        {
                            System.Diagnostics.Debug.WriteLine("no need bootloader");
                            parss = pvtM5e.SaveConfig;
                        }
                        else if(this.hwdtls_.board == MaindBoard_Type.MAINBOARD_ARM7)
                        {
                            parss = ReadSaveConfigOnReader(0x00, 200);
                        }
                        if(parss != null)
                        {
                            Console.WriteLine("read:");
                            for (int i = 0; i < parss.Length; i++)
                            {
                                Console.Write("{0:X2} ", parss[i]);
                            }
                            Console.WriteLine("");
                        }

                        ParamsSave.BytesToParams(this, parss);
                    }
                    catch (ModuleLibrary.ModuleException)
                    {
                        return val;
                    }
                    return val;
                }));

            // Save writes the serialization of every setting (PARAMLS.ALL). Erase writes the
            // PARAMLS.NONE serialization over it. Any other code throws Invalid_func_param.
            ParamAdd("SaveConfiguration", new Setting(typeof(ReaderConfiguration), null, true, null,
                (val) =>
                {
                    try
                    {
                        ReaderConfiguration rc = (ReaderConfiguration)val;
                        if (rc.ReaderConfCode == ReaderConfiguration.SaveConfCode.SaveConf_Save)
                            SaveConfigOnReader(0x00, ParamsSave.ParamsTobytes(this, PARAMLS.ALL));
                        else if (rc.ReaderConfCode == ReaderConfiguration.SaveConfCode.SaveConf_Erase)
                        {
                            SaveConfigOnReader(0x00, ParamsSave.ParamsTobytes(this, PARAMLS.NONE));
                        }
                        else
                            throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                        return val;
                    }
                    catch (ModuleLibrary.ModuleException e)
                    {
                        throw e;
                    }

                }));

            // The getter sends the decrypt sub-command repeatedly and adds each reply to
            // M5eEncryptionData until a reply carries the one-frame or end-frame type; it then
            // returns the collected bytes. The setter accepts at most 1400 bytes, splits them into
            // frames and sends each one with the encrypt sub-command.
            ParamAdd("EncryptData", new Setting(typeof(byte[]), null, true,
                (val) =>
                {
                    M5eEncryptionData De = new M5eEncryptionData();
                    do
                    {
                        List<byte> cmd1 = new List<byte>();
                        cmd1.AddRange(Build_ToSubOp_Cmds(SLBSUBCmdCodeE.DATA_DECRYPT, null));
                        byte[] recvdat = pvtM5e.EncryptData(cmd1.ToArray());
                        De.AddByteData(recvdat);
                    } while (De.IsRevd == false);
                    
                    return De.From_ByteData();
                },
                (val) =>
                {
                    byte[] setval = (byte[])val;
                    if (setval.Length > 1400)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    M5eEncryptionData En = new M5eEncryptionData(setval);
                    do
                    {
                        byte[] cmdf = En.To_CmdData();
                        if (cmdf != null)
                        {
                            List<byte> cmdd = new List<byte>();
                            cmdd.AddRange(Build_ToSubOp_Cmds(SLBSUBCmdCodeE.DATA_ENCRYPT, cmdf));
                            byte[] recvdat = pvtM5e.EncryptData(cmdd.ToArray());

                        }
                        else
                            break;

                    } while (true);
                    return val;
                }));

            // This and the ModuleSave settings after it all follow one pattern: reject modules Msp
            // does not support, delegate to Msp, and turn a false result into OPFAILED.
            ParamAdd("ModuleSave_AutoApp",new Setting(typeof(bool), null, true,
                (val) =>
                {
                    
                    if(Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    return Msp.Get_AutoApp();
                },
                (val) =>
                {
                    
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    if (Msp.Set_AutoApp((bool)val) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));
            ParamAdd("ModuleSave_Baudrate", new Setting(typeof(int), null, true,
                (val) =>
                {
                    
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    return Msp.Get_Baudrate();
                },
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    if (Msp.Set_Baudrate((int)val) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);

                    return val;
                }));
            // Null or an empty array asks Msp to restore the default ports.
            ParamAdd("ModuleSave_Ant_port",new Setting(typeof(int[]), null, true, null,
                (val) =>
                {
                    bool setdef = false;

                    int[] antports;
                    if (val == null)
                    {
                        setdef = true;
                        antports = new int[0]; 
                    }
                    else
                        antports = (int[])val;
                    if (antports.Length < 1)
                        setdef = true;


                    if (Msp.Set_Ant_Port(antports, setdef) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    
                    return val;
                }));
            ParamAdd("ModuleSave_Ant_Power_Time",new Setting(typeof(ushort[]), null, true,
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    return Msp.Get_Ant_Power_Time();
                },
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    ushort[] readpower;
                    ushort[] writepower;
                    ushort[] antdweltime;

                    bool setdef = false;
                    if (val == null)
                    {
                        readpower = new ushort[1];
                        readpower[0] = 0;
                        writepower = new ushort[1];
                        writepower[0] = 0;
                        antdweltime = new ushort[1];
                        antdweltime[0] = 0;
                        setdef = true;
                    }
                    else
                    {
                        ushort[] p_r_w_t = (ushort[])val;

                        // The value is a flat list of triples (read power, write power, dwell
                        // time), so its length must be a positive multiple of 3.
                        if(p_r_w_t.Length < 3 || (p_r_w_t.Length % 3 != 0))
                            throw new OpFaidedException(Reader_ErrCode.bt_verify_params_err);

                        readpower = new ushort[p_r_w_t.Length / 3];
                        writepower = new ushort[p_r_w_t.Length / 3];
                        antdweltime = new ushort[p_r_w_t.Length / 3];

                        // Deinterleaves the triples. {3000,2800,100, 2500,2500,200} becomes read
                        // {3000,2500}, write {2800,2500} and dwell {100,200}.
                        for (int count = 0, i = 0; count < p_r_w_t.Length; i++, count += 3)
                        {
                            readpower[i] = p_r_w_t[count];
                            writepower[i] = p_r_w_t[count + 1];
                            antdweltime[i] = p_r_w_t[count + 2];
                        }
                    }
                    if (Msp.Set_Ant_Power_Time(readpower, writepower, antdweltime, setdef) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));
            // Null sends the default flag with NA as an unused placeholder region.
            ParamAdd("ModuleSave_Region", new Setting(typeof(Region), null, true,
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    return Msp.Get_Region();
                },
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        bool setdef = false;
                        Region rg = Region.NA;
                        if (val == null)
                            setdef = true;
                        else
                            rg = (Region)val;

                        if (Msp.Set_Region(rg, setdef) == false)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                        return val;
                    }));
            // Null sends the default flag with no frequency list.
            ParamAdd("ModuleSave_Frenqency", new Setting(typeof(int[]), null, true,
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    return Msp.Get_Frenqency();
                },
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    bool setdef = true;

                    int[] freq = null;
                    if (val != null)
                    {
                        setdef = false;
                        freq = (int[])val;
                    }

                    if (Msp.Set_Frenqency(freq,setdef) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);

                    return val;
                }));
            // A value of 90 is sent with the default flag set; any other value is sent as given.
            ParamAdd("ModuleSave_Frenqency_time",new Setting(typeof(int), null, true,
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                    return Msp.Get_Frenqency_time();
                },
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                    bool setdef = true;

                    if ((int)val != 90)
                        setdef = false;
                    if (Msp.Set_Frenqency_time((int)val, setdef) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));

            // As in the protocol and reader-config settings that follow, a value of 90 sets the
            // default flag, and any other value clears it.
            ParamAdd("ModuleSave_ProtocolConfig_Gen2_M", new Setting(typeof(int), null, true,
    (val) =>
    {
        if (Msp.issupport(this.hwdtls_.module) == false)
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

        return (int)Msp.Get_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_M);
    },
    (val) =>
    {
        if (Msp.issupport(this.hwdtls_.module) == false)
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

        bool setdef = false;

        if ((int)val == 90)
            setdef = true;
        if (Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_M, (int)val, setdef) == false)
            throw new OpFaidedException(Reader_ErrCode.OPFAILED);
        return val;
    }));

            ParamAdd("ModuleSave_ProtocolConfig_Gen2_Q", new Setting(typeof(int), null, true,
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                    return Msp.Get_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Q);
                },
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                    bool setdef = false;

                    if ((int)val == 90)
                        setdef = true;
                    if (Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Q, (int)val, setdef) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));
            ParamAdd("ModuleSave_ProtocolConfig_Gen2_Session", new Setting(typeof(LanmeBex.Gen2.Session), null, true,
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                    return (LanmeBex.Gen2.Session)Msp.Get_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Session);
                },
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    
                    bool setdef = false;

                    if ((int)val == 90)
                        setdef = true;
                    if (Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Session, (int)val, setdef) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));
            ParamAdd("ModuleSave_ProtocolConfig_Gen2_Target", new Setting(typeof(LanmeBex.Gen2.Target), null, true,
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                    return (LanmeBex.Gen2.Target)Msp.Get_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Target);
                },
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                    bool setdef = false;

                    if ((int)val == 90)
                        setdef = true;

                    if (Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_Target, (int)val, setdef) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    return val;
                }));
            ParamAdd("ModuleSave_ReaderConfig_Antenna_Identifier", new Setting(typeof(int), null, true,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Antenna_Identifier);
                    },
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        bool setdef = false;

                        if ((int)val == 90)
                            setdef = true;
                        
                        if (Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Antenna_Identifier, (int)val, setdef) == false)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED);

                        return val;
                    }));
            ParamAdd("ModuleSave_ReaderConfig_Check_Antenna_Connection", new Setting(typeof(int), null, true,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Check_Antenna_Connection);
                    },
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        bool setdef = false;

                        if ((int)val == 90)
                            setdef = true;
                        if (Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Check_Antenna_Connection, (int)val, setdef) == false)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED);

                        return val;
                    }));
            ParamAdd("ModuleSave_ReaderConfig_GPIO_Antenna_Switch", new Setting(typeof(int), null, true,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.GPIO_Antenna_Switch);
                    },
                (val) =>
                {
                    if (Msp.issupport(this.hwdtls_.module) == false)
                        throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                    bool setdef = false;

                    if ((int)val == 90)
                        setdef = true;
                    if (Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.GPIO_Antenna_Switch, (int)val, setdef) == false)
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                    
                    return val;
                }));
            ParamAdd("ModuleSave_ReaderConfig_Maximum_EPC_Length", new Setting(typeof(int), null, true,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Maximum_EPC_Length);
                    },
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        bool setdef = false;

                       if((int)val == 90)
                            setdef = true;
                        if (Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Maximum_EPC_Length, (int)val, setdef) == false)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                        
                        return val;
                    }));
            ParamAdd("ModuleSave_ReaderConfig_Record_highest_RSSI", new Setting(typeof(int), null, true,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Record_highest_RSSI);
                    },
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        bool setdef = false;

                        if ((int)val == 90)
                            setdef = true;
                        
                        if (Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Record_highest_RSSI, (int)val, setdef) == false)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                        
                        return val;
                    }));
            ParamAdd("ModuleSave_ReaderConfig_TagData_Identifier", new Setting(typeof(int), null, true,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                        return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.TagData_Identifier);
                    },
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                        bool setdef = false;

                        if ((int)val == 90)
                            setdef = true;
                        if (Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.TagData_Identifier, (int)val, setdef) == false)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                        
                        return val;
                    }));
            ParamAdd("ModuleSave_ReaderConfig_Transmit_Mode", new Setting(typeof(int), null, true,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

                        return Msp.Get_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Transmit_Mode);
                    },
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        bool setdef = false;

                        if ((int)val == 90)
                            setdef = true;
                        if (Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Transmit_Mode, (int)val, setdef) == false)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                        
                        return val;
                    }));



            // True asks Msp to reset the reader configuration, through the Transmit_Mode entry
            // with the default flag. False sends nothing.
            ParamAdd("ModuleSave_ReaderConfig_default", new Setting(typeof(bool), null, true, null,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        bool setdef = (bool)val;
                        if (setdef == false)
                            return val;
                        else
                        {
                            if (Msp.Set_ReaderConfig(ModuleSaveParams.Param_ReaderConf.Transmit_Mode, 0, true) == false)
                                throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                            return val;
                        }
                    }));
            // True asks Msp to reset the protocol configuration, through the Gen2_M entry with the
            // default flag. False sends nothing.
            ParamAdd("ModuleSave_ProtocolConfig_default", new Setting(typeof(bool), null, true, null,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        bool setdef = (bool)val;
                        if (setdef == false)
                            return val;
                        else
                        {
                            if (Msp.Set_ProtocolConfig(ModuleSaveParams.Param_Protocol.Gen2_M, 0, true) == false)
                                throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                            return val;
                        }
                    }));
            // True restores all saved parameters through Msp.Set_default. False sends nothing.
            ParamAdd("ModuleSave_default", new Setting(typeof(bool), null, true, null,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        if ((bool)val == false)
                            return val;
                        else
                        {
                            if (Msp.Set_default() == false)
                                throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                            return val;
                        }
                    }));
            // True asks Msp to prepare for an update. False sends nothing.
            ParamAdd("ModuleSave_readytoupdate", new Setting(typeof(bool), null, true, null,
                (val) =>
                    {
                        if (Msp.issupport(this.hwdtls_.module) == false)
                            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                        if ((bool)val == false)
                            return val;
                        else
                        {
                            if (Msp.ReadyToUpdate() == false)
                                throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                            return val;
                        }
                    }));

            ParamAdd("TagFoucs", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    return pvtM5e.m_IsTagFocus;
                },
                (val) =>
                {
                    pvtM5e.m_IsTagFocus = (bool)val;
                    return val;
                }));

            // The flag is kept on the link. AsyncParseNextTag also reads m_IsFastId to decide how
            // to extract the EPC.
            ParamAdd("FastId", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    return pvtM5e.m_IsFastId;
                },
                (val) =>
                {
                    pvtM5e.m_IsFastId = (bool)val;
                    return val;
                }));


            // Null clears the parameters and turns fast mode off; a value stores it and turns fast
            // mode on. The setter returns null.
            ParamAdd("Ex10FastModeParams", new Setting(typeof(Ex10FastModeParams), null, true,
                (val) =>
                {
                    return pvtM5e.ex10params;
                },
                (val) =>
                {
                    if (val == null)
                    {
                        pvtM5e.ex10params = null;
                        pvtM5e.m_IsExFastmode = false;
                    }
                    else
                    {
                        pvtM5e.ex10params = (Ex10FastModeParams)(val);
                        pvtM5e.m_IsExFastmode = true;
                    }
                    return null;
                }));

            // Presets that drive other settings through ParamSet. 1 installs a one-byte EPC-bank
            // filter at bit 516 and an embedded TID read. 2 installs the same kind of filter at
            // bit 515 and leaves the embedded read alone. 3 is like 1 without the embedded read.
            // Any other value clears the filter and the embedded read and stores 0.
            ParamAdd("NXPU8", new Setting(typeof(int), null, true,
                (val) =>
                {
                    return pvtM5e.m_NxpU8;
                },
                (val) =>
                {
                    int preset = (int)val;
                    switch (preset)
                    {
                        case 1:
                            LanmeBex.Gen2.Gen2TagFilter une = new LanmeBex.Gen2.Gen2TagFilter(1, new byte[] { 0x80 },
                LanmeBex.Gen2.MemBank.EPC, 516, false);
                            ParamSet("Singulation",une);
                            EmbededCmdData pard = new EmbededCmdData(LanmeBex.Gen2.MemBank.TID, 0x00, 12);
                            ParamSet("EmbededCmdOfInventory", new EmbededCmdData[] { pard });
                            pvtM5e.m_NxpU8 = 1;
                            break;
                        case 2:
                            LanmeBex.Gen2.Gen2TagFilter dune = new LanmeBex.Gen2.Gen2TagFilter(1, new byte[] { 0x80 },
                LanmeBex.Gen2.MemBank.EPC, 515, false);
                            ParamSet("Singulation", dune);
                            pvtM5e.m_NxpU8 = 2;
                            break;
                        case 3:
                            LanmeBex.Gen2.Gen2TagFilter tune = new LanmeBex.Gen2.Gen2TagFilter(1, new byte[] { 0x80 },
                LanmeBex.Gen2.MemBank.EPC, 516, false);
                            ParamSet("Singulation", tune);
                            pvtM5e.m_NxpU8 = 3;
                            break;

                        default:
                            ParamSet("Singulation", null);
                            ParamSet("EmbededCmdOfInventory", null);
                            pvtM5e.m_NxpU8 = 0;
                            break;
                    }
                    return val;
                }));
            #endregion
        }


        /// <summary>
        /// GetSubcrc
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private Byte GetSubcrc(byte[] data)
        {
            // The checksum is the low byte of the plain sum of all bytes. For example,
            // {0xAA,0x41,0x05} sums to 0xF0.
            int sum = 0;
            for (int i = 0; i < data.Length; i++)
                sum += data[i];
            return (Byte)(sum & 0xFF);
        }

        /// <summary>
        /// Frame layout: 0xAA, the ten-byte prefix from getMTbytes, the two-byte sub-command code,
        /// optional data, a checksum, then the trailer byte.
        /// </summary>
        private byte[] Build_ToSubOp_Cmds(SLBSUBCmdCodeE Rcc, byte[] data)
        {
            List<byte> cmdlist = new List<byte>();
            List<byte> cmdlistreturn = new List<byte>();

            // The code is sent high byte first, so DATA_ENCRYPT becomes 0xAA, 0x41.
            cmdlist.Add((byte)(((int)Rcc & 0xff00) >> 8));
            cmdlist.Add((byte)((int)Rcc & 0xff));

            if(data != null)
                cmdlist.AddRange(data);
            // The checksum covers only the code and data, not the leading 0xAA or the prefix. For
            // DATA_ENCRYPT with data {0x05}, it is taken over {0xAA,0x41,0x05}.
            cmdlist.Add(GetSubcrc(cmdlist.ToArray()));
            cmdlist.Add(Subendcode);

            cmdlistreturn.Add(0xaa);
            byte[] MTbytes = getMTbytes();
            cmdlistreturn.AddRange(MTbytes);
            cmdlistreturn.AddRange(cmdlist);

            return cmdlistreturn.ToArray();
        }

        /// <summary>
        /// Returns a new copy of a fixed ten-byte ASCII prefix on every call, so callers may change
        /// the result.
        /// </summary>
        private byte[] getMTbytes()
        {
            byte[] p = new byte[10] {
               (byte)'M',
                            (byte)'o',
                            (byte)'d',
                            (byte)'u',
                            (byte)'l',
                            (byte)'e',
                            (byte)'t',
                            (byte)'e', 
                            (byte)'c',
                            (byte)'h'
            };
            return p;
        }

        #region generic property (TM) - M5e region mapping
        /// <summary>
        /// Built lazily on first use and never rebuilt. The reverse map is derived from the forward
        /// one, so the two always agree.
        /// </summary>
        static Dictionary<ModuleLibrary.Region, Region> _mapM5eToTmRegion;
		static Dictionary<Region, ModuleLibrary.Region> _mapTmToM5eRegion;
		
        /// <summary>
        /// Each library region maps to the reader region of the same name. To add a region, add one
        /// line here and the reverse map follows. Dictionary.Add throws on a duplicate key, so two
        /// library regions must never map to the same reader region, or building the reverse map
        /// fails.
        /// </summary>
        static Dictionary<ModuleLibrary.Region, Region> MapM5eToTmRegion
		{
			get
			{
				if (_mapM5eToTmRegion == null)
				{
					Dictionary<ModuleLibrary.Region, Region> mapNew =
						new Dictionary<ModuleLibrary.Region, Region>();
                    
                    #region M5e regs handle
                    mapNew.Add(ModuleLibrary.Region.EU, Region.EU);
                    mapNew.Add(ModuleLibrary.Region.EU2, Region.EU2);
                    mapNew.Add(ModuleLibrary.Region.EU3, Region.EU3);
                    mapNew.Add(ModuleLibrary.Region.IN, Region.IN);
                    mapNew.Add(ModuleLibrary.Region.JP, Region.JP);
                    mapNew.Add(ModuleLibrary.Region.JP2, Region.JP2);
                    mapNew.Add(ModuleLibrary.Region.JP3, Region.JP3);
                    mapNew.Add(ModuleLibrary.Region.KR, Region.KR);
                    mapNew.Add(ModuleLibrary.Region.NA, Region.NA);
                    mapNew.Add(ModuleLibrary.Region.OPEN, Region.OPEN);
                    mapNew.Add(ModuleLibrary.Region.PRC, Region.PRC);
                    mapNew.Add(ModuleLibrary.Region.PRC2, Region.PRC2);
                    mapNew.Add(ModuleLibrary.Region.CE_HIGH, Region.CE_HIGH);
                    mapNew.Add(ModuleLibrary.Region.HK, Region.HK);
                    mapNew.Add(ModuleLibrary.Region.TAIWAN, Region.TAIWAN);
                    mapNew.Add(ModuleLibrary.Region.MALAYSIA, Region.MALAYSIA);
                    mapNew.Add(ModuleLibrary.Region.SOUTH_AFRICA, Region.SOUTH_AFRICA);
                    mapNew.Add(ModuleLibrary.Region.BRAZIL, Region.BRAZIL);
                    mapNew.Add(ModuleLibrary.Region.THAILAND, Region.THAILAND);
                    mapNew.Add(ModuleLibrary.Region.SINGAPORE, Region.SINGAPORE);
                    mapNew.Add(ModuleLibrary.Region.AUSTRALIA, Region.AUSTRALIA);
                    mapNew.Add(ModuleLibrary.Region.URUGUAY, Region.URUGUAY);
                    mapNew.Add(ModuleLibrary.Region.VIETNAM, Region.VIETNAM);
                    mapNew.Add(ModuleLibrary.Region.ISRAEL, Region.ISRAEL);
                    mapNew.Add(ModuleLibrary.Region.PHILIPPINES, Region.PHILIPPINES);
                    mapNew.Add(ModuleLibrary.Region.INDONESIA, Region.INDONESIA);
                    mapNew.Add(ModuleLibrary.Region.NEW_ZEALAND, Region.NEW_ZEALAND);
                    mapNew.Add(ModuleLibrary.Region.PERU, Region.PERU);
                    mapNew.Add(ModuleLibrary.Region.RUSSIA, Region.RUSSIA);
                    mapNew.Add(ModuleLibrary.Region.CE_LOW_HIGH, Region.CE_LOW_HIGH);
                    
                #endregion

					_mapM5eToTmRegion = mapNew;
				}
				return _mapM5eToTmRegion;
			}
		}
		static Dictionary<Region, ModuleLibrary.Region> MapTmToM5eRegion
		{
			get
			{
				if (_mapTmToM5eRegion == null)
				{
					Dictionary<Region, ModuleLibrary.Region> mapNew =
						new Dictionary<Region, ModuleLibrary.Region>();
					foreach (KeyValuePair<ModuleLibrary.Region, Region> p in MapM5eToTmRegion)
					{
						mapNew.Add(p.Value, p.Key);
					}
					_mapTmToM5eRegion = mapNew;
				}
				return _mapTmToM5eRegion;
			}
		}
		
		/// <summary>
		/// Throws FAULT_MSG_INVALID_PARAMETER_VALUE for a region that has no entry in the maps;
		/// RegionToTM does the same in the other direction.
		/// </summary>
		public static ModuleLibrary.Region RegionToM5e(Region tmreg)
        {
            if (MapTmToM5eRegion.ContainsKey(tmreg))
            {
                return MapTmToM5eRegion[tmreg];
            }
            else
            {
                throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }
		public static Region RegionToTM(ModuleLibrary.Region m5ereg)
        {
            if (MapM5eToTmRegion.ContainsKey(m5ereg))
            {
                return MapM5eToTmRegion[m5ereg];
            }
            else
            {
                throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }

        /// <summary>
        /// One unmapped region makes the whole conversion throw, so the result never contains
        /// partial data.
        /// </summary>
        private Region[] RegionsToTM(ModuleLibrary.Region[] inreg)
        {
            Region[] ret = new Region[inreg.Length];
            for (int i = 0; i < inreg.Length; i++)
            {
                ret[i] = RegionToTM(inreg[i]);
            }
            return ret;

        }
        #endregion


		/// <summary>
		/// Disposes Msp, then stops any reading and closes the link. The finally block closes the
		/// link even when StopReading throws, and that exception still propagates.
		/// </summary>
		public override void Disconnect() 
        {
            if (Msp != null)
            {
                Msp.Dispose();
            }
            if (pvtM5e != null)
            {
                try
                {
                    StopReading();
                }
                finally
                {
                    pvtM5e.Close();
                }
            }
        }

        int[] SelectASearch(List<int> candidates)
        {
            if (candidates.Count == 1)
                return new int[] { candidates[0] };
            else
            {
                for (int i = 1; i < candidates.Count; i++)
                {
                    if (tabAntsByGPO[candidates[0]].Chanid != tabAntsByGPO[candidates[i]].Chanid)
                    {
                        if (tabAntsByGPO[candidates[0]].GPOid == 0 || tabAntsByGPO[candidates[i]].GPOid == 0 ||
                        (tabAntsByGPO[candidates[0]].GPOid == tabAntsByGPO[candidates[i]].GPOid &&
                        tabAntsByGPO[candidates[0]].GPOState == tabAntsByGPO[candidates[i]].GPOState))
                        {
                            return new int[] { candidates[0], candidates[i] };
                        }
                    }
                }
                return new int[] { candidates[0] };
            }
        }

        /// <summary>
        /// Translates the ReadPlan antennas for an inventory and reprograms the module's antenna
        /// table only when needed. The flag is always set to AUTO_LOGANTS.
        /// </summary>
        int[] PrepForSearch(out SearchFlags sflags)
        {
            SimpleReadPlan rp = (SimpleReadPlan)ParamGet__("ReadPlan");

            int[] selectedAnts = rp.Antennas;
            // An empty plan is rejected before any module command, which is also what happens with
            // the default plan.
            if (selectedAnts.Length == 0)
            {
                throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            }

            sflags = SearchFlags.AUTO_LOGANTS;

            bool needsetanttable = false;

            // The table is resent on the first operation, or after a search when the table-id list
            // differs in length or in any position. Order matters, so {1,2} after {2,1} is resent.
            if (lastReaderOpType == -1)
                needsetanttable = true;
            else if(lastReaderOpType == 1)
            {
                if(selectedAnts.Length != lastSearchAnts.Count)
                    needsetanttable = true;
                else
                {
                    for (int i = 0; i < lastSearchAnts.Count; i++)
                    {
                        if (lastSearchAnts[i] != selectedAnts[i])
                        {
                            needsetanttable = true;
                            break;
                        }
                    }
                }
                
            }
            else if (lastReaderOpType == 2)
            {
                // After a single-antenna tag operation, more than one wanted antenna always
                // resends. A single antenna resends only if it maps to a logical antenna other
                // than lastLogAnt.
                if(selectedAnts.Length > 1)
                    needsetanttable = true;
                else
                {
                    if(lastLogAnt != tabAntsByGPO[selectedAnts[0]].LogAntid)
                        needsetanttable = true;
                    // The single antenna is recorded even when nothing is resent, so the next
                    // search compares against it.
                    lastSearchAnts.Clear();
                    lastSearchAnts.AddRange(selectedAnts);
                }
            }
            if(needsetanttable == true)
            {
                // Two bytes per antenna, both the logical id. Table ids {2,1} with LogAntid 3 and
                // 1 produce {3,3,1,1}.
                List<byte> antframe = new List<byte>();
                for (int i = 0; i < selectedAnts.Length; i++)
                {
                    Debug.WriteLine("selectedAnts[c]].LogAntid :" + (tabAntsByGPO[selectedAnts[i]].LogAntid).ToString());
                    antframe.Add((byte)(tabAntsByGPO[selectedAnts[i]].LogAntid));
                    antframe.Add((byte)(tabAntsByGPO[selectedAnts[i]].LogAntid));
                }
                pvtM5e.setAntennaPort(antframe.ToArray());
                lastSearchAnts.Clear();
                lastSearchAnts.AddRange(selectedAnts);
            }

            // Marks the last operation as a search, so SwitchAnt knows the module may hold a
            // multi-antenna table.
            lastReaderOpType = 1;

            return selectedAnts;
        }

        /// <summary>
        /// Clears the module's stored tag buffer, which ReadTagCount__ adds to.
        /// </summary>
        internal override void ResetTagCount__()
        {
            pvtM5e.clearTagIdBuffer();
        }

        /// <summary>
        /// Runs one timed inventory and returns the module's tag count without fetching the tags.
        /// </summary>
        internal override int ReadTagCount__(int milliseconds)
        {
            pvtM5e.isSearching = true;
            SearchFlags sflags;
            int[] antsToUse = PrepForSearch(out sflags);

            EmdSecureReadData escrd = (EmdSecureReadData)ParamGet__("EmdSecureDataOfInventory");

            UInt32 pwd = (UInt32)ParamGet__("AccessPassword");
            // The fixed password type uses the object's password. Otherwise the password word is
            // built from EPC positions: the index bit count goes in bits 24 and up, and the start
            // bit divided by 16 (a word number) goes in bits 16 and up. For 8 bits starting at bit
            // 32 this gives 0x08020000.
            if (escrd != null)
            {
                if (escrd.PwdType == EmdSecureReadData.ESRD_AccessPasswordType.ESRD_Fix_AccessPassword)
                    pwd = escrd.AccessPassword;
                else
                {
                    pwd = (UInt32)((escrd.ApIndexBitsNumInEpc << 24) | ((escrd.ApIndexStartBitsInEpc / 16) << 16));
                }
            }
            if (sflags == SearchFlags.AUTO_LOGANTS ||
                sflags == SearchFlags.BOTHMONO_START1 ||
                sflags == SearchFlags.BOTHMONO_START2)
            {

                int tagCount = pvtM5e.readTagIdMultiple(sflags, (UInt16)milliseconds,
                   pwd,
                      (TagFilter)ParamGet__("Singulation"), (EmbededCmdData[])ParamGet__("EmbededCmdOfInventory"),
                       escrd);
                pvtM5e.isSearching = false;
                return tagCount;
            }
            else
            {
                int timePerAnt = milliseconds / antsToUse.Length;
                int tagCount = 0;
                for (int a = 0; a < antsToUse.Length; a++)
                {
                    SwitchAnt(antsToUse[a]);
                    tagCount += pvtM5e.readTagIdMultiple(sflags, (UInt16)timePerAnt,
                       pwd,
                      (TagFilter)ParamGet__("Singulation"), (EmbededCmdData[])ParamGet__("EmbededCmdOfInventory"),
                       escrd);
                }
                pvtM5e.isSearching = false;
                return tagCount;
            }
        }

#region AsyncRead
        /// <summary>
        /// Parses one tag record that starts at offset. Each bit of mateflag marks an optional
        /// field, and the fields are read in this fixed order: 0x01 read count (default 1), 0x02
        /// RSSI as a signed byte, 0x04 antenna, 0x08 three-byte frequency, 0x10 four-byte offset,
        /// 0x20 two-byte phase, 0x40 one skipped byte, and 0x80 bank data. After them come the EPC
        /// length byte, the PC, the EPC and the CRC. With mateflag 0x05, for example, the count
        /// byte and the antenna byte come before the EPC block.
        /// </summary>
        internal TagReadData AsyncParseNextTag(byte[] buf, int offset, UInt16 mateflag)
        {
            int bankdatalen = 0;
            int pos = offset;
            TagReadData trdata = new TagReadData();
            if ((mateflag & m5eCommands.TAG_METADATA_READCOUNT) == m5eCommands.TAG_METADATA_READCOUNT)
                trdata.pvtReadCount = buf[pos++];
            else
                trdata.pvtReadCount = 1;
            
            if ((mateflag & m5eCommands.TAG_METADATA_RSSI) == m5eCommands.TAG_METADATA_RSSI)
                trdata.pvtLqi = (sbyte)buf[pos++];
            else
                trdata.pvtLqi = 0;

            if ((mateflag & m5eCommands.TAG_METADATA_ANTENNAID) == m5eCommands.TAG_METADATA_ANTENNAID)
            {
                // Only the low nibble holds the logical antenna. It is mapped back to its table
                // id; an antenna not in the table keeps its logical number.
                trdata.pvtAntenna = buf[pos++] & 0x0f;
                foreach (int tabid in tabAntsByGPO.Keys)
                {
                    if (trdata.pvtAntenna == tabAntsByGPO[tabid].LogAntid)
                    {
                        trdata.pvtAntenna = tabid;
                        break;
                    }
                }
                // A zero antenna is replaced by 0x10.
                if (trdata.pvtAntenna == 0) trdata.pvtAntenna = 0x10;
            }
            else
                trdata.pvtAntenna = 0;
            
            if ((mateflag & m5eCommands.TAG_METADATA_FREQUENCY) == m5eCommands.TAG_METADATA_FREQUENCY)
            {
                // Big-endian 24-bit value: {0x0D,0xC1,0x38} gives 0x0DC138, which is 901432.
                trdata.pvtFrequency = (buf[pos] << 16) | (buf[pos + 1] << 8) | buf[pos + 2];
                pos += 3;
            }
            else
                trdata.pvtFrequency = 0;
            
            if ((mateflag & m5eCommands.TAG_METADATA_TIMESTAMP) == m5eCommands.TAG_METADATA_TIMESTAMP)
            {
                // Big-endian 32-bit value.
                trdata.pvtReadOffset = (buf[pos] << 24) | (buf[pos + 1] << 16) | (buf[pos + 2] << 8) | buf[pos + 3];
                pos += 4;
            }
            else
                trdata.pvtReadOffset = 0;

            // Stamped with the host's receive time, not a time from the module.
            trdata.pvtBaseTime = DateTime.Now;
            
            if ((mateflag & m5eCommands.TAG_METADATA_PHASE) == m5eCommands.TAG_METADATA_PHASE)
            {
                // For the listed modules the phase is 12 bits, made from the low nibble of the
                // first byte and the whole second byte. For other modules it is just the second
                // byte. So {0x13,0x45} gives 0x345 or 0x45.
                if (pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7100 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7200 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7300 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7400 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7500 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7600 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3100 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3200 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3300 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3400 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3500 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3600 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5100 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5200 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5300 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5400 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5500 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5600)
                {
                    trdata.pvtPhase = ((buf[pos] & 0x0f) << 8) | buf[pos + 1];
                }
                else
                {
                    trdata.pvtPhase = buf[pos+1];
                }

                pos += 2;
            }
            // This field is skipped without being stored.
            if ((mateflag & m5eCommands.TAG_METADATA_PROTOCOL) == m5eCommands.TAG_METADATA_PROTOCOL)
                pos++;
            

            // The length field counts bits, so 0x0040 means 8 bytes. A zero length leaves BankData
            // null. A length that runs past the buffer throws the format error, which
            // AsyncParseMsgBuffer turns into a stop of the background read.
            if ((mateflag & m5eCommands.TAG_EMBEDED_DATA) == m5eCommands.TAG_EMBEDED_DATA)
            {
                bankdatalen = (buf[pos] << 8 | buf[pos + 1]) / 8;
                pos += 2;
                if(bankdatalen > 0)
                {
                    if (pos + bankdatalen > buf.Length)
                        throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
                    trdata.BankData = new byte[bankdatalen];
                    Array.Copy(buf, pos, trdata.BankData, 0, bankdatalen);
                    pos += bankdatalen;
                }
                else
                    trdata.BankData = null;
            }
            else
                trdata.BankData = null;

            if (buf[pos] % 2 != 0)
            {
                if (buf[pos] == 0x05)
                    trdata.pvtAntenna = 0x69;
            }

            // The length byte counts the two PC bytes and the two CRC bytes besides the EPC. A
            // value below 4, or one that runs past the buffer, is rejected. A length of 16
            // therefore means a 12-byte EPC.
            if (buf[pos] < 4 || pos + 1 + buf[pos] > buf.Length)
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);

            Byte[] epc = new byte[buf[pos++] - 4];
            

            bool isFastid = false;
            // With FastId on, SpecTags.ParseFastIdEPC receives the epc array by reference and may
            // fill or replace it. When it reports success the plain copy below is skipped, but pos
            // still advances by epc.Length.
            if (pvtM5e.m_IsFastId == true)
            {
                int epclen = 0;
                isFastid = SpecTags.ParseFastIdEPC(buf, pos, ref epc, ref epclen);
            }


            // The PC is read before the EPC bytes, so pos points at the EPC when it is copied.
            trdata.pvtPC = (UInt16)(buf[pos] << 8 | buf[pos + 1]);
            pos += 2;
            if(!isFastid)
                Array.Copy(buf, pos, epc, 0, epc.Length);
            trdata.pvtTagData = new TagData(epc);
            pos += epc.Length;

            trdata.pvtCRC = (UInt16)(buf[pos] << 8 | buf[pos + 1]);
            pos += 2;

            // For the listed modules, the low 12 bits of the CRC field are packed into phase bits
            // 16 and up, so the Phase value carries both numbers.
            if ((mateflag & m5eCommands.TAG_METADATA_PHASE) == m5eCommands.TAG_METADATA_PHASE)
            {
                if (pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7100 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7200 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7300 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7400 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7500 ||
                    pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM7600 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3100 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3200 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3300 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3400 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3500 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM3600 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5100 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5200 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5300 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5400 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5500 ||
                pvtM5e.m5eunitype.module == Module_Type.MODOULE_SIM5600)
                {
                    trdata.pvtPhase = trdata.pvtPhase | ((trdata.pvtCRC & 0x0fff) << 16);
                }
            }
            if (trdata.Antenna == 0)
            {
                Console.WriteLine();
            }

            return trdata;
        }

        /// <summary>
        /// Parses a module status record: an antenna byte and a three-byte big-endian frequency,
        /// then optional single bytes. moduStatus bit 0 adds _antConect, bit 1 adds _antRl and bit
        /// 2 adds _moduTemp, in that order.
        /// </summary>
        internal ModuleReadData AsyncParseNextModule(byte[] buf, int offset, int moduStatus)
        {
            int bankdatalen = 0;
            int pos = offset;
            ModuleReadData moduData = new ModuleReadData();
            // Local time in a 12-hour format with milliseconds.
            moduData._time = System.DateTime.Now.ToString("hh:mm:ss fff");
            moduData._antx = buf[pos++];
            moduData._fre = ((buf[pos] << 16) | (buf[pos + 1] << 8) | buf[pos + 2]);
            pos += 3;
            if ((moduStatus & (0x01)) == (0x01))
                moduData._antConect = buf[pos++];
            if ((moduStatus & (0x01 << 1)) == (0x01 << 1))
                moduData._antRl = buf[pos++];
            if ((moduStatus & (0x01 << 2)) == (0x01 << 2))
                moduData._moduTemp = buf[pos++];
            return moduData;
        }

        /// <summary>
        /// Scans datalen bytes from start for 0xFF. nextpos receives the number of bytes up to and
        /// including it, or datalen if none is found. Callers pass start = offset + 1, so offset +=
        /// nextpos lands exactly on the next 0xFF. For example, {0x12,0xFF} from start gives
        /// nextpos 2.
        /// </summary>
        private void AsyncFindNextHeader(byte[] MsgBuffer, int start, int datalen,
            out int nextpos)
        {
            // Find next header
            nextpos = 0;
            while (true)
            {
                if (nextpos == datalen)
                    return;

                if (MsgBuffer[start + nextpos] == M5eConstants.MSG_HEADER)
                {
                    nextpos++;
                    return;
                }
                nextpos++;
            }
        }

        /// <summary>
        /// Walks whole frames in MsgBuffer[0..TotDatalen). A frame is 0xFF, a length byte n, 0xAA,
        /// two status bytes, n-2 bytes that begin with a marker or flag word, and a two-byte CRC, n
        /// + 7 bytes in all. It returns 1 on a stop frame and -1 on an error, with m_AsyncReadError
        /// set. Otherwise it returns 0 once no whole frame is left, with TotMsglen set to the bytes
        /// consumed.
        /// </summary>
        private int AsyncParseMsgBuffer(byte[] MsgBuffer, int TotDatalen, out int TotMsglen)
        {
            int statpos = 0;
            int payloadlen;
            int tmpdatalen;

            int offset = 0;
            TotMsglen = 0;

            byte[] cmdHalfCRC = new byte[2];
            byte[] tempBytes3 = new byte[256];

            while (true)
            {
                statpos = 0;
                // Fewer than 7 bytes cannot hold even an empty frame, so the rest waits for the
                // next read.
                if (TotDatalen - offset < 7)
                {
                    break;
                }

                // Garbage before a header is skipped by jumping to the next 0xFF. If there is
                // none, offset lands at the last byte and the loop stops.
                if (MsgBuffer[offset + (statpos++)] != M5eConstants.MSG_HEADER)
                {
                    AsyncFindNextHeader(MsgBuffer, offset + 1, TotDatalen - offset - 1
                        , out tmpdatalen);
                    offset += tmpdatalen;
                    Debug.WriteLine("ex!!!!!!!!!-----------------0xff");
                    continue;
                }

                tmpdatalen = MsgBuffer[offset + (statpos++)];

                // A partial frame stays in the buffer for DoBackRead to complete with the next
                // read.
                if ((tmpdatalen + 7) > TotDatalen - offset)
                {
                    Debug.WriteLine("if (tmpdatalen + 7 > TotDatalen - msgstartpos)");
                    break;
                }

                //recreate the tempBytes3 with tmpdatalen + 5 number of bytes so that crc16 can be compared
                cmdHalfCRC = new byte[2];
                // The CRC covers the first n + 5 bytes, and the two bytes after them hold the
                // expected value. On a mismatch the parser resynchronizes to the next 0xFF after
                // this header instead of trusting the length byte.
                byte[] tempdata = new byte[tmpdatalen + 5];
                Array.Copy(MsgBuffer, offset, tempdata, 0, tmpdatalen + 5);
                cmdHalfCRC = m5eCommands.calcReturnCRC(tempdata);

                if ((cmdHalfCRC[0] != MsgBuffer[offset + (tmpdatalen + 5)]) ||
                    (cmdHalfCRC[1] != MsgBuffer[offset + (tmpdatalen + 6)]))
                {
                    AsyncFindNextHeader(MsgBuffer, offset + 1, TotDatalen - offset - 1
                        , out tmpdatalen);
                    offset += tmpdatalen;
                    Debug.WriteLine("ex!!!!!!!!!--------------crc");
                    continue;
                }

                // A frame with a valid CRC but without 0xAA at position 2 is treated as a format
                // error, code 0x100.
                if (MsgBuffer[offset + statpos++] != M5eConstants.MSG_SUCCESS)
                {
                    m_AsyncReadError = 0x100;
                    Debug.WriteLine("Asy error stop:!=0xAA");
                    return -1;
                }

                // A nonzero module status stops the read, and the status itself becomes the error
                // that AsyncGetTags__ reports.
                UInt16 statuscode = (UInt16)((MsgBuffer[offset + statpos] << 8) | (MsgBuffer[offset + statpos + 1]));

                if (statuscode != 0)
                {
                    m_AsyncReadError = statuscode;
                    Debug.WriteLine("Asy error stop:statuscode != 0");
                    return -1;
                }
                statpos += 2;

                // Marker bytes starting at position 5 classify the frame. A two-byte marker is the
                // stop reply, a four-byte marker is a heartbeat, and two three-byte markers are
                // GPI and GPO replies. Anything else is a tag record, or a module record when the
                // flag word is 0xCC33.
                if (MsgBuffer[offset + statpos] == (byte)0x4d && MsgBuffer[offset + statpos + 1] == (byte)0x6f)
                {
                    Debug.WriteLine("return successfully " + Environment.TickCount.ToString());

                    // Returns without updating TotMsglen, because DoBackRead ends its loop on this
                    // result and does not use the leftover bytes.
                    return 1;
                }
                else if (MsgBuffer[offset + statpos] == (byte)0x58 && MsgBuffer[offset + statpos + 1] == (byte)0x54 && MsgBuffer[offset + statpos + 2] == 0x53 && MsgBuffer[offset + statpos + 3] == 0x4A)
                {
                    // The heartbeat time refreshes only here, and the flag turns on the timeout
                    // check in DoBackRead.
                    hbstart = DateTime.Now;
                    offset += tmpdatalen + 7;
                    IsRecvHeartBeat = true;
                    Debug.WriteLine("recv heartbeat data .................");
                }
                else if (MsgBuffer[offset + statpos] == (byte)0x47 && MsgBuffer[offset + statpos + 1] == (byte)0x49 && MsgBuffer[offset + statpos + 2] == (byte)0x4f)
                {
                    // The GPI state is the byte right after the three-byte marker.
                    AsyncGPIState = MsgBuffer[offset + statpos + 3];
                    IsAsyncRecvGPIGet = true;

                    offset += tmpdatalen + 7;
                    Debug.WriteLine("recv getgpi data .................");
                }
                else if (MsgBuffer[offset + statpos] == (byte)0x53 && MsgBuffer[offset + statpos + 1] == (byte)0x49 && MsgBuffer[offset + statpos + 2] == (byte)0x4f)
                {
                    offset += tmpdatalen + 7;
                    IsAsyncRecvGPOSet = true;
                    Debug.WriteLine("recv setgpo data .................");
                }
                else
                {
                    UInt16 mateflag = (UInt16)((MsgBuffer[offset + statpos] << 8) | (MsgBuffer[offset + statpos + 1]));

                    // Module records carry a four-byte status word after the flag word, and their
                    // fields start at position 11.
                    if (mateflag == (UInt16)0xCC33)
                    {
                        statpos += 2;
                        int moduStatus = MsgBuffer[offset + statpos] << 24 | MsgBuffer[offset + statpos + 1] << 16 | MsgBuffer[offset + statpos + 2] << 8 | MsgBuffer[offset + statpos + 3];
                        // Parsed module records are added to listMRD.
                        ModuleReadData moduData = AsyncParseNextModule(MsgBuffer, offset + 7 + 4, moduStatus);
                        listMRD.Add(moduData);
                        offset += tmpdatalen + 7;
                        continue;
                    }

                    TagReadData trdata;
                    try
                    {
                        // A malformed tag record stops the whole read with the format error
                        // instead of resynchronizing.
                        trdata = AsyncParseNextTag(MsgBuffer, offset + 7, mateflag);
                    }
                    catch (OpFaidedException)
                    {
                        m_AsyncReadError = 0x100;
                        Debug.WriteLine("Asy error stop:tag data length");
                        return -1;
                    }
                    // The pool applies the uniqueness and highest-RSSI rules copied into it by
                    // AsyncStartReading__.
                    m_trdpool.tagInsert(trdata);

                    offset += tmpdatalen + 7;
                }
            }
            // Bytes before offset have been consumed, and DoBackRead moves the rest to the front
            // of the buffer.
            TotMsglen = offset;
            return 0;
        }

        /// <summary>
        /// Body of the background thread. It runs until m_IsAsyncReading drops, reading into a
        /// 5000-byte buffer, parsing whole frames and keeping any partial frame. On exit it
        /// restores the stream's read timeout and clears m_IsAsyncBackThRunning, which
        /// AsyncStopReading__ polls.
        /// </summary>
        private void DoBackRead()
        {
            ByteStream bs = pvtM5e.m5e;
            int numBytes = 0;
            int offset = 0;
            int statpos;
            int tmplen;
            // The 50 ms read timeout keeps each read short, so the loop checks m_IsAsyncReading
            // and the heartbeat often.
            int tmptimeout = bs.readTimeout;
            bs.readTimeout = 50;

            byte[] MsgBuffer = new byte[5000];

            int readBytes = 0;
            m_IsAsyncBackThRunning = true;

            hbstart = DateTime.Now;

            while (m_IsAsyncReading)
            {
                int startTick = System.Environment.TickCount;
                // Once heartbeats have been seen, the read stops with error 0x900C when the
                // Seconds part of the time since the last heartbeat exceeds 40.
                if (IsRecvHeartBeat == true)
                {
                    if ((DateTime.Now - hbstart).Seconds > 40)
                    {
                        m_IsAsyncReading = false;
                        m_AsyncReadError = 0x900C;
                        break;
                    }
                }
                try
                {
                    // Appends after any partial frame kept from the previous pass. Timeouts and
                    // IOException only retry. Any other exception stops the read with error
                    // 0x900B.
                    readBytes = bs.Atom_Read(MsgBuffer, offset, MsgBuffer.Length - offset);

                }
                catch (TimeoutException)
                {
                    Debug.WriteLine("timeout: statpos " + offset.ToString()
                        + " rt:" + bs.readTimeout.ToString() 
                        + " ct:" + (System.Environment.TickCount - startTick).ToString());
                    continue;
                }
                catch (System.IO.IOException)
                {
                    continue;
                }
                catch (Exception)
                {
                    m_IsAsyncReading = false;
                    m_AsyncReadError = (int)Reader_ErrCode.err_IO_com;
                    break;
                }
                if (readBytes == 0)
                {
                    continue;
                }

                // Parses everything held so far, including bytes left over from earlier reads.
                int asyret = AsyncParseMsgBuffer(MsgBuffer, offset + readBytes, out tmplen);

                // On a parse error the module is also told to stop. A stop frame ends the loop
                // without sending another stop.
                if (asyret < 0)
                {
                    pvtM5e.AsyncStopReading(false);
                    m_IsAsyncReading = false;
                    break;
                }
                else if (asyret == 1)
                {
                    Debug.WriteLine("istocheckrevstop:" + istocheckrevstop.ToString()
                        + " isrevstoprep:" + isrevstoprep.ToString());
                    m_IsAsyncReading = false;
                    break;
                }

                // Moves the unconsumed tail to index 0. With 120 bytes held and 100 consumed, the
                // last 20 bytes move down and offset becomes 20.
                Array.Copy(MsgBuffer, tmplen, MsgBuffer, 0, offset + readBytes - tmplen);

                offset += readBytes - tmplen;
                Thread.Sleep(10);
            }

            bs.readTimeout = tmptimeout;
            m_IsAsyncBackThRunning = false;
        }

        /// <summary>
        /// Sends a stop only while a read is running, then polls every 20 ms until the background
        /// thread reports it has finished. After 75 polls, about 1.5 s, it sets m_IsAsyncReading
        /// false so the thread's loop exits at its next check, and it keeps waiting for the thread
        /// after that.
        /// </summary>
        internal override void AsyncStopReading__()
        {
            Debug.WriteLine("call AsyncStopReading__ start...." );
            int startTick = System.Environment.TickCount;
            if (m_IsAsyncReading)
            {
                pvtM5e.AsyncStopReading(false);
            }
            int i = 0;
            while (true)
            {
                if (m_IsAsyncBackThRunning == false)
                    break;
                Thread.Sleep(20);
                i ++;
                if (i == 75)
                    m_IsAsyncReading = false;

            }
            this.m_backreadth = null;
            Debug.WriteLine("call AsyncStopReading__ end...." + (System.Environment.TickCount - startTick).ToString());
        }

        /// <summary>
        /// A pending background error is reported once and cleared. 0x100 becomes a format error,
        /// -1 an I/O error, and any other value is cast straight to an error code, for example
        /// 0x900C after a lost heartbeat. Without an error it returns the pool's contents through
        /// tagGetAll.
        /// </summary>
        internal override TagReadData[] AsyncGetTags__()
        {
            if(m_AsyncReadError != 0)
            {
                int ret = m_AsyncReadError;
                m_AsyncReadError = 0;
                if(ret == 0x100)
                    throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
                if (ret == -1)
                    throw new OpFaidedException(Reader_ErrCode.err_IO_com);
                throw new OpFaidedException((Reader_ErrCode)ret);
            }
            
            
            // No pool exists before the first start.
            if (m_trdpool == null)
                throw new OpFaidedException(Reader_ErrCode.async_invalid_op);
            return m_trdpool.tagGetAll();
        }

        /// <summary>
        /// Steps, in order: reject a second start, reset the pool and copy the uniqueness and RSSI
        /// settings into it, program the antennas, send the start command, then reset the flags and
        /// errors and start the thread. The flags are reset only after the module accepted the
        /// start, so a throw there leaves m_IsAsyncReading false and starts no thread.
        /// </summary>
        internal override void AsyncStartReading__(int option)
        {
            if (m_IsAsyncReading)
                throw new OpFaidedException(Reader_ErrCode.async_op_running);

            if (m_trdpool == null)
                m_trdpool = new TRDPool();
            else
                m_trdpool.tagClear();
            // The pool uses these settings as they are at start time; changing them during a read
            // does not reach the pool.
            m_trdpool.IsUniByAnt = (bool)ParamGet__("IsTagDataUniqueByAnt");
            m_trdpool.IsUniByEmdData = (bool)ParamGet__("IsTagDataUniqueByEmddata");
            m_trdpool.IsRecHighestRssi = (bool)ParamGet__("IsTagdataRecordHighestRssi");

       
            SearchFlags sflags;
            int[] antsToUse = PrepForSearch(out sflags);

            // Only whether MultiTagFilters is set is passed on; the filters themselves were loaded
            // into the module by that setting.
            LanmeBex.Gen2.Gen2TagFilter[] multifilters = (LanmeBex.Gen2.Gen2TagFilter[])(ParamGet__("MultiTagFilters"));

            bool isMultifilter = (multifilters != null);

            pvtM5e.AsyncStartReading(sflags, 
                option,
                 pvtM5e.MakeSingulationBytes((TagFilter)ParamGet__("Singulation")),
                 (UInt32)ParamGet__("AccessPassword"),
               (EmbededCmdData[])ParamGet__("EmbededCmdOfInventory"), 
              isMultifilter, (BackReadOption)ParamGet("BackReadOption"));
            
            this.istocheckrevstop = false;
            this.isrevstoprep = false;


            IsRecvHeartBeat = false;

            this.m_AsyncReadError = 0;

            this.m_IsAsyncReading = true;
            m_IsAsyncBackThRunning = false;

            // A background thread, so it does not keep the process alive on exit.
            m_backreadth = new Thread(new ThreadStart(DoBackRead));
            m_backreadth.IsBackground = true;
            m_backreadth.Start();
        }
#endregion

#region genadv

        internal string MainboardSoftVersion()
        {
            byte[] sendcmdformainboardversion =   new byte[3] { 0x56, 0x45, 0x52 };
            byte[] recvbytes = new byte[4];
            pvtM5e.m5e.Write(sendcmdformainboardversion, 0, sendcmdformainboardversion.Length);
            ByteStream.ReadAll(pvtM5e.m5e, recvbytes, 0, 4);

            string boardversion = "";
            boardversion += recvbytes[0].ToString();
            boardversion += ".";
            boardversion += recvbytes[1].ToString();
            boardversion += ".";
            boardversion += recvbytes[2].ToString();
            boardversion += ".";
            boardversion += recvbytes[3].ToString();

            return boardversion;
        }


        /// <summary>
        /// Runs one timed inventory, fetches the tags and returns them with table antenna ids.
        /// </summary>
        internal override TagReadData[] Read__(int milliseconds)
        {            
            pvtM5e.isSearching = true;
            SearchFlags sflags;
            int[] antsToUse = PrepForSearch(out sflags);
            bool needtagopread = false;
            bool needbboxtagopread = false;

            EmbededCmdData[] eedcs = (EmbededCmdData[])ParamGet__("EmbededCmdOfInventory");

            // When embedded commands are set, SLR5100/5200/5300 modules run the inventory without
            // them and read each tag's bank afterwards. Other modules run them during the
            // inventory and get the data back with the tags.
            if (eedcs == null)
                needtagopread = false;
            else
            {

                if (hwdtls_.module == Reader.Module_Type.MODOULE_SLR5100 || hwdtls_.module == Reader.Module_Type.MODOULE_SLR5200 || hwdtls_.module == Reader.Module_Type.MODOULE_SLR5300)
                    needbboxtagopread = true;
                else
                    needtagopread = true;
            }
            // The password is chosen exactly as in ReadTagCount__.
            EmdSecureReadData escrd = (EmdSecureReadData)ParamGet__("EmdSecureDataOfInventory");

            UInt32 pwd = (UInt32)ParamGet__("AccessPassword");
            if (escrd != null)
            {
                if (escrd.PwdType == EmdSecureReadData.ESRD_AccessPasswordType.ESRD_Fix_AccessPassword)
                    pwd = escrd.AccessPassword;
                else
                {
                    pwd = (UInt32)((escrd.ApIndexBitsNumInEpc << 24) | ((escrd.ApIndexStartBitsInEpc / 16) << 16));
                }
            }
            if (sflags == SearchFlags.AUTO_LOGANTS ||
                sflags == SearchFlags.BOTHMONO_START1 ||
                sflags == SearchFlags.BOTHMONO_START2)
            {
                // The module buffer is cleared so that getTagIDs returns only tags from this
                // inventory, read since sstart.
                pvtM5e.clearTagIdBuffer();
                DateTime sstart = DateTime.Now;
                EmbededCmdData[] eedcs_temop = eedcs;
                if (needbboxtagopread)//if need tagop by ex10fastmode,then need not request tagop,it will be responsed  while search process
                    eedcs_temop = null;
                int tagCount = pvtM5e.readTagIdMultiple(sflags, (UInt16)milliseconds,
                   pwd,
                      (TagFilter)ParamGet__("Singulation"), eedcs_temop,
                       escrd);
                pvtM5e.isSearching = false;
                List<TagReadData> got = pvtM5e.getTagIDs(sstart, tagCount, needtagopread);

                UInt16 opTimeoutTemp = 0;
                object savedTagopAntenna = null;
                // The caller's TagopAntenna and OpTimeout are saved here, because the per-tag
                // reads below change them; both are restored after the loop.
                if (needbboxtagopread)
                {
                    savedTagopAntenna = ParamGet__("TagopAntenna");
                    opTimeoutTemp = (UInt16)ParamGet__("OpTimeout");
                    // The per-tag timeout is 25 per requested byte, with a floor of 150. So 4
                    // bytes give 150 and 12 bytes give 300.
                    int newOpTimeout = 25 * eedcs[0].bytescnt;
                    if (newOpTimeout < 150)
                        newOpTimeout = 150;
                    ParamSet__("OpTimeout", (UInt16)newOpTimeout);
                }
                foreach (TagReadData tr in got)
                {
                    // Logical antennas are translated to table ids. Tags on an antenna that is not
                    // in the table keep their logical number and get no extra read.
                    foreach(int tabid in tabAntsByGPO.Keys)
                    {
                        if(tr.pvtAntenna == tabAntsByGPO[tabid].LogAntid)
                        {
                            tr.pvtAntenna = tabid;
                            if (needbboxtagopread)
                            {
                                try
                                {
                                    ParamSet__("TagopAntenna", tr.pvtAntenna);
                                    // Each tag is singled out by a filter made from its own EPC,
                                    // matched from bit 32 of the EPC bank. bytescnt / 2 words are
                                    // read from the embedded command's bank and address. A failing
                                    // read is ignored, and that tag keeps the BankData it came
                                    // with.
                                    ushort[] readdata = ReadTagMemWords__(
                                        new LanmeBex.Gen2.Gen2TagFilter(tr.EPC.Length * 8, tr.EPC,
                                        LanmeBex.Gen2.MemBank.EPC, 32, false), eedcs[0].bank, (int)eedcs[0].startaddr, eedcs[0].bytescnt / 2);
                                    // Words are unpacked high byte first, so 0x1234 becomes
                                    // {0x12,0x34}.
                                    tr.BankData = new byte[readdata.Length * 2];
                                    for (int m = 0; m < readdata.Length; m++)
                                    {
                                        tr.BankData[m * 2] = (byte)((readdata[m] >> 8) & 0xff);
                                        tr.BankData[m * 2 + 1] = (byte)(readdata[m] & 0xff);
                                    }
                                }
                                catch
                                {

                                }
                            }
                            break;
                        }
                    }
                }
                if (needbboxtagopread)
                {
                    ParamSet__("OpTimeout", opTimeoutTemp);
                    ParamSet__("TagopAntenna", savedTagopAntenna);
                }


                pvtM5e.isSearching = false;
                return got.ToArray();
            }
            else
            {
                int timePerAnt = milliseconds / antsToUse.Length;
                List<TagReadData> got2 = new List<TagReadData>();
                for (int a = 0; a < antsToUse.Length; a++)
                {
                    List<TagReadData> got = null;
                    pvtM5e.clearTagIdBuffer();
                    DateTime st = DateTime.Now;
                    SwitchAnt(antsToUse[a]);
                    int tc = pvtM5e.readTagIdMultiple(sflags, (UInt16)timePerAnt,
                   pwd,
                      (TagFilter)ParamGet__("Singulation"), (EmbededCmdData[])ParamGet__("EmbededCmdOfInventory"),
                       escrd);
                    Debug.WriteLine("readTagIdMultiple: " + tc.ToString());
                    got = pvtM5e.getTagIDs(st, tc, needtagopread);
                    foreach (TagReadData tr in got)
                    {
                        tr.pvtAntenna = antsToUse[a];
                        got2.Add(tr);
                    }

                }
                pvtM5e.isSearching = false;
                return got2.ToArray();
            }
        }

        /// <summary>
        /// Selects one table antenna for a tag operation. Direct entries are switched only when
        /// needed: on the first operation, when the previous search used several antennas or
        /// another one, or when the previous single selection used another logical antenna.
        /// GPO-routed entries set the channel and the pin level only where they differ from the
        /// cached values.
        /// </summary>
        private void SwitchAnt(int antid)
        {
            AntByGPO gants = tabAntsByGPO[antid];

            try
            {
                if (gants.LogAntid != -1)
                {
                    bool toSwitch = false;
                    // After a search, lastSearchAnts holds at least one id, because PrepForSearch
                    // rejects an empty plan before recording it.
                    if (lastReaderOpType == -1)
                        toSwitch = true;
                    else if (lastReaderOpType == 1)
                    {
                        if (lastSearchAnts.Count > 1)
                            toSwitch = true;
                        else if (lastSearchAnts[0] != antid)
                            toSwitch = true;
                    }
                    else if (lastReaderOpType == 2)
                    {
                        if (lastLogAnt != gants.LogAntid)
                            toSwitch = true;
                    }

                    if (toSwitch == true)
                    {
                        pvtM5e.setAntennaPort(gants.LogAntid, gants.LogAntid);
                        lastLogAnt = gants.LogAntid;
                    }
                }
                else
                {
                    // GPO-routed path. The channel goes out as both port arguments, then GPO 1 or
                    // 2 is driven to the entry's level. lastLogAnt is not updated on this path.
                    if (lastChanid != gants.Chanid)
                    {
                        pvtM5e.setAntennaPort(gants.Chanid, gants.Chanid);
                        lastChanid = gants.Chanid;
                    }
                    if (gants.GPOid == 1)
                    {
                        if (gants.GPOState != lastGPO1state)
                        {
                            pvtM5e.setUserGPIO(1, gants.GPOState);
                            lastGPO1state = gants.GPOState;
                        }
                    }
                    if (gants.GPOid == 2)
                    {
                        if (gants.GPOState != lastGPO2state)
                        {
                            pvtM5e.setUserGPIO(2, gants.GPOState);
                            lastGPO2state = gants.GPOState;
                        }
                    }
                }
                // Recorded only after every command succeeded.
                lastReaderOpType = 2;
            }
            catch (Exception e)
            {
                // Any failure makes all cached switch state unknown, so the next call resends
                // everything.
                lastChanid = -1;
                lastGPO1state = -1;
                lastGPO2state = -1;
                lastLogAnt = -1;
                throw e;
            }
        }

        private int AntMask(int[] ants)
        {
            int mask = 0;
            foreach (int ant in ants)
            {
                mask |= 1 << (ant - 1);
            }
            return mask;
        }

        /// <summary>
        /// Every tag operation calls this first. TagopAntenna must be set and lie between 1 and the
        /// number of table entries before SwitchAnt routes it.
        /// </summary>
        private void PrepForTagop()
        {
            Object antid = ParamGet__("TagopAntenna");
            if (antid == null)
            {
                throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            }
            int antint = (int)antid;

            int toptabs = tabAntsByGPO.Count;

            if (antint > toptabs || antint < 1)
                throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            
            SwitchAnt(antint);
        }

        private UInt32 GetAccessPassword()
        {
            return(UInt32)ParamGet__("AccessPassword");
        }

        /// <summary>
        /// Reads one framed reply for opcode. The frame is 0xFF, a length byte, the command, status
        /// and data, and a two-byte CRC, 7 + length bytes in all. Byte 0 must be 0xFF and the
        /// command byte must equal opcode. The last two bytes must match the CRC that calcReturnCRC
        /// computes over the rest. getError then throws for any nonzero status.
        /// </summary>
        public byte[] getResp(byte opcode)
        {
            int offset = 0;
            byte[] recvBuf = new byte[1000];

            // Read '\xFF' (RETURN_HEADER_CODE) + len
            ByteStream.ReadAll(pvtM5e.m5e, recvBuf, offset, 5);
            // offsetf is the position of the first 0xFF among the first three bytes. The command,
            // the length and the copied frame are all taken relative to it.
            int offsetf = 0;
            for (int ii = 0; ii < 3; ii++)
            {
                if (recvBuf[ii] == M5eConstants.MSG_HEADER)
                {
                    offsetf = ii;
                    break;
                }
            }

            // Every failure waits 1.5 s and clears the receive buffer before throwing, so the next
            // command starts on an empty stream.
            if (!(recvBuf[offset] == M5eConstants.MSG_HEADER))
            {
                Thread.Sleep(1500);
                pvtM5e.m5e.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }
            if (!(recvBuf[2 + offsetf] == opcode))
            {
                Thread.Sleep(1500);
                pvtM5e.m5e.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.opcode_err);
            }
            offset += 5;
            // For command 0x02 the length byte counts 4-byte units, so 3 means 14 more bytes. For
            // other commands it counts bytes, and 2 is added for the CRC.
            if (recvBuf[2 + offsetf] == 0x02)
                ByteStream.ReadAll(pvtM5e.m5e, recvBuf, offset, recvBuf[1 + offsetf] * 4 + 2);
            else
                ByteStream.ReadAll(pvtM5e.m5e, recvBuf, offset, recvBuf[1 + offsetf] + 2);
            // The returned frame includes the header and the CRC.
            byte[] frame = new byte[7 + recvBuf[1 + offsetf]];
            Array.Copy(recvBuf, offsetf, frame, 0, frame.Length);
            string tmpp = "Revd: ";
            for (int ii = 0; ii < frame.Length; ii++)
                tmpp += frame[ii].ToString("X2");
            Debug.WriteLine(tmpp);

            byte[] calcCrc = new byte[2];
            // Validate CRC
            byte[] frameWithoutCrc = new byte[frame.Length - 2];
            // The CRC is computed over the frame without its own two bytes.
            Array.Copy(frame, 0, frameWithoutCrc, 0, frameWithoutCrc.Length);
            calcCrc = M5eReader.R2000Command.calcReturnCRC(frameWithoutCrc);
            if (!(ByteConv.ToU16(frame, frame.Length - 2) == ByteConv.ToU16(calcCrc, 0)))
            {
                Thread.Sleep(1500);
                pvtM5e.m5e.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            }
            // Throws on any nonzero status byte, so a returned frame always has status 0.
            new M5eReader.R2000Command().getError(frame);
            return frame;
        }

        /// <summary>
        /// Sends a frame and reads its reply; the reply must echo the command byte at index 2.
        /// </summary>
        private byte[] SendAndRecvSlMsg(byte[] data)
        {
            string tmpp = "Send: ";
            for (int i = 0; i < data.Length; i++)
                tmpp += data[i].ToString("X2");
            Debug.WriteLine(tmpp);

            pvtM5e.m5e.Write(data, 0, data.Length);

            int tmpreadrycnt = 0;
            // Read response header, message length and command code
            try
            {
                return getResp(data[2]);
            }
            catch (OpFaidedException e)
            {
                // A reply that fails with error code 0x9019 is answered by resending the frame
                // once, after a 1.5 s pause and a cleared buffer. A second failure propagates.
                if (e.ErrCode == (int)Reader_ErrCode.interal_Msg_Format_err && tmpreadrycnt == 0)
                {
                    tmpreadrycnt++;
                    Thread.Sleep(1500);
                    this.pvtM5e.m5e.ClearRecvBuffer();
                    pvtM5e.m5e.Write(data, 0, data.Length);
                    return getResp(data[2]);
                }
                throw e;
            }
        }

        #region Build_ToOp_Cmds
        /// <summary>
        /// Builds a frame with no payload, {0xFF, 0x00, code, crc, crc}; the two bytes from calcCRC
        /// fill the last two places.
        /// </summary>
        public byte[] Build_ToOp_Cmds(M5eReader.R2000Command.R2000CmdCode Rcc)
        {
            byte[] tempBytes = new byte[5];
            tempBytes[0] = M5eConstants.MSG_HEADER;
            tempBytes[1] = 0x00;
            tempBytes[2] = (byte)Rcc;
            byte[] tempRetBytes = m5eCommands.calcCRC(tempBytes);
            tempBytes[tempBytes.Length - 2] = tempRetBytes[0];
            tempBytes[tempBytes.Length - 1] = tempRetBytes[1];

            byte[] ret = null;

            try
            {
                ret = SendAndRecvSlMsg(tempBytes);
            }
            catch (OpFaidedException e)
            {
                // On need_reset_module_err it probes up to twice with a fixed five-byte command,
                // using a 1.5 s read timeout. A timed-out probe just tries again. After two rounds
                // the original error is thrown.
                if (e.errcode == Reader_ErrCode.need_reset_module_err)
                {
                    int orgTimeout = pvtM5e.m5e.readTimeout;
                    int af = 0;
                    pvtM5e.m5e.readTimeout = 1500;
                    while (af < 2)
                    {
                        af++;
                        try
                        {
                            // Both throws in this block are caught by the handler below. The
                            // original error still carries need_reset_module_err and sends the
                            // loop round again. LAST_CMD_COMUNICATION is rethrown with the timeout
                            // restored.
                            byte[] cmd = new byte[] { 0xAA, 0x00, 0x45, 0x1D, 0x4A };
                            pvtM5e.m5e.Write(cmd, 0, cmd.Length);
                            byte[] probeReply = new byte[7];
                            pvtM5e.m5e.Read(probeReply, 0, 7);
                            pvtM5e.m5e.readTimeout = orgTimeout;

                            if (probeReply[4] == 0x00)
                            {
                                throw e;
                            }
                            else
                            {
                                pvtM5e.m5e.readTimeout = orgTimeout;
                                throw new OpFaidedException(Reader_ErrCode.LAST_CMD_COMUNICATION);
                            }

                        }
                        catch (OpFaidedException oe)
                        {
                            pvtM5e.m5e.ClearRecvBuffer();
                            if (oe.errcode == Reader_ErrCode.need_reset_module_err)
                            {
                                continue;
                            }
                            pvtM5e.m5e.readTimeout = orgTimeout;
                            throw oe;
                        }
                        catch (System.TimeoutException)
                        {
                            pvtM5e.m5e.ClearRecvBuffer();
                        }

                    }
                    pvtM5e.m5e.readTimeout = orgTimeout;
                }
                throw e;
            }

            return ret;
        }

        /// <summary>
        /// Same exchange and recovery as the overload without data. The payload must stay within
        /// 255 bytes, because the length byte keeps only the low 8 bits of data.Length.
        /// </summary>
        public byte[] Build_ToOp_Cmds(M5eReader.R2000Command.R2000CmdCode Rcc, byte[] data)
        {
            byte[] tempBytes = new byte[5 + data.Length];
            tempBytes[0] = M5eConstants.MSG_HEADER;
            // The frame is 5 + data.Length bytes: header, length, code, payload and CRC.
            tempBytes[1] = (byte)data.Length;
            tempBytes[2] = (byte)Rcc;
            for (int i = 0; i < data.Length; i++)
            {
                tempBytes[i + 3] = data[i];
            }
            byte[] tempRetBytes = m5eCommands.calcCRC(tempBytes);
            tempBytes[tempBytes.Length - 2] = tempRetBytes[0];
            tempBytes[tempBytes.Length - 1] = tempRetBytes[1];


            byte[] ret = null;
            try
            {
                ret = SendAndRecvSlMsg(tempBytes);
            }
            catch (OpFaidedException e)
            {
                if (e.errcode == Reader_ErrCode.need_reset_module_err)
                {
                    int orgTimeout = pvtM5e.m5e.readTimeout;
                    pvtM5e.m5e.readTimeout = 1500;
                    int af = 0;
                    while(af < 2)
                    {
                        af ++;
                        try
                        {
                            byte[] cmd = new byte[] { 0xAA, 0x00, 0x45, 0x1D, 0x4A };
                            pvtM5e.m5e.Write(cmd, 0, cmd.Length);
                            byte[] probeReply = new byte[7];
                            pvtM5e.m5e.Read(probeReply, 0, 7);
                            pvtM5e.m5e.readTimeout = orgTimeout;

                            if (probeReply[4] == 0x00)
                            {
                                throw e;
                            }
                            else
                            {
                                pvtM5e.m5e.readTimeout = orgTimeout;
                                throw new OpFaidedException(Reader_ErrCode.LAST_CMD_COMUNICATION);
                            }

                        }
                        catch (OpFaidedException oe)
                        {
                            pvtM5e.m5e.ClearRecvBuffer();
                            if (oe.errcode == Reader_ErrCode.need_reset_module_err)
                            {
                                continue;
                            }
                            pvtM5e.m5e.readTimeout = orgTimeout;
                            throw oe;
                        }
                        catch (System.TimeoutException)
                        {
                            pvtM5e.m5e.ClearRecvBuffer();
                        }

                    }
                    pvtM5e.m5e.readTimeout = orgTimeout;
                }
                throw e;
            }
            return ret;
        }
#endregion
        /// <summary>
        /// Byte 9 of the extended version reply selects the path. The listed values use the
        /// flash-write command protocol; any other value uses the bootloader path with a checked
        /// image header.
        /// </summary>
        public override void FirmwareLoad(string filename, Reader.FirmwareUpdate uiupdate)
        {
            byte[] tmpversionbytes = null;

            bool isarm7 = false;
            // Fails before any flash command if the version query throws.
            tmpversionbytes = this.pvtM5e.getVersion_2();

            switch (tmpversionbytes[9])
            {
                case 0x00:
                    break;
                case 0x02:
                    break;
                case 0x01:
                    break;
                case 0x18:
                    break;
                case 0x19:
                    break;
                case 0x20:
                    break;
                case 0xa0:
                    isarm7 = true;
                    break;
                case 0xa2:
                    isarm7 = true;
                    break;
                case 0xa1:
                    isarm7 = true;
                    break;
                case 0xa3:
                    isarm7 = true;
                    break;
                case 0xa4:
                    isarm7 = true;
                    break;
                case 0xa5:
                    isarm7 = true;
                    break;
                case 0xa6:
                    isarm7 = true;
                    break;
                case 0xa7:
                    isarm7 = true;
                    break;
                case 0xa9:
                    isarm7 = true;
                    break;
                case 0xa8:
                    isarm7 = true;
                    break;
                case 0xaa:
                    isarm7 = true;
                    break;
                case 0xab:
                    isarm7 = true;
                    break;
                case 0x31:
                    isarm7 = true;
                    break;
                case 0x32:
                    isarm7 = true;
                    break;
                case 0x33:
                    isarm7 = true;
                    break;
                case 0x34:
                    isarm7 = true;
                    break;
                case 0xff:
                    isarm7 = true;
                    break;
                case 0xb1:
                    isarm7 = true;
                    break;
            }

            if (isarm7)
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(filename);

                int f = (int)fi.Length;
                int fsz = f;

                // The flash start address depends on the reader type; types not listed keep
                // 0x10a000. The write address advances from it, and the final check covers the
                // image from it.
                uint logicaddr = 0x10a000;

                uint sectoraddr = logicaddr;
                if (this.Type_ == ReaderType.UpFw_SLR1100 ||
                 this.Type_ == ReaderType.UpFw_SLR1200 ||
                 this.Type_ == ReaderType.UpFw_SLR5900 ||
                 this.Type_ == ReaderType.UpFw_SLR5800 ||
                 this.Type_ == ReaderType.UpFw_SLR6000 ||
                 this.Type_ == ReaderType.UpFw_SLR6100)
                {
                    logicaddr = 0x104000;
                    sectoraddr = logicaddr;
                }
                else if (this.Type_ == ReaderType.UpFw_SLR3200 ||
                         this.Type_ == ReaderType.UpFw_SLR3000 ||
                        this.Type_ == ReaderType.UpFw_SLR3100 ||
                        this.Type_ == ReaderType.UpFw_SLR5100 ||
                        this.Type_ == ReaderType.UpFw_SLR5200 ||
                        this.Type_ == ReaderType.UpFw_SLR5300)
                {
                    logicaddr = 0x8003000;
                    sectoraddr = logicaddr;
                }
                else if (this.Type_ == ReaderType.UpFw_E710)
                {
                    logicaddr = 0x8008000;
                    sectoraddr = logicaddr;
                }
                else if(this.Type_ == ReaderType.UpFw_SFM2100)
                {
                    logicaddr = 0x104000;
                    sectoraddr = logicaddr;
                }

                // The whole file is streamed in order; nothing is skipped as a header on this
                // path.
                using BinaryReader imageReader = new BinaryReader(new StreamReader(filename).BaseStream);

                M5eReader.R2000Command.R2000DataCmdReturn retdata = new M5eReader.R2000Command.R2000DataCmdReturn();

                // ReadyWriteFlash is sent once. After a ModuleException it is retried after 1 s,
                // and a nonzero status then aborts with WFLASH_ERROR.
                try
                {
                    retdata.GetData(Build_ToOp_Cmds(M5eReader.R2000Command.R2000CmdCode.ReadyWriteFlash));
                    System.Threading.Thread.Sleep(500);
                }
                catch (ModuleException)
                {
                    System.Threading.Thread.Sleep(1000);
                    retdata.GetData(Build_ToOp_Cmds(M5eReader.R2000Command.R2000CmdCode.ReadyWriteFlash));
                    if((int)retdata.Status != 0x00)
                        throw new HardwareAlertException(Reader_ErrCode.WFLASH_ERROR);
                }

                try
                {
                    // Sends the file in 128-byte chunks at consecutive addresses, and only the
                    // chunk that ends the file carries write flag 0xff. A 300-byte file goes out
                    // as 128 bytes (flag 0x00) at the start address, 128 (0x00) at +128, and 44
                    // (0xff) at +256.
                    while (fsz > 0)
                    {
                        byte[] senddata = null;
                        int writeflag;
                        int writelen;
                        if (fsz >= 128)
                        {
                            senddata = imageReader.ReadBytes(128);
                            writelen = 128;
                            writeflag = 0x00;
                            if (fsz == 128)
                                writeflag = 0xff;
                        }
                        else
                        {
                            // A final short chunk must be a multiple of 4 bytes, because the write
                            // command counts 4-byte words.
                            senddata = imageReader.ReadBytes(fsz);
                            if (senddata.Length % 4 != 0)
                                throw new Exception("�����ļ����ȴ���");
                            writelen = fsz;
                            writeflag = 0xff;
                        }
                        if (senddata == null)
                            throw new Exception("��ȡ�����ļ�ʧ�ܣ���ȡ�������ļ�����");
                        M5eReader.R2000Command.R2000WriteFlashSendData wfsend = new M5eReader.R2000Command.R2000WriteFlashSendData(writeflag, sectoraddr, senddata);

                        retdata.GetData(Build_ToOp_Cmds(M5eReader.R2000Command.R2000CmdCode.WriteFlash, wfsend.To_CmdData()));
                        fsz -= writelen;

                        sectoraddr += (uint)writelen;

                        // Progress is the share of the file written so far: 256 of 300 bytes gives
                        // about 0.85.
                        if (uiupdate != null)
                            uiupdate((float)(sectoraddr - logicaddr) / fi.Length);
                    }
                }
                catch (Exception fse)
                {
                    throw new Exception(fse.Message);
                }
                // The file is reopened and read whole, because the check command needs a checksum
                // over the entire image.
                using BinaryReader checkReader = new BinaryReader(new StreamReader(filename).BaseStream);
                byte[] senddt = new byte[f];
                int retl = checkReader.Read(senddt, 0, f);
                if (retl != f)
                {
                    retl += checkReader.Read(senddt, retl, f - retl);
                    if(retl != f)
                        throw new Exception("��ȡ�����ļ�ʧ��");
                }

                M5eReader.R2000Command.R2000CheckFlashSendData checkflash = new M5eReader.R2000Command.R2000CheckFlashSendData(logicaddr, senddt);
                retdata.GetData(Build_ToOp_Cmds(M5eReader.R2000Command.R2000CmdCode.CheckFlash, checkflash.To_CmdData()));

                // CarrytoProgram is tried up to five times, with a 300 ms pause and a cleared
                // receive buffer after each failed or timed-out attempt. The loop ends at the
                // first success.
                int i = 0;
                while (i<5)
                {
                    i++;
                    try
                    {
                        retdata.GetData(Build_ToOp_Cmds(M5eReader.R2000Command.R2000CmdCode.CarrytoProgram));
                    }
                    catch (OpFaidedException)
                    {
                        Thread.Sleep(300);
                        pvtM5e.m5e.ClearRecvBuffer();
                        continue;
                    }
                    catch (System.TimeoutException)
                    {
                        Thread.Sleep(300);
                        pvtM5e.m5e.ClearRecvBuffer();
                        continue;
                    }
                    return;
                }
                if (i >= 5)
                {
                    throw new Exception("����ʧ��");
                }
            }
            else
            {
                // Bootloader path. The image header holds two fixed 32-bit words that must match,
                // a major version that must be 2, and the payload size; ByteIO.ReadU32 decides the
                // byte order.
                using System.IO.BinaryReader imageReader = new System.IO.BinaryReader(new System.IO.StreamReader(filename).BaseStream);

                uint hwVersion = ByteIO.ReadU32(imageReader);
                uint magic = ByteIO.ReadU32(imageReader);

                if ((hwVersion != 0x544D2D53) || (magic != 0x5061696B))
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                uint majorVersion = ByteIO.ReadU32(imageReader);
                uint size = ByteIO.ReadU32(imageReader);

                uint total = size;
                if (majorVersion != 2)
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);

                // An error from startBootloader is ignored, and a 200 ms pause follows before the
                // erase.
                try
                {
                    pvtM5e.startBootloader();
                }
                catch (Exception)
                {
                }

                Thread.Sleep(200);

                pvtM5e.EraseFlash(2, 0x08959121);

                uint addr = 0;
                // Writes sectors of up to 240 bytes at increasing addresses until the header size
                // is used up. A file that ends early throws.
                while (size != 0)
                {
                    byte[] tempdata;
                    tempdata = imageReader.ReadBytes(240);
                    if (tempdata.Length == 0)
                        throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);

                    pvtM5e.WriteFlashSector(2, addr, tempdata, 0x02254410);

                    // Progress is 1 - remaining / total, taken before each write, so with 480 of
                    // 960 bytes left it reports 0.5.
                    if (uiupdate != null)
                        uiupdate(1f - (float)size / (float)total);

                    addr += (uint)tempdata.Length;
                    size -= (uint)tempdata.Length;
                }

                // Re-reads the version, so the cached version settings describe the new firmware.
                ProbeHardware();
            }
        }

        /// <summary>
        /// The user data area is flash area 3, which SaveConfigOnReader also writes on serial
        /// boards. Each flash call here passes its own fixed constant.
        /// </summary>
        internal override void EraseDataOnReader_()
        {
            pvtM5e.startBootloader();
            pvtM5e.EraseFlash(3, 0x79138766);
        }

        /// <summary>
        /// Writes area 3 at the given address. Unlike the erase and read methods beside it, it does
        /// not start the bootloader itself.
        /// </summary>
        internal override void SaveDataToReader_(int address, byte[] data)
        {
            pvtM5e.WriteFlashSector(3, (UInt32)address, data, 0x76346700);
        }

        internal override byte[] ReadDataOnReader_(int address, byte readlen)
        {
            pvtM5e.startBootloader();
            return pvtM5e.ReadFlashSector(3, (UInt32)address, readlen);
        }

        /// <summary>
        /// pin is 1-based into the input array, and a nonzero byte means the input is high.
        /// </summary>
        internal override bool GPIGet__(int pin)
        {
            byte[] stateall = pvtM5e.getUserGPIOInputs();
            return (0 < stateall[pin - 1]);
        }

        /// <summary>
        /// Polls pins 1 to 4 and stops at the first failure, returning the states gathered so far.
        /// If the module returns only two input bytes, pin 3 throws and two states come back.
        /// </summary>
        internal override GPIState[] GPIGet__()
        {
            List<GPIState> retGpis = new List<GPIState>();

            try
            {
                for (int i = 0; i < 4; i++)
                {
                    GPIState xgs = new GPIState();
                    bool on = GPIGet__(i + 1);
                    xgs.GpiId = i + 1;
                    xgs.State = on;
                    retGpis.Add(xgs);
                }
            }
            catch (Exception)
            {
                return retGpis.ToArray();
            }

            return retGpis.ToArray();
        }

        internal override void GPOSet__(int pin, bool state)
        {
            byte p = (byte)pin;
            byte s = (byte)(state ? 1 : 0);
            pvtM5e.setUserGPIO(p, s);
        }

        /// <summary>
        /// Every case first routes the tag-operation antenna, then requires para to be the
        /// parameter class that matches type; otherwise it throws Invalid_func_param. The filter
        /// picks the target tag for the commands that accept one.
        /// </summary>
        internal override LanmeBex.CustomCmd.CustomResult CustomCmd__(TagFilter filter, LanmeBex.CustomCmd.CustomCmdType type, LanmeBex.CustomCmd.CustomPara para)
        {
            PrepForTagop();

            switch (type)
            {
                case LanmeBex.CustomCmd.CustomCmdType.NXP_ChangeEAS:
                    LanmeBex.CustomCmd.NXP_ChangeEASPara changeEasPara = para as LanmeBex.CustomCmd.NXP_ChangeEASPara;
                    if (changeEasPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    pvtM5e.NXPChangeEAS((UInt16)ParamGet__("OpTimeout"), changeEasPara.IsSet, changeEasPara.Password, filter);
                    return null;
                case LanmeBex.CustomCmd.CustomCmdType.NXP_EASAlarm:
                    LanmeBex.CustomCmd.NXP_EASAlarmPara easAlarmPara = para as LanmeBex.CustomCmd.NXP_EASAlarmPara;
                    if (easAlarmPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    byte[] msg = pvtM5e.NXPEASAlarmEx((UInt16)ParamGet__("OpTimeout"), easAlarmPara.DR, easAlarmPara.MC, easAlarmPara.TrExt);
                    return new LanmeBex.CustomCmd.NXP_EASAlarmResult(msg);
                case LanmeBex.CustomCmd.CustomCmdType.NXP_SetReadProtect:
                    LanmeBex.CustomCmd.NXP_SetReadProtectPara setProtectPara = para as LanmeBex.CustomCmd.NXP_SetReadProtectPara;
                    if (setProtectPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    pvtM5e.NXPSetReadProtect((UInt16)ParamGet__("OpTimeout"), setProtectPara.AccessPwd, filter);
                    return null;
                case LanmeBex.CustomCmd.CustomCmdType.NXP_ResetReadProtect:
                    LanmeBex.CustomCmd.NXP_ResetReadProtectPara resetProtectPara = para as LanmeBex.CustomCmd.NXP_ResetReadProtectPara;
                    if (resetProtectPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    pvtM5e.NXPResetReadProtect((UInt16)ParamGet__("OpTimeout"), resetProtectPara.AccessPwd, filter);
                    return null;
                case LanmeBex.CustomCmd.CustomCmdType.ALIEN_Higgs3_BlockReadLock:
                    LanmeBex.CustomCmd.ALIEN_Higgs3_BlockReadLockPara readLockPara = para as LanmeBex.CustomCmd.ALIEN_Higgs3_BlockReadLockPara;
                    if (readLockPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    pvtM5e.ALIEN_Higgs3_BlockReadLock((UInt16)ParamGet__("OpTimeout"), readLockPara.BlkBitMap, readLockPara.AccessPwd, filter);
                    return null;
                case LanmeBex.CustomCmd.CustomCmdType.ALIEN_Higgs3_BlockPermaLock:
                    LanmeBex.CustomCmd.ALIEN_Higgs3_BlockPermaLockPara permaLockPara = para as LanmeBex.CustomCmd.ALIEN_Higgs3_BlockPermaLockPara;
                    if (permaLockPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    UInt16 retu = pvtM5e.ALIEN_Higgs3_BlockPermaLock((UInt16)ParamGet__("OpTimeout"), permaLockPara.BlkBitMap, permaLockPara.AccessPwd, permaLockPara.Type);
                    return new LanmeBex.CustomCmd.ALIEN_Higgs3_BlockPermaLockResult(retu);

                // The command byte gets 0x80 for a write and 0x40 for a permanent change. The
                // control word gets 0x4000 for public memory and 0x8000 for near range.
                case LanmeBex.CustomCmd.CustomCmdType.IMPINJ_M4_Qt:
                    LanmeBex.CustomCmd.IMPINJ_M4_QtPara impinj = para as LanmeBex.CustomCmd.IMPINJ_M4_QtPara;
                    if (impinj == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    byte cmdtype = 0;
                    if (impinj.cmdtype_ == LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Cmd_Type.IMPINJ_Qt_Cmd_Write)
                        cmdtype |= 0x80;
                    if (impinj.persisttype_ == LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Persist_Type.IMPINJ_Qt_Persist_Perm)
                        cmdtype |= 0x40;

                    UInt16 qth = 0;
                    if (impinj.memtype_ == LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Public)
                        qth |= 0x4000;
                    if (impinj.rangetype_ == LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField)
                        qth |= 0x8000;
                    UInt16 retqt = pvtM5e.IMPINJ_M4_QtCmd((UInt16)ParamGet__("OpTimeout"), impinj.pwd_, cmdtype, qth, filter);

                    LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type memType = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Public;

                    // The reply is decoded with the same bits: bit 14 clear means private, and bit
                    // 15 clear means far field. A reply of 0x4000 reads as public memory and far
                    // field.
                    if (((retqt >> 14) & 0x01) == 0)
                        memType = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Private;

                    LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type qtr = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField;

                    if (((retqt >> 15) & 0x01) == 0)
                        qtr = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_FarField;


                    return new LanmeBex.CustomCmd.IMPINJ_M4_QtResult(memType, qtr);

                default: throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
            }
        }
        
        /// <summary>
        /// The same commands without a tag filter. There is no IMPINJ case, and the EAS alarm uses
        /// NXPEASAlarm instead of NXPEASAlarmEx.
        /// </summary>
        internal override LanmeBex.CustomCmd.CustomResult CustomCmd__(LanmeBex.CustomCmd.CustomCmdType type, LanmeBex.CustomCmd.CustomPara para)
        {
            PrepForTagop();

            switch (type)
            {
                case LanmeBex.CustomCmd.CustomCmdType.NXP_ChangeEAS:
                    LanmeBex.CustomCmd.NXP_ChangeEASPara changeEasPara = para as LanmeBex.CustomCmd.NXP_ChangeEASPara;
                    if (changeEasPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    pvtM5e.NXPChangeEAS((UInt16)ParamGet__("OpTimeout"), changeEasPara.IsSet, changeEasPara.Password);
                    return null;
                case LanmeBex.CustomCmd.CustomCmdType.NXP_EASAlarm:
                    LanmeBex.CustomCmd.NXP_EASAlarmPara easAlarmPara = para as LanmeBex.CustomCmd.NXP_EASAlarmPara;
                    if (easAlarmPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    byte[] msg = pvtM5e.NXPEASAlarm((UInt16)ParamGet__("OpTimeout"), easAlarmPara.DR, easAlarmPara.MC, easAlarmPara.TrExt);
                    return new LanmeBex.CustomCmd.NXP_EASAlarmResult(msg);
                case LanmeBex.CustomCmd.CustomCmdType.NXP_SetReadProtect:
                    LanmeBex.CustomCmd.NXP_SetReadProtectPara setProtectPara = para as LanmeBex.CustomCmd.NXP_SetReadProtectPara;
                    if (setProtectPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    pvtM5e.NXPSetReadProtect((UInt16)ParamGet__("OpTimeout"), setProtectPara.AccessPwd);
                    return null;
                case LanmeBex.CustomCmd.CustomCmdType.NXP_ResetReadProtect:
                    LanmeBex.CustomCmd.NXP_ResetReadProtectPara resetProtectPara = para as LanmeBex.CustomCmd.NXP_ResetReadProtectPara;
                    if (resetProtectPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    pvtM5e.NXPResetReadProtect((UInt16)ParamGet__("OpTimeout"), resetProtectPara.AccessPwd);
                    return null;
                case LanmeBex.CustomCmd.CustomCmdType.ALIEN_Higgs3_BlockReadLock:
                    LanmeBex.CustomCmd.ALIEN_Higgs3_BlockReadLockPara readLockPara = para as LanmeBex.CustomCmd.ALIEN_Higgs3_BlockReadLockPara;
                    if (readLockPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    pvtM5e.ALIEN_Higgs3_BlockReadLock((UInt16)ParamGet__("OpTimeout"), readLockPara.BlkBitMap, readLockPara.AccessPwd);
                    return null;
                case LanmeBex.CustomCmd.CustomCmdType.ALIEN_Higgs3_BlockPermaLock:
                    LanmeBex.CustomCmd.ALIEN_Higgs3_BlockPermaLockPara permaLockPara = para as LanmeBex.CustomCmd.ALIEN_Higgs3_BlockPermaLockPara;
                    if (permaLockPara == null)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    UInt16 retu = pvtM5e.ALIEN_Higgs3_BlockPermaLock((UInt16)ParamGet__("OpTimeout"), permaLockPara.BlkBitMap, permaLockPara.AccessPwd, permaLockPara.Type);
                    return new LanmeBex.CustomCmd.ALIEN_Higgs3_BlockPermaLockResult(retu);
                default: throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
            }
        }

        /// <summary>
        /// Reads 2 * wordCount bytes from byte address 2 * wordAddress and packs each pair high
        /// byte first, so {0x12,0x34} becomes 0x1234.
        /// </summary>
        protected internal UInt16[] ReadTagMemWordsGivenReadTagMemBytes(
            TagFilter target, LanmeBex.Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            byte[] data = ReadTagMemBytes_(target, bank, wordAddress * 2, wordCount * 2);
            UInt16[] result = new UInt16[wordCount];
            for (int i = 0; i < wordCount; i++)
            {
                result[i] = data[(2 * i)];
                result[i] <<= 8;
                result[i] |= data[(2 * i + 1)];
            }
            return result;
        }

        internal override void KillTag__(TagFilter target, UInt32 password)
        {
            PrepForTagop();
            pvtM5e.KillTag((UInt16)ParamGet__("OpTimeout"), password, target);
        }

        /// <summary>
        /// Only Gen2 lock actions are accepted; the lock uses the AccessPassword setting.
        /// </summary>
        internal override void LockTag__(TagFilter target, TagLockAction action)
        {
            PrepForTagop();
            if (action is LanmeBex.Gen2.Gen2LockAction)
            {
                pvtM5e.LockTag((UInt16)ParamGet__("OpTimeout"), GetAccessPassword(),
                    (LanmeBex.Gen2.Gen2LockAction)action, target);
            }
            else
            {
                throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }

        /// <summary>
        /// ISO 18000-6B memory access is refused here; ReadTagMemBytes__ below does the same.
        /// </summary>
        internal override void WriteTagMemBytes__(TagFilter target, LanmeBex.ISO180006b.MemBank bank, int address, byte[] data)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Converts to words: the byte address is divided by 2, and the word count comes from
        /// ByteConv.WordsPerBytes. Extra reply bytes beyond byteCount are dropped.
        /// </summary>
        private byte[] ReadTagMemBytes_(TagFilter target,
           LanmeBex.Gen2.MemBank bank, int byteAddress, int byteCount)
        {
            PrepForTagop();
            UInt16 optimeout = (UInt16)ParamGet__("OpTimeout");
            uint wordAddress = (uint)(byteAddress / 2);
            byte wordCount =
                (byte)ByteConv.WordsPerBytes(byteCount);
            byte[] data = null;

            uint accessPassword = (UInt32)ParamGet__("AccessPassword");
            data = pvtM5e.readTagData(optimeout, (byte)bank, wordAddress, wordCount,
                accessPassword, target);

            // A reply shorter than byteCount makes Array.Copy throw.
            if (data.Length == byteCount)
                return data;
            else
            {
                byte[] relData = new byte[byteCount];
                System.Array.Copy(data, relData, byteCount);
                return relData;
            }
        }

        /// <summary>
        /// Splits the read into requests of at most 60 words. 130 words are read as 60 at
        /// wordAddress, 60 at +60 and 10 at +120.
        /// </summary>
        internal override ushort[] ReadTagMemWords__(TagFilter target, LanmeBex.Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            // A zero count is passed through as one request.
            if (wordCount == 0)
                return ReadTagMemWords_(target, bank, wordAddress, wordCount);

            int aWordCountEach = 60;

            int i;
            ushort[] res = new ushort[wordCount];
            for (i = 0; i < wordCount / aWordCountEach; i++)
            {
                ushort[] part = ReadTagMemWords_(target, bank, wordAddress + i * aWordCountEach, aWordCountEach);
                Array.Copy(part, 0, res, i * aWordCountEach, aWordCountEach);
            }

            int iremains = wordCount % aWordCountEach;
            if (iremains != 0)
            {
                ushort[] tailWords = ReadTagMemWords_(target, bank, wordAddress + i * aWordCountEach, iremains);
                Array.Copy(tailWords, 0, res, i * aWordCountEach, iremains);
            }
            return res;
        }

        private ushort[] ReadTagMemWords_(TagFilter target,
            LanmeBex.Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            return ReadTagMemWordsGivenReadTagMemBytes(target, bank, wordAddress, wordCount);
        }


        /// <summary>
        /// The whole operation time is alltime, and the reply is awaited for alltime + 1000. A
        /// nonzero status throws OPFAILED with the status in hex.
        /// </summary>
        internal override R2000_calibration.Tagtemperture_DATA ReadTagTemperture__(TagFilter target,
            LanmeBex.Gen2.MemBank bank, int wordAddress, int wordCount,
            int alltime, int timeselwait, int timereadwait, ushort metaflag)
        {
            PrepForTagop();

           UInt16  optimeout = (ushort)alltime;

            UInt32 accessPassword = (UInt32)ParamGet__("AccessPassword");


            

            R2000_calibration R2 = new R2000_calibration();
            R2000_calibration.Tagtemperture_DATA send = new R2000_calibration.Tagtemperture_DATA(alltime, timeselwait, timereadwait,
            target, bank, wordAddress, wordCount, accessPassword, metaflag);
            byte[] sendbytes = R2.GetSendCmd(R2000_calibration.R2000cmd.Tagtemperture, send.ToByteData());
            
            byte[] retbytes = SendandRev(sendbytes, alltime + 1000);
            UInt16 statuu = 0;
            byte[] rawR2000 = R2.GetRevdData(retbytes, ref statuu);
            
            
                if (statuu == 0)
                {
                    R2000_calibration.Tagtemperture_DATA recv = new R2000_calibration.Tagtemperture_DATA(rawR2000, wordCount, this.hwdtls_.module);
                    return recv;
                }
                else
                {
                    throw new OpFaidedException(Reader_ErrCode.OPFAILED, statuu.ToString("X4"));
                }
        }

        internal override R2000_calibration.TagLED_DATA ReadTagLED__(TagFilter target, int timeout, ushort metaflag)
        {
            PrepForTagop();
            UInt32 accessPassword = (UInt32)ParamGet__("AccessPassword");
            // Bit 15 of metaflag changes how timeout is read when working out the wait.
            bool isaserved = (((metaflag & (0x01 << 15)) == 0x00) ? false : true);

            R2000_calibration R2 = new R2000_calibration();
            R2000_calibration.TagLED_DATA send = new R2000_calibration.TagLED_DATA(timeout, target, accessPassword, metaflag, m_IsMultiSelectors);
            byte[] sendbytes = R2.GetSendCmd(R2000_calibration.R2000cmd.Tagled, send.ToByteData());
            byte[] retbytes = null;

            // With that bit set, the two bytes of timeout are each counted in hundreds and summed:
            // 0x0203 waits 200 + 300 + 1000 = 1500. Otherwise the wait is timeout + 1000.
            if (isaserved)
                retbytes = SendandRev(sendbytes, ((timeout & 0xFF00) >> 8) * 100 + (timeout & 0x00FF) * 100 + 1000);
            else
                retbytes = SendandRev(sendbytes, timeout + 1000);

            UInt16 statuu = 0;
            byte[] rawR2000 = R2.GetRevdData(retbytes, ref statuu);

            if (statuu == 0)
            {
                R2000_calibration.TagLED_DATA recv = new R2000_calibration.TagLED_DATA(rawR2000, this.hwdtls_.module);
                return recv;
            }
            else
            {
                throw new OpFaidedException(Reader_ErrCode.OPFAILED, statuu.ToString("X4"));
            }
        }

        /// <summary>
        /// Writes the EPC with the AccessPassword and OpTimeout settings, after routing the
        /// tag-operation antenna.
        /// </summary>
        internal override void WriteTag__(TagFilter target, TagData id)
        {
            PrepForTagop();
            pvtM5e.writeTagEPC((UInt16)ParamGet__("OpTimeout"), id.EPCBytes,
                (UInt32)ParamGet__("AccessPassword"), target);
        }

        /// <summary>
        /// Returns the module's reply bytes for the given block range.
        /// </summary>
        internal override byte[] Gen2OpBlockPermaLock_(TagFilter target, int startblk, int blkrange, byte[] mask)
        {
            PrepForTagop();
            return pvtM5e.BlockPermaLock(target, startblk, blkrange, mask,
                (UInt32)ParamGet__("AccessPassword"), (UInt16)ParamGet__("OpTimeout"));
        }

        internal override byte[] ReadTagMemBytes__(TagFilter target, LanmeBex.ISO180006b.MemBank bank, int byteAddress, int byteCount)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
        
        private void WriteTagMemBytes_(TagFilter target, LanmeBex.Gen2.MemBank bank, int address, byte[] data)
        {
            PrepForTagop();
            UInt16 optimeout = (UInt16)ParamGet__("OpTimeout");
            pvtM5e.writeTagData(optimeout, (byte)bank, (uint)address, data, (UInt32)ParamGet__("AccessPassword"), target);
        }

        /// <summary>
        /// Writes in chunks of 32 words at consecutive word addresses. 70 words go as 32 at
        /// address, 32 at +32 and 6 at +64.
        /// </summary>
        internal override void WriteTagMemWords__(TagFilter target, LanmeBex.Gen2.MemBank bank, int address, ushort[] data)
        {
            LanmeBex.Gen2.WriteMode wmode = (LanmeBex.Gen2.WriteMode)ParamGet__("Gen2WriteMode");

            if (wmode == LanmeBex.Gen2.WriteMode.BLOCK_FALLBACK)
                throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);

            int IWORDCOUNT_EACH = 32;
            int i;

            ushort[] wordEach = new ushort[IWORDCOUNT_EACH];

            // The password and timeout from the settings are used only in BLOCK_ONLY mode, for
            // BlockWrite. WORD_ONLY chunks go through WriteTagMemWords_, which reads the settings
            // itself.
            UInt32 pwd = 0;
            UInt16 time = 1000;
            if (wmode == LanmeBex.Gen2.WriteMode.BLOCK_ONLY)
            {
                PrepForTagop();
                pwd = (UInt32)ParamGet__("AccessPassword");
                time = (UInt16)ParamGet__("OpTimeout");
            }
            
            for (i = 0; i < data.Length / IWORDCOUNT_EACH; i++)
            {
                Array.Copy(data, i * IWORDCOUNT_EACH, wordEach, 0, IWORDCOUNT_EACH);

                if (wmode == LanmeBex.Gen2.WriteMode.WORD_ONLY)
                    WriteTagMemWords_(target, bank, address + i * IWORDCOUNT_EACH, wordEach);
                else if (wmode == LanmeBex.Gen2.WriteMode.BLOCK_ONLY)
                    pvtM5e.BlockWrite(target, bank, address + i * IWORDCOUNT_EACH, wordEach, pwd, time);
            }

            int remain = data.Length % IWORDCOUNT_EACH;

            if (remain != 0)
            {
                wordEach = new ushort[remain];
                Array.Copy(data, i * IWORDCOUNT_EACH, wordEach, 0, remain);

                if (wmode == LanmeBex.Gen2.WriteMode.WORD_ONLY)
                    WriteTagMemWords_(target, bank, address + i * IWORDCOUNT_EACH, wordEach);
                else if (wmode == LanmeBex.Gen2.WriteMode.BLOCK_ONLY)
                    pvtM5e.BlockWrite(target, bank, address + i * IWORDCOUNT_EACH, wordEach, pwd, time);
            }

        }
        /// <summary>
        /// Packs each word high byte first. The address stays a word address and goes to
        /// writeTagData unchanged.
        /// </summary>
        private void WriteTagMemWords_(TagFilter target, 
            LanmeBex.Gen2.MemBank bank, int address, ushort[] data)
        {
            byte[] tempdata = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                tempdata[(2 * i)] = (byte)((data[i] >> 8) & 0xFF);
                tempdata[(2 * i + 1)] = (byte)(data[i] & 0xFF);
            }
            WriteTagMemBytes_(target, bank, address, tempdata);
        }

        /// <summary>
        /// Passes the bank as an int and uses the AccessPassword and OpTimeout settings.
        /// </summary>
        internal override void BlockErase_(TagFilter target, int bank, int wordaddr, int wordcnt)
        {
            PrepForTagop();
            pvtM5e.BlockErase_(target, bank, wordaddr, wordcnt, (UInt32)ParamGet__("AccessPassword"), (ushort)ParamGet__("OpTimeout"));
        }
        
        /// <summary>
        /// Drops the first character of a URI path, so "/COM3" becomes "COM3".
        /// </summary>
        protected static string UriPathToCom(string uriPath)
        {
            return uriPath.Substring(1);
        }

        /// <summary>
        /// UCODE maps to ISO180006B_UCODE only in this direction; the reverse overload has no UCODE
        /// case and throws for it.
        /// </summary>
        protected static TagProtocol TranslateProtocol(ModuleLibrary.TagProtocol intProt)
        {
            switch (intProt)
            {
                case ModuleLibrary.TagProtocol.NONE:
                    return TagProtocol.NONE;
                case ModuleLibrary.TagProtocol.GEN2:
                    return TagProtocol.GEN2;
                case ModuleLibrary.TagProtocol.ISO18000_6B:
                    return TagProtocol.ISO180006B;
                case ModuleLibrary.TagProtocol.UCODE:
                    return TagProtocol.ISO180006B_UCODE;
                default:
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }

        protected static ModuleLibrary.TagProtocol TranslateProtocol(TagProtocol intProt)
        {
            switch (intProt)
            {
                case TagProtocol.NONE:
                    return ModuleLibrary.TagProtocol.NONE;
                case TagProtocol.GEN2:
                    return ModuleLibrary.TagProtocol.GEN2;
                case TagProtocol.ISO180006B:
                    return ModuleLibrary.TagProtocol.ISO18000_6B;
                default:
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }

#region saveconfig

        /// <summary>
        /// Saves configuration bytes to the reader's flash, with one protocol for serial boards and
        /// another for every other board.
        /// </summary>
        internal void SaveConfigOnReader(int address, byte[] data)
        {
            // Serial boards accept only the M5E variants. The bootloader is started, area 3 is
            // erased, and the data is written in 200-byte pieces at address, address + 200, and so
            // on: 450 bytes go as 200, 200 and 50.
            if(this.hwdtls_.board == Reader.MaindBoard_Type.MAINBOARD_SERIAL)
            {
                if (hwdtls_.module != Module_Type.MODOULE_M5E &&
                        hwdtls_.module != Module_Type.MODOULE_M5E_C &&
                        hwdtls_.module != Module_Type.MODOULE_M5E_PRC)
                    throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                pvtM5e.startBootloader();
                pvtM5e.EraseFlash(3, 0x79138766);
                List<byte> sendbytes = new List<byte>();
                int written = 0;
                int chunkLen;
                int dlen = data.Length;
                do
                {
                    sendbytes.Clear();

                    chunkLen = dlen > 200 ? 200 : dlen;

                    for (int i = written; i < written + chunkLen; i++)
                    {
                        sendbytes.Add(data[i]);
                    }
                    written += chunkLen;
                    dlen = dlen - chunkLen;

                    pvtM5e.WriteFlashSector(3, (UInt32)address, sendbytes.ToArray(), 0x76346700);
                    address += 200;

                } while (dlen > 0);

            }
            else
            {
                // Other boards write whole 200-byte banks. Up to 200 bytes go to one bank: the
                // given address if it names a known bank, otherwise EM_Usr_0. Longer data fills
                // EM_Usr_0 onward, up to four banks for 800 bytes. More than 800 bytes selects no
                // bank, and nothing is written.
                List<byte> flashbank = new List<byte>();

                if (data.Length <= 200)
                {
                    Reader.FlashBank address1 = (Reader.FlashBank)address;
                    switch (address1)
                    {
                        case Reader.FlashBank.publicNV:
                        case Reader.FlashBank.EM_Usr_0:
                        case Reader.FlashBank.EM_Usr_1:
                        case Reader.FlashBank.EM_Usr_2:
                        case Reader.FlashBank.EM_Usr_3:
                            flashbank.Add((byte)address);
                            break;
                        default:
                            flashbank.Add((byte)Reader.FlashBank.EM_Usr_0);
                            break;
                    }
                    
                }
                else if (data.Length <= 400 && data.Length > 200)
                {
                    flashbank.Add((byte)Reader.FlashBank.EM_Usr_0);
                    flashbank.Add((byte)Reader.FlashBank.EM_Usr_1);
                }
                else if (data.Length <= 600 && data.Length > 400)
                {
                    flashbank.Add((byte)Reader.FlashBank.EM_Usr_0);
                    flashbank.Add((byte)Reader.FlashBank.EM_Usr_1);
                    flashbank.Add((byte)Reader.FlashBank.EM_Usr_2);
                }
                else if (data.Length <= 800 && data.Length > 600)
                {
                    flashbank.Add((byte)Reader.FlashBank.EM_Usr_0);
                    flashbank.Add((byte)Reader.FlashBank.EM_Usr_1);
                    flashbank.Add((byte)Reader.FlashBank.EM_Usr_2);
                    flashbank.Add((byte)Reader.FlashBank.EM_Usr_3);
                }
                int retcnt = 0;
                while (flashbank.Count > 0)
                {
                    List<byte> writecmd = new List<byte>();
                    writecmd.AddRange(writeFlash);
                    writecmd.Add(flashbank[0]);
                    // Every frame carries exactly 200 data bytes, and the last one is padded with
                    // zeros.
                    if (flashbank.Count == 1)
                    {
                        for (int i = 0; i < 200; i++)
                        {
                            if (i < (data.Length - retcnt))
                                writecmd.Add(data[retcnt + i]);
                            else
                                writecmd.Add(0x00);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < 200; i++)
                        {
                            writecmd.Add(data[retcnt + i]);
                        }
                        retcnt = retcnt + 200;
                    }

                    pvtM5e.m5e.Write(writecmd.ToArray(), 0, writecmd.ToArray().Length);
                    flashbank.RemoveAt(0);
                    byte[] returnbytes = new byte[11];

                    // Each reply is 11 bytes, and bytes 8 and 9 must both be zero.
                    ByteStream.ReadAll(pvtM5e.m5e, returnbytes, 0, 11);
                    if (returnbytes[8] + returnbytes[9] != 0)
                        throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
                }
            }
        }

        /// <summary>
        /// Reads back what SaveConfigOnReader stored. At address 0 the first block starts with a
        /// header whose first two bytes give the total length. A length over 2048 or a wrong marker
        /// byte returns an empty array. The header bytes stay at the front of the result, because
        /// copying starts at block 0.
        /// </summary>
        internal byte[] ReadSaveConfigOnReader(int address, byte readlen)
        {
            // Serial boards other than the M5E variants get an empty array.
            if (this.hwdtls_.board == Reader.MaindBoard_Type.MAINBOARD_SERIAL)
            {
                if (hwdtls_.module != Module_Type.MODOULE_M5E &&
                        hwdtls_.module != Module_Type.MODOULE_M5E_C &&
                        hwdtls_.module != Module_Type.MODOULE_M5E_PRC)
                    return new byte[0];
                pvtM5e.startBootloader();
                byte[] retbytes = null;
                int remaining = readlen;
                int copied = 0;
                while (remaining > 0)
                {
                    readlen = remaining > 200 ? (byte)200 : (byte)remaining;
                    byte[] revdbytes = pvtM5e.ReadFlashSector(3, (UInt32)address, readlen);
                    // On the first block, bytes 8 and 9 must be zero, the length comes from bytes
                    // 0 and 1, and byte 2 must be 0x01.
                    if (copied == 0 && address == 0x00)
                    {
                        if (revdbytes[8] + revdbytes[9] != 0)
                            throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                        remaining = ByteConv.ToU16(revdbytes, 0);
                        if (remaining > 2048 || revdbytes[2] != 0x01)
                        {
                            return new byte[0];
                        }
                        retbytes = new byte[remaining];
                    }
                    // Full blocks are copied whole, and the last block only up to the total
                    // length: 450 bytes are copied as 200, 200 and 50.
                    remaining = remaining - 200;
                    if (remaining > 0)
                    {
                        Array.Copy(revdbytes, 0, retbytes, copied, 200);
                        copied += 200;
                        address += 200;
                    }
                    else
                    {
                        Array.Copy(revdbytes, 0, retbytes, copied, 200 + remaining);
                        copied += 200 + remaining;
                    }
                }
                return retbytes;

            }
            else
            {
                byte[] retbytes = null;

                int remaining = readlen;

                List<byte> flashbank = new List<byte>();

                // Other boards: address 0 queues banks 0xA0 to 0xA3 in order, and any other
                // address reads only that bank.
                if(address == 0x00)
                {
                    for (int i = 0; i < 0x04; i++)
                    {
                        flashbank.Add((byte)((int)Reader.FlashBank.EM_Usr_0 + i));
                    }
                }
                else
                {
                    flashbank.Add((byte)address);
                }
                int retcnt = 0;
                int orgTimeout = pvtM5e.m5e.readTimeout;
                while (remaining > 0)
                {
                    List<byte> readcmd = new List<byte>();
                    readcmd.AddRange(readFlash);
                    readcmd.Add(flashbank[0]);
                    pvtM5e.m5e.Write(readcmd.ToArray(), 0, readcmd.ToArray().Length);
                    flashbank.RemoveAt(0);
                    byte[] returnbytes = new byte[211];
                    // Each reply is 211 bytes, with data starting at byte 11. The read timeout is
                    // set to 400 for these reads and put back when they end.
                    pvtM5e.m5e.readTimeout = 400;
                    ByteStream.ReadAll(pvtM5e.m5e, returnbytes, 0, 211);
                    if (returnbytes[8] + returnbytes[9] != 0)
                        throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                    // In the first reply from address 0, bytes 11 and 12 give the total length,
                    // and byte 13 must be 0x01.
                    if (retcnt == 0 && address == 0x00)
                    {
                        remaining = ByteConv.ToU16(returnbytes, 11);
                        if (remaining > 2048 || returnbytes[13] != 0x01)
                        {
                            pvtM5e.m5e.readTimeout = orgTimeout;
                            return new byte[0];
                        }
                        retbytes = new byte[remaining];
                    }
                    remaining = remaining - 200;
                    if (address != 0x00)
                        Array.Copy(returnbytes, 11, retbytes, retcnt, 200);
                    else
                    {
                        if (remaining > 0)
                        {
                            Array.Copy(returnbytes, 11, retbytes, retcnt, 200);
                            retcnt += 200;
                        }
                        else
                        {
                            Array.Copy(returnbytes, 11, retbytes, retcnt, 200 + remaining);
                            retcnt += 200 + remaining;
                        }
                    }
                }
                pvtM5e.m5e.readTimeout = orgTimeout;
                return retbytes;
            }
        }

#endregion saveconfig

#region EncryptCmdClass
        /// <summary>
        /// Splits outgoing data into frames of at most 234 bytes, each prefixed by a two-byte type.
        /// A single frame gets OneFrame; otherwise the first is StartFrame, the middle ones
        /// MidFrame and the last EndFrame. 500 bytes become 234 (Start), 234 (Mid) and 32 (End).
        /// To_CmdData hands the frames out in order and returns null when none are left. The
        /// parameterless form instead collects replies into one buffer through AddByteData.
        /// </summary>
        public class M5eEncryptionData
        {
            private int datamaxlen = 234;
            private List<byte[]> listFrame = new List<byte[]>();

            public M5eEncryptionData()
            {

            }
            public M5eEncryptionData(byte[] data)
            {
                if(data.Length <= datamaxlen)
                {
                    byte[] type = new byte[2];
                    type[0] = (byte)((OneFrame & 0xFF00) >> 8);
                    type[1] = (byte)((OneFrame & 0xFF));

                    List<byte> dd = new List<byte>();
                    dd.AddRange(type);
                    dd.AddRange(data);
                    listFrame.Add(dd.ToArray());
                }
                else
                {
                    // The frame count rounds up: 500 / 234 gives 3.
                    int frames = data.Length % datamaxlen == 0? data.Length / datamaxlen : data.Length / datamaxlen + 1;

                    for(int i = 0; i < frames; i ++)
                    {
                        byte[] type = new byte[2];
                        if(i == 0)
                        {
                            type[0] = (byte)((StartFrame & 0xFF00) >> 8); 
                            type[1] = (byte)((StartFrame & 0xFF)); 
                        }
                        else if(i > 0 && i < frames - 1)
                        {
                            type[0] = (byte)((MidFrame & 0xFF00) >> 8);
                            type[1] = (byte)((MidFrame & 0xFF));
                        }
                        else if(i == frames - 1)
                        {
                            type[0] = (byte)((EndFrame & 0xFF00) >> 8);
                            type[1] = (byte)((EndFrame & 0xFF));
                        }
                        List<byte> dd = new List<byte>();

                        dd.AddRange(type);

                        byte[] dwb;
                        // A full frame takes 234 bytes, and the last frame takes whatever remains.
                        if ((data.Length - i * datamaxlen) >= datamaxlen)
                        {
                            dwb = new byte[datamaxlen];
                            Array.Copy(data, i * datamaxlen, dwb, 0, datamaxlen);
                        }
                        else
                        {
                            dwb = new byte[data.Length - i * datamaxlen];
                            Array.Copy(data, i * datamaxlen, dwb, 0, dwb.Length);
                        }
                        dd.AddRange(dwb);
                        listFrame.Add(dd.ToArray());
                    }
                }
            }

            bool isreved = false;

            public bool IsRevd
            {
                get { return isreved; }
            }

            /// <summary>
            /// Drops the first 14 bytes of each reply and appends the rest to the single collected
            /// buffer. The word at bytes 12 and 13 ends collection when it equals OneFrame or
            /// EndFrame, and later replies are ignored.
            /// </summary>
            public void AddByteData(byte[] data)
            {
                if (isreved == false)
                {
                    byte[] forrevd = new byte[data.Length - 14];
                    Array.Copy(data, 14, forrevd, 0, forrevd.Length);

                    List<byte> dd = new List<byte>();
                    if (listFrame.Count > 0)
                        dd.AddRange(listFrame[0]);
                    dd.AddRange(forrevd);
                    listFrame.Clear();
                    listFrame.Add(dd.ToArray());

                    if ((ByteConv.ToU16(data, 12) == OneFrame) || (ByteConv.ToU16(data, 12) == EndFrame))
                        isreved = true;
                }

            }

            /// <summary>
            /// The whole collected buffer, or null if nothing was added.
            /// </summary>
            public byte[] From_ByteData()
            {
                if (listFrame.Count > 0)
                    return listFrame[0];
                else
                    return null;
            }

            /// <summary>
            /// Removes the frame it returns, so each frame is sent once.
            /// </summary>
            public byte[] To_CmdData()
            {
                if (listFrame.Count > 0)
                {
                    byte[] ret = listFrame[0];
                    listFrame.RemoveAt(0);
                    return ret;
                }
                return null;
            }

            public static ushort OneFrame = 0x00ff;
            public static ushort StartFrame = 0x0000;
            public static ushort MidFrame = 0x0F0F;
            public static ushort EndFrame = 0xFFFF;

        }
#endregion 

        /// <summary>
        /// Helpers for the raw 0xFF-headed frames used by firmware loading: reply decoding, flash
        /// payload builders, mapping of status bytes to exceptions, and the reply CRC.
        /// </summary>
        internal class R2000Command
        {
            public class R2000DataCmdReturn
            {
                int headercode; //1b
                int datalength; //1b
                int status; //2b
                int command; //1b
                byte[] cmdcrc;
                byte[] data;
                byte sdata;
                bool onebyte;
                public R2000CmdSatus Status
                {
                    get { return (R2000CmdSatus)this.status; }
                }

                public int DataLength
                {
                    get { return this.datalength; }
                }

                public byte SData
                {
                    get { return this.sdata; }
                }

                public byte[] Data
                {
                    get
                    {
                        return this.data;
                    }
                }

                public R2000DataCmdReturn()
                {
                    this.status = -1;
                }

                /// <summary>
                /// Layout: header, data length, command, two status bytes, the data, then a
                /// two-byte CRC. {FF 01 09 00 00 05 c c} gives status 0 and Data {05}.
                /// </summary>
                public void GetData(byte[] cmddata)
                {
                    this.cmdcrc = new byte[2];
                    this.headercode = cmddata[0];
                    this.datalength = cmddata[1];
                    this.command = cmddata[2];
                    this.status = (cmddata[3] << 8) | cmddata[4];
                    // A length of 1 also fills SData. A length of 0 leaves Data null and SData 0.
                    if (this.datalength == 1)
                    {
                        this.sdata = cmddata[5];
                        this.data = new byte[1];
                        this.data[0] = this.sdata;
                        this.onebyte = true;
                    }
                    else if (this.datalength > 1)
                    {
                        this.data = new byte[this.datalength];
                        Array.Copy(cmddata, 5, this.data, 0, this.datalength);
                        this.onebyte = false;
                    }
                    else
                    {
                        this.sdata = 0x00;
                        this.data = null;
                    }
                    this.cmdcrc[0] = cmddata[cmddata.Length - 2];
                    this.cmdcrc[1] = cmddata[cmddata.Length - 1];
                }

            }
            /// <summary>
            /// Payload: a flag byte, the 32-bit address, the length in 4-byte words as one byte,
            /// then the data. 128 bytes give a length byte of 32.
            /// </summary>
            public class R2000WriteFlashSendData
            {
                byte writeflag;
                uint writeaddress;
                int writelength;
                byte[] data;

                public R2000WriteFlashSendData(int wflag, uint address, byte[] flashdata)
                {
                    this.writeaddress = address;
                    this.writeflag = (byte)wflag;
                    this.writelength = flashdata.Length / 4;
                    this.data = flashdata;
                }

                public byte[] To_CmdData()
                {
                    List<byte> tmd = new List<byte>();
                    tmd.Add(writeflag);
                    byte[] tmp;

                    tmp = new byte[4];
                    // BitConverter gives host byte order, which is reversed to big-endian on the
                    // usual little-endian hosts.
                    tmp = System.BitConverter.GetBytes(writeaddress);
                    System.Array.Reverse(tmp);
                    tmd.AddRange(tmp);

                    tmd.Add((byte)writelength);

                    tmd.AddRange(data);
                    return tmd.ToArray();
                }
            }
            /// <summary>
            /// The checksum is four separate byte sums, taken over positions 0, 4, 8…, over 1, 5,
            /// 9…, and so on, each kept to its low byte. For {1,2,3,4,5,6,7,8} it is {6,8,10,12},
            /// with a word count of 2.
            /// </summary>
            public class R2000CheckFlashSendData
            {
                uint paddress;
                int plength;
                int data1;
                int data2;
                int data3;
                int data4;
                byte[] crc;

                public R2000CheckFlashSendData(uint address, byte[] data)
                {
                    this.plength = data.Length / 4;
                    this.paddress = address;
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (i % 4 == 0)
                            data1 += data[i];
                        else if (i % 4 == 1)
                            data2 += data[i];
                        else if (i % 4 == 2)
                            data3 += data[i];
                        else if (i % 4 == 3)
                            data4 += data[i];
                    }
                    crc = new byte[4];
                    crc[0] = (byte)(data1 & 0xff);
                    crc[1] = (byte)(data2 & 0xff);
                    crc[2] = (byte)(data3 & 0xff);
                    crc[3] = (byte)(data4 & 0xff);
                }
                /// <summary>
                /// Payload: the 4-byte address, the 4-byte word count, then the four checksum
                /// bytes.
                /// </summary>
                public byte[] To_CmdData()
                {
                    List<byte> tmd = new List<byte>();
                    byte[] tmp = new byte[4];

                    tmp = new byte[4];
                    tmp = System.BitConverter.GetBytes(paddress);
                    System.Array.Reverse(tmp);
                    tmd.AddRange(tmp);


                    byte[] tmp1 = new byte[4];

                    tmp1 = new byte[4];
                    tmp1 = System.BitConverter.GetBytes(plength);
                    System.Array.Reverse(tmp1);
                    tmd.AddRange(tmp1);

                    tmd.AddRange(crc);
                    return tmd.ToArray();
                }
            }
            public enum R2000CmdCode
            {
                RFPwdSet = 0x0F,
                FrequencySelect = 0x10,
                CustomFrequencySelect = 0x11,
                SetSession = 0x13,
                SingleTagInventry = 0x21,
                MuliteTagInventry = 0x22,
                WriteTagMem = 0x24,
                ReadTagMem = 0x28,
                FetchTag = 0x29,
                GetRFPower = 0x41,
                GetCurrentFrequency = 0x42,
                GetCurrentSession = 0x43,
                GetVersion = 0x44,
                CarrytoProgram = 0x04,
                LockTag = 0x25,
                KillTag = 0x26,
                SetIO = 0x50,
                GetIOStatus = 0x51,
                AntSet = 0x14,
                AntGet = 0x15,
                WriteFlash = 0x01,
                ReadyWriteFlash = 0x09,
                CheckFlash = 0x08,
            }
            /// <summary>
            /// Error_Or_Failed and NonTag share the value 1, so a switch can only handle that
            /// status under one of the names.
            /// </summary>
            public enum R2000CmdSatus
            {
                Non_Identifiability_CMD = 0x88,
                OK = 0,
                Error_Or_Failed = 1,
                NonTag = 1,
                RSSI_High = 0xFF,
                OptionCodeError = 2,
                AntSetError = 0xFE,
                PWD_ERR_OR_TAG_NO_RESPONE = 0x50,
                TagNonsupportedOrLowPwr = 0x20,
                MemOverranging = 0x21,
                TagLocked = 0x22,
                TagOpFailed = 0x30,
                PswZeroError = 0x51,
                ModuleFatalError = 0xEE,
                Temperatrue_High = 253,
            }
            public const byte headerCode = 0xff;

            /// <summary>
            /// Build the same frames as the instance Build_ToOp_Cmds methods but return them
            /// without sending.
            /// </summary>
            public static byte[] Get_Build_ToOp_Cmds(R2000CmdCode Rcc)
            {
                byte[] tempBytes = new byte[5];
                tempBytes[0] = headerCode;
                tempBytes[1] = 0x00;
                tempBytes[2] = (byte)Rcc;
                byte[] tempRetBytes = m5eCommands.calcCRC(tempBytes);
                tempBytes[tempBytes.Length - 2] = tempRetBytes[0];
                tempBytes[tempBytes.Length - 1] = tempRetBytes[1];
                return tempBytes;
            }
            public static byte[] Get_Build_ToOp_Cmds(R2000CmdCode Rcc, byte[] data)
            {
                byte[] tempBytes = new byte[5 + data.Length];
                tempBytes[0] = headerCode;
                tempBytes[1] = (byte)data.Length;
                tempBytes[2] = (byte)Rcc;
                for (int i = 0; i < data.Length; i++)
                {
                    tempBytes[i + 3] = data[i];
                }
                byte[] tempRetBytes = m5eCommands.calcCRC(tempBytes);
                tempBytes[tempBytes.Length - 2] = tempRetBytes[0];
                tempBytes[tempBytes.Length - 1] = tempRetBytes[1];
                return tempBytes;
            }

            /// <summary>
            /// 整合429和r2000错误信息，最后被调用
            /// </summary>
            /// <param name="data"></param>
            public void getError(byte[] data)
            {
                // The status is the single byte at index 3, and zero returns silently. Known
                // statuses map to specific errors, with the whole frame attached as hex text when
                // its length byte is nonzero. RSSI_High, ModuleFatalError and Temperatrue_High
                // raise HardwareAlertException instead of OpFaidedException. Unknown statuses
                // become OPFAILED_BUTUNDINE.
                byte status = data[3];
                int length = (int)data[1];
                int cmd = (int)data[2];
                if (status == 0)
                    return;
                switch ((R2000CmdSatus)status)
                {
                    case R2000CmdSatus.Error_Or_Failed:
                        if (length == 0)
                            throw new OpFaidedException(Reader_ErrCode.FAULT_NO_TAGS_FOUND);
                        else
                        {
                            string dats = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.FAULT_NO_TAGS_FOUND, dats);
                        }
                    case R2000CmdSatus.RSSI_High:
                        throw new HardwareAlertException(Reader_ErrCode.HIGH_RETURN);
                    case R2000CmdSatus.OptionCodeError:
                        if (length == 0)
                            throw new OpFaidedException(Reader_ErrCode.OPTION_ERROR);
                        else
                        {
                            string dats = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.OPTION_ERROR, dats);
                        }
                    case R2000CmdSatus.PWD_ERR_OR_TAG_NO_RESPONE:
                        if (length == 0)
                            throw new OpFaidedException(Reader_ErrCode.PASSWORD_ERROR_OR_TAG_NO_RESPONE);
                        else
                        {
                            string dats = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.PASSWORD_ERROR_OR_TAG_NO_RESPONE, dats);
                        }
                    case R2000CmdSatus.TagNonsupportedOrLowPwr:
                        if (length == 0)
                            throw new OpFaidedException(Reader_ErrCode.TAG_UNSPPORTED_OR_POWER_LOW);
                        else
                        {
                            string dats = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.TAG_UNSPPORTED_OR_POWER_LOW, dats);
                        }
                    case R2000CmdSatus.MemOverranging:
                        throw new OpFaidedException(Reader_ErrCode.OVER_MEMORY_OR_PC_ERROR);
                    case R2000CmdSatus.TagLocked:
                        if (length == 0)
                            throw new OpFaidedException(Reader_ErrCode.TAG_LOCKED);
                        else
                        {
                            string dats = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.TAG_LOCKED, dats);
                        }
                    case R2000CmdSatus.TagOpFailed:
                        if (length == 0)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                        else
                        {
                            string dats = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED, dats);
                        }
                    case R2000CmdSatus.AntSetError:
                        throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
                    case R2000CmdSatus.ModuleFatalError:
                        throw new HardwareAlertException(Reader_ErrCode.reset_module_err);
                    case R2000CmdSatus.Non_Identifiability_CMD:
                        throw new OpFaidedException(Reader_ErrCode.COMMAND_ERROR);
                    case R2000CmdSatus.Temperatrue_High:
                        throw new HardwareAlertException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                    default:
                        {
                            if (length == 0)
                                throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                            string dats = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE, dats);
                        }
                }
            }

            /// <summary>
            /// Feeds the 8 bits of ch, most significant first, into a 16-bit CRC with polynomial
            /// 0x1021. Each step shifts the register left, moves the data bit into bit 0, and XORs
            /// the polynomial when the bit shifted out was 1.
            /// </summary>
            public static UInt16 calcCRC8(UInt16 beginner, byte ch)
            {
                byte[] data;
                byte m = 0;
                Byte cnt = 0;
                cnt = 0x80;
                byte topBit = 0;
                bool[] NewDataCheck = new bool[16];

                for (int i = 0; i < 8; i++)
                {
                    // The big-endian bytes, the BitArray and the two reversals together give
                    // arr[0] = bit 15 of the register, the bit about to be shifted out.
                    data = System.BitConverter.GetBytes(beginner);
                    Array.Reverse(data);
                    BitArray arr = new BitArray(data);
                    for (int j = 0; j < arr.Count; j++)
                    {
                        NewDataCheck[j] = arr[j]; ;
                    }

                    Array.Reverse(NewDataCheck, 0, 8);
                    Array.Reverse(NewDataCheck, 8, 8);
                    for (int j = 0; j < arr.Count; j++)
                    {
                        arr[j] = NewDataCheck[j];
                    }
                    // Shift CRC to get next bit
                    topBit = System.BitConverter.GetBytes(arr.Get(0))[0];
                    // The left shift drops bit 15; it was captured in topBit beforehand.
                    beginner = (UInt16)(beginner << 1);

                    m = (byte)(ch & cnt);
                    if (m != 0)
                    {
                        beginner++;
                    }
                    if (topBit != 0)
                    {
                        // Bit masked CRC with CCITT Polynomial
                        beginner = (UInt16)(beginner ^ 0x1021);//16,12,5,0
                    }
                    cnt >>= 1;

                }

                return beginner;
            }
            /// <summary>
            /// R2000模块之间的组成的命令使用的CRC
            /// </summary>
            /// <param name="command"></param>
            /// <returns></returns>
            public static byte[] calcReturnCRC(byte[] command)
            {
                // Starts at 0xFFFF and covers every byte from index 1 to the end, so callers must
                // pass the frame without its two CRC bytes.
                UInt16 _beginner = 0xFFFF;
                //A CRC-16 CCITT is required for this command only the message length(data[1]) , command Code(data[2], and data is required

                _beginner = calcCRC8(_beginner, command[1]);
                _beginner = calcCRC8(_beginner, command[2]);

                byte[] residue = new byte[2];

                for (int j = 0; j < command.Length - 3; j++)
                {
                    _beginner = calcCRC8(_beginner, command[(3 + j)]);
                }

                // The result is returned high byte first, the order in which the CRC bytes sit in
                // a frame.
                residue = System.BitConverter.GetBytes(_beginner);

                Array.Reverse(residue);

                return residue;
            }
        }
        /// <summary>
        /// Sent high byte first by Build_ToSubOp_Cmds.
        /// </summary>
        public enum SLBSUBCmdCodeE
        {
            DATA_ENCRYPT = 0xAA41,
            DATA_DECRYPT = 0xAA42
        }
#endregion
#endregion

    }
}
