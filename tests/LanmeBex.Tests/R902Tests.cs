/*
 * Drives R902 readers end to end against an in-process simulator. Each test starts ReaderSim with
 * a chosen module and with tags placed on antennas, opens a reader over TCP through Reader.Create,
 * and checks reads, tag operations, GPIO, settings and firmware loading. Start puts tag A on
 * antenna 1, tag B on antenna 2 and tag C on both, then appends any extra arguments. Open then
 * sets the read plan, which decides which of those tags a read can see. Failures are checked by
 * comparing the exception's ErrCode, taken through Sim.Err, with Reader_ErrCode values, and every
 * direct look at or change to the simulator's State is made under a lock on it.
 */
using System.Diagnostics;
using LanmeBex;
using LanmeBex.Gen2;
using HardwareAlertException = ModuleLibrary.HardwareAlertException;
using Reader_ErrCode = ModuleLibrary.Reader_ErrCode;
using ReaderSim;
using Xunit;

// R902 readers over TCP against ReaderSim's R902 module: R902Reader (MT100, MT200) and
// ARM7R902Reader (MT100_A7, and MT100_A7_TWOANTS / _FOURANTS behind the board's antenna switch),
// through Reader.Create with the reader type.
public class R902Tests
{
    /// <summary>
    /// Tag C comes first in sorted EPC lists because its leading digit sorts before the letter E of
    /// tags A and B. Tags A and B differ only in their last two hex characters, which the
    /// antenna-label test relies on.
    /// </summary>
    const string TagA = "E20000000000000000000112", TagB = "E20000000000000000000113", TagC = "300833B2DDD9014000000001";

    /// <summary>
    /// The "@" suffix lists the antennas a tag sits on. The extra arguments are concatenated after
    /// the three tags, so a test can add further tags or simulator options.
    /// </summary>
    static Simulator Start(string module, params string[] more) =>
        Sim.Start(new[] { "--module", module, "--tag", TagA + "@1", "--tag", TagB + "@2", "--tag", TagC + "@1,2" }.Concat(more).ToArray());

    /// <summary>
    /// An empty antennas argument falls back to a read plan of antenna 1 alone, which sees tags A
    /// and C but never tag B.
    /// </summary>
    static Reader Open(ReaderType type, params int[] antennas)
    {
        Reader r = Reader.Create(Sim.Address, Region.NA, type);
        r.ParamSet("ReadPlan", new SimpleReadPlan(antennas.Length == 0 ? new[] { 1 } : antennas));
        return r;
    }

    /// <summary>
    /// Distinct collapses repeated records of one tag, such as tag C read on two antennas, so
    /// assertions compare sorted sets of EPCs.
    /// </summary>
    static string[] Epcs(TagReadData[] tags) => tags.Select(t => t.EPCString).Distinct().OrderBy(e => e).ToArray();

    /// <summary>
    /// Single throws when no simulator tag, or more than one, has the EPC, so looking up a killed
    /// or rewritten tag here fails loudly.
    /// </summary>
    static Tag SimTag(Simulator sim, string epc) => sim.State.Tags.Single(t => Convert.ToHexString(t.Epc) == epc);

    /// <summary>
    /// The filter matches the whole EPC starting at bit 32 of the EPC bank, which skips the CRC and
    /// PC words that Gen2 stores ahead of the EPC.
    /// </summary>
    static Gen2TagFilter EpcIs(string epc) => new Gen2TagFilter(Convert.FromHexString(epc), MemBank.EPC, 32, false);

    /// <summary>
    /// Converts the enum so it compares directly with the int ErrCode that Sim.Err returns.
    /// </summary>
    static int Code(Reader_ErrCode c) => (int)c;

    [Fact]
    public void EachR902ReaderIsCreatedOverTcpAndSetsItsRegion()
    {
        // MT100 and MT100_A7 both run against the R902_MT100 module, so the reader type alone
        // decides the power the simulator ends with: 23 for MT100 and 15 for the other two.
        foreach (var (module, type) in new[] { ("R902_MT100", ReaderType.MT100), ("R902_MT100", ReaderType.MT100_A7), ("R902_MT200", ReaderType.MT200) })
        {
            using var sim = Start(module);
            Reader r = Reader.Create(Sim.Address, Region.PRC, type);
            Assert.Equal("1.11.3.0", r.ParamGet("SoftwareVersion"));
            Assert.Equal(Region.PRC, r.ParamGet("Region"));
            lock (sim.State)
                Assert.Equal(type == ReaderType.MT100 ? 23 : 15, sim.State.R902Power);
            r.Disconnect();
        }
        // A reader created with Region.OPEN is refused during Create itself with
        // Invalid_parameter.
        using (Start("R902_MT100"))
            Assert.Equal(Code(Reader_ErrCode.Invalid_parameter), Sim.Err(() => Reader.Create(Sim.Address, Region.OPEN, ReaderType.MT100)));
    }

    [Fact]
    public void Mt200ReadsItsReadPlanAntennasWithSingulationAndReportsTheConnectedOnes()
    {
        // The extra tag 114 sits on antenna 3 only, outside the first read plan of antennas 1 and
        // 2.
        using var sim = Start("R902_MT200", "--tag", "E20000000000000000000114@3");
        Reader r = Open(ReaderType.MT200, 1, 2);
        TagReadData[] tags = r.Read(200);
        // Tag C appears once in the sorted list although it is read on both antennas. Tag 114 is
        // absent because antenna 3 is not in the plan.
        Assert.Equal(new[] { TagC, TagA, TagB }, Epcs(tags));
        Assert.Equal(new[] { 1 }, tags.Where(t => t.EPCString == TagA).Select(t => t.Antenna).Distinct());
        Assert.Equal(new[] { 1, 2 }, tags.Where(t => t.EPCString == TagC).Select(t => t.Antenna).Distinct().OrderBy(a => a));
        Assert.All(tags, t => Assert.True(t.ReadCount > 0 && t.Frequency >= 902750));

        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 2, 3 }));
        // The filter takes 16 bits at EPC bit 32 and compares them with E2 00. Tag C's EPC begins
        // 3008, so on antennas 2 and 3 only tag B and tag 114 remain.
        r.ParamSet("Singulation", new Gen2TagFilter(16, new byte[] { 0xE2, 0x00 }, MemBank.EPC, 32, false));
        tags = r.Read(200);
        Assert.Equal(new[] { TagB, "E20000000000000000000114" }, Epcs(tags));
        // Antennas is indexed from zero, so entry 2 is antenna 3. After it is disconnected, the
        // reader reports 1, 2 and 4 as connected.
        lock (sim.State)
            sim.State.Antennas[2].Connected = false;
        Assert.Equal(new[] { 1, 2, 4 }, (int[])r.ParamGet("ConnectedAntennas"));
        r.Disconnect();
    }

    [Fact]
    public void EachTagIsLabelledWithTheAntennaItWasReadOn()
    {
        // Each label is the last two hex characters of the EPC plus the antenna; for example, tag
        // C read on antenna 2 gives "01@2". One string then shows which tag was seen where.
        static string Labels(TagReadData[] tags) => string.Join(" ", tags.Select(t => t.EPCString[^2..] + "@" + t.Antenna).Distinct().Order());
        // The antenna switch behind the A7 board gets n ports, and a fourth tag is placed on the
        // last one.
        foreach (var (type, n) in new[] { (ReaderType.MT100_A7_TWOANTS, 2), (ReaderType.MT100_A7_FOURANTS, 4) })
        {
            using var sim = Start("R902_MT100", "--switch", n.ToString(), "--tag", "E20000000000000000000114@" + n);
            // For n = 2 the list {1, 2, 2} reduces to {1, 2}. For n = 4 the plan is {1, 2, 4}, so
            // antenna 3 is never read.
            Reader r = Open(type, new[] { 1, 2, n }.Distinct().ToArray());
            Assert.Equal($"01@1 01@2 12@1 13@2 14@{n}", Labels(r.Read(200)));
            r.Disconnect();
        }
        using (Start("R902_MT200"))
        {
            Reader r = Open(ReaderType.MT200, 1, 2);
            // The MT200 repeats the same labels with an embedded TID read turned on, so embedded
            // data leaves each record's antenna unchanged.
            r.ParamSet("EmbededCmdOfInventory", new EmbededCmdData(MemBank.TID, 0, 12));
            Assert.Equal("01@1 01@2 12@1 13@2", Labels(r.Read(200)));
            r.Disconnect();
        }
    }

    [Fact]
    public void AnAntennaWithNoTagAddsNothingAndTheOthersAreStillRead()
    {
        // Antennas 2 and 4 have no tag, yet the four-antenna plan still yields tag A on 1 and tag
        // B on 3 and nothing else.
        using var sim = Sim.Start("--module", "R902_MT100", "--switch", "4", "--tag", TagA + "@1", "--tag", TagB + "@3");
        Reader r = Open(ReaderType.MT100_A7_FOURANTS, 1, 2, 3, 4);
        Assert.Equal(new[] { (TagA, 1), (TagB, 3) }, r.Read(300).Select(t => (t.EPCString, t.Antenna)).Distinct().Order());
        // With InventoryMode 1 and a filter for tag A, one read gives exactly one record: tag A on
        // antenna 1.
        r.ParamSet("InventoryMode", 1);
        r.ParamSet("Singulation", EpcIs(TagA));
        Assert.Equal(new[] { (TagA, 1) }, r.Read(300).Select(t => (t.EPCString, t.Antenna)));
        r.Disconnect();
    }

    [Fact]
    public void ReadPlanAndSingulationMistakesFail()
    {
        using var sim = Start("R902_MT200");
        Reader r = Open(ReaderType.MT200);
        // Antenna 5 is outside the MT200's antennas, so the read plan is refused with
        // OPTION_ERROR.
        Assert.Equal(Code(Reader_ErrCode.OPTION_ERROR), Sim.Err(() => r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 5 }))));
        // An EPC filter of the shape the MT200 accepts in the read test is refused with
        // Invalid_func_param once its final flag is true.
        Assert.Equal(Code(Reader_ErrCode.Invalid_func_param),
            Sim.Err(() => r.ParamSet("Singulation", new Gen2TagFilter(16, new byte[] { 0x30, 0x08 }, MemBank.EPC, 32, true))));
        // Antenna 1 is the only antenna in this read plan. Disconnecting it makes the next Read
        // throw HardwareAlertException instead of returning an empty array.
        lock (sim.State)
            sim.State.Antennas[0].Connected = false;
        Assert.Throws<HardwareAlertException>(() => r.Read(100));
        r.Disconnect();
    }

    [Fact]
    public void EmbeddedDataAndSingleTagInventoryByInventoryMode()
    {
        // The --user option gives 20 words that each hold their own index, 0x0000 to 0x0013.
        using var sim = Start("R902_MT100", "--user", string.Concat(Enumerable.Range(0, 20).Select(i => i.ToString("X4"))));
        Reader r = Open(ReaderType.MT100_A7);
        // The last argument counts bytes: here 12 bytes of TID, compared with each simulator tag's
        // Tid.
        r.ParamSet("EmbededCmdOfInventory", new EmbededCmdData(MemBank.TID, 0, 12));
        TagReadData[] tags = r.Read(200);
        Assert.Equal(new[] { TagC, TagA }, Epcs(tags));
        lock (sim.State)
            Assert.All(tags, t => Assert.Equal(SimTag(sim, t.EPCString).Tid, t.EbdData));
        // User words 16 and 17: tag C has them, tag A's 16-word bank gives no data.
        r.ParamSet("EmbededCmdOfInventory", new EmbededCmdData(MemBank.USER, 16, 4));
        tags = r.Read(200);
        Assert.Equal(new[] { TagC, TagA }, Epcs(tags));
        // Four bytes are two words, so tag C returns words 16 and 17 as big-endian 0x0010 and
        // 0x0011.
        Assert.Equal(new byte[] { 0, 16, 0, 17 }, tags.First(t => t.EPCString == TagC).EbdData);

        r.ParamSet("EmbededCmdOfInventory", null);
        r.ParamSet("InventoryMode", 1);
        tags = r.Read(200);
        string strongest;
        // The expected tag is worked out from the simulator: of the tags on antenna 1, the one
        // with the highest Rssi.
        lock (sim.State)
            strongest = Convert.ToHexString(sim.State.Tags.Where(t => t.Antennas.Contains(1)).OrderByDescending(t => t.Rssi).First().Epc);
        Assert.Equal(new[] { strongest }, Epcs(tags));
        // With no tags left, the single-tag Read returns an empty array rather than throwing.
        sim.ClearTags();
        Assert.Empty(r.Read(100));
        r.Disconnect();
    }

    [Fact]
    public void TagMemoryIsReadAndWrittenIn32WordChunks()
    {
        using var sim = Start("R902_MT100");
        Reader r = Open(ReaderType.MT100);
        // 80 bytes are 40 words, more than one 32-word chunk, so the read and the write below each
        // span a full chunk plus an 8-word remainder.
        byte[] user = Enumerable.Range(0, 80).Select(i => (byte)i).ToArray();
        lock (sim.State)
            SimTag(sim, TagA).User = (byte[])user.Clone();
        ushort[] words = r.ReadTagMemWords(EpcIs(TagA), MemBank.USER, 0, 40);
        // Each word is split high byte first, so this also checks that words are assembled
        // big-endian from tag memory.
        Assert.Equal(user, words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }));

        ushort[] data = Enumerable.Range(0, 40).Select(i => (ushort)(0xA000 + i)).ToArray();
        r.WriteTagMemWords(EpcIs(TagA), MemBank.USER, 0, data);
        // Word 39 is 0xA000 + 39 = 0xA027 and lives in bytes 78 and 79, so this checks the last
        // word of the second chunk.
        lock (sim.State)
            Assert.Equal(0xA027, SimTag(sim, TagA).User[78] << 8 | SimTag(sim, TagA).User[79]);

        // The simulator is told to fail the next exchange matching these two values. The short
        // read still returns the written words, so the read path gets past that one failure.
        sim.FailNext(0x30, 0x28);
        Assert.Equal(data.Take(4), r.ReadTagMemWords(EpcIs(TagA), MemBank.USER, 0, 4));
        r.Disconnect();
    }

    [Fact]
    public void WriteTagWritesTheEpcWordByWordOrAsABlock()
    {
        using var sim = Start("R902_MT100");
        Reader r = Open(ReaderType.MT100);
        // The default write mode rewrites tag A's 6-word EPC. After switching to BLOCK_ONLY, tag C
        // gets a 7-word EPC, so the EPC length changes as well.
        r.WriteTag(EpcIs(TagA), new TagData("AAAA0000000000000000BBBB"));
        r.ParamSet("Gen2WriteMode", WriteMode.BLOCK_ONLY);
        Assert.Equal(WriteMode.BLOCK_ONLY, r.ParamGet("Gen2WriteMode"));
        r.WriteTag(EpcIs(TagC), new TagData("CCCC0000000000000000DDDD1234"));
        Assert.Equal(new[] { "AAAA0000000000000000BBBB", "CCCC0000000000000000DDDD1234" }, Epcs(r.Read(200)));
        r.Disconnect();
    }

    [Fact]
    public void LockAndKillNeedTheirPasswords()
    {
        using var sim = Start("R902_MT100");
        Reader r = Open(ReaderType.MT100);
        lock (sim.State)
            SimTag(sim, TagA).Reserved = new byte[] { 0x55, 0x66, 0x77, 0x88, 0x11, 0x22, 0x33, 0x44 };
        // The reader's access password matches the tag's before the lock, and it stays in use, so
        // the user write after the lock still succeeds.
        r.ParamSet("AccessPassword", 0x11223344u);
        r.LockTag(EpcIs(TagA), new Gen2LockAction(new[] { Gen2LockAct.USER_LOCK }));
        r.WriteTagMemWords(EpcIs(TagA), MemBank.USER, 0, new ushort[] { 0x1234 });
        r.KillTag(EpcIs(TagA), 0x55667788);
        // Tag A is killed, and tag B sits on antenna 2 outside the read plan, so only tag C is
        // left.
        Assert.Equal(new[] { TagC }, Epcs(r.Read(200)));
        lock (sim.State)
        {
            Assert.Equal(0x0002, SimTag(sim, TagA).LockBits);
            // User[0] being 0x12 shows that the high byte of 0x1234 reached the locked bank.
            Assert.Equal(0x12, SimTag(sim, TagA).User[0]);
        }
        r.Disconnect();
    }

    [Fact]
    public void TagOperationMistakesFailAsTheModuleSays()
    {
        using var sim = Start("R902_MT100");
        Reader r = Open(ReaderType.MT100);
        // With OpTimeout at 300, the overrun read below is expected to take at least 250 ms before
        // it fails.
        r.ParamSet("OpTimeout", (ushort)300);
        lock (sim.State)
        {
            SimTag(sim, TagA).Reserved = new byte[] { 0x55, 0x66, 0x77, 0x88, 0x11, 0x22, 0x33, 0x44 };
            // Tag A starts with the LockBits value the lock-and-kill test produced through
            // LockTag. This reader has no access password set, so the user write is refused with
            // TAG_LOCKED.
            SimTag(sim, TagA).LockBits = 0x0002;
        }
        Assert.Equal(Code(Reader_ErrCode.TAG_LOCKED), Sim.Err(() => r.WriteTagMemWords(EpcIs(TagA), MemBank.USER, 0, new ushort[] { 1 })));
        // A kill password other than the stored 0x55667788 gives PASSWORD_ERROR_OR_TAG_NO_RESPONE.
        Assert.Equal(Code(Reader_ErrCode.PASSWORD_ERROR_OR_TAG_NO_RESPONE), Sim.Err(() => r.KillTag(EpcIs(TagA), 0x12345678)));
        var sw = Stopwatch.StartNew();
        // Words 4 to 7 run past the end of the simulator's 12-byte TID, which is six words.
        Assert.Equal(Code(Reader_ErrCode.OVER_MEMORY_OR_PC_ERROR), Sim.Err(() => r.ReadTagMemWords(EpcIs(TagA), MemBank.TID, 4, 4)));
        Assert.True(sw.ElapsedMilliseconds >= 250);
        // Tag B is on antenna 2 while this reader uses antenna 1, so its filter finds no tag.
        Assert.Equal(Code(Reader_ErrCode.FAULT_NO_TAGS_FOUND), Sim.Err(() => r.ReadTagMemWords(EpcIs(TagB), MemBank.TID, 0, 2)));
        // A filter on the reserved bank is refused with Invalid_func_param.
        Assert.Equal(Code(Reader_ErrCode.Invalid_func_param), Sim.Err(() => r.ReadTagMemWords(new Gen2TagFilter(new byte[] { 0 }, MemBank.RESERVED, 0, false), MemBank.TID, 0, 2)));
        r.Disconnect();
    }

    [Fact]
    public void GpioReachesTheModulePinsOrTheA7BoardPins()
    {
        // MT100 reaches the module's pins and MT100_A7 the board's, yet both must show the same
        // pin states through the same calls.
        foreach (ReaderType type in new[] { ReaderType.MT100, ReaderType.MT100_A7 })
        {
            using var sim = Start("R902_MT100");
            Reader r = Open(type);
            // GPI 2 is raised in the simulator and GPI 1 is left low, so both a high and a low
            // input are read.
            sim.SetGpi(2, true);
            Assert.True(r.GPIGet(2));
            Assert.False(r.GPIGet(1));
            r.GPOSet(3, true);
            Assert.True(sim.GetGpo(3));
            r.GPOSet(3, false);
            Assert.False(sim.GetGpo(3));
            r.Disconnect();
        }
    }

    [Fact]
    public void GpioPinsOutOfRangeFail()
    {
        using var sim = Start("R902_MT100");
        Reader r = Open(ReaderType.MT100);
        // GPO 6 is out of range on the MT100 and gives OPTION_ERROR. GPI 5 on the MT100_A7 gives
        // INVALID_READER_PARAMETER instead, so each path reports its own code.
        Assert.Equal(Code(Reader_ErrCode.OPTION_ERROR), Sim.Err(() => r.GPOSet(6, true)));
        r.Disconnect();
        // A new reader is opened on the same simulator after the first one disconnects.
        r = Open(ReaderType.MT100_A7);
        Assert.Equal(Code(Reader_ErrCode.INVALID_READER_PARAMETER), Sim.Err(() => r.GPIGet(5)));
        r.Disconnect();
    }

    [Fact]
    public void SettingsReadBackFromTheModule()
    {
        using var sim = Start("R902_MT100");
        Reader r = Open(ReaderType.MT100_A7);
        Assert.Equal("1.11.3.0", r.ParamGet("SoftwareVersion"));
        // Assert.Equal compares arrays element by element, so the hop table and EncryptData must
        // come back with the same length and order.
        void RoundTrip(string key, object value)
        {
            r.ParamSet(key, value);
            Assert.Equal(value, r.ParamGet(key));
        }
        RoundTrip("ReadTxPower", 2000);
        RoundTrip("WriteTxPower", 1800);
        r.ParamSet("AntPowerConf", new[] { new AntPower(1, 2100, 2100) });
        // AntPowerConf is checked through its read power only; here read and write power are both
        // 2100.
        Assert.Equal(2100, ((AntPower[])r.ParamGet("AntPowerConf"))[0].ReadPower);
        RoundTrip("Region", Region.KR);
        // Setting a hop table leaves the region at KR, as the next assertion shows.
        RoundTrip("FrequencyHopTable", new uint[] { 915250, 902750 });
        Assert.Equal(Region.KR, r.ParamGet("Region"));
        RoundTrip("Gen2Session", Session.Session2);
        // After 600 bytes, a 3-byte value is set, so the shorter write must replace the longer one
        // entirely rather than leave its tail.
        byte[] secret = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
        RoundTrip("EncryptData", secret);
        RoundTrip("EncryptData", new byte[] { 1, 2, 3 });
        Assert.Equal(new[] { TagProtocol.GEN2 }, (TagProtocol[])r.ParamGet("SupportedProtocols"));
        r.Disconnect();
    }

    [Fact]
    public void InvalidSettingsFailAsTheCodeSays()
    {
        using var sim = Start("R902_MT100");
        Reader r = Open(ReaderType.MT100_A7);
        // Refused: ReadTxPower 3000; Region.OPEN, as at creation; unequal read and write power in
        // AntPowerConf; a hop frequency of 800000; and 1500 bytes of EncryptData, where 600 bytes
        // were accepted.
        Assert.Equal(Code(Reader_ErrCode.OPTION_ERROR), Sim.Err(() => r.ParamSet("ReadTxPower", 3000)));
        Assert.Equal(Code(Reader_ErrCode.Invalid_parameter), Sim.Err(() => r.ParamSet("Region", Region.OPEN)));
        Assert.Equal(Code(Reader_ErrCode.INVALID_READER_PARAMETER), Sim.Err(() => r.ParamSet("AntPowerConf", new[] { new AntPower(1, 2100, 2000) })));
        Assert.Equal(Code(Reader_ErrCode.OPTION_ERROR), Sim.Err(() => r.ParamSet("FrequencyHopTable", new uint[] { 800000 })));
        Assert.Equal(Code(Reader_ErrCode.OPTION_ERROR), Sim.Err(() => r.ParamSet("EncryptData", new byte[1500])));
        r.Disconnect();
    }

    [Fact]
    public void NetworkSettingsAndTheSavedConfigurationAreKeptByTheBoard()
    {
        using var sim = Start("R902_MT200");
        Reader r = Open(ReaderType.MT200);
        // The MT200 board keeps the address, mask and gateway and returns them unchanged.
        r.ParamSet("IPAddress", ReaderIPInfo.Create("10.1.2.3", "255.255.0.0", "10.1.0.1"));
        ReaderIPInfo ip = (ReaderIPInfo)r.ParamGet("IPAddress");
        Assert.Equal(("10.1.2.3", "255.255.0.0", "10.1.0.1"), (ip.IP, ip.SUBNET, ip.GATEWAY));

        r.ParamSet("Gen2Session", Session.Session2);
        r.ParamSet("ReadTxPower", 1900);
        // Session2 and 1900 are saved, then changed to Session0 and 2200. Reading
        // InternalSaveConfiguration brings the saved values back.
        r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_Save));
        r.ParamSet("Gen2Session", Session.Session0);
        r.ParamSet("ReadTxPower", 2200);
        r.ParamGet("InternalSaveConfiguration");
        Assert.Equal(Session.Session2, r.ParamGet("Gen2Session"));
        Assert.Equal(1900, r.ParamGet("ReadTxPower"));
        // After SaveConf_Erase nothing is saved, so the same read leaves Session1 in place.
        r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_Erase));
        r.ParamSet("Gen2Session", Session.Session1);
        r.ParamGet("InternalSaveConfiguration");
        Assert.Equal(Session.Session1, r.ParamGet("Gen2Session"));
        r.Disconnect();
    }

    [Fact]
    public void FirmwareLoadWritesChecksAndStartsTheImage()
    {
        using var sim = Start("R902_MT100");
        Reader r = Open(ReaderType.MT100);
        // A unique temp file name keeps test runs from sharing one image file.
        string file = Path.Combine(Path.GetTempPath(), "r902-" + Guid.NewGuid() + ".bin");
        // The i * 13 byte pattern makes misplaced or missing bytes show up in the flash
        // comparison.
        byte[] image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 13)).ToArray();
        File.WriteAllBytes(file, image);
        float progress = 0;
        r.FirmwareLoad(file, p => progress = p);
        Assert.Equal(1f, progress);
        lock (sim.State)
        {
            // The image must sit at flash address 0x10A000, which the simulator stores from
            // R902FlashBase onward. R902Boot false means the module has left the boot state.
            Assert.Equal(image, sim.State.R902Flash.Skip(0x10A000 - State.R902FlashBase).Take(image.Length));
            Assert.False(sim.State.R902Boot);
        }
        Assert.Equal("1.11.3.0", r.ParamGet("SoftwareVersion"));

        // A truncated 602-byte image is refused with a plain Exception carrying the asserted
        // message, and the temp file is deleted afterwards.
        File.WriteAllBytes(file, image.Take(602).ToArray());
        Assert.Equal("升级文件长度错误", Assert.Throws<Exception>(() => r.FirmwareLoad(file, p => { })).Message);
        File.Delete(file);
        r.Disconnect();
    }
}
