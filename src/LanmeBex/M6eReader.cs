/*
 * Adapts a ThingMagic serial reader module to the LanmeBex Reader base class. The three-argument
 * InitMrdr creates and connects the ThingMagic reader, then InitParams registers named settings
 * whose getter and setter lambdas forward to ThingMagic parameter paths or to raw serial commands.
 * Tag operations build ThingMagic filters through preTagop, which also checks the TagopProtocol
 * setting, and inventory calls first push the LanmeBex ReadPlan to the device through
 * SetThingMagicReadPlan. The two-argument InitMrdr instead opens a bootloader command channel used
 * for the software version, booting firmware and firmware loading. ReaderException failures are
 * funnelled into TMep2MTep, which always rethrows them as library exceptions, and protocol and
 * region enums are translated through paired dictionaries filled in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using ThingMagic;
using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// Holds two separate device handles: btcommands, set only by the two-argument InitMrdr, and
    /// m6e, set only by the three-argument InitMrdr. Either may still be null, which is why
    /// Disconnect checks both.
    /// </summary>
    internal class M6eReader : Reader
    {
        //boot commands
        private ARM7BootLoaderCommands btcommands = null;//用于升级.

        //M6e
        ThingMagic.Reader m6e = null;

        //TagProtocol mapping
        private Dictionary<TagProtocol, ThingMagic.TagProtocol> mt2tmpotlmap = new Dictionary<TagProtocol, ThingMagic.TagProtocol>();
        /// <summary>
        /// Reverse of mt2tmpotlmap; the TagopProtocol getter uses it to turn the device's protocol
        /// back into the LanmeBex enum.
        /// </summary>
        private Dictionary<ThingMagic.TagProtocol, TagProtocol> tm2mtpotlmap = new Dictionary<ThingMagic.TagProtocol, TagProtocol>();

        //Region mapping
        Dictionary<ThingMagic.Reader.Region, LanmeBex.Region> tm2mtrgmap = new Dictionary<ThingMagic.Reader.Region, LanmeBex.Region>();
        /// <summary>
        /// Used when writing the region to the device, both at connect time and in the Region
        /// setter. Its keys are the LanmeBex regions, so it has one entry fewer than tm2mtrgmap.
        /// </summary>
        Dictionary<LanmeBex.Region, ThingMagic.Reader.Region> mt2tmrgmap = new Dictionary<LanmeBex.Region, ThingMagic.Reader.Region>();

        //constructor
        public M6eReader()
            : base()
        {
            //protocol rever map
            mt2tmpotlmap.Add(TagProtocol.GEN2, ThingMagic.TagProtocol.GEN2);
            // Only these four protocols are mapped. Any other value makes the dictionary indexer
            // throw KeyNotFoundException in TagopProtocol and MtRp2TmRp, which is not a
            // ReaderException and so is not translated by TMep2MTep.
            mt2tmpotlmap.Add(TagProtocol.ISO180006B, ThingMagic.TagProtocol.ISO180006B);
            mt2tmpotlmap.Add(TagProtocol.IPX64, ThingMagic.TagProtocol.IPX64);
            mt2tmpotlmap.Add(TagProtocol.IPX256, ThingMagic.TagProtocol.IPX256);
            // Same four pairs in the opposite direction, so a protocol read from the device and
            // written back keeps its value.
            tm2mtpotlmap.Add(ThingMagic.TagProtocol.GEN2, TagProtocol.GEN2);
            tm2mtpotlmap.Add(ThingMagic.TagProtocol.ISO180006B, TagProtocol.ISO180006B);
            tm2mtpotlmap.Add(ThingMagic.TagProtocol.IPX64, TagProtocol.IPX64);
            tm2mtpotlmap.Add(ThingMagic.TagProtocol.IPX256, TagProtocol.IPX256);

            //rigion rever map
            tm2mtrgmap.Add(ThingMagic.Reader.Region.NA, LanmeBex.Region.NA);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.EU, LanmeBex.Region.EU);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.EU2, LanmeBex.Region.EU2);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.EU3, LanmeBex.Region.EU3);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.IN, LanmeBex.Region.IN);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.JP, LanmeBex.Region.JP);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.KR, LanmeBex.Region.KR);
            // Both KR and KR2 collapse to the one LanmeBex KR value. A region read as KR2 and
            // written back through mt2tmrgmap therefore becomes KR on the device.
            tm2mtrgmap.Add(ThingMagic.Reader.Region.KR2, LanmeBex.Region.KR);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.OPEN, LanmeBex.Region.OPEN);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.PRC, LanmeBex.Region.PRC);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.PRC2, LanmeBex.Region.PRC2);
            tm2mtrgmap.Add(ThingMagic.Reader.Region.UNSPEC, LanmeBex.Region.UNSPEC);
            // There is no LanmeBex KR2 key here. Every LanmeBex region listed maps back to the
            // ThingMagic region of the same name.
            mt2tmrgmap.Add(LanmeBex.Region.NA, ThingMagic.Reader.Region.NA);
            mt2tmrgmap.Add(LanmeBex.Region.EU, ThingMagic.Reader.Region.EU);
            mt2tmrgmap.Add(LanmeBex.Region.EU2, ThingMagic.Reader.Region.EU2);
            mt2tmrgmap.Add(LanmeBex.Region.EU3, ThingMagic.Reader.Region.EU3);
            mt2tmrgmap.Add(LanmeBex.Region.IN, ThingMagic.Reader.Region.IN);
            mt2tmrgmap.Add(LanmeBex.Region.JP, ThingMagic.Reader.Region.JP);
            mt2tmrgmap.Add(LanmeBex.Region.KR, ThingMagic.Reader.Region.KR);
            mt2tmrgmap.Add(LanmeBex.Region.OPEN, ThingMagic.Reader.Region.OPEN);
            mt2tmrgmap.Add(LanmeBex.Region.PRC, ThingMagic.Reader.Region.PRC);
            mt2tmrgmap.Add(LanmeBex.Region.PRC2, ThingMagic.Reader.Region.PRC2);
            mt2tmrgmap.Add(LanmeBex.Region.UNSPEC, ThingMagic.Reader.Region.UNSPEC);
        }
        //--------------------------------------------------------------------
        internal override void ResetModule()
        {
            // Builds a 32-byte block in which every byte is 0xFF.
            byte[] dt = new byte[32];
            for (int i = 0; i < 32; i++)
                dt[i] = 0xff;

            // The block is written straight to the underlying serial port, outside the ThingMagic
            // command framing, and no reply is read back. The as-cast yields null when m6e is not
            // a SerialReader, and the Write then throws NullReferenceException.
            ThingMagic.SerialReader sr = m6e as ThingMagic.SerialReader;
            sr._serialPort.Write(dt,0,32);// reset module, set modulue tobe down.

            // The debug line is written after the bytes are sent, so it shows only that the Write
            // call returned.
            Debug.WriteLine("ResetModule() ----------------------------------");
        }
        //--------------------------------------------------------------------
        private void TMep2MTep(ReaderException exp) 
        {
            // Every branch ends in a throw, including the final rethrow, so this method never
            // returns. Callers put it in their catch blocks and rely on that to skip the return
            // that follows.
            if (exp is ThingMagic.M5eStatusException)
            {
                M5eStatusException m5eexp = (M5eStatusException)exp;
                // The module status code is cast directly to Reader_ErrCode, so the numeric values
                // of the two enumerations have to line up for the error code to mean the same
                // thing.
                throw new OpFaidedException((Reader_ErrCode)m5eexp.Code);
            }
            // Parse failures keep the original exception text as the message. FwBaudRate2
            // deliberately raises this type so its bad-value case ends up here as
            // err_IO_By_Accident.
            if (exp is ReaderParseException) // parse error throw this exception
                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, exp.ToString());
            if (exp is FeatureNotSupportedException)
                throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op); 
            // Communication and fatal errors become FatalInternalException rather than
            // OpFaidedException, so callers can tell a broken link apart from a rejected
            // operation.
            if (exp is ReaderCommException || exp is ReaderFatalException)
                throw new FatalInternalException(Reader_ErrCode.err_IO_com);
            // A module-down condition is reported as need_reset_module_err, which pairs with
            // ResetModule.
            if (exp is ThingMagic.ReaderModuleDown)
            {
                Debug.WriteLine("exp is ThingMagic.ReaderModuleDown");
                throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.need_reset_module_err);
            }


            // Any other ReaderException is rethrown unchanged. Because it uses throw exp, the
            // stack trace starts again at this method.
            throw exp;
        }
        //--------------------------------------------------------------------
        internal override void InitMrdr(string path, ReaderType type)
        {
            // The path is lowercased before it is handed to the bootloader channel. The
            // three-argument InitMrdr also lowercases its path, but only for its substring test.
            string lowercasepath = path.ToLower();
            //bootloader device
            btcommands = new ARM7BootLoaderCommands(lowercasepath);
            //add soft version paramter
            ParamAdd("SoftwareVersion", new Setting(typeof(string), null, false,
                //get
                (val) => 
                {
                    string softversion;
                    // The stream's read timeout is cut to 1000 just for the version query. The
                    // finally block restores it, so a failed query does not leave the shorter
                    // timeout in place.
                    int oldtimeout = btcommands.bstream.readTimeout;
                    btcommands.bstream.readTimeout = 1000;
                    try
                    {
                        try
                        {
                            // Tries the _fw variant first and falls back to cmdGetSoftVersion on
                            // any exception. If the fallback also throws, that exception
                            // propagates after the finally block has restored the timeout.
                            softversion = btcommands.cmdGetSoftVersion_fw();
                        }
                        catch
                        {
                            softversion = btcommands.cmdGetSoftVersion();
                        }
                    }
                    finally
                    {
                        btcommands.bstream.readTimeout = oldtimeout;
                    }
                    return softversion;
                }, null));

            // Setter-only: the assigned value is ignored, cmdBootFirmware is sent, and the lambda
            // returns null.
            ParamAdd("BootFirmware", new Setting(typeof(bool), null, true, null,
                (val) =>
                {
                    btcommands.cmdBootFirmware();
                    return null;
                }));

        }

        private void InitParams()
        {
            ParamClear();

            // Registered with no lambdas. MtRp2TmRp reads it through ParamGet__ to build the Gen2
            // Select filter that narrows every GEN2 inventory.
            ParamAdd("Singulation", new Setting(typeof(TagFilter), null, true));
            // The default is zero. The getter unwraps the ThingMagic Password object into its raw
            // UInt32, and Gen2OpBlockPermaLock_ reads this setting for its access password.
            ParamAdd("AccessPassword", new Setting(typeof(UInt32), 0x00000000, true,
                (val) =>
                {
                    return ((ThingMagic.Gen2.Password)m6e.ParamGet("/reader/gen2/accessPassword"))._value;
                },
                (val) =>
                {
                    m6e.ParamSet("/reader/gen2/accessPassword", new ThingMagic.Gen2.Password((UInt32)val));
                    return val;
                }));
            // Maps to the device's int commandTimeout. The getter's unchecked cast to UInt16 wraps
            // values above 65535; for example 70000 reads back as 4464. The custom commands and
            // WriteTagMemBytes__ use this value as their operation timeout.
            ParamAdd("OpTimeout", new Setting(typeof(UInt16), (UInt16)1000, true,
                (val) => 
                {
                    return (UInt16)((int)m6e.ParamGet("/reader/commandTimeout"));
                },
                (val) => 
                {
                    m6e.ParamSet("/reader/commandTimeout", (int)(UInt16)val);
                    return val;
                }));
            ParamAdd("IPAddress", new Setting(typeof(ReaderIPInfo), null, true,
                //get
                (val) =>
                {
                    SerialReader sr = m6e as SerialReader;
                    string[] strs = new string[3];
                    byte[] mac = null;
                    // GetUrlAddr fills the three strings by reference in the order IP, subnet,
                    // gateway, and supplies the MAC separately. The setter below passes them back
                    // in the same order.
                    sr._serialPort.GetUrlAddr(ref strs[0], ref strs[1], ref strs[2],ref mac);
                    ReaderIPInfo ipinofr =  ReaderIPInfo.Create(strs[0], strs[1], strs[2]);
                    ipinofr.MACADDR = mac;
                    return ipinofr;
                },
                //set
                (val) =>
                {
                    ReaderIPInfo ipinifo = (ReaderIPInfo)val;
                    string[] strs = new string[3];
                    strs[0] = ipinifo.IP;
                    strs[1] = ipinifo.SUBNET;
                    strs[2] = ipinifo.GATEWAY;
                    SerialReader sr = m6e as SerialReader;
                    // IP, subnet, gateway and MAC are written in a single call, so a partial
                    // update requires reading the current ReaderIPInfo first and changing only the
                    // fields you want.
                    sr._serialPort.SetUrlAddr(strs[0], strs[1], strs[2], ipinifo.MACADDR);

                    return val;
                }));
            ParamAdd("ConnectedAntennas", new Setting(typeof(Int32[]), null, false,
                (val) =>
                {
                    Int32[] antportlist = null;
                    try
                    {
                        // Returns whatever port list the device reports at call time, not the
                        // fixed AntennaPorts list.
                        antportlist = (Int32[])m6e.ParamGet("/reader/antenna/connectedPortList");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return antportlist;
                }));
            ParamAdd("Gen2Session", new Setting(typeof(LanmeBex.Gen2.Session), null, true,
                (val) =>
                {
                    // The Session0 initial value only satisfies definite assignment. On failure
                    // TMep2MTep throws before the return, so the default is never returned.
                    LanmeBex.Gen2.Session session = LanmeBex.Gen2.Session.Session0;
                    try
                    {
                        // Unboxing the device's enum straight into the LanmeBex enum keeps its
                        // number. The two Session enums therefore need the same underlying type
                        // and numbering; the setter relies on the same in the other direction.
                        session = (LanmeBex.Gen2.Session)m6e.ParamGet("/reader/gen2/session");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return session;
                },
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/gen2/session", (ThingMagic.Gen2.Session)val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            ParamAdd("Gen2Target", new Setting(typeof(LanmeBex.Gen2.Target), null, true,
                (val) =>
                {
                    LanmeBex.Gen2.Target targetmode = LanmeBex.Gen2.Target.A;
                    try
                    {
                        // Uses the same numeric unboxing as Gen2Session, here between the two
                        // Target enums.
                        targetmode = (LanmeBex.Gen2.Target)m6e.ParamGet("/reader/gen2/target");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return targetmode;
                },
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/gen2/target", (ThingMagic.Gen2.Target)val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            // Encodes Q as a single int: -1 means dynamic Q, and any other value is a static Q
            // whose initial value is the number itself.
            ParamAdd("Gen2Qvalue", new Setting(typeof(int), null, true,
                (val) =>
                {
                    ThingMagic.Gen2.Q q = null;
                    try
                    {  
                        q = (ThingMagic.Gen2.Q)m6e.ParamGet("/reader/gen2/q");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    // Any Q that is not DynamicQ is cast to StaticQ. A device that returned
                    // another Q subtype would throw InvalidCastException here.
                    if (q is ThingMagic.Gen2.DynamicQ)
                    {
                        return -1;
                    }
                    else
                    {
                        return (int)((ThingMagic.Gen2.StaticQ)q).InitialQ;
                    }
                },
                (val) =>
                {
                    int itq = (int)val;
                    try
                    {
                        // For example, -1 selects DynamicQ and 4 selects StaticQ(4). The Byte cast
                        // is unchecked, so 300 would be sent as 44.
                        if(itq ==-1)
                            m6e.ParamSet("/reader/gen2/q", new ThingMagic.Gen2.DynamicQ());   
                        else
                            m6e.ParamSet("/reader/gen2/q", new ThingMagic.Gen2.StaticQ((Byte)itq));
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));

            // Setter-only. The value itself is never sent to the device; it only gates the call.
            ParamAdd("FwBaudRate2", new Setting(typeof(int), null, true, null,
                (val) =>
                {
                    try
                    {
                        // Any value other than 230400 raises ReaderParseException. The catch below
                        // passes it to TMep2MTep, which turns it into OpFaidedException with
                        // err_IO_By_Accident.
                        if((int)val != 230400) throw new ReaderParseException("invalid parameter");
                        cmdSetFWBaudRate();
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));

            // Fixed lists that are not queried from the device. GPIGet__ and GPOSet__ enforce the
            // same 1 to 4 range.
            ParamAdd("GpiList", new Setting(typeof(Int32[]), null, false,
                (val) =>
                {
                    return new Int32[] { 1, 2, 3, 4 };
                }));
            ParamAdd("GpoList", new Setting(typeof(Int32[]), null, false,
                (val) =>
                {
                    return new Int32[] { 1, 2, 3, 4 };
                }));
            ParamAdd("HardwareVersion", new Setting(typeof(String), null, false,
                (val) =>
                {
                    string hwver = null;
                    try
                    {
                        hwver = (String)m6e.ParamGet("/reader/version/hardware");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return hwver;
                }));
            ParamAdd("EmbededCmdOfInventory", new Setting(typeof(EmbededCmdData), null, true));
            ParamAdd("ReadPlan", new Setting(typeof(ReadPlan), null, true));
            // The region read from the device is translated through tm2mtrgmap. A region with no
            // entry raises KeyNotFoundException, which the ReaderException catch does not
            // intercept.
            ParamAdd("Region", new Setting(typeof(LanmeBex.Region), null, true,
                (val) =>
                {
                    LanmeBex.Region region = LanmeBex.Region.UNSPEC;
                    try
                    {
                        region = tm2mtrgmap[(ThingMagic.Reader.Region)m6e.ParamGet("/reader/region/id")];
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return region;
                },
                (val) =>
                {
                    try
                    {
                        // The setter translates through mt2tmrgmap. A LanmeBex region without a
                        // ThingMagic counterpart fails the same way, before anything is sent.
                        m6e.ParamSet("/reader/region/id", mt2tmrgmap[(LanmeBex.Region)val]);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            // Reads and writes a property on the SerialReader object instead of a parameter path,
            // so the value is never sent to the module by this setting.
            ParamAdd("IsFastReadMode", new Setting(typeof(bool), false, true,
                (val) => 
                {
                    SerialReader sr = m6e as SerialReader;
                    return sr.IsFastReadMode;
                },
                (val) => 
                {
                    SerialReader sr = m6e as SerialReader;
                    sr.IsFastReadMode = (bool)val;
                    return val;
                }));
            // Returns the boxed value from ParamGet as is, without converting it to Int32.
            ParamAdd("RfPowerMax", new Setting(typeof(Int32), null, false,
                (val) =>
                {
                    object rfpowermax = null;
                    try
                    {
                        rfpowermax = m6e.ParamGet("/reader/radio/powerMax");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return rfpowermax;
                }));
            // The answer comes from the module type in hwdtls_, not from the device. The micro
            // module reports ports 1 and 2; every other module reports ports 1 to 4.
            ParamAdd("AntennaPorts", new Setting(typeof(Int32[]), null, false,
                (val) =>
                {
                    if (hwdtls_.module == Reader.Module_Type.MODOULE_M6E_MICRO)
                        return new int[] { 1, 2 }; 
                    else
                        return new int[] { 1, 2, 3, 4 };
                }));
            // A set-only test command that passes the UInt32 straight to CmdTestSetFrequency.
            // ReaderExceptions are not translated here.
            ParamAdd("setOperatingFrequency", new Setting(typeof(UInt32), null, true, null,
                (val) =>
                {
                    SerialReader sr = m6e as SerialReader;
                    sr.CmdTestSetFrequency((UInt32)val);
                    return val;
                }));
            ParamAdd("setRegulatoryOpAnt", new Setting(typeof(Int32), null, true, null,
                (val) =>
                {
                    SerialReader sr = m6e as SerialReader;
                    // The same antenna number is used as both the transmit and the receive port.
                    sr.CmdSetTxRxPorts((Int32)val, (Int32)val);
                    return val;
                }));

            ParamAdd("transmitCWSignal", new Setting(typeof(Int32), null, true, null,
                (val) =>
                {
                    SerialReader sr = m6e as SerialReader;
                    bool cwon = false;
                    // Only 1 switches the carrier on; every other value, including 2, switches it
                    // off.
                    if ((int)val == 1)
                        cwon = true;
                    else
                        cwon = false;
                    sr.CmdTestSendCw(cwon);
                    return val;
                }));
            ParamAdd("LicenseMaxPower", new Setting(typeof(byte[]), null, true, null,
                (val) =>
                {
                    SerialReader sr = m6e as SerialReader;
                    byte[] bytepower = (byte[])val;

                    try
                    {
                        // The byte array is passed unchanged as the protocol license key.
                        sr.CmdSetProtocolLicenseKey(bytepower);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            ParamAdd("turnPRBSOn", new Setting(typeof(UInt16), null, true, null,
                (val) =>
                {
                    SerialReader sr = m6e as SerialReader;

                    // The assigned value does double duty: it is both the PRBS argument and the
                    // command timeout while the command runs. For example, 5000 sets
                    // commandTimeout to 5000, runs CmdTestSendPrbs(5000), then restores the
                    // earlier timeout in finally. The surrounding ParamGet and ParamSet calls are
                    // outside any ReaderException translation.
                    int timeout = (int)m6e.ParamGet("/reader/commandTimeout");//get op perframetimeout
                    m6e.ParamSet("/reader/commandTimeout", (int)(UInt16)val);//set op perframetimeout
                    try
                    {
                        sr.CmdTestSendPrbs((UInt16)val);
                    }
                    finally
                    {
                        //set op perframetimeout to old
                        m6e.ParamSet("/reader/commandTimeout", timeout);
                    }
                    return val;
                }));
            ParamAdd("RfPowerMin", new Setting(typeof(Int32), null, false,
                (val) =>
                {
                    object rfpowermin = null;
                    try
                    {
                        rfpowermin = m6e.ParamGet("/reader/radio/powerMin");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return rfpowermin;
                }));
            // Registers the same name as the bootloader-path SoftwareVersion, but reads the
            // version through the ThingMagic reader, which only exists after the three-argument
            // InitMrdr.
            ParamAdd("SoftwareVersion", new Setting(typeof(string), null, false,
                (val) =>
                {
                    string softwareversion = null;
                    try
                    {
                        softwareversion = (string)m6e.ParamGet("/reader/version/software");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return softwareversion;
                }));
            ParamAdd("TagopAntenna", new Setting(typeof(int), null, true, 
                //get
                (val) =>
                {
                    int curopant = 0;
                    try
                    {
                        // The antenna used for single-tag operations such as read, write, lock and
                        // kill. The setter passes the value through unconverted.
                        curopant  = (int)m6e.ParamGet("/reader/tagop/antenna");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return curopant;
                },
                //set
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/tagop/antenna", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            // Encodes Miller values as integers 0 to 3, mapped to FM0, M2, M4 and M8. The getter
            // and setter use the same table, so a value read can be written back unchanged.
            ParamAdd("gen2tagEncoding", new Setting(typeof(int), null, true, 
                //get
                (val)=>
                {
                    int curMC = 0;
                    try
                    {
                        curMC = 0;
                        ThingMagic.Gen2.TagEncoding enctype = (ThingMagic.Gen2.TagEncoding)m6e.ParamGet("/reader/gen2/tagEncoding");
                        switch (enctype)
                        {
                            case ThingMagic.Gen2.TagEncoding.FM0: curMC = 0; break;
                            case ThingMagic.Gen2.TagEncoding.M2: curMC = 1; break;
                            case ThingMagic.Gen2.TagEncoding.M4: curMC = 2; break;
                            case ThingMagic.Gen2.TagEncoding.M8: curMC = 3; break;
                            // An encoding outside the four known values raises
                            // FAULT_SYSTEM_UNKNOWN_ERROR directly, without going through
                            // TMep2MTep.
                            default: throw new OpFaidedException(Reader_ErrCode.FAULT_SYSTEM_UNKNOWN_ERROR);
                        }
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return curMC;
                },
                //set
                (val) =>
                {
                    try
                    {
                        // The M2 initial value is overwritten by every case that does not throw.
                        ThingMagic.Gen2.TagEncoding enctype = ThingMagic.Gen2.TagEncoding.M2;
                        int curMC = (int)val;
                        switch (curMC)
                        {
                            case 0: enctype = ThingMagic.Gen2.TagEncoding.FM0; break;
                            case 1: enctype = ThingMagic.Gen2.TagEncoding.M2; break;
                            case 2: enctype = ThingMagic.Gen2.TagEncoding.M4; break;
                            case 3: enctype = ThingMagic.Gen2.TagEncoding.M8; break;
                            // Values outside 0 to 3 are rejected with Invalid_protocol_param
                            // before anything reaches the device.
                            default: throw new OpFaidedException(Reader_ErrCode.Invalid_protocol_param);                          
                        }
                        m6e.ParamSet("/reader/gen2/tagEncoding", enctype);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));

            ParamAdd("gen2BLF", new Setting(typeof(int), null, true,
                //get
                (val) => 
                {
                    try
                    {
                        int curBLF = (int)m6e.ParamGet("/reader/gen2/BLF");
                        return curBLF;
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                },
                //set
                (val) => 
                {
                    try
                    {
                        // Accepted values are 40, 250, 400 and 640; 40 falls through to the 250
                        // case. Anything else is rejected before ParamSet, and an accepted value
                        // is sent as the boxed int it arrived as.
                        switch ((int)val)
                        {
                            case 40:
                            case 250: break;
                            case 400: break;
                            case 640: break;
                            default: throw new OpFaidedException(Reader_ErrCode.Invalid_protocol_param);
                        }
                        m6e.ParamSet("/reader/gen2/BLF", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));



            // The default is GEN2. preTagop compares this setting against the protocol each tag
            // operation needs, so it must be switched before any ISO180006B memory operation.
            ParamAdd("TagopProtocol", new Setting(typeof(LanmeBex.TagProtocol), LanmeBex.TagProtocol.GEN2, true,
                (val) =>
                {
                    LanmeBex.TagProtocol protocol = LanmeBex.TagProtocol.GEN2;
                    try
                    {
                        protocol = tm2mtpotlmap[(ThingMagic.TagProtocol)m6e.ParamGet("/reader/tagop/protocol")];
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return protocol;
                },
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/tagop/protocol", mt2tmpotlmap[(LanmeBex.TagProtocol)val]);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            ParamAdd("CheckAntConnection", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    bool flg = false;
                    try
                    {
                        // Reads the device's antenna-port check flag; the setter below writes the
                        // same path.
                        flg = (bool)m6e.ParamGet("/reader/antenna/checkPort");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return flg;
                },
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/antenna/checkPort", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));

            ParamAdd("PotlPowerConf", new Setting(typeof(PotlPowerConf), null, true, null,
                (val) =>
                {
                    // Set-only. The object is forwarded unchanged to a custom parameter path, so
                    // its type must match what the reader accepts there.
                    m6e.ParamSet("/slapp/xinda/PotlPowerConf", val);
                    return val;
                }));

            // The device stores power as two lists of [port, power] pairs, one for reading and one
            // for writing. This setting merges them into one AntPower entry per port.
            ParamAdd("AntPowerConf", new Setting(typeof(AntPower[]), null, true,
                (val) =>
                {
                    Int32[][] rpwr = null;
                    Int32[][] wpwr = null;
                    try
                    {
                        rpwr = (Int32[][])m6e.ParamGet("/reader/radio/portReadPowerList");
                        wpwr = (Int32[][])m6e.ParamGet("/reader/radio/portWritePowerList");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }

                    // The read list sets the array length, and the write list is indexed by the
                    // same i. The code therefore expects both lists in the same port order and at
                    // least as long. For example, read {{1,3000},{2,2500}} with write
                    // {{1,2000},{2,2000}} gives port 1 read 3000 write 2000 and port 2 read 2500
                    // write 2000.
                    AntPower[] antpwr = new AntPower[rpwr.Length];
                    for (int i = 0; i < antpwr.Length; i++)
                    {
                        antpwr[i].AntId = (Byte)rpwr[i][0];
                        antpwr[i].ReadPower = (UInt16)rpwr[i][1];
                        antpwr[i].WritePower = (UInt16)wpwr[i][1];
                    }
                    return antpwr;
                },
                (val) =>
                {
                    AntPower[] antpwr = (AntPower[])val;
                    Int32[][] rpwr = new Int32[antpwr.Length][];
                    Int32[][] wpwr = new Int32[antpwr.Length][];
                    // Each AntPower becomes one pair in each list, with AntId repeated as element
                    // 0 of both pairs.
                    for (int i = 0; i < antpwr.Length; i++)
                    {
                        rpwr[i] = new Int32[2];
                        wpwr[i] = new Int32[2];
                        rpwr[i][0] = (Int32)antpwr[i].AntId;
                        wpwr[i][0] = (Int32)antpwr[i].AntId;
                        rpwr[i][1] = (Int32)antpwr[i].ReadPower;
                        wpwr[i][1] = (Int32)antpwr[i].WritePower;
                    }
                    try
                    {
                        // The read list is sent first. If sending the write list fails, the new
                        // read powers have already been applied.
                        m6e.ParamSet("/reader/radio/portReadPowerList", rpwr);
                        m6e.ParamSet("/reader/radio/portWritePowerList", wpwr);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }

                    return val;
                }));
            ParamAdd("ReaderStatistics", new Setting(typeof(ReaderStatistics), null, false,
                (val) =>
                {
                    SerialReader sr = m6e as SerialReader;

                    ReaderStatistics rs = null;
                    try
                    {
                        // Requests three statistic groups in one command; the flag comments name
                        // each group.
                        var t = sr.CmdGetReaderStatistics(
                            SerialReader.ReaderStatisticsFlag.RF_ON_TIME |   //Total time for which RF transmitter has been on since last call.
                            SerialReader.ReaderStatisticsFlag.NOISE_FLOOR |  //Noise floor when RF transmitter is OFF.
                            SerialReader.ReaderStatisticsFlag.NOISE_FLOOR_TX_ON //Noise floor when RF transmitter is ON.
                        );
                        // The arrays are copied into new arrays, so the returned object does not
                        // share storage with the ThingMagic result.
                        rs = new ReaderStatistics();
                        rs.numPorts = t.numPorts;
                        rs.rfOnTime = new UInt32[t.rfOnTime.Length];
                        t.rfOnTime.CopyTo(rs.rfOnTime, 0);

                        rs.noiseFloor = new byte[t.noiseFloor.Length];
                        t.noiseFloor.CopyTo(rs.noiseFloor, 0);

                        rs.noiseFloorTxOn = new byte[t.noiseFloorTxOn.Length];
                        t.noiseFloorTxOn.CopyTo(rs.noiseFloorTxOn, 0);

                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }

                    return rs;
                }));
            ParamAdd("Temperature", new Setting(typeof(byte), null, false,
                (val) =>
                {
                    Byte temper = 0;
                    try
                    {
                        // The device value is unboxed as int and then narrowed to byte, which
                        // wraps values outside 0 to 255.
                        temper = (byte)(int)m6e.ParamGet("/reader/radio/temperature");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return temper;
                }));
            // Stored only. MtRp2TmRp uses it for GEN2 plans, and only when EmbededCmdOfInventory
            // is null.
            ParamAdd("EmdSecureDataOfInventory", new Setting(typeof(EmdSecureReadData), null, true));
            ParamAdd("TransportTimeout", new Setting(typeof(Int32), null, true,
                (val) =>
                {
                    Int32 transptimout = 0;
                    try
                    {
                        // InitMrdr sets this path to 2500 before Connect; this setting reads and
                        // changes it afterwards.
                        transptimout = (Int32)m6e.ParamGet("/reader/transportTimeout");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return transptimout;
                },
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/transportTimeout", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            ParamAdd("SerialCommMsgDebuger", new Setting(typeof(LanmeBex.Reader.SerialCommOutput), null, true, null,
                (val) =>
                {
                    SerialReader sr = m6e as SerialReader;
                    // Set-only. It installs the caller's output object on the SerialReader, which
                    // this class never reads back.
                    sr.serialcommprinter = (SerialCommOutput)val;
                    return val;
                }));

            ParamAdd("IsTransmitPowerSave", new Setting(typeof(bool), null, true, null,
                (val) =>
                {
                    try
                    {
                        // Set-only. The bool goes straight to the device's power-save path.
                        m6e.ParamSet("/reader/radio/enablePowerSave", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            ParamAdd("IsTagDataUniqueByEmddata", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    bool flg = false;
                    try
                    {
                        // This flag and the two that follow control how the ThingMagic reader
                        // merges repeated reads of one tag within a Read__ call.
                        flg = (bool)m6e.ParamGet("/reader/tagReadData/uniqueByData");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return flg;
                },
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/tagReadData/uniqueByData", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }

                    return val;
                }));
            ParamAdd("IsTagDataUniqueByAnt", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    bool flg = false;
                    try
                    {
                        flg = (bool)m6e.ParamGet("/reader/tagReadData/uniqueByAntenna");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return flg;
                },
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/tagReadData/uniqueByAntenna", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));

            ParamAdd("IsTagdataRecordHighestRssi", new Setting(typeof(bool), null, true,
                (val) =>
                {
                    bool flg = false;
                    try
                    {
                        flg = (bool)m6e.ParamGet("/reader/tagReadData/recordHighestRssi");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return flg;
                },
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/tagReadData/recordHighestRssi", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            // The registered default is Tari_25US. The TARI_6_25US local is only a
            // definite-assignment placeholder, because on failure TMep2MTep throws.
            ParamAdd("Gen2Tari", new Setting(typeof(LanmeBex.Gen2.Tari), LanmeBex.Gen2.Tari.Tari_25US, true,
                (val) =>
                {
                    ThingMagic.Gen2.Tari settari = ThingMagic.Gen2.Tari.TARI_6_25US;
                    try
                    {
                        settari = (ThingMagic.Gen2.Tari)m6e.ParamGet("/reader/gen2/tari");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    // Converts between the two Tari enums by number in both directions, so their
                    // numbering must match.
                    return (LanmeBex.Gen2.Tari)settari;
                },
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/gen2/tari", (ThingMagic.Gen2.Tari)val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            ParamAdd("FrequencyHopTable", new Setting(typeof(uint[]), null, true,
                (val) =>
                {
                    uint[] freharr = null;
                    try
                    {
                        // The device stores the hop table as Int32. Each entry is cast element by
                        // element into a new uint array, so changing the returned array does not
                        // affect the device.
                        Int32[] t = (Int32[])m6e.ParamGet("/reader/region/hopTable");
                        freharr = new uint[t.Length];
                        for (int i = 0; i < t.Length; i++)
                            freharr[i] = (uint)t[i];
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return freharr;
                },
                (val) =>
                {
                    try
                    {
                        uint[] freharr = (uint[])val;
                        // The reverse conversion is unchecked: a uint at or above 2^31 becomes a
                        // negative Int32 in the array sent to the device.
                        Int32[] iarr = new Int32[freharr.Length];
                        for (int i = 0; i < freharr.Length; i++)
                            iarr[i] = (int)freharr[i];

                        m6e.ParamSet("/reader/region/hopTable", iarr);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            ParamAdd("PowerMode", new Setting(typeof(byte), null, true,
                (val) =>
                {
                    byte pwmode = 0;
                    try
                    {
                        // Returns the PowerMode's underlying number instead of mapping back
                        // through the setter's switch, so a value read round-trips only if FULL to
                        // SLEEP are numbered 0 to 4.
                        pwmode = (byte)(int)(SerialReader.PowerMode)m6e.ParamGet("/reader/powerMode");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return pwmode;
                },
                (val) =>
                {
                    try
                    {
                        SerialReader.PowerMode powerm = SerialReader.PowerMode.INVALID;
                        // Codes 0 to 4 select FULL, MINSAVE, MEDSAVE, MAXSAVE and SLEEP. Any other
                        // byte raises Invalid_parameter before the device is touched.
                        switch ((byte)val)
                        {
                            case 0: powerm = SerialReader.PowerMode.FULL; break;
                            case 1: powerm = SerialReader.PowerMode.MINSAVE; break;
                            case 2: powerm = SerialReader.PowerMode.MEDSAVE; break;
                            case 3: powerm = SerialReader.PowerMode.MAXSAVE; break;
                            case 4: powerm = SerialReader.PowerMode.SLEEP; break;
                            default: throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                        }

                        m6e.ParamSet("/reader/powerMode", powerm);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));

            // A fixed constant with no setter lambda; the device is never asked.
            ParamAdd("MaxEPCLength", new Setting(typeof(int), 496, true,
                //get
                (val) =>
                {
                    return 496;
                },
                null));

            // Only true has any effect, setting BLF 250 with M8 encoding; false leaves the link
            // unchanged. BestReadSpeed writes the same two parameters, so whichever is set last
            // wins.
            ParamAdd("BestSensitivity", new Setting(typeof(bool), false, true, null,
                (val) =>
                {
                    try
                    {
                        if ((bool)val)
                        {
                            m6e.ParamSet("/reader/gen2/BLF", 250);
                            m6e.ParamSet("/reader/gen2/tagEncoding", ThingMagic.Gen2.TagEncoding.M8);
                        }
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            // The registered default is 160. The getter and setter pass the value to the device's
            // ISO 18000-6B BLF path unconverted.
            ParamAdd("Iso180006bBLF", new Setting(typeof(int), 160, true,
                //get
                (val) =>
                {
                    int b = 0;
                    try
                    {
                        b = (int)m6e.ParamGet("/reader/iso180006b/BLF");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return b;
                },
                //set
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/iso180006b/BLF", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            ParamAdd("Gen2WriteMode", new Setting(typeof(LanmeBex.Gen2.WriteMode), LanmeBex.Gen2.WriteMode.WORD_ONLY, true,
                //get
                (val) => 
                { 
                    LanmeBex.Gen2.WriteMode mode = LanmeBex.Gen2.WriteMode.WORD_ONLY;
                    try
                    {
                        // Reads the device's write mode into the LanmeBex enum by numeric
                        // unboxing. InitMrdr sets WORD_ONLY right after connecting, which matches
                        // the registered default.
                        mode = (LanmeBex.Gen2.WriteMode)m6e.ParamGet("/reader/gen2/writeMode");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return mode;
                },
                //set
                (val) => 
                {
                    try
                    {
                        m6e.ParamSet("/reader/gen2/writeMode", (ThingMagic.Gen2.WriteMode)val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));
            // Only true has any effect, setting BLF 640 with FM0 encoding. This is the opposite
            // end from BestSensitivity, and the two overwrite each other.
            ParamAdd("BestReadSpeed", new Setting(typeof(bool), false, true, null,
                (val) =>
                {
                    try
                    {
                        if ((bool)val)
                        {
                            m6e.ParamSet("/reader/gen2/BLF", 640);
                            m6e.ParamSet("/reader/gen2/tagEncoding", ThingMagic.Gen2.TagEncoding.FM0);
                        }
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return val;
                }));

            ParamAdd("baudRate", new Setting(typeof(int), null, true,
                //get
                (val) =>
                {
                    object baudrate = null;
                    try
                    {
                        // Returns the device's boxed baud rate unconverted. The setter forwards
                        // the value the same way.
                        baudrate = m6e.ParamGet("/reader/baudRate");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    return baudrate;
                },
                //set
                (val) =>
                {
                    try
                    {
                        m6e.ParamSet("/reader/baudRate", val);
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }

                    return val;
                }));

            // Reading this setting has a side effect: it loads the saved configuration block from
            // flash and applies it to this reader through BytesToParams. It then returns the
            // passed value unchanged.
            ParamAdd("InternalSaveConfiguration", new Setting(typeof(ReaderConfiguration), null, true,
                (val) =>
                {
                    try
                    {
                        // Requests 200 bytes from address 0. At address 0 ReadSaveConfigOnReader
                        // replaces that count with the length stored in the block header. An empty
                        // result from a failed read is still passed to BytesToParams.
                        byte[] osd = ReadSaveConfigOnReader(0, 200);
                        Console.WriteLine("read:");
                        for (int i = 0; i < osd.Length; i++)
                        {
                            Console.Write("{0:X2} ",osd[i]);
                        }
                        Console.WriteLine("");
                        ParamsSave.BytesToParams(this, osd);
                    }
                    catch (ReaderException)
                    {
                        // A ReaderException during the load is swallowed, so callers cannot tell
                        // from the return value whether anything was applied.
                        return val;
                    }
                    return val;
                }, null));

            ParamAdd("SaveConfiguration", new Setting(typeof(ReaderConfiguration), null, true, null,
                (val) =>
                {
                    ReaderConfiguration r = (ReaderConfiguration)val;
                    // Save serialises all parameters; Erase writes the PARAMLS.NONE serialisation
                    // over the same area. Any other code is rejected before flash is touched.
                    if (r.ReaderConfCode == ReaderConfiguration.SaveConfCode.SaveConf_Save)
                        SaveConfigOnReader(0, ParamsSave.ParamsTobytes(this, PARAMLS.ALL));
                    else if (r.ReaderConfCode == ReaderConfiguration.SaveConfCode.SaveConf_Erase)
                        SaveConfigOnReader(0, ParamsSave.ParamsTobytes(this, PARAMLS.NONE));
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    return val;
                }));

            // The setting is declared as byte but returns a byte[]. Each of the first 12
            // characters of the serial string is parsed as a single digit; for example
            // "123456789012" gives {1,2,3,4,5,6,7,8,9,0,1,2}.
            ParamAdd("ReaderDetails", new Setting(typeof(byte), null, false,
                (val) =>
                {
                    string readdetails = string.Empty;
                    try
                    {
                        readdetails = (String)m6e.ParamGet("/reader/version/serial");
                    }
                    catch (ReaderException exp)
                    {
                        TMep2MTep(exp);
                    }
                    // Only an exactly empty string takes the empty-array branch. A non-digit
                    // character makes Byte.Parse throw FormatException, and fewer than 12
                    // characters makes Substring throw ArgumentOutOfRangeException.
                    if (string.Empty != readdetails)
                    {
                        byte[] bytedatails = new byte[12];
                        for (int i = 0; i < bytedatails.Length; i++)
                            bytedatails[i] = Byte.Parse(readdetails.Substring(i, 1));

                        return bytedatails;
                    }
                    else
                        return new byte[0];
                }));
        }
        //--------------------------------------------------------------------
        internal override void ResetTagCount__()
        {
            SerialReader sr = m6e as SerialReader;
            // Clears the module's stored tag buffer, which ReadTagCount__ fills through
            // CmdReadTagMultiple.
            sr.CmdClearTagBuffer();
        }
        //--------------------------------------------------------------------
        internal override void EraseDataOnReader_()
        {
            SerialReader sr = m6e as SerialReader;
            // Erases flash sector 3, using the same fixed constant that SaveConfigOnReader passes
            // before it rewrites the configuration.
            sr.CmdEraseFlash(3, 0x79138766);
        }

        //--------------------------------------------------------------------
        internal override void SaveDataToReader_(int address, byte[] data)
        {
            SerialReader sr = m6e as SerialReader;

            // Writes the whole array in one command at the given address. It does not erase first
            // or split into 200-byte chunks the way SaveConfigOnReader does.
            sr.CmdWriteFlash(3, (uint)address, 0x76346700, data.Length, data, 0);
        }
        //--------------------------------------------------------------------
        internal void SaveConfigOnReader(int address, byte[] data)
        {
            // Writing depends on the board type in hwdtls_. Any board other than serial or ARM7
            // falls through both branches and nothing is written.
            SerialReader sr = m6e as SerialReader;
            if (hwdtls_.board == MaindBoard_Type.MAINBOARD_SERIAL)
            {
                // The serial board erases the sector once, then writes in chunks of at most 200
                // bytes, advancing the address by 200 after each one.
                sr.CmdEraseFlash(3, 0x79138766);
                List<byte> lstdata = new List<byte>();
                int has_write_len = 0, each_package = 0;
                int data_tobe_write_len = data.Length;
                do
                {
                    lstdata.Clear();
                    // For example, 450 bytes are written as 200 at 0, 200 at 200 and 50 at 400.
                    // Because this is a do-while, empty data still sends one zero-length write.
                    each_package = data_tobe_write_len > 200 ? 200 : data_tobe_write_len;
                    for (int i = has_write_len; i < (has_write_len + each_package); i++)
                    {
                        lstdata.Add(data[i]);
                    }
                    has_write_len += each_package;
                    data_tobe_write_len -= each_package;

                    sr.CmdWriteFlash(3, (uint)address, 0x76346700, lstdata.Count, lstdata.ToArray(), 0);
                    address += 200;
                } while (data_tobe_write_len > 0);
            }
            else if (hwdtls_.board == MaindBoard_Type.MAINBOARD_ARM7)
            {
                // The ARM7 board writes whole 200-byte banks with raw frames: the writeFlash
                // prefix, one bank byte, and 200 data bytes.
                List<byte> lstbytes = new List<byte>();
                int has_write_len = 0;
                // The bank list depends on the length: up to 200 bytes uses one bank, up to 400
                // uses two, up to 600 three, and up to 800 four. Only the single-bank case honours
                // a GP_USER bank passed as address.
                if (data.Length <= 200)
                {
                    switch ((FlashBank)address)
                    {
                        case FlashBank.GP_USER0:
                        case FlashBank.GP_USER1:
                        case FlashBank.GP_USER2:
                        case FlashBank.GP_USER3: lstbytes.Add((byte)address); break;
                        default: lstbytes.Add((byte)FlashBank.GP_USER0); break;//0xa0
                    }                   
                }
                else if (data.Length <= 400 && data.Length > 200)
                {
                    lstbytes.Add((byte)FlashBank.GP_USER0);
                    lstbytes.Add((byte)FlashBank.GP_USER1);                  
                }
                else if (data.Length <= 600 && data.Length > 400)
                {
                    lstbytes.Add((byte)FlashBank.GP_USER0);
                    lstbytes.Add((byte)FlashBank.GP_USER1);
                    lstbytes.Add((byte)FlashBank.GP_USER2);
                }
                else if (data.Length <= 800 && data.Length > 600)
                {
                    lstbytes.Add((byte)FlashBank.GP_USER0);
                    lstbytes.Add((byte)FlashBank.GP_USER1);
                    lstbytes.Add((byte)FlashBank.GP_USER2);
                    lstbytes.Add((byte)FlashBank.GP_USER3);
                }
                while (lstbytes.Count > 0)
                {
                    List<byte> cmdbts = new List<byte>();
                    cmdbts.AddRange(writeFlash);
                    cmdbts.Add(lstbytes[0]);
                    // The final bank copies whatever is left and pads with zeros up to 200. For
                    // example, 450 bytes fill USER0 and USER1 completely, then put 50 data bytes
                    // and 150 zeros in USER2.
                    if (lstbytes.Count == 1)
                    {
                        for (int i = 0; i < 200; i++)
                            if (i < data.Length - has_write_len) 
                                cmdbts.Add(data[has_write_len + i]);
                            else 
                                cmdbts.Add(0);
                    }
                    else
                    {
                        for (int i = 0; i < 200; i++)
                        {
                            cmdbts.Add(data[has_write_len + i]);
                        }
                        has_write_len += 200;
                    }
                    sr._serialPort.Write(cmdbts.ToArray(), 0, cmdbts.ToArray().Length);
                    lstbytes.RemoveAt(0);

                    byte[] b = new byte[11];
                    // Each frame is answered with an 11-byte reply. Bytes 8 and 9 must sum to
                    // zero, or the write is reported as ReaderParseException and the remaining
                    // banks are skipped.
                    ByteStream.ReadAll(sr._serialPort, b, 0, 11);
                    if (b[8] + b[9] != 0)
                        throw new ReaderParseException("op failed");
                }
            
            }
        }
        //--------------------------------------------------------------------
        internal byte[] ReadSaveConfigOnReader(int address, byte readlen)
        {
            // Reading mirrors SaveConfigOnReader's two board paths. Any other board type returns
            // an empty array.
            SerialReader sr = m6e as SerialReader;
            if (hwdtls_.board == MaindBoard_Type.MAINBOARD_SERIAL)
            {
                byte[] configdata = null;
                int iCalget = readlen;
                int index = 0;
                while (iCalget > 0)
                {
                    // The readlen parameter is reused as the size of each chunk, capped at 200.
                    readlen = iCalget > 200 ? (byte)200 : (byte)iCalget;
                    Byte[] readdata = null;
                    try
                    {
                        // Any failure in a flash read, not only a ReaderException, returns an
                        // empty array instead of throwing.
                        readdata = sr.CmdReadFlash(3, (uint)address, readlen);
                    }
                    catch
                    {
                        return new byte[0]; 
                    }
                    if (null == readdata)
                        return new byte[0];//读取的数据为空，则返回

                    // At address 0 the first chunk's header replaces the requested length: the
                    // first two bytes give the total length, and the third byte must be 1. A total
                    // above 2048 or a wrong third byte returns an empty array.
                    if (index == 0 && address == 0)
                    {
                        iCalget = ByteConv.ToU16(readdata, 0);
                        if(iCalget> 2048 || readdata[2] != 1)
                            return new byte[0];

                        configdata = new byte[iCalget];
                    }

                    // The header bytes stay in the result, since copying starts at index 0 of each
                    // chunk. For a total of 450, the loop copies 200, then 200, then 50 (200 +
                    // (-150)), filling exactly 450 bytes.
                    iCalget -= 200;
                    if (iCalget > 0)
                    {
                        Array.Copy(readdata, 0, configdata, index, 200);
                        index += 200;
                        address += 200;
                    }
                    else
                    {
                        Array.Copy(readdata, 0, configdata, index, 200 + iCalget);
                        index += 200 + iCalget;
                    }
                }
                return configdata;
            }
            else if (hwdtls_.board == MaindBoard_Type.MAINBOARD_ARM7)
            {
                // The ARM7 path reads one bank per raw frame. At address 0 it queues GP_USER0 and
                // the three bank codes that follow it numerically; otherwise it queues only the
                // given bank.
                byte[] configdata = null;
                int iCalget = readlen;

                List<byte> lstbytes = new List<byte>();
                if (address == 0)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        lstbytes.Add((byte)((int)FlashBank.GP_USER0 + i));
                    }
                }
                else
                {
                    lstbytes.Add((byte)address);
                }

                int index = 0;
                while (iCalget > 0)
                {
                    List<byte> cmdbts = new List<byte>();
                    cmdbts.AddRange(readFlash);
                    cmdbts.Add(lstbytes[0]);
                    sr._serialPort.Write(cmdbts.ToArray(), 0, cmdbts.ToArray().Length);
                    lstbytes.RemoveAt(0);

                    byte[] readdata = new byte[200 + 11];//frame len

                    // The port's read timeout is set to 400 for each frame and is not restored
                    // afterwards.
                    sr._serialPort.readTimeout = 400;
                    // Each reply is 211 bytes: an 11-byte header followed by the 200 bank bytes.
                    ByteStream.ReadAll(sr._serialPort, readdata, 0, 200 + 11);
                    
                    // Header bytes 8 and 9 must sum to zero; otherwise an empty array is returned.
                    if (readdata[8] + readdata[9] != 0)
                        return new byte[0];

                    if (index == 0 && address == 0)
                    {
                        // The stored length sits at the start of the payload, at index 11 of the
                        // reply. Unlike the serial path, this one has neither the 2048 limit nor
                        // the format-byte check.
                        iCalget = ByteConv.ToU16(readdata, 11);
                        configdata = new byte[iCalget];
                    }

                    iCalget -= 200;
                    if (address != 0)
                        Array.Copy(readdata, 11, configdata, index, 200);
                    else
                    {
                        // Trimming follows the serial path. For example, a length of 450 reads
                        // three banks and copies 200, 200 and 50 bytes.
                        if (iCalget > 0)
                        {
                            Array.Copy(readdata, 11, configdata, index, 200);
                            index += 200;
                        }
                        else
                        {
                            Array.Copy(readdata, 11, configdata, index, 200 + iCalget);
                            index += 200 + iCalget;
                        }
                    }
                   
                }
                return configdata;
            }

            return new byte[0];
        }

        //--------------------------------------------------------------------
        internal override byte[] ReadDataOnReader_(int address, byte readlen)
        {
            SerialReader sr = m6e as SerialReader;
            // A single flash read of up to readlen bytes, with no header interpretation or
            // chunking.
            return sr.CmdReadFlash(3, (uint)address, readlen);
        }
        //--------------------------------------------------------------------
        public override void Disconnect()
        {
            // Reading is stopped before either handle is released. Both handles are checked for
            // null, because a connection made through one InitMrdr overload leaves the other field
            // unset.
            StopReading();
            if(btcommands != null)
                btcommands.Close();

            if (m6e != null)
                m6e.Dispose();
        }
        //--------------------------------------------------------------------
        public override void FirmwareLoad(string filename, FirmwareUpdate uiupdate)
        {
            // Requires the bootloader InitMrdr to have run first, since btcommands is used
            // unchecked. The reader type is always M6_A7_FOURANTS, whatever type was given at
            // init.
            btcommands.FirmwareLoad(filename, uiupdate, 115200, ReaderType.M6_A7_FOURANTS);  //使用BOOT时波特率115200连接
        }
        //--------------------------------------------------------------------
        internal override void InitMrdr(string path, LanmeBex.Region region, ReaderType type)
        {
            try
            {
                // Builds the ThingMagic connection URI from the caller's path. The transport
                // timeout is set to 2500 before Connect is called.
                string connectstr = "tmr:///" + path;
                m6e = ThingMagic.Reader.Create(connectstr);
                m6e.ParamSet("/reader/transportTimeout", 2500);
                m6e.Connect();
                // Settings are registered only after Connect succeeds, so a failed connection
                // leaves the parameter table from any earlier state.
                InitParams();

                try
                {
                    // A failure to set the region is ignored, including a KeyNotFoundException for
                    // a region with no mapping. Connection then continues with the device's
                    // current region.
                    m6e.ParamSet("/reader/region/id", mt2tmrgmap[region]);
                }
                catch {}
                m6e.ParamSet("/reader/gen2/writeMode", ThingMagic.Gen2.WriteMode.WORD_ONLY);

                //波特率默认的115200，切换到230400
                string lowercasepath = path.ToLower();
                // The test runs on the lowercased path, so any path containing "com" or "pci"
                // keeps the default rate. For example, COM3 skips the switch, while /dev/ttyS0
                // switches to 230400 through the FwBaudRate2 setting.
                if (!lowercasepath.Contains("com") && !lowercasepath.Contains("pci"))
                    ParamSet__("FwBaudRate2",230400);
            }
            catch (ReaderException exp)
            {
                // Only ReaderException is translated. Errors from the switch or from the
                // dictionary lookup escape in their original form.
                TMep2MTep(exp);
            }
          
        }
        //--------------------------------------------------------------------
        internal override void LoadImage(byte[] epcAndUserData)
        {
            SerialReader sr = m6e as SerialReader;
            try
            {
                // Passes fixed numeric arguments along with the caller's data to the image-load
                // command.
                sr.CmdHiggs3LoadImage(1000, 0, 0, 0, 13312, epcAndUserData);
            }
            catch(ReaderException exp)
            {
                TMep2MTep(exp);
            }
        }
        //--------------------------------------------------------------------
        internal override void KillTag__(TagFilter target, uint password)
        {
            try
            {
                // preTagop with GEN2 requires TagopProtocol to be GEN2; otherwise it throws
                // Invalid_protocol_param before the kill is sent.
                m6e.KillTag(preTagop(TagProtocol.GEN2,target), new ThingMagic.Gen2.Password(password));
            }
            catch (ReaderException exp)
            {
                TMep2MTep(exp);
            }
        }
        //--------------------------------------------------------------------
        internal override void LockTag__(TagFilter target, TagLockAction action)
        {
            // The protocol comes from the TagopProtocol setting, not from the caller. The action
            // must be the matching LanmeBex lock-action type, or the cast throws
            // InvalidCastException.
            TagProtocol potl = (TagProtocol)ParamGet__("TagopProtocol");
            ThingMagic.TagFilter mytagfilter = preTagop(potl, target);
            ThingMagic.TagLockAction mylockaction = null;
            if (potl == TagProtocol.GEN2)   
            {
                LanmeBex.Gen2.Gen2LockAction commaction = (LanmeBex.Gen2.Gen2LockAction)action;
                mylockaction = new ThingMagic.Gen2.LockAction(commaction.Mask, commaction.Action); 
            }
            else if (potl == TagProtocol.ISO180006B)
            {
                LanmeBex.ISO180006b.ISO180006bLockAction mylock = (LanmeBex.ISO180006b.ISO180006bLockAction)action;
                // ISO 18000-6B locking needs only a start address, narrowed here to Byte.
                mylockaction = new ThingMagic.Iso180006b.LockAction((Byte)mylock.startaddr_);
            }

            try
            {
                m6e.LockTag(mytagfilter, mylockaction);
            }
            catch (ReaderException exp)
            {
                TMep2MTep(exp);
            }
        }
        //--------------------------------------------------------------------
        internal override TagReadData ReadSingle_(ushort timeout)
        {
            SerialReader sr = m6e as SerialReader;
            ThingMagic.TagProtocol mypotl = ThingMagic.TagProtocol.GEN2;

            TagReadData tagdata;
            // Always reads GEN2 with all metadata and no filter, whatever TagopProtocol says.
            // Device errors are not passed through TMep2MTep.
            ThingMagic.TagReadData myrdata = sr.CmdReadTagSingle(timeout, SerialReader.TagMetadataFlag.ALL,null, mypotl);
            tagdata = null;

            if (myrdata._tagData.Protocol == ThingMagic.TagProtocol.GEN2)
                tagdata = new TagReadData(new LanmeBex.Gen2.Gen2TagData(myrdata.Epc), myrdata.Antenna);
            else if (myrdata._tagData.Protocol == ThingMagic.TagProtocol.ISO180006B)
                tagdata = new TagReadData(new LanmeBex.ISO180006b.ISO180006bTagData(myrdata.Epc), myrdata.Antenna);
            else if (myrdata._tagData.Protocol == ThingMagic.TagProtocol.IPX64)
                tagdata = new TagReadData(new LanmeBex.Ipx.IPX64TagData(myrdata.Epc), myrdata.Antenna);
            else if (myrdata._tagData.Protocol == ThingMagic.TagProtocol.IPX256)
                tagdata = new TagReadData(new LanmeBex.Ipx.IPX256TagData(myrdata.Epc), myrdata.Antenna);
            tagdata.pvtAntenna = myrdata.Antenna;
            tagdata.pvtLqi = myrdata.Rssi;
            tagdata.pvtReadCount = myrdata.ReadCount;
            tagdata.pvtFrequency = myrdata.Frequency;
            tagdata.pvtPhase = myrdata.Phase;
            // The timestamp is taken on the host after the read returns, and the offset is fixed
            // at 0.
            tagdata.pvtBaseTime = DateTime.Now;
            tagdata.pvtReadOffset = 0;
            return tagdata;
        }
        //--------------------------------------------------------------------
        internal override int ReadTagCount__(int milliseconds)
        {
            SerialReader sr = m6e as SerialReader;

            // The current LanmeBex plan is pushed first, then read back, so the count reflects the
            // latest ReadPlan and Singulation settings.
            SetThingMagicReadPlan();

            ThingMagic.SimpleReadPlan myrdplan = m6e.ParamGet("/reader/read/plan") as ThingMagic.SimpleReadPlan;
            // Only a simple plan is accepted. A MultiReadPlan reads back as another type, the
            // as-cast yields null, and the method throws INVALID_READER_PARAMETER.
            if (myrdplan == null)
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            
            SerialReader.AntennaSelection antselectoin = sr.PrepForSearch(myrdplan);

            // The antenna selection from PrepForSearch is combined with large-population support,
            // and the returned count is cast to int.
            return (int)sr.CmdReadTagMultiple((ushort)milliseconds, antselectoin
                | SerialReader.AntennaSelection.LARGE_TAG_POPULATION_SUPPORT,
                myrdplan.Filter, myrdplan.Protocol);
        }

        //--------------------------------------------------------------------
        internal override byte[] ReadTagMemBytes__(LanmeBex.TagFilter target,
            LanmeBex.ISO180006b.MemBank bank, int byteAddress, int byteCount)
        {
            byte[] data = null;
            try
            {
                // preTagop requires TagopProtocol to be ISO180006B and the target to be
                // ISO180006bTagData.
                data = m6e.ReadTagMemBytes(preTagop(TagProtocol.ISO180006B,target), 0, byteAddress, byteCount);
            }
            catch (ReaderException exp)
            {
                TMep2MTep(exp);
            }
            return data;
        }
        //--------------------------------------------------------------------
        internal override void WriteTagMemBytes__(LanmeBex.TagFilter target,
            LanmeBex.ISO180006b.MemBank bank, int address, byte[] data)
        {
            // The current OpTimeout is saved first, so the finally block can restore it whether
            // the write succeeds or fails.
            UInt16 timeout = (UInt16)ParamGet__("OpTimeout");
            try
            {
                try
                {
                    // Allows 40 timeout units per byte, and raises OpTimeout only when that
                    // exceeds the current value. For example, 30 bytes need 1200, which is above
                    // the 1000 default, so the timeout is raised for this write.
                    UInt16 needtiemout = (UInt16)(40 * data.Length);
                    if (needtiemout > timeout)
                        ParamSet__("OpTimeout", needtiemout);
                    
                    m6e.WriteTagMemBytes(preTagop(TagProtocol.ISO180006B, target), 0, address, data);
                }
                catch (ReaderException exp)
                {
                    TMep2MTep(exp);
                }
            }
            finally
            {
                ParamSet__("OpTimeout", timeout);
            }
        }
        //--------------------------------------------------------------------
        internal override void WriteTag__(LanmeBex.TagFilter target, LanmeBex.TagData epc)
        {
            try
            {
               // Rewrites the EPC of the GEN2 tag chosen by target. A null target writes without a
               // Select filter.
               m6e.WriteTag(preTagop(TagProtocol.GEN2,target), new ThingMagic.TagData(epc.EPC));
            }
            catch (ReaderException exp)
            {
                TMep2MTep(exp);
            }
        }
        //--------------------------------------------------------------------
        private ThingMagic.TagFilter preTagop(TagProtocol potl, LanmeBex.TagFilter target)
        {
            // Turns a LanmeBex filter into a ThingMagic one, and first checks that TagopProtocol
            // matches the protocol the operation needs. For GEN2 a null target means no filter;
            // for ISO180006B a target is mandatory.
            ThingMagic.TagFilter mytagfilter = null;
            if (potl == LanmeBex.TagProtocol.GEN2)
            {
                if (LanmeBex.TagProtocol.GEN2 != (TagProtocol)ParamGet__("TagopProtocol"))
                    throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.Invalid_protocol_param);
                if (target != null)
                    mytagfilter = new ThingMagic.Gen2.Select(target.IsInvert, (ThingMagic.Gen2.Bank)target.FilterBank, (uint)target.FilterAddress, (ushort)target.FilterLength, target.FilterData);
            }
            else if (potl == LanmeBex.TagProtocol.ISO180006B)
            {
                if(LanmeBex.TagProtocol.ISO180006B != (TagProtocol)ParamGet__("TagopProtocol"))
                    throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.Invalid_protocol_param); 
                if (target == null) throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                // The ISO 18000-6B filter is built from the tag's EPC only. Any other TagFilter
                // subtype is rejected.
                if (!(target is LanmeBex.ISO180006b.ISO180006bTagData))
                    throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.Invalid_func_param);
                mytagfilter = new ThingMagic.Iso180006b.TagData(((LanmeBex.ISO180006b.ISO180006bTagData)target).EPC);
            }
            // Protocols other than GEN2 and ISO180006B skip both checks and return a null filter.
            return mytagfilter;
        }
        //--------------------------------------------------------------------
        internal override void WriteTagMemWords__(TagFilter target,
            LanmeBex.Gen2.MemBank bank, int address, UInt16[] data)
        {
            try
            {
                // Writes in frames of at most 120 words. For example, 250 words at address 10 are
                // written as 120 at 10, 120 at 130 and 10 at 250; empty data writes nothing.
                int packagelen = 120;// single package max words 
                UInt16[] datapackage = new UInt16[packagelen];

                ThingMagic.TagFilter taag = preTagop(TagProtocol.GEN2, target);

                int i;
                for (i = 0; i < data.Length / packagelen; i++)
                {
                    // The same 120-word buffer is refilled for every full frame. Only the
                    // remainder gets a smaller, exact-size array.
                    Array.Copy(data, i * packagelen, datapackage, 0, packagelen);

                    m6e.WriteTagMemWords(taag, (int)bank, address + i * packagelen, datapackage);
                }

                int leftlen = data.Length % packagelen;
                if (leftlen != 0)
                {
                    datapackage = new UInt16[leftlen];
                    Array.Copy(data, i * packagelen, datapackage, 0, leftlen);

                    m6e.WriteTagMemWords(taag, (int)bank, address + i * packagelen, datapackage);
                }
            }
            catch (ReaderException exp)
            {
                TMep2MTep(exp);
            }
        }
        //--------------------------------------------------------------------
        internal override byte[] Gen2OpBlockPermaLock_(TagFilter target,
            int startblk, int blkrange, byte[] mask)
        {
            // PrepForTagop runs before the command. Device errors are not passed through TMep2MTep
            // here.
            SerialReader sr = m6e as SerialReader;

            byte readLock = 0;
            sr.PrepForTagop();

            ThingMagic.Gen2.Select select = null;

            // The read-lock flag is 0 when mask is null and 1 otherwise.
            if (mask == null)
                readLock = 0;
            else
                readLock = 1;
            if(target != null)
                select = new ThingMagic.Gen2.Select(target.IsInvert,(ThingMagic.Gen2.Bank) target.FilterBank,(uint)target.FilterAddress,(ushort)target.FilterLength,target.FilterData);
            
            // Always targets the USER bank, with the timeout and password taken from the OpTimeout
            // and AccessPassword settings.
            return sr.CmdGEN2BlockPermaLock((UInt16)ParamGet__("OpTimeout"), 
                readLock, 
                ThingMagic.Gen2.Bank.USER, 
                (uint)startblk,
                 (byte)blkrange, mask, 
                 (uint)ParamGet__("AccessPassword"), select);
        }
        //--------------------------------------------------------------------
        internal override LanmeBex.CustomCmd.CustomResult CustomCmd__(TagFilter target,
            LanmeBex.CustomCmd.CustomCmdType type, LanmeBex.CustomCmd.CustomPara para)
        {
            SerialReader sr = m6e as SerialReader;

            // Unlike preTagop, this builds the Select filter directly without checking
            // TagopProtocol. A null target sends no filter.
            sr.PrepForTagop();

            ThingMagic.Gen2.Select select = null;
            if(target !=null)
                select = new ThingMagic.Gen2.Select(target.IsInvert, (ThingMagic.Gen2.Bank)target.FilterBank, (uint)target.FilterAddress, (ushort)target.FilterLength, target.FilterData);

            switch (type)
            {
                case LanmeBex.CustomCmd.CustomCmdType.ALIEN_Higgs3_BlockReadLock:
                    LanmeBex.CustomCmd.ALIEN_Higgs3_BlockReadLockPara para1 = para as LanmeBex.CustomCmd.ALIEN_Higgs3_BlockReadLockPara;
                    if (null == para1)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);

                    // The four password bytes are packed big-endian; for example
                    // {0x12,0x34,0x56,0x78} becomes 0x12345678.
                    uint accesspwd = (uint)para1.AccessPwd[0] << 24 |
                        (uint)para1.AccessPwd[1] << 16 |(uint)para1.AccessPwd[2] << 8 |para1.AccessPwd[3];
                    sr.CmdHiggs3BlockReadLock((UInt16)ParamGet__("OpTimeout"), accesspwd, para1.BlkBitMap, select);
                    break;
                case LanmeBex.CustomCmd.CustomCmdType.IMPINJ_M4_Qt:
                    LanmeBex.CustomCmd.IMPINJ_M4_QtPara para2 = para as LanmeBex.CustomCmd.IMPINJ_M4_QtPara;
                    if (null == para2)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);

                    // Packs the command flags into bit 7 and the persistence flag into bit 6, and
                    // the range flag into bit 15 and the memory flag into bit 14. For example, a
                    // command type of 1 with persistence 0 gives 0x80, and range 1 with memory 1
                    // gives 0xC000.
                    int cmdbit = (int)para2.cmdtype_ << 7 | (int)para2.persisttype_ << 6;
                    int disancebit = (int)para2.rangetype_ << 15 | (int)para2.memtype_ << 14;
                    uint npwd = (uint)para2.pwd_[0] << 24 | (uint)para2.pwd_[1] << 16 | (uint)para2.pwd_[2] << 8 | para2.pwd_[3];

                    SerialReader.QTPayload qt = sr.CmdMonza4QTReadWrite((ushort)ParamGet__("OpTimeout"), npwd, cmdbit, disancebit, select);
                    LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type myMemType = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Public;
                    LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type myRangeType = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_FarField;
                    // The reply's QTSR flag selects near field when true, and QTMEM selects public
                    // memory when true.
                    if (qt.QTSR == true)
                        myRangeType = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField;
                    else
                        myRangeType = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_FarField;

                    if (qt.QTMEM == true)
                        myMemType = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Public;
                    else
                        myMemType = LanmeBex.CustomCmd.IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Private;

                    return new LanmeBex.CustomCmd.IMPINJ_M4_QtResult(myMemType, myRangeType);
                case LanmeBex.CustomCmd.CustomCmdType.NXP_ChangeEAS:
                    LanmeBex.CustomCmd.NXP_ChangeEASPara para3 = para as LanmeBex.CustomCmd.NXP_ChangeEASPara;
                    if (null == para3)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);

                    UInt32 accpass = (uint)para3.Password[0] << 24 | (uint)para3.Password[1] << 16
                        |(uint)para3.Password[2] << 8 | para3.Password[3];

                    // IsSet is inverted before it is sent, so the command receives true when the
                    // caller asks to clear.
                    sr.CmdNxpChangeEas((ushort)ParamGet__("OpTimeout"), accpass, !para3.IsSet,
                        (byte)(int)para3.ChipType, select);
                    break;
                case LanmeBex.CustomCmd.CustomCmdType.NXP_EASAlarm:
                    LanmeBex.CustomCmd.NXP_EASAlarmPara para4 = para as LanmeBex.CustomCmd.NXP_EASAlarmPara;
                    if (null == para4)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);

                    // The DR, MC and TrExt values are converted to the ThingMagic enums by number.
                    byte[] mybytes = sr.CmdNxpEasAlarm((ushort)ParamGet__("OpTimeout"), (ThingMagic.Gen2.DivideRatio)para4.DR,
                        (ThingMagic.Gen2.TagEncoding)para4.MC, (ThingMagic.Gen2.TrExt)para4.TrExt,
                        (byte)(int)para4.ChipType, select);
                    return new LanmeBex.CustomCmd.NXP_EASAlarmResult(mybytes);
                default:
                    throw new OpFaidedException(Reader_ErrCode.Not_supported_command);
            }

            // Reached only by the commands that return no result, so those callers receive null.
            return null;
        }

        //--------------------------------------------------------------------
        internal override LanmeBex.CustomCmd.CustomResult CustomCmd__(LanmeBex.CustomCmd.CustomCmdType type, LanmeBex.CustomCmd.CustomPara para)
        {
            SerialReader sr = m6e as SerialReader;

            sr.PrepForTagop();
            // This filter-less overload handles only the block read lock. Every other command type
            // does nothing and returns null, without an error.
            switch (type)
            {
                case LanmeBex.CustomCmd.CustomCmdType.ALIEN_Higgs3_BlockReadLock:
                    LanmeBex.CustomCmd.ALIEN_Higgs3_BlockReadLockPara para1 = para as LanmeBex.CustomCmd.ALIEN_Higgs3_BlockReadLockPara;
                    if (null == para1)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);

                    uint accesspwd = (uint)para1.AccessPwd[0] << 24 | (uint)para1.AccessPwd[1] << 16 | (uint)para1.AccessPwd[2] << 8 | para1.AccessPwd[3];
                    sr.CmdHiggs3BlockReadLock((UInt16)ParamGet__("OpTimeout"), accesspwd, para1.BlkBitMap);
                    break;
            }

            return null;
        }
        //--------------------------------------------------------------------
        internal override UInt16[] ReadTagMemWords__(LanmeBex.TagFilter target, LanmeBex.Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            // The result array is allocated up front, so its length always equals wordCount.
            UInt16[] ret = new UInt16[wordCount];
            int onceread = 120;
            try
            {
                
                ThingMagic.TagFilter tagsel = preTagop(TagProtocol.GEN2, target);
                Array.Clear(ret, 0, ret.Length);
                int i;
                // Reads in frames of at most 120 words. For example, 250 words at address 0 are
                // read as 120 at 0, 120 at 120 and 10 at 240.
                for (i = 0; i < wordCount / onceread; i++)
                {
                    UInt16[] oneframe = m6e.ReadTagMemWords(tagsel, (int)bank, wordAddress + i * onceread, onceread);
                    Array.Copy(oneframe, 0, ret, i * onceread, onceread);
                }
                int Left = wordCount % onceread;
                if (0 != Left)
                {
                    UInt16[] payload = m6e.ReadTagMemWords(tagsel, (int)bank, wordAddress + i * onceread, Left);
                    Array.Copy(payload, 0, ret, i * onceread, Left);
                }
                
                return ret;
            }

            catch (ReaderException exp)
            {
                TMep2MTep(exp);
            }
            return ret;
        }
        //--------------------------------------------------------------------
        internal override R2000_calibration.Tagtemperture_DATA ReadTagTemperture__(TagFilter target, LanmeBex.Gen2.MemBank bank, int wordAddress, int wordCount, int alltime, int timeselwait, int timereadwait, ushort metaflag)
        {
            // Not available on this module: TMep2MTep turns the exception into OpFaidedException
            // with err_Not_Support_Op, so the return is never reached.
            TMep2MTep(new FeatureNotSupportedException(""));

            return null;
        }
        //--------------------------------------------------------------------
        internal override R2000_calibration.TagLED_DATA ReadTagLED__(TagFilter target, int timeout, ushort metaflag)
        {
            TMep2MTep(new FeatureNotSupportedException(""));
            return null;
        }
        //--------------------------------------------------------------------
        internal override bool GPIGet__(int pin)
        {
            // Pins are numbered 1 to 4, and the GpiGet result is indexed by pin - 1. This relies
            // on the device returning its inputs in pin order.
            if (pin < 1 || pin >4)
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            ThingMagic.GpioPin[] gpiPins = null;
                        
            try
            {
                gpiPins = m6e.GpiGet();
            }
            catch (ReaderException exp)
            {
                TMep2MTep(exp);
            }
            return gpiPins[pin-1].High;
        }
        //--------------------------------------------------------------------
        internal override void GPOSet__(int pin, bool state)
        {
            if (pin < 1 || pin > 4)
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            // Only the requested pin is sent, so the other outputs are not included in the
            // command.
            ThingMagic.GpioPin[] gpoPins = new ThingMagic.GpioPin[1];
            gpoPins[0] = new ThingMagic.GpioPin(pin, state);

            try
            {
                m6e.GpoSet(gpoPins);
            }
            catch (ReaderException exp)
            {
                TMep2MTep(exp);
            }
        }
        //--------------------------------------------------------------------
        private ThingMagic.SimpleReadPlan MtRp2TmRp(LanmeBex.SimpleReadPlan srp)
        {
            // Only GEN2 plans carry the Singulation filter and an embedded tag operation; other
            // protocols get a plain plan.
            if (srp.Protocol == TagProtocol.GEN2)
            {
                TagFilter singu_ = (TagFilter)ParamGet__("Singulation");
                ThingMagic.TagFilter tagsing = null;
                if (singu_ != null)
                tagsing = new ThingMagic.Gen2.Select(singu_.IsInvert, (ThingMagic.Gen2.Bank)singu_.FilterBank,
                   (uint)singu_.FilterAddress, (ushort)singu_.FilterLength, singu_.FilterData);
                
                EmbededCmdData cmdinfo = (EmbededCmdData)ParamGet__("EmbededCmdOfInventory");
                EmdSecureReadData emdsecinfo = (EmdSecureReadData)ParamGet__("EmdSecureDataOfInventory");
                ThingMagic.TagOp emdinfo = null;
                // EmbededCmdOfInventory takes precedence over EmdSecureDataOfInventory when both
                // are set. Its byte count is halved into words, so 12 bytes read 6 words and 7
                // bytes read 3.
                if (cmdinfo != null)
                {
                    emdinfo = new ThingMagic.Gen2.ReadData((ThingMagic.Gen2.Bank)cmdinfo.Bank, cmdinfo.StartAddr, (byte)(cmdinfo.ByteCnt / 2));
                }
                else if (emdsecinfo != null)
                {
                    emdinfo = new ThingMagic.Gen2.EmdSecureReadDataTM((int)emdsecinfo.TagType, (int)emdsecinfo.PwdType,
                        emdsecinfo.ApIndexStartBitsInEpc, emdsecinfo.ApIndexBitsNumInEpc, (int)emdsecinfo.Bank, emdsecinfo.Address,
                        emdsecinfo.BlkCnt, emdsecinfo.AccessPassword);
                }

                return new ThingMagic.SimpleReadPlan(srp.Antennas, mt2tmpotlmap[srp.Protocol], tagsing, emdinfo, srp.Weight);
            }
            else
                 return new ThingMagic.SimpleReadPlan(srp.Antennas, mt2tmpotlmap[srp.Protocol], (ThingMagic.TagFilter)null, (ThingMagic.TagOp)null, srp.Weight);
        }
        //--------------------------------------------------------------------
        private void SetThingMagicReadPlan()
        {
            // A null ReadPlan is rejected. A plan of any other subtype leaves the device's plan
            // unchanged, and errors from ParamSet are not translated.
            ReadPlan _rdplan = (ReadPlan)ParamGet__("ReadPlan");
            if (_rdplan == null)
                throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE); 
            if (_rdplan is LanmeBex.SimpleReadPlan)
            {
                LanmeBex.SimpleReadPlan srp = (LanmeBex.SimpleReadPlan)_rdplan;
                m6e.ParamSet("/reader/read/plan", MtRp2TmRp(srp));
            }
            else if (_rdplan is LanmeBex.MultiReadPlan)
            {
                // Every sub-plan must be a SimpleReadPlan, and each is converted with the same
                // rules as a single plan.
                LanmeBex.SimpleReadPlan[] srps = (LanmeBex.SimpleReadPlan[])((LanmeBex.MultiReadPlan)_rdplan).Plans;
                List<ThingMagic.ReadPlan> tmrps = new List<ThingMagic.ReadPlan>();
                foreach (LanmeBex.SimpleReadPlan srptp in srps)
                {
                    tmrps.Add(MtRp2TmRp(srptp));
                }
                m6e.ParamSet("/reader/read/plan", new ThingMagic.MultiReadPlan(tmrps));
            }
        }
        //--------------------------------------------------------------------
        internal override LanmeBex.TagReadData[] Read__(int milliseconds)
        {
            // The plan is rebuilt on every call, so changes to ReadPlan, Singulation or the
            // embedded-read settings take effect on the next read.
            SetThingMagicReadPlan();

            ThingMagic.TagReadData[] tagsread = null;
            try
            {
                tagsread = m6e.Read(milliseconds);
            }
            catch (ReaderException exp)
            {
                TMep2MTep(exp);
            }

            TagReadData[] ed = new TagReadData[tagsread.Length];
            // All tags from one read share a single host timestamp, taken after the read returns.
            DateTime basetime = DateTime.Now;
            for (int i = 0; i < tagsread.Length; i++)
            {
                if (tagsread[i]._tagData.Protocol == ThingMagic.TagProtocol.GEN2)
                    ed[i] = new TagReadData(new LanmeBex.Gen2.Gen2TagData(tagsread[i].Epc), tagsread[i].Antenna);
                else if (tagsread[i]._tagData.Protocol == ThingMagic.TagProtocol.ISO180006B)
                    ed[i] = new TagReadData(new LanmeBex.ISO180006b.ISO180006bTagData(tagsread[i].Epc), tagsread[i].Antenna);
                else if(tagsread[i]._tagData.Protocol == ThingMagic.TagProtocol.IPX64)
                    ed[i] = new TagReadData(new LanmeBex.Ipx.IPX64TagData(tagsread[i].Epc), tagsread[i].Antenna);
                else if (tagsread[i]._tagData.Protocol == ThingMagic.TagProtocol.IPX256)
                    ed[i] = new TagReadData(new LanmeBex.Ipx.IPX256TagData(tagsread[i].Epc), tagsread[i].Antenna);

                ed[i].pvtLqi = tagsread[i].Rssi;
                ed[i].pvtReadCount = tagsread[i].ReadCount;
                ed[i].pvtFrequency = tagsread[i].Frequency;
                ed[i].pvtPhase = tagsread[i].Phase;
                ed[i].pvtBaseTime = basetime;
                ed[i].pvtReadOffset = 0;
                // BankData is set only when the embedded read returned bytes. Otherwise it keeps
                // whatever the TagReadData constructor gave it.
                if (tagsread[i].Data.Length != 0)
                    ed[i].BankData = tagsread[i].Data;
            }
            return ed;
        }
        //--------------------------------------------------------------------
        private void cmdSetFWBaudRate()
        {
            SerialReader sr = m6e as SerialReader;

            // The byte sequence is written straight to the serial port, and the exact two-byte
            // reply is checked. A mismatch raises ReaderParseException, which the FwBaudRate2
            // setter passes through TMep2MTep.
            byte[] writedt = new byte[] { 0x53, 0x4d, 0x36, 0x45 };
            byte[] readdt = new byte[2];
            sr._serialPort.Write(writedt, 0, writedt.Length);
            ByteStream.ReadAll(sr._serialPort, readdt, 0, 2);
            if (readdt[0] != 0x4f || readdt[1] != 0x4b)
                throw new ReaderParseException("op failed");
        }
        
                
    }
}
