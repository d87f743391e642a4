/*
 * Each test starts a simulator whose tags sit on antennas given as "EPC@antennas" arguments, opens
 * an A7 reader through Reader.Create and reads or changes settings. It checks the results against
 * the simulator's State, read under its lock. The simulator's hooks (SetGpi, ClearTags, AddTag,
 * DropNext, FailNext) change the device between calls to probe triggers, link drops and module
 * errors. Background-reading tests collect their events in handlers and poll with WaitFor.
 */
using System.Diagnostics;
using LanmeBex;
using LanmeBex.Gen2;
using HardwareAlertException = ModuleLibrary.HardwareAlertException;
using ReaderSim;
using Xunit;

// Create a reader and inventory tags: an A7 board with an M5e module, through Reader.Create.
public class InventoryTests
{
    /// <summary>
    /// Only TagC begins with 30 08, the bytes the singulation test filters on.
    /// </summary>
    const string TagA = "E20000000000000000000112", TagB = "E20000000000000000000113", TagC = "300833B2DDD9014000000001";

    /// <summary>
    /// TagA is on antenna 1, TagB on 2, and TagC on both, so narrowing the plan to antenna 2 still
    /// finds TagC. Extra arguments are appended after the tags.
    /// </summary>
    static Simulator ThreeTags(params string[] more) =>
        Sim.Start(new[] { "--tag", TagA + "@1", "--tag", TagB + "@2", "--tag", TagC + "@1,2" }.Concat(more).ToArray());

    /// <summary>
    /// The read plan covers ports 1 through antennas, so Open(4) reads ports 1 to 4.
    /// </summary>
    static Reader Open(int antennas = 2)
    {
        Reader r = Reader.Create(Sim.Address, Region.NA, antennas);
        r.ParamSet("ReadPlan", new SimpleReadPlan(Enumerable.Range(1, antennas).ToArray()));
        return r;
    }

    /// <summary>
    /// Sorted so comparisons ignore read order; "3008…" sorts before the two "E200…" EPCs.
    /// </summary>
    static string[] Epcs(TagReadData[] tags) => tags.Select(t => t.EPCString).OrderBy(e => e).ToArray();

    [Fact]
    public void CreateDetectsAnA7BoardWithAnM5eModule()
    {
        using var sim = ThreeTags();
        Reader r = Reader.Create(Sim.Address, Region.NA, 2);
        Assert.Equal(Reader.MaindBoard_Type.MAINBOARD_ARM7, r.HwDetails.board);
        Assert.Equal(Reader.Module_Type.MODOULE_M5E, r.HwDetails.module);
        Assert.Equal(ReaderType.MT_A7_TWOANTS, r.HwDetails.logictype);
        r.Disconnect();
        // Asking for three antennas on this two-antenna A7 and M5e reader is refused with
        // Invalid_func_param.
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.Invalid_func_param, Sim.Err(() => Reader.Create(Sim.Address, Region.NA, 3)));
    }

    [Fact]
    public void CreateWithAReaderTypeSetsTwoThirdsOfMaximumPower()
    {
        using var sim = ThreeTags();
        Reader r = Reader.Create(Sim.Address, Region.NA, ReaderType.MT_A7_TWOANTS);
        AntPower[] powers = (AntPower[])r.ParamGet("AntPowerConf");
        // Two thirds of the 3000 that RfPowerMax reports is 2000 on each antenna.
        Assert.Equal(new[] { 2000, 2000 }, powers.Select(p => (int)p.ReadPower));
        r.Disconnect();
        // UpFw_SLR1100 is not accepted as a reader type to create.
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.err_unknown_rdr_type, Sim.Err(() => Reader.Create(Sim.Address, Region.NA, ReaderType.UpFw_SLR1100)));
    }

    [Fact]
    public void CreateSetsItsRegionOnTheModuleAndPrcModulesKeepPrc()
    {
        // Each tuple gets its own simulator, disposed at the end of its iteration. The M5E_PRC
        // module reports PRC although EU3 was asked for.
        foreach (var (board, module, ants, want) in new[] { ("A7", "M5E", 2, Region.EU3), ("NONE", "M5E", 2, Region.EU3), ("ARM9", "M5E", 4, Region.EU3), ("A7", "M5E_PRC", 2, Region.PRC) })
        {
            using var sim = Sim.Start("--board", board, "--module", module);
            Reader r = Reader.Create(Sim.Address, Region.EU3, ants);
            Assert.Equal(want, r.ParamGet("Region"));
            r.Disconnect();
        }
    }

    [Fact]
    public void AnSlr1100ModuleReadsItsFourAntennasThroughTheBoardsGpoTable()
    {
        using var sim = Sim.Start("--module", "SLR1100", "--tag", TagA + "@4", "--tag", TagB + "@1");
        Reader r = Open(4);
        Assert.Equal(new[] { 1, 2, 3, 4 }, (int[])r.ParamGet("AntennaPorts"));
        TagReadData[] tags = r.Read(200);
        Assert.Equal(4, tags.Single(t => t.EPCString == TagA).Antenna);
        r.Disconnect();
        // The four-antenna SLR1100 reader refuses creation with two antennas.
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.Invalid_func_param, Sim.Err(() => Reader.Create(Sim.Address, Region.NA, 2)));
    }

    [Fact]
    public void ReadReturnsEachTagOnceWithAntennaRssiAndCount()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        TagReadData[] tags = r.Read(300);
        Assert.Equal(new[] { TagC, TagA, TagB }, Epcs(tags));
        TagReadData a = tags.Single(t => t.EPCString == TagA);
        Assert.Equal(1, a.Antenna);
        Assert.True(a.ReadCount > 0);
        lock (sim.State)
            Assert.Equal(sim.State.Tags.Single(t => ByteFormatHex(t.Epc) == TagA).Rssi, a.Rssi);

        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 2 }));
        tags = r.Read(200);
        Assert.Equal(new[] { TagC, TagB }, Epcs(tags));
        Assert.All(tags, t => Assert.Equal(2, t.Antenna));
        // Five 30-byte EPCs fill one tag-buffer reply with 254 payload bytes.
        sim.ClearTags();
        for (int i = 0; i < 5; i++)
            sim.AddTag(Tag.Parse(new string('E', 58) + i.ToString("X2") + "@2"));
        Assert.Equal(5, r.Read(200).Length);
        r.Disconnect();
    }

    static string ByteFormatHex(byte[] b) => Convert.ToHexString(b);

    [Fact]
    public void SingulationReturnsOnlyMatchingTags()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        r.ParamSet("Singulation", new Gen2TagFilter(16, new byte[] { 0x30, 0x08 }, MemBank.EPC, 32, false));
        Assert.Equal(new[] { TagC }, Epcs(r.Read(200)));
        // The final argument flips the match: false keeps only TagC, true keeps the two tags that
        // do not begin with 30 08.
        r.ParamSet("Singulation", new Gen2TagFilter(16, new byte[] { 0x30, 0x08 }, MemBank.EPC, 32, true));
        Assert.Equal(new[] { TagA, TagB }, Epcs(r.Read(200)));
        r.Disconnect();
    }

    [Fact]
    public void EmbeddedReadBringsTheAskedBankWithEachTag()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        r.ParamSet("EmbededCmdOfInventory", new EmbededCmdData[] { new EmbededCmdData(MemBank.TID, 0, 12) });
        TagReadData[] tags = r.Read(200);
        Assert.Equal(3, tags.Length);
        lock (sim.State)
            foreach (TagReadData t in tags)
                Assert.Equal(sim.State.Tags.Single(s => ByteFormatHex(s.Epc) == t.EPCString).Tid.Take(12), t.EbdData);
        r.Disconnect();
    }

    [Fact]
    public void BackgroundReadingRaisesTagsReadAndReportsALinkFailure()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        // Background reading without a BackReadOption is refused with Missing_Parameter.
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.Missing_Parameter, Sim.Err(() => r.StartReading()));
        r.ParamSet("BackReadOption", new BackReadOption { ReadDuration = 100, ReadInterval = 20 });
        var seen = new HashSet<string>();
        Exception failure = null;
        // Events arrive off the test thread, so the set is only touched under its lock.
        r.TagsRead += (s, e) => { lock (seen) foreach (var t in e.Tags) seen.Add(t.EPCString); };
        r.ReadException += (s, e) => failure = e.ReaderException;
        r.StartReading();
        Thread.Sleep(800);
        r.StopReading();
        lock (seen)
            Assert.Equal(new[] { TagC, TagA, TagB }, seen.OrderBy(e => e));
        Assert.Null(failure);

        r.StartReading();
        Thread.Sleep(200);
        // Dropping the link while reading in the background raises ReadException. StopReading may
        // then fail, so its exception is ignored.
        sim.DropNext(1);
        WaitFor(() => failure != null, 3000);
        Assert.NotNull(failure);
        try { r.StopReading(); } catch (Exception) { }
        r.Disconnect();
    }

    /// <summary>
    /// Polls every 20 ms until the condition holds or the time runs out. It does not throw on
    /// timeout and leaves that to the caller's assert.
    /// </summary>
    static void WaitFor(Func<bool> cond, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (!cond() && sw.ElapsedMilliseconds < ms)
            Thread.Sleep(20);
    }

    [Fact]
    public void GpiTriggerStartsAndStopsReading()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        r.ParamSet("BackReadOption", new BackReadOption { ReadDuration = 100, ReadInterval = 20 });
        // Pin 1 going high fires trigger 1 and starts reading; pin 1 going low fires trigger 2 and
        // stops it.
        r.ParamSet("BackReadGPITrigger", new GPITrigger
        {
            TriggerType = GPITriggerType.GPITrigger_Tri1Start_Tri2Stop,
            Trigger1State = new[] { new GPIState(1, true) },
            Trigger2State = new[] { new GPIState(1, false) }
        });
        var triggers = new List<int>();
        int boundaries = 0, tags = 0;
        r.GpiTrigger += (s, e) => { lock (triggers) triggers.Add(e.TriggerId); };
        r.GpiTriggerBoundary += (s, e) => Interlocked.Increment(ref boundaries);
        r.TagsRead += (s, e) => Interlocked.Add(ref tags, e.Tags.Length);
        r.StartReading();
        Thread.Sleep(400);
        // StartReading with a GPI trigger set reads nothing until the trigger fires.
        Assert.Equal(0, tags);
        sim.SetGpi(1, true);
        WaitFor(() => tags > 0, 2000);
        Assert.True(tags > 0);
        sim.SetGpi(1, false);
        WaitFor(() => { lock (triggers) return triggers.Contains(2); }, 2000);
        r.StopReading();
        lock (triggers)
            Assert.Equal(new[] { 1, 2 }, triggers.Distinct());
        // Start and stop each raise at least one boundary event.
        Assert.True(boundaries >= 2);
        r.Disconnect();
    }

    [Fact]
    public void ReadTagCountCountsTheTagsUntilReset()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        r.ResetTagCount();
        Assert.Equal(3, r.ReadTagCount(200));
        r.ResetTagCount();
        sim.ClearTags();
        // After a reset and with no tags left, the count is 0.
        Assert.Equal(0, r.ReadTagCount(100));
        r.Disconnect();
    }

    [Fact]
    public void GpioReachesTheBoardsPins()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        sim.SetGpi(2, true);
        Assert.True(r.GPIGet(2));
        Assert.False(r.GPIGet(1));
        // GPIGet() with no argument returns all four pins, and only pin 2 is high.
        Assert.Equal(new[] { false, true, false, false }, r.GPIGet().Select(p => p.State));
        r.GPOSet(3, true);
        Assert.True(sim.GetGpo(3));
        r.GPOSet(3, false);
        Assert.False(sim.GetGpo(3));
        r.Disconnect();
    }

    [Fact]
    public void SettingsReadBackFromTheDevice()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        Assert.Equal("01.0B.03.00", r.ParamGet("SoftwareVersion"));
        Assert.Equal(3000, r.ParamGet("RfPowerMax"));
        Assert.Equal(new[] { 1, 2 }, (int[])r.ParamGet("AntennaPorts"));
        // Sets a value and asserts the same value reads back.
        void RoundTrip(string key, object value)
        {
            r.ParamSet(key, value);
            Assert.Equal(value, r.ParamGet(key));
        }
        RoundTrip("ReadTxPower", 2500);
        RoundTrip("Region", Region.EU3);
        RoundTrip("HopFrequencyMode", 2);
        RoundTrip("Gen2Session", Session.Session2);
        RoundTrip("Gen2Target", Target.B);
        RoundTrip("Gen2Qvalue", 5);
        RoundTrip("gen2tagEncoding", 2);
        RoundTrip("MaxEPCLength", 496);
        RoundTrip("IsTagDataUniqueByAnt", true);
        RoundTrip("IsTagdataRecordHighestRssi", true);
        // The region was left at EU3 by the round trip above, so NA is restored before the hop
        // table is set.
        r.ParamSet("Region", Region.NA);
        RoundTrip("FrequencyHopTable", new uint[] { 915250, 902750 });
        r.ParamSet("AntPowerConf", new[] { new AntPower(1, 2100, 2200), new AntPower(2, 2300, 2400) });
        lock (sim.State)
            Assert.Equal(new[] { 2100, 2300 }, sim.State.Antennas.Take(2).Select(a => a.ReadPower));
        lock (sim.State)
            sim.State.Antennas[1].Connected = false;
        Assert.Equal(new[] { 1 }, (int[])r.ParamGet("ConnectedAntennas"));
        r.ParamSet("NXPU8", 1);
        // Setting NXPU8 to 1 leaves an embedded command on the TID bank.
        Assert.Equal(MemBank.TID, ((EmbededCmdData[])r.ParamGet("EmbededCmdOfInventory"))[0].Bank);
        r.Disconnect();
    }

    [Fact]
    public void InvalidSettingsFailAsTheCodeSays()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        // 3500 is above the 3000 maximum, and the module's status 0x0103 reaches the caller as the
        // error code.
        Assert.Equal(0x0103, Sim.Err(() => r.ParamSet("ReadTxPower", 3500)));
        Assert.Equal(0x0104, Sim.Err(() => r.ParamSet("FrequencyHopTable", new uint[] { 800000 })));
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.Invalid_func_param, Sim.Err(() => r.ParamSet("TagopAntenna", 3)));
        // 100 is refused here, while 496 is accepted in the settings test.
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.INVALID_READER_PARAMETER, Sim.Err(() => r.ParamSet("MaxEPCLength", 100)));
        lock (sim.State)
            sim.State.Antennas[1].Connected = false;
        // With antenna checking on and antenna 2 unplugged, Read throws HardwareAlertException.
        r.ParamSet("CheckAntConnection", true);
        Assert.Throws<HardwareAlertException>(() => r.Read(100));
        r.Disconnect();
    }

    [Fact]
    public void AModuleErrorStatusReachesTheCaller()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        // Only the next command fails with the given status; the call after it reads NA again.
        sim.FailNext(0x0105);
        Assert.Equal(0x0105, Sim.Err(() => r.ParamGet("Region")));
        Assert.Equal(Region.NA, r.ParamGet("Region"));
        r.Disconnect();
    }

    [Fact]
    public void ADroppedLinkIsReopenedAndTheSettingsReplayed()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        r.ParamSet("Gen2Session", Session.Session3);
        sim.DropNext(1);
        // After one dropped reply the read fails with err_IO_By_Accident, and the next read
        // succeeds on a reopened link.
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.err_IO_By_Accident, Sim.Err(() => r.Read(100)));
        Assert.Equal(3, r.Read(100).Length);

        sim.DropNext(2);
        // Two drops in a row give need_reset_module_err. The simulator still has session 3
        // afterwards, which shows the settings were replayed on the new link.
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.need_reset_module_err, Sim.Err(() => r.ParamGet("Region")));
        lock (sim.State)
            Assert.Equal(3, sim.State.Session);
        Assert.Equal(3, r.Read(100).Length);
        r.Disconnect();
    }

    [Fact]
    public void AntennaPowersKeepTheirAntennasWhenReplayedAfterAReopen()
    {
        using var sim = Sim.Start("--module", "SLR1100");
        Reader r = Open(4);
        AntPower[] powers = Enumerable.Range(1, 4).Select(a => new AntPower((byte)a, (ushort)(2000 + 100 * a), 2000)).ToArray();
        r.ParamSet("AntPowerConf", powers);
        // Setting the powers leaves the caller's array with its antenna ids in order 1 to 4.
        Assert.Equal(new[] { 1, 2, 3, 4 }, powers.Select(p => (int)p.AntId));
        sim.DropNext(2);
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.need_reset_module_err, Sim.Err(() => r.ParamGet("Region")));
        // After the reopen, each antenna still has its own power, 2100 to 2400 for antennas 1 to
        // 4.
        Assert.Equal(new[] { 2100, 2200, 2300, 2400 }, ((AntPower[])r.ParamGet("AntPowerConf")).Select(p => (int)p.ReadPower));
        r.Disconnect();
    }
}
