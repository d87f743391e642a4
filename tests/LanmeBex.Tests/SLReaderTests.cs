/*
 * Tests SLReader against the simulator running as an ARM9 board, with tag A on antenna 1 and tag B
 * on antenna 2. Open creates the reader through Reader.Create with 4 as its last argument, reads
 * both antennas and uses antenna 1 for tag operations. SlFrame builds raw board frames so
 * SendandRev can be checked directly. Board state is read under a lock on sim.State.
 */
using LanmeBex;
using ReaderSim;
using Xunit;

// ARM9 readers: SLReader against ReaderSim as an ARM9 board (--board ARM9, frames on port 8090).
public class SLReaderTests
{
    const string TagA = "E20000000000000000000A01", TagB = "E20000000000000000000B02";

    static Simulator Arm9() => Sim.Start("--board", "ARM9", "--tag", TagA + "@1", "--tag", TagB + "@2");

    static Reader Open()
    {
        // Region and 4 are enough for Create to detect the ARM9 board and return an SLReader, as
        // the first test checks.
        Reader r = Reader.Create(Sim.Address, Region.NA, 4);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
        r.ParamSet("TagopAntenna", 1);
        return r;
    }

    static string[] Epcs(TagReadData[] tags) => tags.Select(t => t.EPCString).OrderBy(e => e).ToArray();

    // An ARM9 board frame: FF lenH lenL opcode args, then the CRC of every byte after FF.
    static byte[] SlFrame(byte op, params byte[] args)
    {
        // The length is the argument count, high byte first. SlFrame(0x03) gives FF 00 00 03
        // followed by the two CRC bytes.
        var f = new List<byte> { 0xFF, (byte)(args.Length >> 8), (byte)args.Length, op };
        f.AddRange(args);
        // Skip(1) leaves out the leading FF, so the CRC covers length, opcode and arguments.
        ushort crc = Sim.Crc(f.Skip(1));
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
    public void ReadReturnsTheTagsInTheField()
    {
        using var sim = Arm9();
        using Reader r = Open();
        TagReadData[] tags = r.Read(200);
        Assert.Equal(new[] { TagA, TagB }, Epcs(tags));
        Assert.Equal(2, tags.Single(t => t.EPCString == TagB).Antenna);
    }

    [Fact]
    public void SendandRevCarriesABoardFrame()
    {
        using var sim = Arm9();
        using Reader r = Open();
        byte[] resp = r.SendandRev(SlFrame(0x03), 0);
        // The reply header carries length 0x14 and echoes opcode 03 before two zero bytes. Its
        // next four bytes must equal the simulator's Bootloader bytes.
        Assert.Equal(new byte[] { 0xFF, 0x00, 0x14, 0x03, 0x00, 0x00 }, resp.Take(6));
        lock (sim.State)
            Assert.Equal(sim.State.Bootloader, resp.Skip(6).Take(4));
    }

    [Fact]
    public void RefusedRequestsReachTheCaller()
    {
        using var sim = Arm9();
        using Reader r = Open();
        // A refused ParamSet surfaces as a ModuleException with code 0x0103. An unknown opcode
        // sent raw through SendandRev surfaces as a plain Exception whose message carries 0101.
        Assert.Equal(0x0103, Sim.Err(() => r.ParamSet("ReadTxPower", 3500)));
        Assert.Equal("error:0101", Assert.Throws<Exception>(() => r.SendandRev(SlFrame(0xEE), 0)).Message);
    }

    [Fact]
    public void BoardVersionIsReadAndTheConfigurationIsSavedOnTheBoard()
    {
        using var sim = Arm9();
        using Reader r = Open();
        Assert.Equal("2.1.0.5", r.ParamGet("MainboardSoftwareVersion"));
        r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_Save));
        // The bytes ParamsTobytes produces for all parameters must match the start of the board's
        // config banks laid end to end.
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
        // The module image carries version 0x010C0000, which the reader later reports as
        // "01.0C.00.00".
        string file = FirmwareTests.Write(FirmwareTests.NewDir(), "m5e.bin", FirmwareTests.M5eFile(FirmwareTests.ModuleImage(0x00, 0x010C0000, 480)));
        Reader.FirmwareLoadEx(Sim.Address, file, p => { });
        // FirmwareLoadEx takes only the address, so the load must also leave the module out of its
        // bootloader before a reader is opened.
        lock (sim.State)
            Assert.False(sim.State.ModuleInBootloader);
        using Reader r = Open();
        Assert.Equal("01.0C.00.00", r.ParamGet("SoftwareVersion"));
    }

    [Fact]
    public void ModuleSavedValueReadsBack()
    {
        // This simulator pairs the ARM9 board with an SLR5100 module, and the reader is created
        // with 1 as its last argument.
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
        // Tags are collected for 300 ms and fetched before reading stops. Each tag must come back
        // exactly once with its own antenna.
        r.AsyncStartReading(0x04 << 8);
        Thread.Sleep(300);
        TagReadData[] tags = r.AsyncGetTags();
        r.AsyncStopReading();
        Assert.Equal(new[] { TagA + "@1", TagB + "@2" }, tags.Select(t => t.EPCString + "@" + t.Antenna).OrderBy(e => e));
    }
}
