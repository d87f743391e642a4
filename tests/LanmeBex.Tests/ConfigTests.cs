/*
 * These tests open a Reader on a fresh simulator, change what the reader or module stores, and
 * often disconnect and reopen the Reader to prove a value outlived the connection. This works
 * because the simulator's state lasts for the whole using scope, not just for one Reader. Failures
 * are checked through Sim.Err, which gives back the numeric code that is compared with
 * ModuleLibrary.Reader_ErrCode, aliased as E, or with a raw module status such as 0x0104. Several
 * tests lock sim.State because the simulator serves the link on its own thread.
 */
using System.Buffers.Binary;
using System.Text;
using LanmeBex;
using LanmeBex.Gen2;
using ReaderSim;
using Xunit;
using E = ModuleLibrary.Reader_ErrCode;

// What the reader keeps (configuration banks, module defaults, user and encrypted data, network
// settings), RF tests and diagnostics, raw commands and calibration, and the protocol trace.
public class ConfigTests
{
    /// <summary>
    /// The two EPCs differ only in their last byte.
    /// </summary>
    const string TagA = "E20000000000000000000C01", TagB = "E20000000000000000000C02";

    static Reader Open(int antennas = 2) => Reader.Create(Sim.Address, Region.NA, antennas);

    /// <summary>
    /// Takes a snapshot of six settings. The antenna powers and the hop table are joined into
    /// strings, so two snapshots compare by their contents.
    /// </summary>
    static object[] Settings(Reader r) => new[] { "Gen2Session", "Gen2Qvalue", "PowerMode", "IsTagdataRecordHighestRssi",
        "AntPowerConf", "FrequencyHopTable" }.Select(k => k == "AntPowerConf"
            ? string.Join(",", ((AntPower[])r.ParamGet(k)).Select(p => p.ReadPower + "/" + p.WritePower))
            : k == "FrequencyHopTable" ? string.Join(",", (uint[])r.ParamGet(k)) : r.ParamGet(k)).ToArray();

    /// <summary>
    /// Antenna 1 gets the given power for both reading and writing, while antenna 2 is always set
    /// to 2000/2100, so only antenna 1's power tells snapshots apart.
    /// </summary>
    static void Change(Reader r, Session s, int q, byte mode, bool rssi, ushort power, uint[] hops)
    {
        r.ParamSet("Gen2Session", s);
        r.ParamSet("Gen2Qvalue", q);
        r.ParamSet("PowerMode", mode);
        r.ParamSet("IsTagdataRecordHighestRssi", rssi);
        r.ParamSet("AntPowerConf", new[] { new AntPower(1, power, power), new AntPower(2, 2000, 2100) });
        r.ParamSet("FrequencyHopTable", hops);
    }

    [Fact]
    public void SavedConfigurationIsRestoredAfterReconnectAndErased()
    {
        using var sim = Sim.Start();
        Reader r = Open();
        // 50 channels make the saved block longer than one 200-byte bank.
        Change(r, Session.Session2, 5, 1, true, 2500, Enumerable.Range(0, 50).Select(i => (uint)(927250 - 500 * i)).ToArray());
        object[] saved = Settings(r);
        r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_Save));
        // The settings are changed after saving and before disconnecting, so the reopened reader
        // does not simply still hold the saved values.
        Change(r, Session.Session1, -1, 0, false, 1500, new uint[] { 920250 });
        r.Disconnect();

        r = Open();
        // Reading this parameter loads the stored block back into the Reader, which is what makes
        // the snapshot match again.
        r.ParamGet("InternalSaveConfiguration");
        Assert.Equal(saved, Settings(r));

        // The same round trip done in memory: ParamsTobytes captures every parameter
        // (PARAMLS.ALL), and BytesToParams applies them again over the changed settings.
        byte[] bytes = ParamsSave.ParamsTobytes(r, PARAMLS.ALL);
        Change(r, Session.Session3, 2, 0, false, 1800, new uint[] { 910250 });
        ParamsSave.BytesToParams(r, bytes);
        Assert.Equal(saved, Settings(r));

        r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_Erase));
        Change(r, Session.Session1, -1, 0, false, 1500, new uint[] { 920250 });
        object[] now = Settings(r);
        // After the erase there is nothing stored to load, so the settings stay as they were just
        // set.
        r.ParamGet("InternalSaveConfiguration");
        Assert.Equal(now, Settings(r));
        r.Disconnect();
    }

    [Fact]
    public void SaveConfigurationRefusesACodeOtherThanSaveOrErase()
    {
        using var sim = Sim.Start();
        Reader r = Open();
        Assert.Equal((int)E.Invalid_func_param, Sim.Err(() =>
            r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_None))));
        r.Disconnect();
    }

    [Fact]
    public void ModuleSavedDefaultsOutliveTheConnectionAndResetToDefaults()
    {
        // The ModuleSave_* items are stored in the module itself and need an SLR module; this one
        // has a single port.
        using var sim = Sim.Start("--module", "SLR5100");
        Reader r = Open(1);
        Assert.Equal(Region.NA, r.ParamGet("ModuleSave_Region"));
        r.ParamSet("ModuleSave_Region", Region.EU3);
        r.ParamSet("ModuleSave_ProtocolConfig_Gen2_Session", Session.Session2);
        r.ParamSet("ModuleSave_ProtocolConfig_Gen2_Q", 6);
        r.ParamSet("ModuleSave_ReaderConfig_Check_Antenna_Connection", 1);
        // A read power, write power and time triple; for this single-port module it reads back as
        // 1 followed by the triple.
        r.ParamSet("ModuleSave_Ant_Power_Time", new ushort[] { 2500, 2400, 300 });
        // The frequencies are written as ints and read back as uints.
        r.ParamSet("ModuleSave_Frenqency", new[] { 866300, 865700 });
        r.ParamSet("ModuleSave_Baudrate", 230400);
        r.ParamSet("ModuleSave_AutoApp", false);
        r.Disconnect();

        r = Open(1);
        Assert.Equal(Region.EU3, r.ParamGet("ModuleSave_Region"));
        Assert.Equal(Session.Session2, r.ParamGet("ModuleSave_ProtocolConfig_Gen2_Session"));
        Assert.Equal(6, r.ParamGet("ModuleSave_ProtocolConfig_Gen2_Q"));
        Assert.Equal(1, r.ParamGet("ModuleSave_ReaderConfig_Check_Antenna_Connection"));
        Assert.Equal(new ushort[] { 1, 2500, 2400, 300 }, (ushort[])r.ParamGet("ModuleSave_Ant_Power_Time"));
        Assert.Equal(new uint[] { 866300, 865700 }, (uint[])r.ParamGet("ModuleSave_Frenqency"));
        Assert.Equal(230400, r.ParamGet("ModuleSave_Baudrate"));
        Assert.Equal(false, r.ParamGet("ModuleSave_AutoApp"));

        // 90 restores the default of the item's whole group; a default reads back as 0x5A.
        r.ParamSet("ModuleSave_ProtocolConfig_Gen2_Q", 90);
        Assert.Equal(0x5A, r.ParamGet("ModuleSave_ProtocolConfig_Gen2_Q"));
        Assert.Equal((Session)0x5A, r.ParamGet("ModuleSave_ProtocolConfig_Gen2_Session"));
        Assert.Equal(1, r.ParamGet("ModuleSave_ReaderConfig_Check_Antenna_Connection"));
        // A full reset: the region goes back to NA, the frequency list becomes empty and AutoApp
        // becomes true.
        r.ParamSet("ModuleSave_default", true);
        Assert.Equal(Region.NA, r.ParamGet("ModuleSave_Region"));
        Assert.Equal(new uint[0], (uint[])r.ParamGet("ModuleSave_Frenqency"));
        Assert.Equal(true, r.ParamGet("ModuleSave_AutoApp"));
        r.Disconnect();
    }

    [Fact]
    public void ModuleSavedPowersOfAllFourPortsOfAnSlr1100ReadBackInPortOrder()
    {
        using var sim = Sim.Start("--module", "SLR1100");
        Reader r = Open(4);
        // Four triples, one per port. They read back as the count 4, then each port number
        // followed by its triple.
        r.ParamSet("ModuleSave_Ant_Power_Time", new ushort[] { 3000, 2900, 100, 2800, 2700, 200, 2600, 2500, 300, 2400, 2300, 400 });
        Assert.Equal(new ushort[] { 4, 1, 3000, 2900, 100, 2, 2800, 2700, 200, 3, 2600, 2500, 300, 4, 2400, 2300, 400 },
            (ushort[])r.ParamGet("ModuleSave_Ant_Power_Time"));
        r.Disconnect();
    }

    [Fact]
    public void ModuleSavedDefaultsFailOnAnM5eModuleAndForAPartialTriple()
    {
        using (var sim = Sim.Start())
        {
            Reader r = Open();
            // The default simulated module is an M5e, where both setting and reading module-saved
            // items give err_Not_Support_Op.
            Assert.Equal((int)E.err_Not_Support_Op, Sim.Err(() => r.ParamSet("ModuleSave_Region", Region.EU3)));
            Assert.Equal((int)E.err_Not_Support_Op, Sim.Err(() => r.ParamGet("ModuleSave_Baudrate")));
            r.Disconnect();
        }
        using (var sim = Sim.Start("--module", "SLR5100"))
        {
            Reader r = Open(1);
            // Two values are not a whole triple and fail parameter checking.
            Assert.Equal((int)E.bt_verify_params_err, Sim.Err(() => r.ParamSet("ModuleSave_Ant_Power_Time", new ushort[] { 2500, 2400 })));
            r.Disconnect();
        }
    }

    [Fact]
    public void UserAndEncryptedDataAreReadBackAfterReconnectUntilErased()
    {
        using var sim = Sim.Start();
        byte[] user = Enumerable.Range(0, 120).Select(i => (byte)(i * 7)).ToArray();
        // 500 bytes stays under the encrypted-data limit; 1401 bytes is refused in the next test.
        byte[] secret = Enumerable.Range(0, 500).Select(i => (byte)(i ^ 0x5C)).ToArray();
        Reader r = Open();
        // The area is erased before saving, so only this test's bytes are read back.
        r.EraseDataOnReader();
        r.SaveDataToReader(0x40, user);
        r.ParamSet("EncryptData", secret);
        r.Disconnect();

        r = Open();
        Assert.Equal(user, r.ReadDataOnReader(0x40, 120));
        Assert.Equal(secret, (byte[])r.ParamGet("EncryptData"));
        // A shorter value replaces the earlier 500 bytes completely and reads back as exactly
        // three bytes.
        r.ParamSet("EncryptData", new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])r.ParamGet("EncryptData"));
        r.EraseDataOnReader();
        // Erased user data reads back as 0xFF bytes.
        Assert.Equal(Enumerable.Repeat((byte)0xFF, 120), r.ReadDataOnReader(0x40, 120));
        r.Disconnect();
    }

    [Fact]
    public void DataTooLongOrPastTheUserAreaIsRefused()
    {
        using var sim = Sim.Start();
        Reader r = Open();
        Assert.Equal((int)E.Invalid_func_param, Sim.Err(() => r.ParamSet("EncryptData", new byte[1401])));
        // 0x0FF0 + 32 bytes ends at 0x1010, past 0x1000, and a read starting at 0x1000 is also
        // refused. Both calls give module status 0x0409.
        Assert.Equal(0x0409, Sim.Err(() => r.SaveDataToReader(0x0FF0, new byte[32])));
        Assert.Equal(0x0409, Sim.Err(() => r.ReadDataOnReader(0x1000, 16)));
        r.Disconnect();
    }

    [Fact]
    public void NetworkSettingsAreReadAndWrittenOnTheBoard()
    {
        using var sim = Sim.Start();
        Reader r = Open();
        // These are the simulator's default network settings.
        ReaderIPInfo ip = (ReaderIPInfo)r.ParamGet("IPAddress");
        Assert.Equal(new[] { "192.168.1.100", "255.255.255.0", "192.168.1.1" }, new[] { ip.IP, ip.SUBNET, ip.GATEWAY });
        byte[] mac = ip.MACADDR;

        ReaderIPInfo next = ReaderIPInfo.Create("10.1.2.3", "255.255.0.0", "10.1.0.1");
        next.MACADDR = new byte[] { 0xFF, 0xFF, 0, 0, 0, 0 };   // FF FF keeps the board's MAC
        r.ParamSet("IPAddress", next);
        ip = (ReaderIPInfo)r.ParamGet("IPAddress");
        Assert.Equal(new[] { "10.1.2.3", "255.255.0.0", "10.1.0.1" }, new[] { ip.IP, ip.SUBNET, ip.GATEWAY });
        Assert.Equal(mac, ip.MACADDR);
        Assert.Throws<FormatException>(() => r.ParamSet("IPAddress", ReaderIPInfo.Create("10.1.2.x", "255.255.0.0", "10.1.0.1")));
        lock (sim.State)
            Assert.Equal(new byte[] { 10, 1, 2, 3 }, sim.State.Ip);
        r.Disconnect();
    }

    [Fact]
    public void RfTestsAndDiagnosticsReachTheModule()
    {
        using var sim = Sim.Start("--tag", TagA + "@1", "--tag", TagB + "@2");
        Reader r = Open();
        // The temperature is 30 at rest and 38 while the carrier transmits.
        Assert.Equal((byte)30, r.ParamGet("Temperature"));
        r.ParamSet("setOperatingFrequency", 915250u);
        r.ParamSet("transmitCWSignal", 1);
        Assert.Equal((byte)38, r.ParamGet("Temperature"));
        r.ParamSet("transmitCWSignal", 0);
        Assert.Equal((byte)30, r.ParamGet("Temperature"));

        // The statistics count the RF on-time since the last query.
        r.ParamGet("ReaderStatistics");
        r.ParamSet("setRegulatoryOpAnt", 2);
        r.ParamSet("turnPRBSOn", (ushort)300);
        ReaderStatistics stats = (ReaderStatistics)r.ParamGet("ReaderStatistics");
        // The burst of 300 ran on antenna 2 only, which was chosen by setRegulatoryOpAnt, so
        // antenna 1 shows 0. There is one noise-floor value per antenna.
        Assert.Equal(new uint[] { 0, 300 }, stats.rfOnTime);
        Assert.Equal(2, stats.noiseFloor.Length);

        r.ParamSet("slr_transmitCWSignal", new CWTransmitOption { offon = 1, antid = 1, power = 2500, frequency = 903250 });
        Assert.Equal((byte)38, r.ParamGet("Temperature"));
        Thread.Sleep(50);
        r.ParamSet("slr_transmitCWSignal", new CWTransmitOption { offon = 0 });
        // At least the 50 ms the carrier was left on; the wide upper bound allows for slow
        // scheduling.
        Assert.InRange(((ReaderStatistics)r.ParamGet("ReaderStatistics")).rfOnTime[0], 50u, 2000u);

        lock (sim.State)
            sim.State.Antennas[1].Connected = false;
        int[] freqs = { 902750, 915250 };
        // The query is set first and run by the following ParamGet. A get with no query set is
        // refused, as the next test shows. The results are keyed by frequency.
        r.ParamSet("AntPowerVswr", new VswrQueryParam { AntId = 1, Power = 3000, Rg = Region.NA, Frequencies = freqs });
        var rl = (Dictionary<int, int>)r.ParamGet("AntPowerVswr");
        Assert.Equal(freqs, rl.Keys.OrderBy(k => k));
        Assert.All(rl.Values, v => Assert.True(v > 10));
        r.ParamSet("AntPowerVswr", new VswrQueryParam { AntId = 2, Power = 3000, Rg = Region.NA, Frequencies = freqs });
        // The disconnected port gives 1 at every frequency, while the connected port 1 gave values
        // above 10.
        Assert.All(((Dictionary<int, int>)r.ParamGet("AntPowerVswr")).Values, v => Assert.Equal(1, v));
        lock (sim.State)
            sim.State.Antennas[1].Connected = true;

        r.ParamSet("HopAntTime", 450);
        Assert.Equal(450, r.ParamGet("HopAntTime"));
        r.ParamSet("PowerMode", (byte)2);
        Assert.Equal((byte)2, r.ParamGet("PowerMode"));
        r.ParamSet("reportRssiInDbm", false);
        Assert.Equal(false, r.ParamGet("reportRssiInDbm"));

        // Only antenna 2 is pinned to 925750. TagB, on antenna 2, must be read there, while TagA
        // on antenna 1 keeps the normal hop table.
        r.ParamSet("SingleAntHopTable", new SingleAntHopTable { AntId = 2, HopFreTable = new[] { 925750 } });
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
        TagReadData[] tags = r.Read(200);
        Assert.Equal(925750, tags.Single(t => t.EPCString == TagB).Frequency);
        Assert.NotEqual(925750, tags.Single(t => t.EPCString == TagA).Frequency);
        r.Disconnect();
    }

    [Fact]
    public void RfTestsRefuseAFrequencyOutOfBandAndAVswrQueryWithoutParameters()
    {
        using var sim = Sim.Start();
        Reader r = Open();
        // 800000 is outside the NA band and gives module status 0x0104, both here and in a
        // single-antenna table.
        Assert.Equal(0x0104, Sim.Err(() => r.ParamSet("setOperatingFrequency", 800000u)));
        Assert.Equal(0x0104, Sim.Err(() => r.ParamSet("SingleAntHopTable", new SingleAntHopTable { AntId = 1, HopFreTable = new[] { 800000 } })));
        // Antenna 3 does not exist on this two-antenna reader and gives 0x0105.
        Assert.Equal(0x0105, Sim.Err(() => r.ParamSet("slr_transmitCWSignal", new CWTransmitOption { offon = 1, antid = 3, power = 2500, frequency = 903250 })));
        Assert.Equal((int)E.Invalid_parameter, Sim.Err(() => r.ParamGet("AntPowerVswr")));
        r.Disconnect();
    }

    [Fact]
    public void RawFramesAndCalibrationCommandsRoundTrip()
    {
        using var sim = Sim.Start();
        Reader r = Open();
        // The reply to opcode 0x03 starts with FF, length 0x14 (20 data bytes), the echoed opcode
        // and status 00 00; only those first five bytes are compared.
        Assert.Equal(new byte[] { 0xFF, 0x14, 0x03, 0, 0 }, r.SendandRev(new byte[] { 0xFF, 0x00, 0x03, 0x1D, 0x0C }, 0).Take(5));
        sim.SetGpi(3, true);
        // The raw byte stream is answered with the echoed text plus one byte. With input 3 high
        // that byte is 0x04, which is bit 2.
        r.WriteBytes(Encoding.ASCII.GetBytes("IOGET"), 0, 5);
        byte[] io = new byte[6];
        // ReadBytes may return fewer bytes than asked for, so the loop keeps reading until all six
        // arrive.
        for (int n = 0; n < 6; )
            n += r.ReadBytes(io, n, 6 - n);
        Assert.Equal(Encoding.ASCII.GetBytes("IOGET").Append((byte)0x04), io);

        var cal = new R2000_calibration();
        // GetSendCmd builds the frame and GetRevdData parses the reply and sets the status; each
        // calibration command here must succeed with status 0.
        byte[] Cmd(R2000_calibration.R2000cmd c, byte[] d)
        {
            ushort status = 0xFFFF;
            byte[] data = cal.GetRevdData(r.SendandRev(cal.GetSendCmd(c, d), 1000), ref status);
            Assert.Equal(0, status);
            return data;
        }
        // Lists the OEM address/value pairs in decimal, so 0x10, 0x11 and 0x12 show as 16, 17 and
        // 18.
        string Pairs(byte[] d) => string.Join(",", new R2000_calibration.OEM_DATA(d).GetAddr().Select(p => p.addr + "=" + p.val));

        // Formatting first gives a known starting state; 0x12 is never written, so it reads back
        // as 0.
        Cmd(R2000_calibration.R2000cmd.OEMformat, null);
        var oem = new R2000_calibration.OEM_DATA(0x10, 1234);
        oem.AddTo(0x11, -5);
        Cmd(R2000_calibration.R2000cmd.OEMwrite, oem.ToByteData());
        var oemRead = new R2000_calibration.OEM_DATA(0x10);
        oemRead.AddTo(0x11, 0);     // a read list: the value is not used
        oemRead.AddTo(0x12, 0);
        Assert.Equal("16=1234,17=-5,18=0", Pairs(Cmd(R2000_calibration.R2000cmd.OEMread, oemRead.ToByteData())));
        Cmd(R2000_calibration.R2000cmd.writeMAC, new R2000_calibration.MAC_DATA(0x01, 77).ToByteData());
        Assert.Equal("1=77", Pairs(Cmd(R2000_calibration.R2000cmd.readMAC, new R2000_calibration.MAC_DATA(0x01).ToByteData())));

        Cmd(R2000_calibration.R2000cmd.SetTestFre, new R2000_calibration.TestFre_DATA(0, 915250).ToByteData());
        Cmd(R2000_calibration.R2000cmd.ENGTEST, new R2000_calibration.ENGTest_DATA(0x0C, 2, 2700).ToByteData());
        Cmd(R2000_calibration.R2000cmd.carrier, new byte[] { 1 });
        // The value set with sub-code 0x0C, 2700, is read back through sub-code 0x0B while the
        // carrier is on, as a big-endian uint at byte 5.
        byte[] ad = Cmd(R2000_calibration.R2000cmd.ENGTEST, new R2000_calibration.ENGTest_DATA(0x0B, 0, 0).ToByteData());
        Assert.Equal(2700u, BinaryPrimitives.ReadUInt32BigEndian(ad.AsSpan(5)));
        Cmd(R2000_calibration.R2000cmd.carrier, new byte[] { 0 });

        // Return loss is measured on antenna 1 at two NA frequencies; the connected antenna gives
        // values above 10.
        var rl = new R2000_calibration.VSWRReturnloss_DATA(Cmd(R2000_calibration.R2000cmd.ReturnLossTest,
            new R2000_calibration.VSWRReturnloss_DATA(3000, new[] { 902750, 915250 }, new[] { 1 }, ThingMagic.Reader.Region.NA).ToByteData()));
        Assert.Equal(new[] { 902750, 915250 }, rl.LiFre);
        Assert.All(rl.Lires, v => Assert.True(v > 10));

        byte[] bias = Cmd(R2000_calibration.R2000cmd.PABIASCAL, new R2000_calibration.Pabiascal_DATA(1, 2, 3).ToByteData());
        // With arguments 1, 2 and 3 the reply holds 900 + 60 + 3 = 963, big-endian at byte 12.
        Assert.Equal((uint)(30 * 30 + 2 * 30 + 3), BinaryPrimitives.ReadUInt32BigEndian(bias.AsSpan(12)));
        var gains = new R2000_calibration.GrossGains_DATA(0x20);
        gains.AddTo(0x21);
        var measured = new R2000_calibration.GrossGains_DATA(Cmd(R2000_calibration.R2000cmd.GROSSGAINSCAL, gains.ToByteData()));
        Assert.Equal(2, measured.LAD.Count);
        // Two gains are measured, and the first one is also stored at OEM address 0x20 (32).
        Assert.Equal("32=" + measured.LAD[0], Pairs(Cmd(R2000_calibration.R2000cmd.OEMread, new R2000_calibration.OEM_DATA(0x20).ToByteData())));
        byte[] s2 = Cmd(R2000_calibration.R2000cmd.S2TA, new R2000_calibration.FilterS2inA_DATA(new[] { 1, 2 }, 915250, 3000).ToByteData());
        // Bytes 8 and 10 of the reply carry the antenna ids 1 and 2 that were asked for.
        Assert.Equal(new byte[] { 1, 2 }, new[] { s2[8], s2[10] });
        r.Disconnect();
    }

    [Fact]
    public void AReplyWithABadCrcFailsAndTheLinkRecovers()
    {
        using var sim = Sim.Start();
        Reader r = Open();
        byte[] version = { 0xFF, 0x00, 0x03, 0x1D, 0x0C };
        // Only the next reply is corrupted. The same command sent again gets its answer with
        // opcode 0x03, which shows the link resynchronised.
        sim.CorruptNext();
        Assert.Equal((int)E.MSG_CRC_ERROR, Sim.Err(() => r.SendandRev(version, 0)));
        Assert.Equal(0x03, r.SendandRev(version, 0)[2]);
        r.Disconnect();
    }

    [Fact]
    public void TheProtocolTraceGetsEachFrameSentAndReceived()
    {
        using var sim = Sim.Start();
        Reader r = Open();
        var global = new List<string>();
        var own = new List<string>();
        // ProtocolPrinter is static and shared by all readers, so it is cleared in finally to keep
        // later tests from being traced.
        Reader.ProtocolPrinter = m => { lock (global) global.Add(m); };
        try
        {
            // A per-reader printer set through a parameter receives the same frames as the global
            // one.
            r.ParamSet("SerialCommMsgDebuger", (Reader.SerialCommOutput)(m => { lock (own) own.Add(m); }));
            r.ParamGet("Temperature");
        }
        finally
        {
            Reader.ProtocolPrinter = null;
        }
        foreach (List<string> log in new[] { global, own })
        {
            // The temperature query uses opcode 0x72. Its reply carries one data byte, 0x1E = 30,
            // which is the temperature at rest.
            Assert.Contains(log, m => m.Contains("host to reader:FF 00 72 1D 7D"));
            Assert.Contains(log, m => m.Contains("reader to host:FF 01 72 00 00 1E "));
        }
        // A value that is not a SerialCommOutput is refused with INVALID_READER_PARAMETER.
        Assert.Equal((int)E.INVALID_READER_PARAMETER, Sim.Err(() => r.ParamSet("SerialCommMsgDebuger", "not a printer")));
        r.Disconnect();
    }
}
