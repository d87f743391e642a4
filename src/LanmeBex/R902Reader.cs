/*
 * Drives a tag reader module through an `r902Command` object and its byte stream. `InitMrdr` opens
 * the connection and, in the region overload, sends `CarrytoProgram`, fixes per-model power limits
 * and antenna ports, and applies the region. `InitParams` registers named settings; their getter
 * and setter lambdas either send module commands or read and write fields of this class. Those
 * fields (`UseAnts`, `wwe`, `r902filter`, `InventoryMode_v`) are later read by `Read__`, the tag
 * memory operations and `WriteTag__`, so the matching settings must be set before those calls.
 * Reads switch antenna, then run an inventory; memory transfers are split into 32-word commands,
 * each retried until `OpTimeout` ms pass. Firmware loading, flash-stored configuration and GPIO
 * access share the same stream, and a nested subclass replaces reset and GPIO with raw byte
 * exchanges.
 */
using ModuleLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using R902CommandLib = ModuleLibrary.r902Command;
using System.IO;
using System.Threading;
using ThingMagic;

namespace LanmeBex
{
    /// <summary>
    /// Reader implementation for one module family; `type_` picks the model-specific branch in
    /// antenna switching, tag fetching, GPIO access and firmware addresses.
    /// </summary>
    internal class R902Reader : LanmeBex.Reader
    {
        /// <summary>
        /// Singulation filter for inventories; null means none. It is replaced only by the
        /// `Singulation` setter and passed unchanged into each inventory command.
        /// </summary>
        private R902CommandLib.R902Filter r902filter = null;
        /// <summary>
        /// Write mode for EPC and memory writes. The `Gen2WriteMode` setting maps onto it, and
        /// `WriteTag__` and `WriteTagMemWords_imp` pass it into every write command.
        /// </summary>
        private R902CommandLib.WriteWayE wwe = R902CommandLib.WriteWayE.WordWrite;
        /// <summary>
        /// Metadata selection handed to `R902FetTags` in `Read__` and to `R902MetadataFlag` in
        /// `Read_single__`.
        /// </summary>
        private int metadataFlags = 0xf;
        /// <summary>
        /// Kept so `FirmwareLoad` can reopen the same connection after a failed `ReadyWriteFlash`
        /// over the network.
        /// </summary>
        private string path_;
        private ReaderType type_;
        private ModuleLibrary.r902Command r902cmd;
        /// <summary>
        /// Returns the command object's stream, so it is valid only after `InitMrdr` has created
        /// `r902cmd`.
        /// </summary>
        internal override ModuleLibrary.ByteStream Getbytestream__()
        {
            return r902cmd.BsTream;
        }
        /// <summary>
        /// Opens without sending `CarrytoProgram` and without setting `Maxpow`, `Minpow` or
        /// `ports`, so `RfPowerMax`, `RfPowerMin` and `AntennaPorts` are registered with the
        /// fields' default values of 0, 0 and null.
        /// </summary>
        internal override void InitMrdr(string path, ReaderType type)
        {
            IsUpdate = true;
            r902cmd = new R902CommandLib();
            path_ = path;
            type_ = type;
            // `Init` is given the same path and type before `Open` connects.
            r902cmd.Init(path,type);
            r902cmd.Open(path);
            InitParams();
        }

        /// <summary>
        /// Region of the last non-custom frequency selection that was sent. The `Region` getter
        /// falls back to it when the module reports `Custom`.
        /// </summary>
        private ModuleLibrary.r902Command.RegionE rre;
        private ModuleLibrary.r902Command.R902Region lastrreg;
        /// <summary>
        /// Set to true by the path-only overload and false by the region overload; no other member
        /// of this class reads it.
        /// </summary>
        private bool IsUpdate;
        /// <summary>
        /// Power limits per model, copied into `RfPowerMax` and `RfPowerMin` at the moment
        /// `InitParams` registers them.
        /// </summary>
        private int Maxpow, Minpow;
        /// <summary>
        /// Antenna numbers reported through `AntennaPorts`, also copied at registration time.
        /// </summary>
        private int[] ports;
        private bool PwEn;
        private bool IsAllFre;
        /// <summary>
        /// Backing value of the `TagopAntenna` setting.
        /// </summary>
        private int opant;

        /// <summary>
        /// Full start-up: connect, confirm the module answers `CarrytoProgram`, fix model limits,
        /// register settings, then apply the requested region through its setter.
        /// </summary>
        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            IsUpdate = false;
            r902cmd = new R902CommandLib();
            path_ = path;
            type_ = type;
            r902cmd.Init(path, type);
            r902cmd.Open(path);
            R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
            // On a network link, an MT200 has its device address queried once before the first
            // command; the returned address is not kept.
            if (r902cmd.NetSet)
            {
                if (type == ReaderType.MT200)
                    r902cmd.getDevAddress();
            }

            // Over a network, a failed first `CarrytoProgram` gets one reconnect-and-retry; on
            // other links the exception propagates, and a second network failure propagates too.
            try
            {
                reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.CarrytoProgram));
            }
            catch (Exception ex)
            {
                if (r902cmd.NetSet)
                {
                    r902cmd.Close();
                    r902cmd.Open(path);
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.CarrytoProgram));
                }
                else
                    throw ex;
            }

            // Model table. MT100, MT200 and MT100_A7 use 500 to 2300 with port 1; the four-antenna
            // A7 uses ports 1 to 4; the two-antenna A7 uses ports 1 and 2; any other type uses
            // 2000 to 3000 with ports 1 and 2.
            if(type == ReaderType.MT100 ||
                type == ReaderType.MT200 ||
                type == ReaderType.MT100_A7)
            {
                Maxpow = 2300;
                Minpow = 500;
                ports = new int[] { 1 };
            }
            else if(type == ReaderType.MT100_A7_FOURANTS)
            {
                Maxpow = 2300;
                Minpow = 500;
                ports = new int[] { 1, 2, 3, 4 };
            }
            else if(type == ReaderType.MT100_A7_TWOANTS)
            {
                Maxpow = 2300;
                Minpow = 500;
                ports = new int[] { 1, 2 };
            }
            else
            {
                Maxpow = 3000;
                Minpow = 2000;
                ports = new int[] { 1, 2 };
            }

            // Must follow the model table, because `InitParams` reads `Maxpow`, `Minpow` and
            // `ports` when it registers settings. The region is then pushed through the `Region`
            // setter, which rejects `ALL` and sends nothing for `Custom`.
            InitParams();
            ParamSet__("Region", region);
        }
        /// <summary>
        /// Last power applied through `AntPowerConf`.
        /// </summary>
        private int power_;
        private void InitParams()
        {
            ParamClear();
            // Queries the firmware version with the read timeout briefly set to 1000 ms and
            // restored in the finally block. Any failure is swallowed and yields an empty string.
            // Several data bytes are dot-joined, so bytes 2, 1, 5 give "2.1.5"; a single byte gets
            // a fixed dotted prefix before `SData`.
            ParamAdd("SoftwareVersion", new Reader.Setting(typeof(string), null, false, val => {
                string ver = string.Empty;
                // Current timeout is saved so the finally block can put it back even when the
                // command throws.
                int tmOut = r902cmd.GetReadTimeout();
                r902cmd.SetReadTimeout(1000);

                try
                {
                    R902CommandLib.R902DataCmdReturn ret = new R902CommandLib.R902DataCmdReturn();
                    ret.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.GetVersion));
                    if (ret.DataLength == 1)
                        ver = ". . ." + ret.SData.ToString();
                    else
                    {
                        ver = ret.Data[0].ToString();
                        for (int i = 1; i < ret.DataLength; i++)
                        {
                            ver += "." + ret.Data[i].ToString();
                        }
                    }
                }
                catch { }
                finally { r902cmd.SetReadTimeout(tmOut); }

                return ver;
            }, null));

            // `UseAnts` starts empty, so `Read__` and `Read_single__` loop over no antenna until
            // this setter has run. The getter rebuilds a GEN2 plan from `UseAnts` rather than
            // returning the stored plan.
            ParamAdd("ReadPlan", new Reader.Setting(typeof(ReadPlan), new SimpleReadPlan(new int[] { }), true, val =>
            {
                int[] ants;
                ants = UseAnts.ToArray();
                return new SimpleReadPlan(TagProtocol.GEN2, ants);
            }, val=>
            {
                // On MT200 the antenna list is also pushed to the module with `SetAnt`; other
                // models only keep the list locally and switch antennas per read in `SwitchAnt`.
                if (type_ == ReaderType.MT200)
                {
                    SimpleReadPlan plan = (SimpleReadPlan)val;
                    UseAnts.Clear();
                    UseAnts.AddRange(plan.Antennas);
                    R902CommandLib.R902AntsUse antUse = new R902CommandLib.R902AntsUse(plan.Antennas);
                    // The `SetAnt` reply is not passed to `GetData`, unlike the other commands in
                    // this class.
                    r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.SetAnt, antUse.To_CmdData());
                }
                else
                {
                    SimpleReadPlan plan = (SimpleReadPlan)val;
                    UseAnts.Clear();
                    UseAnts.AddRange(plan.Antennas);
                }
                return val;
            }));

            // A null password is stored as 0. Embedded inventory, lock, tag memory reads and
            // writes, and EPC writes read this value, while `KillTag__` takes its password as an
            // argument instead.
            ParamAdd("AccessPassword", new Reader.Setting(typeof(uint), (uint)0, true, null, val=> 
            {
                if (val == null)
                {
                    val = (uint)0;
                }
                return val;
            }));
            // Both directions go straight to the module through the command object; nothing is
            // cached here.
            ParamAdd("IPAddress", new Reader.Setting(typeof(ReaderIPInfo), null, true, val => {
                ReaderIPInfo ip = r902cmd.getDevAddress();
                return ip;
            }, val => {
                ReaderIPInfo ip = (ReaderIPInfo)val;
                r902cmd.setDevAddress(ip);
                return val;
            }));

            // The following settings are registered with a type, default and writability only,
            // with no getter or setter lambdas.
            ParamAdd("BootloaderVersion", new Reader.Setting(typeof(string), null, false, null, null));
            ParamAdd("GpiList", new Reader.Setting(typeof(int[]), null, false, null, null));
            ParamAdd("GpoList", new Reader.Setting(typeof(int[]), null, false, null, null));
            ParamAdd("HardwareVersion", new Reader.Setting(typeof(string), null, false, null, null));
            // `Read__` fetches this value for each antenna; a non-null value switches from the
            // plain inventory and fetch commands to the embedded ones.
            ParamAdd("EmbededCmdOfInventory", new Reader.Setting(typeof(EmbededCmdData), null, true, null, null));
            ParamAdd("SoftwareTimestamp", new Reader.Setting(typeof(string), null, false, null, null));
            ParamAdd("CheckAntConnection", new Reader.Setting(typeof(bool), false, true, null, null));
            ParamAdd("Gen2Mvalue", new Reader.Setting(typeof(int), -1, true, null, null));
            ParamAdd("Gen2Qvalue", new Reader.Setting(typeof(int), -1, true, null, null));
            ParamAdd("PowerMode", new Reader.Setting(typeof(byte), (byte)0, true, null, null));
            ParamAdd("Temperature", new Reader.Setting(typeof(byte), null, false, null, null));
            ParamAdd("MaxEPCLength", new Reader.Setting(typeof(int), 496, true, null, null));
            // Holds the `ports` array as it was when `InitParams` ran.
            ParamAdd("AntennaPorts", new Reader.Setting(typeof(int[]), ports, false, null, null));
            // Only `WORD_ONLY` selects word writes; any other mode value selects block writes. The
            // getter reads back from `wwe`, so it reports `BLOCK_ONLY` for every non-word mode.
            ParamAdd("Gen2WriteMode", new Reader.Setting(typeof(LanmeBex.Gen2.WriteMode), LanmeBex.Gen2.WriteMode.WORD_ONLY, true,
                val => {
                    if (wwe == R902CommandLib.WriteWayE.BlockWrite)
                    {
                        return LanmeBex.Gen2.WriteMode.BLOCK_ONLY;
                    }
                    else
                        return LanmeBex.Gen2.WriteMode.WORD_ONLY;
                },val => {
                    if((LanmeBex.Gen2.WriteMode)val == LanmeBex.Gen2.WriteMode.WORD_ONLY)
                    {
                        wwe = R902CommandLib.WriteWayE.WordWrite;
                    }
                    else
                        wwe = R902CommandLib.WriteWayE.BlockWrite;
                    return val;
                }));
            // `WriteTxPower` and `ReadTxPower` send the same `GetRFPower` and `RFPwdSet` commands,
            // so setting either one changes the single power value the other reports.
            ParamAdd("WriteTxPower", new Reader.Setting(typeof(int), null, true,
                val => {
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.GetRFPower));
                    R902CommandLib.R902Power p = new R902CommandLib.R902Power(reData.SData);
                    return p.Power;
                }, val => 
                {
                    R902CommandLib.R902Power p = new R902CommandLib.R902Power((int)val);
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.RFPwdSet, p.To_CmdData()));
                    return val;
                }));

            ParamAdd("ReadTxPower", new Reader.Setting(typeof(int), null, true,
                val =>
                {
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.GetRFPower));
                    R902CommandLib.R902Power p = new R902CommandLib.R902Power(reData.SData);
                    return p.Power;
                }, val =>
                {
                    R902CommandLib.R902Power p = new R902CommandLib.R902Power((int)val);
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.RFPwdSet, p.To_CmdData()));
                    return val;
                }));

            // The getter converts the stored filter back to the library type. The setter casts to
            // `Gen2TagFilter`, so a filter of another type throws an invalid cast.
            ParamAdd("Singulation", new Reader.Setting(typeof(TagFilter), null, true, val => {
                if (r902filter == null)
                    return null;
                return r902filter.To_LanmeBex_Type();
            }, val => {
                r902filter = new R902CommandLib.R902Filter((LanmeBex.Gen2.Gen2TagFilter)val);
                return val;
            }));
            // Used in milliseconds as the retry window of tag memory reads and writes, and passed
            // into every tag operation command.
            ParamAdd("OpTimeout", new Reader.Setting(typeof(ushort), (ushort)1000, true, null, null));
            // Only MT200 asks the module. Bit i of the reply byte marks antenna i + 1, so a byte
            // of 0x05 gives antennas 1 and 3. Every other model returns an empty array.
            ParamAdd("ConnectedAntennas", new Reader.Setting(typeof(int[]), new int[] {}, false,
                val =>
                {
                    if (type_ == ReaderType.MT200)
                    {
                        R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                        reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.GetConnetedAnt));
                        List<int> ants = new List<int>();
                        byte temp = reData.SData;
                        for(int i = 0; i < 8; i++)
                        {
                            if (((temp >> i) & 0x01) == 0x01)
                                ants.Add(i + 1);
                        }
                        return ants.ToArray();
                    }
                    else if(type_ == ReaderType.MT100_A7_FOURANTS)
                    { return new int[] { }; }
                    else if(type_ == ReaderType.MT100_A7_TWOANTS)
                    { return new int[] { }; }
                    else
                        return new int[] {};
                }, null));

            // The session goes over the wire as one byte, both in the `GetCurrentSession` reply
            // and in the `SetSession` parameter.
            ParamAdd("Gen2Session", new Reader.Setting(typeof(LanmeBex.Gen2.Session), null, true,
                val => {
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.GetCurrentSession));
                    return (LanmeBex.Gen2.Session)reData.SData;
                },
                val => {
                    byte[] parm = new byte[1] { (byte)(LanmeBex.Gen2.Session)val };
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.SetSession, parm));
                    return val;
                }));
            // The region code is the first data byte of `GetCurrentFrequency`. When the module
            // reports `Custom`, the last region this class sent is returned if there is one,
            // otherwise the custom region itself.
            ParamAdd("Region", new Reader.Setting(typeof(Region), null, true,
                val => {
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.GetCurrentFrequency));
                    R902CommandLib.R902Region reg = new R902CommandLib.R902Region(reData.Data[0]);
                    if (reg.Region != R902CommandLib.RegionE.Custom)
                        return reg.To_LanmeBex_Type();
                    else
                        return (lastrreg ?? reg).To_LanmeBex_Type();
                }, val => {
                    // `ALL` is refused with `Invalid_parameter`. `Custom` sends nothing and leaves
                    // `lastrreg` unchanged, since custom frequencies are set through
                    // `FrequencyHopTable`.
                    R902CommandLib.R902Region reg = new R902CommandLib.R902Region((Region)val);
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                      if(reg.Region == R902CommandLib.RegionE.ALL){
                          throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                      }
                    if (reg.Region != R902CommandLib.RegionE.Custom)
                    {
                        reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.FrequencySelect, reg.To_CmdData()));
                        lastrreg = reg;
                    }
                    return val;
                }));

            // Limits come from the model table in the region overload of `InitMrdr`.
            ParamAdd("RfPowerMax", new Reader.Setting(typeof(int), Maxpow, false, null, null));
            ParamAdd("RfPowerMin", new Reader.Setting(typeof(int), Minpow, false, null, null));
            ParamAdd("SupportedProtocols", new Reader.Setting(typeof(TagProtocol[]), new TagProtocol[] { TagProtocol.GEN2 }, false, null, null));
            ParamAdd("SupportedRegions", new Reader.Setting(typeof(Region[]), new Region[] { Region.NA, Region.EU3, Region.KR, Region.PRC }, false, null, null));
            // The getter and setter only move the value in and out of `opant`; no command is sent.
            ParamAdd("TagopAntenna", new Reader.Setting(typeof(int), 1, true, 
                val => {
                    return opant;
                }, val => {
                    opant = (int)val;
                    return val;
                }));
            ParamAdd("TagopProtocol", new Reader.Setting(typeof(TagProtocol), TagProtocol.GEN2, true, null, null));
            // Reports one entry for antenna 1 with read and write power both equal to
            // `ReadTxPower`. On a little-endian platform the `BitConverter` round trip of 1 yields
            // antenna id 1.
            ParamAdd("AntPowerConf", new Reader.Setting(typeof(AntPower[]), null, true, 
                val => {
                    AntPower[] AntP = new AntPower[1];
                    AntP[0].AntId = (byte)BitConverter.ToUInt16(BitConverter.GetBytes(1), 0);
                    AntP[0].ReadPower = (ushort)(int)ParamGet__("ReadTxPower");
                    AntP[0].WritePower = AntP[0].ReadPower;
                    return AntP;
                }, val => {
                    AntPower[] AntP = (AntPower[])val;
                    // Needs exactly one entry unless the model is MT200, and the first entry's
                    // read and write power must match. Only that first entry's power is sent, so
                    // on MT200 with two entries the second is ignored.
                    if ((AntP.Length != 1 && type_!=ReaderType.MT200) || AntP[0].ReadPower != AntP[0].WritePower)
                        throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);

                    R902CommandLib.R902Power p = new R902CommandLib.R902Power((int)AntP[0].ReadPower);
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.RFPwdSet, p.To_CmdData()));
                    power_ = AntP[0].ReadPower;
                    return val;
                }));

            // A reply longer than one byte is parsed as a whole frequency list; a one-byte reply
            // is parsed from that byte alone. The setter sends the given table with
            // `CustomFrequencySelect`.
            ParamAdd("FrequencyHopTable", new Reader.Setting(typeof(uint[]), null, true,
                val => {
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.GetCurrentFrequency));

                    if (reData.DataLength > 1)
                    {
                        R902CommandLib.R902Region reg = new R902CommandLib.R902Region(reData.Data);
                        return reg.Frequencys;
                    }
                    else
                    {
                        R902CommandLib.R902Region reg = new R902CommandLib.R902Region(reData.SData);
                        return reg.Frequencys;
                    }
                }, val => {
                    R902CommandLib.R902Frequency rf = new R902CommandLib.R902Frequency((uint[])val);
                    R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.CustomFrequencySelect, rf.To_CmdData()));
                    return val;
                }));
            // Reading this setting loads the configuration stored in the module's flash and
            // applies it to the settings through `ParamsSave.BytesToParams`. A `ModuleException`
            // is swallowed, leaving the settings unchanged, and the incoming value is returned as
            // is.
            ParamAdd("InternalSaveConfiguration", new Reader.Setting(typeof(ReaderConfiguration), null, true, val =>
            {
                try
                {
                    byte[] buf = ReadSaveConfigOnReader(0, 200);
                    ParamsSave.BytesToParams(this, buf);
                }
                catch(ModuleException ex)
                {
                }
                return val;
            }, null));
            // `SaveConf_Save` serialises every setting into flash; any other code writes the
            // serialisation of the empty `NONE` set. Module failures propagate to the caller.
            ParamAdd("SaveConfiguration", new Reader.Setting(typeof(ReaderConfiguration), null, true, null, val =>
            {
                try
                {
                    ReaderConfiguration rconf = (ReaderConfiguration)val;
                    if (rconf.ReaderConfCode == ReaderConfiguration.SaveConfCode.SaveConf_Save)
                        SaveConfigOnReader(0, ParamsSave.ParamsTobytes(this, PARAMLS.ALL));
                    else
                        SaveConfigOnReader(0, ParamsSave.ParamsTobytes(this, PARAMLS.NONE));
                    return val;
                }
                catch(ModuleException ex)
                {
                    throw ex;
                }
            }));
            // The getter repeats `EncryptRead`, appending each reply to the buffer, until the
            // buffer reports it has received everything, then returns the assembled bytes.
            ParamAdd("EncryptData", new Reader.Setting(typeof(byte[]), null, true,val => 
            {
                R902CommandLib.R902EncryptionData data = new R902CommandLib.R902EncryptionData();
                R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                do
                {
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.EncryptRead));
                    data.AddByteData(reData.Data);
                } while (!data.IsRevd);
                return data.From_ByteData();
            }, val=> 
            {
                byte[] value = (byte[])val;
                R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                R902CommandLib.R902EncryptionData data = new R902CommandLib.R902EncryptionData(value);
                // The setter sends successive chunks from `To_CmdData` with `EncryptWrite` until
                // it returns null.
                while (true)
                {
                    byte[] sentData = data.To_CmdData();
                    if (sentData != null)
                        reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.EncryptWrite, sentData));
                    else
                        break;
                }
                return val;
            }));
            // 0 selects the multi-tag inventory in `Read__`; any other value makes `Read__`
            // delegate to `Read_single__`.
            ParamAdd("InventoryMode", new Reader.Setting(typeof(int), 0, true, val => 
            {
                return InventoryMode_v;
            },val=> 
            {
                InventoryMode_v = (int)val;
                return val;
            }));
        }

        /// <summary>
        /// Stops any running read before closing the stream, so no background read is left talking
        /// to a closed connection.
        /// </summary>
        public override void Disconnect()
        {
            StopReading();
            R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
            if(r902cmd != null)
                r902cmd.Close();
        }


        /// <summary>
        /// Antennas to inventory, filled only by the `ReadPlan` setter. The order of this list is
        /// the order in which antennas are read.
        /// </summary>
        private List<int> UseAnts = new List<int>();
        private int InventoryMode_v = 0;
        /// <summary>
        /// For each antenna in `UseAnts`, switches antenna, starts an inventory lasting
        /// `milliseconds`, then fetches the tags the module buffered in batches until the count
        /// reported by the inventory is reached. An antenna that reports no tags is skipped; any
        /// other operation failure ends the whole read.
        /// </summary>
        internal override TagReadData[] Read__(int milliseconds)
        {
            if (InventoryMode_v == 0)
            {
                List<TagReadData> reads = new List<TagReadData>();//存放读取到的标签数据
                // The read timeout is raised by the inventory duration so the module can finish
                // before the reply is due. For example, 500 ms with a 1000 ms base timeout waits
                // up to 1500 ms.
                int tmOut = r902cmd.GetReadTimeout();
                for (int j = 0;j<UseAnts.Count;j++)
                {
                    try
                    {
                        
                        SwitchAnt(UseAnts[j], type_);
                        r902cmd.SetReadTimeout(milliseconds + tmOut);
                            
                        //组数据包，执行READ,在天线n执行盘点操作
                        R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                        
                        EmbededCmdData embeded = (EmbededCmdData)ParamGet__("EmbededCmdOfInventory");
                    
                        if (embeded == null)
                        {
                            // The null is cast to `R902MetadataFlag` so the plain-filter
                            // constructor overload is chosen.
                            R902CommandLib.R902InventorySendData inventorySendData = new R902CommandLib.R902InventorySendData(milliseconds, r902filter, (R902CommandLib.R902MetadataFlag)null);
                            reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.MuliteTagInventry, inventorySendData.To_CmdData()));
                        }
                        else
                        {
                            // The embedded path carries the access password and the embedded
                            // command into the inventory request.
                            uint i_accessPassword = (uint)ParamGet__("AccessPassword");//获取访问密码
                            R902CommandLib.R902PassWord passWord = new R902CommandLib.R902PassWord(i_accessPassword);//生成访问密码射频报
                            R902CommandLib.R902Emddata readData = new R902CommandLib.R902Emddata(embeded, passWord);
                            R902CommandLib.R902InventorySendData inventorySendData = new R902CommandLib.R902InventorySendData(milliseconds, readData, r902filter);
                            reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.EmdTagInventry, inventorySendData.To_CmdData()));
                        }
                        // The inventory reply supplies `TagCount`, the number of tags to drain
                        // with fetch commands.
                        R902CommandLib.R902InventoryRevData rd = new R902CommandLib.R902InventoryRevData(reData.Data);

                        int n = 0;
                        // `n` counts tags received so far. For example, 70 reported tags returned
                        // as 30, 30 and 10 take three fetches, ending when `n` reaches 70.
                        while (rd.TagCount > n)
                        {
                            TagReadData[] trd = null;
                            R902CommandLib.R902TagsInvenInfo tagInven;
                            R902CommandLib.R902FetTags SendDatas = new R902CommandLib.R902FetTags(metadataFlags);
                            //抓取标签指令，组数据包，通过天线及协议，填充参数数据将读取到的数据放入reData
                            if(type_ == ReaderType.MT100_A7_FOURANTS || type_ == ReaderType.MT100_A7_TWOANTS)
                            {
                                if (embeded == null)
                                {
                                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.FetchTag, SendDatas.To_CmdData()));
                                    tagInven = new R902CommandLib.R902TagsInvenInfo(reData.Data, true, UseAnts[j], false);
                                }
                                else
                                {
                                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.FetchEmdTag, SendDatas.To_CmdData()));
                                    tagInven = new R902CommandLib.R902TagsInvenInfo(reData.Data, true, UseAnts[j], true);
                                }
                            }
                            else
                            {
                                if (embeded == null)
                                {
                                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.FetchTag, SendDatas.To_CmdData()));
                                    tagInven = new R902CommandLib.R902TagsInvenInfo(reData.Data, false, 0, false);
                                }
                                else
                                {
                                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.FetchEmdTag, SendDatas.To_CmdData()));
                                    tagInven = new R902CommandLib.R902TagsInvenInfo(reData.Data, false, 0, true);
                                }
                            }
                            trd = tagInven.ToTagReadData();
                            //添加标签
                            reads.AddRange(trd);
                            n += tagInven.Count;
                            // Pauses 30 ms between fetch commands.
                            System.Threading.Thread.Sleep(30);
                        }
                    }
                    catch (OpFaidedException ex)
                    {
                        // No tags on one antenna is not an error for the whole read; the loop
                        // moves on to the next antenna.
                        if (ex.errcode == Reader_ErrCode.FAULT_NO_TAGS_FOUND)
                            continue;

                        throw ex;//else 抛出异常
                    }
                }
                // Restores the original timeout once every antenna has been read.
                r902cmd.SetReadTimeout(tmOut);
                //读取完毕，传递参数
                return reads.ToArray();
            }
            else
            {
                return Read_single__(milliseconds);
            }
        }

        /// <summary>
        /// Sends one `SingleTagInventry` per antenna in `UseAnts` and adds the single tag each
        /// reply describes, so the result holds at most one read per antenna. Antennas with no tag
        /// are skipped, and the read timeout is extended and restored the same way as in `Read__`.
        /// </summary>
        internal TagReadData[] Read_single__(int milliseconds)
        {
            int tmOut = r902cmd.GetReadTimeout();
            
            r902cmd.SetReadTimeout(milliseconds + tmOut);
            //组数据包，执行READ
            R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();

            R902CommandLib.R902MetadataFlag metadataFlag;
            // Built once from `metadataFlags` and reused for every antenna.
            metadataFlag = new R902CommandLib.R902MetadataFlag(this.metadataFlags);


            List<TagReadData> reads = new List<TagReadData>();//存放读取到的标签数据

            for (int i = 0; i < UseAnts.Count; i++)
            {
                try
                {
                    SwitchAnt(UseAnts[i], type_);
                    R902CommandLib.R902InventorySendData inventorySendData = new R902CommandLib.R902InventorySendData(milliseconds, r902filter, metadataFlag, 0, R902CommandLib.InventoryWay.Single);
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.SingleTagInventry, inventorySendData.To_CmdData()));
                    R902CommandLib.R902SingleTagInvenInfo p;
                    if (type_ == ReaderType.MT100_A7_FOURANTS || type_ == ReaderType.MT100_A7_TWOANTS)
                        p = new R902CommandLib.R902SingleTagInvenInfo(reData.Data, true, UseAnts[i]);
                    else
                        p = new R902CommandLib.R902SingleTagInvenInfo(reData.Data, false, 0);
                    //添加标签
                    reads.Add(p.ToTagReadData());
                }
                catch (OpFaidedException ex)
                {
                    if (ex.errcode == Reader_ErrCode.FAULT_NO_TAGS_FOUND)
                        continue;
                    throw ex;
                }
            }
            r902cmd.SetReadTimeout(tmOut);
            //读取完毕，传递参数
            return reads.ToArray();

        }
        /// <summary>
        /// Antenna last switched to. It starts at 0, so the first request for antenna 1 still
        /// switches, and it is set to -1 after a failure so the next call always reissues the
        /// switch.
        /// </summary>
        private int lastAnt;
        /// <summary>
        /// 切换天线
        /// </summary>
        private void SwitchAnt(int ant, ReaderType rt)
        {         
            // Repeated requests for the current antenna send nothing. Only the two- and
            // four-antenna A7 models send anything here; for other models the call just records
            // the antenna.
            if (ant != lastAnt)
            {
                try
                {
                    // The two-antenna model selects its antenna with IO 2: low for antenna 1, high
                    // for antenna 2. Any other number sends nothing but is still recorded in
                    // `lastAnt`.
                    if (rt == ReaderType.MT100_A7_TWOANTS)
                    {
                        switch (ant)
                        {
                            case 1:
                                R902CommandLib.R902DataCmdReturn p1 = new R902CommandLib.R902DataCmdReturn();
                                R902CommandLib.R902GPIO g1 = new R902CommandLib.R902GPIO(2, false);
                                p1.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.SetIO, g1.To_CmdData()));
                                break;
                            case 2:
                                R902CommandLib.R902DataCmdReturn p2 = new R902CommandLib.R902DataCmdReturn();
                                R902CommandLib.R902GPIO g2 = new R902CommandLib.R902GPIO(2, true);
                                p2.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.SetIO, g2.To_CmdData()));
                                break;
                        }
                    }
                    else if (rt == ReaderType.MT100_A7_FOURANTS)
                    {
                        // The four-antenna model encodes the antenna in GPO 1 and 2: antenna 1
                        // sets both high, 2 sets 1 high and 2 low, 3 sets 1 low and 2 high, and 4
                        // sets both low. Other numbers throw `Invalid_func_param`. `GPOSet__` is
                        // virtual, so a subclass override is used here.
                        switch (ant)
                        {
                            case 1:
                                GPOSet__(1, true);
                                GPOSet__(2, true);
                                break;
                            case 2:
                                GPOSet__(1, true);
                                GPOSet__(2, false);
                                break;
                            case 3:
                                GPOSet__(1, false);
                                GPOSet__(2, true);
                                break;
                            case 4:
                                GPOSet__(1, false);
                                GPOSet__(2, false);
                                break;
                            default:
                                throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                        }
                    }
                    lastAnt = ant;
                }
                catch(Exception)
                {
                    // Forgetting the antenna after a partial switch forces the next call to resend
                    // both pin settings.
                    lastAnt = -1;
                    throw;
                }
            }
        }


        /// <summary>
        /// Kills the tag matched by `target` using the password argument rather than
        /// `AccessPassword`, in a single attempt with `OpTimeout` carried inside the command. The
        /// filter must be a `Gen2TagFilter`, or the cast throws.
        /// </summary>
        internal override void KillTag__(TagFilter target, uint password)
        {
            LanmeBex.Gen2.Gen2TagFilter target_ = (LanmeBex.Gen2.Gen2TagFilter)target;
            R902CommandLib.R902Filter filter = new R902CommandLib.R902Filter(target_);
            int opTmOut = (ushort)ParamGet__("OpTimeout");
            R902CommandLib.R902PassWord pwd = new R902CommandLib.R902PassWord(password);

            R902CommandLib.R902OpSendData op = new R902CommandLib.R902OpSendData(opTmOut, filter, pwd.PassWord);
            R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
            reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.KillTag, op.To_CmdData()));
            
        }

        /// <summary>
        /// Sends one lock command whose mask and action bits come from the `Gen2LockAction`,
        /// authorised with `AccessPassword`. It is not retried, unlike memory reads and writes.
        /// </summary>
        internal override void LockTag__(TagFilter target, TagLockAction action)
        {
            LanmeBex.Gen2.Gen2TagFilter target_ = (LanmeBex.Gen2.Gen2TagFilter)target;
            R902CommandLib.R902Filter filter = new R902CommandLib.R902Filter(target_);
            int opTmOut = (ushort)ParamGet__("OpTimeout");
            uint i_accessPassword = (uint)ParamGet__("AccessPassword");
            R902CommandLib.R902PassWord passWord = new R902CommandLib.R902PassWord(i_accessPassword);
            LanmeBex.Gen2.Gen2LockAction sentAction = (LanmeBex.Gen2.Gen2LockAction)action;

            R902CommandLib.R902OpSendData op = new R902CommandLib.R902OpSendData(opTmOut, filter, passWord.PassWord, sentAction.Mask, sentAction.Action);
            R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
            reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.LockTag, op.To_CmdData()));
            
        }

        internal override LanmeBex.CustomCmd.CustomResult CustomCmd__(LanmeBex.CustomCmd.CustomCmdType type, LanmeBex.CustomCmd.CustomPara para)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
        /// <summary>
        /// Puts the module into flash-write mode, streams the file in 128-byte chunks to
        /// consecutive flash addresses, asks the module to check the flash against the whole file,
        /// then sends `CarrytoProgram` up to five times. `uiupdate` gets the fraction written after
        /// each chunk.
        /// </summary>
        public override void FirmwareLoad(string filename, Reader.FirmwareUpdate uiupdate)
        {
            FileInfo info = new FileInfo(filename);
            int len = (int)info.Length;
            int olen = len;
            int Address = 0x0010A000;//1,089,536
            int nAdress = Address;

            // MT200 uses a different flash start address; `nAdress` keeps the start for the
            // progress ratio and the check command.
            if (type_ == ReaderType.MT200)
            {
                Address = 0x00103800;
                nAdress = Address;
            }

            using BinaryReader br = new BinaryReader(new StreamReader(filename).BaseStream);
            R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
            try
            {
                // If entering flash-write mode fails, a network link reconnects and a serial link
                // waits one second, then the command is sent once more. A non-OK status on that
                // retry becomes `WFLASH_ERROR`.
                reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.ReadyWriteFlash));
            }
            catch (ModuleException ex)
            {
                if(r902cmd.NetSet)
                {
                    r902cmd.Close();
                    r902cmd.Open(path_);
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.ReadyWriteFlash));
                    if (reData.Status != R902CommandLib.R902Status.OK)
                    {
                        throw new HardwareAlertException(Reader_ErrCode.WFLASH_ERROR);
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.ReadyWriteFlash));
                    if (reData.Status != R902CommandLib.R902Status.OK)
                    {
                        throw new HardwareAlertException(Reader_ErrCode.WFLASH_ERROR);
                    }
                }
            }

            //重要：传输文件之前，必须在射频模块进入bootloade之后进行！
            try 
            {
                while (len > 0)
                {
                    byte[] data = null;
                    int flag, buflen;
                    // A chunk is marked with flag 0xff when it is the last one. A 300-byte file
                    // goes out as 128, 128 and 44 bytes with flags 0, 0 and 0xff; a 256-byte file
                    // sends its second 128-byte chunk with 0xff because `len` is exactly 128
                    // there.
                    if (len >= 128)
                    {
                        data = br.ReadBytes(128);
                        buflen = 128;
                        if (len == 128)
                            flag = 0xff;
                        else
                            flag = 0x00;
                    }
                    else
                    {
                        data = br.ReadBytes(len);
                        // Only a final chunk shorter than 128 bytes is checked, and its length
                        // must be a multiple of 4.
                        if (data.Length % 4 != 0)
                            throw new Exception("升级文件长度错误");
                        buflen = len;
                        flag = 0xff;
                    }

                    if (data == null)
                        throw new Exception("读升级文件失败，或升级文件错误");
                    R902CommandLib.R902WriteFlashSendData writeFlashSendData = new R902CommandLib.R902WriteFlashSendData(flag, Address, data);
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.WriteFlash, writeFlashSendData.To_CmdData()));
                    len -= buflen;
                    Address += buflen;
                    // Progress is bytes written over file length; after the first 128 bytes of a
                    // 256-byte file it reports 0.5.
                    if (uiupdate != null)
                        uiupdate((float)(Address - nAdress) / olen);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the transfer loop reaches the caller as a plain `Exception`
                // carrying the original message.
                throw new Exception(ex.Message);
            }

            using BinaryReader br2 = new BinaryReader(new StreamReader(filename).BaseStream);
            // A second reader loads the whole file at once for the flash check; a short first
            // `Read` gets one more attempt before failing.
            byte[] filedata = new byte[olen];
            int rdLen = br2.Read(filedata, 0, olen);
            if (rdLen != olen)
            {
                rdLen += br2.Read(filedata, rdLen, olen - rdLen);
                if (rdLen != olen)
                    throw new Exception("读升级文件失败");
            }
            R902CommandLib.R902CheckFlashSendData checkFlashSendData = new R902CommandLib.R902CheckFlashSendData(nAdress, filedata);
            reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.CheckFlash, checkFlashSendData.To_CmdData()));

            // A rejected or timed-out `CarrytoProgram` waits 300 ms and clears the input buffer
            // before retrying; the first success returns, and five failures throw.
            int tryCnt = 0;
            while (tryCnt < 5)
            {
                tryCnt++;
                try
                {
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.CarrytoProgram));
                }
                catch (OpFaidedException)
                {
                    Thread.Sleep(300);
                    r902cmd.CleaerBuffer();
                    continue;
                }
                catch (TimeoutException)
                {
                    Thread.Sleep(300);
                    r902cmd.CleaerBuffer();
                    continue;
                }
                return;
            }

            if (tryCnt >= 5)
            {
                throw new Exception("升级失败");
            }
        }
        /// <summary>
        /// MT100_A7 reads the pin through `ARM7BootLoaderCommands` on the raw stream; other models
        /// read all IO states with `GetIOStatus` and index the result by pin.
        /// </summary>
        internal override bool GPIGet__(int pin)
        {
            if (type_ == ReaderType.MT100_A7)
                return ARM7BootLoaderCommands.GPIGet(r902cmd.BsTream, pin);
            else
            {
                R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.GetIOStatus));
                R902CommandLib.R902GPIO p = new R902CommandLib.R902GPIO(reData.Data);
                return p[pin];
            }      
        }
        /// <summary>
        /// Same split as `GPIGet__`. Other models send one `SetIO` command carrying the pin and
        /// state, which is what `SwitchAnt` relies on for the four-antenna model.
        /// </summary>
        internal override void GPOSet__(int pin, bool state)
        {
            if (type_ == ReaderType.MT100_A7)
                ARM7BootLoaderCommands.GPOSet(r902cmd.BsTream, pin, state);
            else
            {
                R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
                R902CommandLib.R902GPIO p = new R902CommandLib.R902GPIO(pin, state);
                reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.SetIO, p.To_CmdData()));
            }
        }

        internal override int ReadTagCount__(int milliseconds)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void ResetTagCount__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override byte[] ReadTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int byteAddress, int byteCount)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Splits the request into 32-word reads at consecutive addresses and concatenates the
        /// results. 70 words from address 4 become reads of 32 at 4, 32 at 36 and 6 at 68; a count
        /// of 0 returns an empty array without sending anything.
        /// </summary>
        internal override ushort[] ReadTagMemWords__(TagFilter target, LanmeBex.Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            int tCount = wordCount / 32;
            int remainCount = wordCount % 32;
            List<ushort> rd = new List<ushort>();
            ushort[] pack = null;
            int i;
            for(i = 0; i < tCount; i++)
            {
                pack = ReadTagMemWords_imp(target, bank, wordAddress + i * 32, 32);
                rd.AddRange(pack);
            }
            if(remainCount != 0)
            {
                pack = ReadTagMemWords_imp(target, bank, wordAddress + i * 32, remainCount);
                rd.AddRange(pack);
            }
            return rd.ToArray();
        }

        /// <summary>
        /// Reads one chunk of at most 32 words, retrying each `OpFaidedException` until `OpTimeout`
        /// milliseconds have passed; other exception types propagate at once.
        /// </summary>
        private ushort[] ReadTagMemWords_imp(TagFilter target, LanmeBex.Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            LanmeBex.Gen2.Gen2TagFilter target_ = (LanmeBex.Gen2.Gen2TagFilter)target;
            R902CommandLib.R902Filter filter = new R902CommandLib.R902Filter(target_);
            int opTmOut = (ushort)ParamGet__("OpTimeout");
            uint i_accessPassword = (uint)ParamGet__("AccessPassword");
            R902CommandLib.R902PassWord passWord = new R902CommandLib.R902PassWord(i_accessPassword);

            R902CommandLib.R902OpSendData op = new R902CommandLib.R902OpSendData(opTmOut, bank, wordAddress, wordCount, filter, null, passWord.PassWord);
            R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
            OpFaidedException lastException = null;
            int start = Environment.TickCount;
            while (Environment.TickCount < start + opTmOut)
            {
                try
                {
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.ReadTagMem, op.To_CmdData()));
                }
                catch (OpFaidedException ex)
                {
                    lastException = ex;
                    continue;
                }
                break;
            }

            // Missing reply data means no attempt succeeded. The last module error is rethrown, or
            // `OPFAILED_BUTUNDINE` if the window expired before any attempt failed.
            if (reData.Data == null)
            {
                if (lastException == null)
                    throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                throw lastException;
            }

            // The reply is converted into the words that were read.
            R902CommandLib.R902ReadMemOpRevData readrd = new R902CommandLib.R902ReadMemOpRevData(reData.Data);
            return readrd.To_UReadData();
        }

        internal override R2000_calibration.Tagtemperture_DATA ReadTagTemperture__(TagFilter target, LanmeBex.Gen2.MemBank bank, int wordAddress, int wordCount, int alltime, int timeselwait, int timereadwait, ushort metaflag = 0x0000)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override R2000_calibration.TagLED_DATA ReadTagLED__(TagFilter target, int timeout, ushort metaflag = 0x0000)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Writes a new EPC to the tag matched by `target`, using the current write mode and
        /// `AccessPassword`, with the same retry window and error choice as `ReadTagMemWords_imp`.
        /// </summary>
        internal override void WriteTag__(TagFilter target, TagData epc)
        {
            LanmeBex.Gen2.Gen2TagFilter target_ = (LanmeBex.Gen2.Gen2TagFilter)target;
            R902CommandLib.R902Filter filter = new R902CommandLib.R902Filter(target_);
            int opTmOut = (ushort)ParamGet__("OpTimeout");
            uint i_accessPassword = (uint)ParamGet__("AccessPassword");
            R902CommandLib.R902PassWord passWord = new R902CommandLib.R902PassWord(i_accessPassword);
            R902CommandLib.R902OpSendData op = new R902CommandLib.R902OpSendData(opTmOut, epc.EPCBytes, filter, null, passWord.PassWord, wwe);
            R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
            OpFaidedException lastException = null;
            int start = Environment.TickCount;
            while (Environment.TickCount < start + opTmOut)
            {
                try
                {
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.WriteEPC, op.To_CmdData()));
                }
                catch (OpFaidedException ex)
                {
                    lastException = ex;
                    continue;
                }
                break;
            }

            if (reData.Data == null)
            {
                if (lastException == null)
                    throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                throw lastException;
            }

            R902CommandLib.R902WriteOpRevData writerd = new R902CommandLib.R902WriteOpRevData(reData.Data);
        }

        internal override void WriteTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int address, byte[] data)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Chunks by 32 words at consecutive addresses. 40 words at address 2 are written as 32
        /// words at 2, then 8 words at 34, each chunk with its own retry window.
        /// </summary>
        internal override void WriteTagMemWords__(TagFilter target, LanmeBex.Gen2.MemBank bank, int address, ushort[] data)
        {
            //一次最大写64B，写32个字，剩余字单独写
            int tCount = data.Length / 32;
            int remainCount = data.Length % 32;
            int i;
            for(i = 0; i < tCount; i++)
            {
                ushort[] buf = new ushort[32];
                Array.Copy(data, i * 32, buf, 0, 32);
                WriteTagMemWords_imp(target, bank, address + i * 32, buf);
            }
            if(remainCount != 0)
            {
                ushort[] buf = new ushort[remainCount];
                Array.Copy(data, i * 32, buf, 0, remainCount);
                WriteTagMemWords_imp(target, bank, address + i * 32, buf);
            }
        }

        /// <summary>
        /// Writes one chunk of at most 32 words with the current write mode, retrying
        /// `OpFaidedException` until `OpTimeout` ms pass.
        /// </summary>
        private void WriteTagMemWords_imp(TagFilter target, LanmeBex.Gen2.MemBank bank, int address, ushort[] data)
        {
            LanmeBex.Gen2.Gen2TagFilter target_ = (LanmeBex.Gen2.Gen2TagFilter)target;
            R902CommandLib.R902Filter filter = new R902CommandLib.R902Filter(target_);
            int opTmOut = (ushort)ParamGet__("OpTimeout");
            uint i_accessPassword = (uint)ParamGet__("AccessPassword");
            R902CommandLib.R902PassWord passWord = new R902CommandLib.R902PassWord(i_accessPassword);

            // Words are packed high byte first, so 0x1234 becomes 0x12 followed by 0x34.
            byte[] ubuf = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                ubuf[2 * i] = (byte)(data[i] >> 8 & 0xff);
                ubuf[2 * i + 1] = (byte)(data[i] & 0xff);
            }
            R902CommandLib.R902DataCmdReturn reData = new R902CommandLib.R902DataCmdReturn();
            R902CommandLib.R902OpSendData op = new R902CommandLib.R902OpSendData(opTmOut, bank, address, ubuf, filter, null, passWord.PassWord, wwe);

            int start = Environment.TickCount;
            OpFaidedException lastException = null;
            while (Environment.TickCount < start + opTmOut)
            {
                try
                {
                    reData.GetData(r902cmd.Build_ToOp_Cmds(R902CommandLib.R902CmdCodeE.WriteTagMem, op.To_CmdData())); 
                }
                catch (OpFaidedException ex)
                {
                    lastException = ex;
                    continue;
                }
                break;
            }
            // Success is judged here by the reply status, not by the presence of reply data as in
            // the read and EPC paths.
            if (reData.Status != R902CommandLib.R902Status.OK)
            {
                if (lastException == null)
                    throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                throw lastException;
            }
        }

        /// <summary>
        /// The base does nothing here; `ARM7R902Reader` overrides it with a raw byte write.
        /// </summary>
        internal override void ResetModule()
        {
        }

        /// <summary>
        /// Reads configuration bytes from module flash with raw commands on the stream, in 200-byte
        /// banks. A serial main board, or any nonzero status at bytes 8 and 9 of a reply, gives an
        /// empty array.
        /// </summary>
        internal byte[] ReadSaveConfigOnReader(int address, byte readlen)
        {
            if (hwdtls_.board == MaindBoard_Type.MAINBOARD_SERIAL)
            {
                return new byte[0];
            }
                
            byte[] rd = null;
            int totalLen = readlen;
            List<byte> blocks = new List<byte>();

            // Address 0 reads the four consecutive banks from `GP_USER0`; any other address reads
            // that single bank.
            if (address == 0)
            {
                //全读，地址从160开始              
                for (byte i = 0; i < 4; i++)
                {
                    blocks.Add((byte)((int)FlashBank.GP_USER0 + i));
                }

            }
            else
            {
                //按地址读
                blocks.Add((byte)address);
            }

            int offset = 0;
            while (totalLen > 0)
            {
                List<byte> ucmd = new List<byte>();
                ucmd.AddRange(readFlash);
                ucmd.Add(blocks[0]);
                r902cmd.BsTream.Write(ucmd.ToArray(), 0, ucmd.ToArray().Length);

                blocks.RemoveAt(0);
                // Each reply is 211 bytes, and its 200-byte payload starts at offset 11.
                byte[] ubuf = new byte[511 - 300];
                int n = ByteStream.ReadAll(r902cmd.BsTream, ubuf, 0, 511 - 300);
                if (ubuf[8] + ubuf[9] != 0)
                    return new byte[0];

                // In a full read, bytes 11 and 12 of the first reply hold the stored length, which
                // replaces `readlen` as the byte count to collect.
                if (offset == 0 && address == 0)
                {
                    totalLen = ByteConv.ToU16(ubuf, 11);
                    rd = new byte[totalLen];
                }

                //从data数组copy到rd数组
                totalLen -= 200;
                if (address != 0)
                    Array.Copy(ubuf, 11, rd, offset, 200);     
                else
                {
                    // The last bank contributes only what is left. For 450 stored bytes, three
                    // banks copy 200, 200 and 50 bytes; `totalLen` goes 250, 50, then -150, and
                    // 200 + (-150) = 50 bytes are copied.
                    if (totalLen > 0)
                    {
                        Array.Copy(ubuf, 11, rd, offset, 200);
                        offset += 200;
                    }
                    else
                    {
                        Array.Copy(ubuf, 11, rd, offset, 200 + totalLen);
                        offset += 200 + totalLen;
                    }
                }
            }
            return rd;
        }
        /// <summary>
        /// Writes configuration bytes to module flash in 200-byte banks, each acknowledged by an
        /// 11-byte reply whose bytes 8 and 9 must be zero. A serial main board refuses with
        /// `err_Not_Support_Op`.
        /// </summary>
        internal void SaveConfigOnReader(int address, byte[] data)
        {
            if (hwdtls_.board == MaindBoard_Type.MAINBOARD_SERIAL)
            {
                throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
            }

            List<byte> blocks = new List<byte>();
            if (data.Length <= 200)
            {
                // Data of up to 200 bytes goes to one bank: an operational data bank named by
                // `address`, or `GP_USER0` for `RECOVERY_BANK` and every other address.
                switch ((FlashBank)address)
                {
                    case FlashBank.RECOVERY_BANK:
                        blocks.Add((byte)FlashBank.GP_USER0);
                        break;
                    case FlashBank.OPERATIONALDATA_BANK_0:
                    case FlashBank.OPERATIONALDATA_BANK_1:
                    case FlashBank.OPERATIONALDATA_BANK_2:
                    case FlashBank.OPERATIONALDATA_BANK_3:
                        blocks.Add((byte)address);
                        break;
                    default:
                        blocks.Add((byte)FlashBank.GP_USER0);
                        break;
                }
            }
            else if (data.Length <= 400 && data.Length > 200)
            {
                blocks.Add((byte)FlashBank.GP_USER0);
                blocks.Add((byte)FlashBank.GP_USER1);
            }
            else if (data.Length <= 600 && data.Length > 400)
            {
                blocks.Add((byte)FlashBank.GP_USER0);
                blocks.Add((byte)FlashBank.GP_USER1);
                blocks.Add((byte)FlashBank.GP_USER2);
            }
            else if (data.Length <= 800 && data.Length > 600)
            {
                blocks.Add((byte)FlashBank.GP_USER0);
                blocks.Add((byte)FlashBank.GP_USER1);
                blocks.Add((byte)FlashBank.GP_USER2);
                blocks.Add((byte)FlashBank.GP_USER3);
            }
            int offset = 0;
            while (blocks.Count > 0)
            {
                List<byte> ucmd = new List<byte>();
                ucmd.AddRange(writeFlash);
                ucmd.Add(blocks[0]);
                // Only the last bank is padded with zeros. 450 bytes write bytes 0 to 199, then
                // 200 to 399, then 400 to 449 followed by 150 zeros.
                if (blocks.Count == 1)
                {
                    for (int i = 0; i < 200; i++)
                    {
                        if (i < data.Length - offset)
                            ucmd.Add(data[offset + i]);
                        else
                            ucmd.Add(0);
                    }
                }
                else
                {
                    for (int i = 0; i < 200; i++)
                    {
                        ucmd.Add(data[offset + i]);
                    }
                    offset += 200;
                }
                r902cmd.BsTream.Write(ucmd.ToArray(), 0, ucmd.ToArray().Length);

                blocks.RemoveAt(0);

                byte[] ubuf = new byte[311 - 300];
                int n = ByteStream.ReadAll(r902cmd.BsTream, ubuf, 0, 311 - 300);
                if (ubuf[8] + ubuf[9] != 0)
                    throw new ReaderParseException("op failed");
            }
        }

        /// <summary>
        /// Variant whose reset and GPIO calls write fixed byte sequences straight to the stream
        /// instead of framed module commands.
        /// </summary>
        internal class ARM7R902Reader : R902Reader
        {
            internal override void ResetModule()
            {
                // Writes 32 bytes of 0xFF and reads no reply.
                byte[] ubuf = new byte[32];
                for  (int i = 0;i< 32; i++)
                    ubuf[i] = 0xFF;
                r902cmd.BsTream.Write(ubuf, 0, 32);
            }
            /// <summary>
            /// Accepts pins 1 to 4. The 6-byte reply must echo the 5 request bytes, and its last
            /// byte is a pin bitmap where bit n-1 is pin n; for example, 0x0A means pins 2 and 4
            /// are high.
            /// </summary>
            internal override bool GPIGet__(int pin)
            {
                if (pin < 1 || pin > 4)
                    throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.INVALID_READER_PARAMETER);
                byte[] ubuf = new byte[5] { 0x49, 0x4F, 0x47, 0x45, 0x54 };
                r902cmd.BsTream.Write(ubuf, 0, ubuf.Length);
                byte[] val = new byte[6];
                ModuleLibrary.ByteStream.ReadAll(r902cmd.BsTream, val, 0, 6);
                if (val[0] != 0x49 || val[1] != 0x4F || val[2] != 0x47 || val[3] != 0x45 || val[4] != 0x54)
                    throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.MSG_FORMAT_ERROR);
                if  (((val[5] >> (pin - 1)) & 0x01) == 0x01)
                    return true;
                else
                    return false;
            }
            /// <summary>
            /// Sends an 8-byte request with the pin at byte 6 and the state as 1 or 0 at byte 7.
            /// The 7-byte reply must match a fixed sequence, or `MSG_FORMAT_ERROR` is thrown.
            /// </summary>
            internal override void GPOSet__(int pin, bool state)
            {
                if (pin < 1 || pin > 4)
                    throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.INVALID_READER_PARAMETER);
                byte[] ubuf = new byte[8];
                ubuf[0] = 0x49;
                ubuf[1] = 0x4F;
                ubuf[2] = 0x53;
                ubuf[3] = 0x45;
                ubuf[4] = 0x54;
                ubuf[5] = 0x01;
                ubuf[6] = (byte)pin;
                if (state)
                    ubuf[7] = 0x01;
                else
                    ubuf[7] = 0x00;
                r902cmd.BsTream.Write(ubuf, 0, ubuf.Length);
                byte[] val = new byte[7];
                ModuleLibrary.ByteStream.ReadAll(r902cmd.BsTream, val, 0, 7);
                if (val[0] != 0x49 || val[1] != 0x4F || val[2] != 0x53 || val[3] != 0x45 || val[4] != 0x54 || val[5] != 0x4F || val[6] != 0x4B)
                    throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.MSG_FORMAT_ERROR);
            }
            /// <summary>
            /// Writes a fixed 4-byte request and expects a fixed 2-byte acknowledgement; anything
            /// else throws `opcode_err`.
            /// </summary>
            public void cmdSetFWBaudRate()
            {
                byte[] c = new byte[] { 0x53, 0x4D, 0x36, 0x45 };
                byte[] ubuf = new byte[2];
                r902cmd.BsTream.Write(c, 0, c.Length);
                ModuleLibrary.ByteStream.ReadAll(r902cmd.BsTream, ubuf, 0, 2);
                if (ubuf[0] != 0x4F || ubuf[1] != 0x4B)
                    throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.opcode_err);        
            }
        }
    }
}
