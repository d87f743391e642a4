using LanmeBex;
using LanmeBex.Gen2;
using ReaderSim;
using Xunit;
using E = ModuleLibrary.Reader_ErrCode;

// ARM9 readers: SLReader against ReaderSim as an ARM9 board (--board ARM9, frames on port 8090).
public class SLReaderTests
{
    const string TagA = "E20000000000000000000A01", TagB = "E20000000000000000000B02";

    static Simulator Arm9() => Sim.Start("--board", "ARM9", "--tag", TagA + "@1", "--tag", TagB + "@2");

    static Reader Open()
    {
        Reader r = Reader.Create(Sim.Address, Region.NA, 4);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
        r.ParamSet("TagopAntenna", 1);
        return r;
    }

    static Gen2TagFilter Epc(string epc) => new Gen2TagFilter(Convert.FromHexString(epc), MemBank.EPC, 32, false);

    static string[] Epcs(TagReadData[] tags) => tags.Select(t => t.EPCString).OrderBy(e => e).ToArray();

    // An ARM9 board frame: FF lenH lenL opcode args, then the CRC of every byte after FF.
    static byte[] SlFrame(byte op, params byte[] args)
    {
        var f = new List<byte> { 0xFF, (byte)(args.Length >> 8), (byte)args.Length, op };
        f.AddRange(args);
        ushort crc = 0xFFFF;
        foreach (byte b in f.Skip(1))
            for (int i = 7; i >= 0; i--)
            {
                bool carry = (crc & 0x8000) != 0;
                crc = (ushort)((crc << 1) | ((b >> i) & 1));
                if (carry)
                    crc ^= 0x1021;
            }
        f.Add((byte)(crc >> 8));
        f.Add((byte)crc);
        return f.ToArray();
    }

    [Fact]
    public void CreatePicksSLReaderForAnArm9Board()
    {
        using var sim = Arm9();
        using (Reader r = Reader.Create(Sim.Address, Region.NA, 4))
        {
            Assert.Equal("SLReader", r.GetType().Name);
            Assert.Equal(Reader.MaindBoard_Type.MAINBOARD_ARM9, r.HwDetails.board);
            Assert.Equal(Reader.Module_Type.MODOULE_M5E, r.HwDetails.module);
            Assert.Equal(ReaderType.SL_FOURANTS, r.HwDetails.logictype);
        }
        using (Reader r = Reader.Create(Sim.Address, 4))
            Assert.Equal("SLReader", r.GetType().Name);
    }

    [Fact]
    public void ReadAndBackgroundReadingReturnTheTagsInTheField()
    {
        using var sim = Arm9();
        using Reader r = Open();
        TagReadData[] tags = r.Read(200);
        Assert.Equal(new[] { TagA, TagB }, Epcs(tags));
        Assert.Equal(2, tags.Single(t => t.EPCString == TagB).Antenna);

        r.ParamSet("BackReadOption", new BackReadOption { ReadDuration = 100, ReadInterval = 20 });
        var seen = new HashSet<string>();
        r.TagsRead += (s, e) => { lock (seen) foreach (var t in e.Tags) seen.Add(t.EPCString); };
        r.StartReading();
        Thread.Sleep(500);
        r.StopReading();
        lock (seen)
            Assert.Equal(new[] { TagA, TagB }, seen.OrderBy(e => e));
    }

    [Fact]
    public void TagMemoryIsReadAndWrittenAndTheEpcChanged()
    {
        using var sim = Arm9();
        using Reader r = Open();
        r.ParamSet("TagopAntenna", 2);
        r.WriteTagMemWords(Epc(TagB), MemBank.USER, 2, new ushort[] { 0x1234, 0x5678 });
        Assert.Equal(new ushort[] { 0, 0x1234, 0x5678 }, r.ReadTagMemWords(Epc(TagB), MemBank.USER, 1, 3));
        lock (sim.State)
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, sim.State.Tags[1].User.Skip(4).Take(4));
        r.WriteTag(Epc(TagB), new TagData("300833B2DDD9014000000001"));
        Assert.Equal(new[] { "300833B2DDD9014000000001", TagA }, Epcs(r.Read(200)));
    }

    [Fact]
    public void LockTagGuardsTheBankAndKillTagRemovesTheTag()
    {
        using var sim = Arm9();
        using Reader r = Open();
        r.WriteTagMemWords(Epc(TagA), MemBank.RESERVED, 0, new ushort[] { 0xDEAD, 0xBEEF, 0x1122, 0x3344 });
        r.ParamSet("AccessPassword", 0x11223344u);
        r.LockTag(Epc(TagA), new Gen2LockAction(new[] { Gen2LockAct.USER_LOCK }));
        r.ParamSet("AccessPassword", 0u);
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, Sim.Err(() => r.WriteTagMemWords(Epc(TagA), MemBank.USER, 0, new ushort[] { 7 })));
        r.KillTag(Epc(TagA), 0xDEADBEEF);
        Assert.Equal(new[] { TagB }, Epcs(r.Read(200)));
    }

    [Fact]
    public void GpioReachesThePins()
    {
        using var sim = Arm9();
        using Reader r = Open();
        sim.SetGpi(2, true);
        Assert.True(r.GPIGet(2));
        Assert.Equal(new[] { false, true, false, false }, r.GPIGet().Select(p => p.State));
        r.GPOSet(3, true);
        Assert.True(sim.GetGpo(3));
        r.GPOSet(3, false);
        Assert.False(sim.GetGpo(3));
    }

    [Fact]
    public void SettingsReadBackFromTheBoard()
    {
        using var sim = Arm9();
        using Reader r = Open();
        Assert.Equal(3000, r.ParamGet("RfPowerMax"));
        Assert.Equal(new[] { 1, 2 }, (int[])r.ParamGet("AntennaPorts"));
        r.ParamSet("AntPowerConf", new[] { new AntPower(1, 2100, 2200), new AntPower(2, 2300, 2400) });
        Assert.Equal(new[] { 2100, 2300 }, ((AntPower[])r.ParamGet("AntPowerConf")).Select(p => (int)p.ReadPower));
        r.ParamSet("Region", Region.EU3);
        Assert.Equal(Region.EU3, r.ParamGet("Region"));
        lock (sim.State)
            Assert.Equal(0x08, sim.State.Region);
        Assert.Equal(new[] { 1, 2 }, ((SimpleReadPlan)r.ParamGet("ReadPlan")).Antennas);
        r.ParamSet("BackReadOption", new BackReadOption { ReadDuration = 150 });
        Assert.Equal(150, ((BackReadOption)r.ParamGet("BackReadOption")).ReadDuration);
    }

    [Fact]
    public void SendandRevCarriesABoardFrame()
    {
        using var sim = Arm9();
        using Reader r = Open();
        byte[] resp = r.SendandRev(SlFrame(0x03), 0);
        Assert.Equal(new byte[] { 0xFF, 0x00, 0x14, 0x03, 0x00, 0x00 }, resp.Take(6));
        lock (sim.State)
            Assert.Equal(sim.State.Bootloader, resp.Skip(6).Take(4));
    }

    [Fact]
    public void RefusedRequestsReachTheCaller()
    {
        using var sim = Arm9();
        using Reader r = Open();
        Assert.Equal(0x0103, Sim.Err(() => r.ParamSet("ReadTxPower", 3500)));
        Assert.Equal("error:0101", Assert.Throws<Exception>(() => r.SendandRev(SlFrame(0xEE), 0)).Message);
        Assert.Equal((int)E.err_Not_Support_Op, Sim.Err(() => r.ReadTagLED(null, 100, 0)));
    }

    [Fact]
    public void BoardVersionIsReadAndTheConfigurationIsSavedOnTheBoard()
    {
        using var sim = Arm9();
        using Reader r = Open();
        Assert.Equal("2.1.0.5", r.ParamGet("MainboardSoftwareVersion"));
        r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_Save));
        byte[] saved = ParamsSave.ParamsTobytes(r, PARAMLS.ALL);
        lock (sim.State)
            Assert.Equal(saved, sim.State.ConfigBanks.SelectMany(b => b).Take(saved.Length));
    }

    [Fact]
    public void NetworkSettingsReadBackAsSet()
    {
        using var sim = Arm9();
        using Reader r = Open();
        ReaderIPInfo next = ReaderIPInfo.Create("10.1.2.3", "255.255.0.0", "10.1.0.1");
        next.MACADDR = new byte[] { 0xFC, 0xFF, 1, 2, 3, 4 };
        r.ParamSet("IPAddress", next);
        ReaderIPInfo ip = (ReaderIPInfo)r.ParamGet("IPAddress");
        Assert.Equal(new[] { "10.1.2.3", "255.255.0.0", "10.1.0.1" }, new[] { ip.IP, ip.SUBNET, ip.GATEWAY });
        Assert.Equal(next.MACADDR, ip.MACADDR);
    }

    [Fact]
    public void FirmwareLoadExUpdatesTheModuleAndBootsIt()
    {
        using var sim = Arm9();
        string file = FirmwareTests.Write(FirmwareTests.NewDir(), "m5e.bin", FirmwareTests.M5eFile(FirmwareTests.ModuleImage(0x00, 0x010C0000, 480)));
        Reader.FirmwareLoadEx(Sim.Address, file, p => { });
        lock (sim.State)
            Assert.False(sim.State.ModuleInBootloader);
        using Reader r = Open();
        Assert.Equal("01.0C.00.00", r.ParamGet("SoftwareVersion"));
    }

    [Fact]
    public void ModuleSavedValueReadsBack()
    {
        using var sim = Sim.Start("--board", "ARM9", "--module", "SLR5100", "--tag", TagA + "@1");
        using Reader r = Reader.Create(Sim.Address, Region.NA, 1);
        r.ParamSet("ModuleSave_Region", Region.EU3);
        Assert.Equal(Region.EU3, r.ParamGet("ModuleSave_Region"));
    }

    [Fact]
    public void AsyncReadingBringsTheTags()
    {
        using var sim = Arm9();
        using Reader r = Open();
        r.AsyncStartReading(0x04 << 8);
        Thread.Sleep(300);
        TagReadData[] tags = r.AsyncGetTags();
        r.AsyncStopReading();
        Assert.Equal(new[] { TagA + "@1", TagB + "@2" }, tags.Select(t => t.EPCString + "@" + t.Antenna).OrderBy(e => e));
    }
}
