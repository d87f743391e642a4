/*
 * Each test starts a ReaderSim simulator with tags placed on antennas, opens a Reader on it with a
 * read plan over antennas 1 and 2, and checks what the module-driven inventory returns. ReadFor is
 * the shared sequence: start, wait for a window, fetch the tags gathered so far while the read
 * still runs, then stop. Sim.Err runs a call that is expected to fail and gives back its numeric
 * error code. The `using var sim` declarations dispose the simulator when each test ends.
 */
using LanmeBex;
using LanmeBex.Gen2;
using ReaderSim;
using Xunit;

// Module-driven fast inventory through ARM7M5eReader: AsyncStartReading / AsyncGetTags /
// AsyncStopReading, fast background reading, the settings that shape it, GPIO while it runs.
public class AsyncReadTests
{
    const string TagA = "E20000000000000000000112", TagB = "E20000000000000000000113", TagC = "300833B2DDD9014000000001";
    /// <summary>
    /// The metadata word passed to every AsyncStartReading; the antenna checks in Seen depend on
    /// the antenna being reported with each tag.
    /// </summary>
    const int MetaAntenna = 0x04 << 8;

    static Simulator ThreeTags() => Sim.Start("--tag", TagA + "@1", "--tag", TagB + "@2", "--tag", TagC + "@1,2");

    static Reader Open()
    {
        // The last argument tells the reader it has two antennas; the read plan then covers both
        // so that every tag in the field can be seen.
        Reader r = Reader.Create(Sim.Address, Region.NA, 2);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
        return r;
    }

    /// <summary>
    /// Sorting ordinally makes the result independent of read order; '3' sorts before 'E', so TagC
    /// always comes first in the expected arrays.
    /// </summary>
    static string[] Seen(TagReadData[] tags) =>
        tags.Select(t => t.EPCString + "@" + t.Antenna).OrderBy(s => s, StringComparer.Ordinal).ToArray();

    static TagReadData[] ReadFor(Reader r, int ms)
    {
        r.AsyncStartReading(MetaAntenna);
        Thread.Sleep(ms);
        TagReadData[] tags = r.AsyncGetTags();
        r.AsyncStopReading();
        return tags;
    }

    [Fact]
    public void AsyncReadReturnsTheFieldWithAntennasAndStopsCleanly()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        // With this flag, TagC read on antennas 1 and 2 gives two entries, so four entries are
        // expected instead of three.
        r.ParamSet("IsTagDataUniqueByAnt", true);
        Assert.Equal(new[] { TagC + "@1", TagC + "@2", TagA + "@1", TagB + "@2" }, Seen(ReadFor(r, 300)));
        // The stream has ended: an ordinary command gets its own answer, and a new start works,
        // here in Ex10 fast mode (sub-commands 0x58 / 0x59).
        Assert.Equal(3000, (int)r.ParamGet("ReadTxPower"));
        r.ParamSet("Ex10FastModeParams", new Ex10FastModeParams { ex10_type = 1 });
        // Replacing the field with TagB on antenna 1 only means a single TagB@1 result proves the
        // second read is fresh and carries nothing over from the first.
        sim.ClearTags();
        sim.AddTag(Tag.Parse(TagB + "@1"));
        Assert.Equal(new[] { TagB + "@1" }, Seen(ReadFor(r, 200)));
        r.Disconnect();
    }

    [Fact]
    public void FastBackgroundReadingRaisesTagsReadAndFillsModuleStatus()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        // IsFastRead with cmd 1 selects fast background reading; the FRTMetadata and FRTModuStatus
        // flags ask for RSSI, antenna state and module temperature, which come back through
        // TagsRead and listMRD.
        BackReadOption bro = new BackReadOption { IsFastRead = true, cmd = 1 };
        bro.FRTMetadata.IsRSSI = true;
        bro.FRTModuStatus.IsAntState = true;
        bro.FRTModuStatus.IsModuleTemperature = true;
        r.ParamSet("BackReadOption", bro);
        HashSet<string> seen = new HashSet<string>();
        // The event is raised off the test thread, so the set is locked both here and when it is
        // counted.
        r.TagsRead += (o, e) => { lock (seen) foreach (TagReadData t in e.Tags) seen.Add(t.EPCString + "@" + t.Antenna); };
        r.StartReading();
        Thread.Sleep(400);
        r.StopReading();
        lock (seen)
            Assert.Equal(4, seen.Count);
        // 30 is the temperature the simulator reports when no carrier is on, as ConfigTests also
        // shows.
        Assert.Contains(r.listMRD, m => m.Antx == 1 && m.AntConect == 1 && m.ModuTemp == 30);
        // The frequency reported for antenna 2 must be one of the channels in the reader's hop
        // table.
        Assert.Contains(r.listMRD, m => m.Antx == 2 && ((uint[])r.ParamGet("FrequencyHopTable")).Contains((uint)m.Fre));
        r.Disconnect();
    }

    [Fact]
    public void MultiTagFiltersLimitWhatComesBack()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        // Bit 32 of the EPC bank is where the EPC itself starts, after CRC and PC. The first
        // filter matches TagC's leading 30 08. The second filter starts 80 bits (10 bytes) further
        // in, at EPC bytes 10 and 11, which are 01 13 for TagB and 01 12 for TagA. The filters are
        // combined, so TagC and TagB come back and TagA does not.
        r.ParamSet("MultiTagFilters", new[]
        {
            new Gen2TagFilter(new byte[] { 0x30, 0x08 }, MemBank.EPC, 32, false),
            new Gen2TagFilter(new byte[] { 0x01, 0x13 }, MemBank.EPC, 32 + 80, false),
        });
        Assert.Equal(new[] { TagC, TagB }, ReadFor(r, 300).Select(t => t.EPCString).OrderBy(e => e, StringComparer.Ordinal));
        r.Disconnect();
    }

    [Fact]
    public void FastIdBringsTheTidAfterTheEpc()
    {
        using var sim = Sim.Start("--tag", TagC + "@2");
        Reader r = Open();
        r.ParamSet("FastId", true);
        TagReadData t = Assert.Single(ReadFor(r, 200));
        // The upper five bits of PC give the EPC length in words: TagC's 12-byte EPC has PC >> 11
        // = 6, so 12 bytes. The TID is appended after those bytes in the EPC array.
        int epcBytes = (t.PC >> 11) * 2;
        Assert.Equal(TagC, Convert.ToHexString(t.EPC, 0, epcBytes));
        Assert.Equal(sim.State.Tags[0].Tid, t.EPC.Skip(epcBytes).ToArray());
        // With a back-read option the status block follows the search flags; FastID is still asked.
        r.ParamSet("BackReadOption", new BackReadOption { cmd = 1 });
        t = Assert.Single(ReadFor(r, 200));
        Assert.Equal(sim.State.Tags[0].Tid, t.EPC.Skip(epcBytes).ToArray());
        r.Disconnect();
    }

    [Fact]
    public void GpioWorksDuringAnAsyncRead()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        // Input 2 is raised before the read starts, so GPIGet, called while the read runs, must
        // report it.
        sim.SetGpi(2, true);
        r.AsyncStartReading(MetaAntenna);
        GPIState[] gpi = r.GPIGet();
        Assert.True(r.GPIGet(2));
        r.GPOSet(3, true);
        Assert.True(sim.GetGpo(3));
        r.AsyncStopReading();
        // The snapshot was taken during the read. Four inputs were reported, and only the second
        // one, which is pin 2, is high.
        Assert.Equal(new[] { false, true, false, false }, gpi.Select(g => g.State));
        r.Disconnect();
    }

    [Fact]
    public void AsyncReadMistakesAreRefused()
    {
        using var sim = ThreeTags();
        Reader r = Open();
        // Fetching tags with no read started is refused.
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.async_invalid_op, Sim.Err(() => r.AsyncGetTags()));
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.Invalid_parameter,
            Sim.Err(() => r.ParamSet("MultiTagFilters", new[] { new Gen2TagFilter(new byte[] { 1 }, MemBank.RESERVED, 0, false) })));
        r.AsyncStartReading(MetaAntenna);
        // A second start while one is running is refused, and the running read is left to be
        // stopped normally.
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.async_op_running, Sim.Err(() => r.AsyncStartReading(MetaAntenna)));
        r.AsyncStopReading();
        // A start the module refuses leaves no read running.
        sim.FailNext(0x0105, 0xAA);
        Assert.Equal((int)ModuleLibrary.Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE, Sim.Err(() => r.AsyncStartReading(MetaAntenna)));
        // Three, not four, because IsTagDataUniqueByAnt is not set here and TagC seen on both
        // antennas counts once.
        Assert.Equal(3, ReadFor(r, 200).Length);
        r.Disconnect();
    }
}
