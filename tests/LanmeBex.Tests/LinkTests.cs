/*
 * Tests the reader library over three links: serial ports, USB nodes and TCP to the simulator. The
 * nested Line class makes a linked pty pair with socat and serves one end with ReaderSim, so the
 * library opens the other end by its link name in the working folder. Each serial or USB test that
 * expects a working reader holds one Line and disposes it at the end. TCP tests start the
 * simulator directly and connect to Sim.Address. Failures are checked by the error code Sim.Err
 * yields.
 */
using System.Diagnostics;
using LanmeBex;
using LanmeBex.Gen2;
using ReaderSim;
using Xunit;
using E = ModuleLibrary.Reader_ErrCode;

// Serial, USB and serial-to-Ethernet links: NeportM5eReader on a serial port (a pty pair from socat
// with ReaderSim in serial-board mode on its other end), on TCP through the ModuleConf stand-in, and
// on a USB node (UsbHidBytesStream over a pty).
public class LinkTests
{
    /// <summary>
    /// The EPCs differ only in their last digit, so TagA sorts first in the lists Epcs returns.
    /// </summary>
    const string TagA = "E20000000000000000000C01", TagB = "E20000000000000000000C02";

    /// <summary>
    /// A pty pair from socat: one end linked as Name in the working folder for the library to open,
    /// the other end served by ReaderSim with no main board.
    /// </summary>
    sealed class Line : IDisposable
    {
        public readonly string Name;
        public readonly Simulator Sim;
        readonly string simEnd;
        readonly Process socat;

        public Line(string name, params string[] simArgs)
        {
            Name = name;
            simEnd = Path.GetFullPath(name + "-sim");
            // Stale links are removed first, so the wait below cannot see old files and move on
            // before socat has made the new pair.
            File.Delete(name);
            File.Delete(simEnd);
            socat = Process.Start("socat", $"PTY,link={Path.GetFullPath(name)},raw,echo=0 PTY,link={simEnd},raw,echo=0");
            // Waits up to 100 times 20 ms, about two seconds, for both links to appear; after that
            // it goes on regardless.
            for (int i = 0; i < 100 && !(File.Exists(name) && File.Exists(simEnd)); i++)
                Thread.Sleep(20);
            // global:: is needed because the field Sim hides the Sim type here; the serial end is
            // passed last, after the caller's arguments.
            Sim = global::Sim.Start(new[] { "--board", "NONE" }.Concat(simArgs).Concat(new[] { "--serial", simEnd }).ToArray());
        }

        public void Dispose()
        {
            // The simulator is stopped before socat is killed, and socat is waited for before the
            // names are deleted, so a later test can reuse the same name.
            Sim.Dispose();
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Name);
            File.Delete(simEnd);
        }
    }

    static Line TwoTags(string name, string module = "M5E") =>
        new Line(name, "--module", module, "--tag", TagA + "@1", "--tag", TagB + "@2");

    /// <summary>
    /// Reads for 200 and sorts the EPC strings, so assertions do not depend on the order in which
    /// tags are reported.
    /// </summary>
    static string[] Epcs(Reader r) => r.Read(200).Select(t => t.EPCString).OrderBy(e => e).ToArray();

    static Gen2TagFilter Epc(string epc) => new Gen2TagFilter(Convert.FromHexString(epc), MemBank.EPC, 32, false);

    [Fact]
    public void ASerialBoardReportsItsVersionReadsAndWritesTagsAndDrivesTheModulesGpio()
    {
        using Line line = TwoTags("com9");
        Assert.Equal("01.0B.03.00", Reader.GetSoftVersion("com9"));
        using Reader r = Reader.Create("com9", Region.NA, 2);
        Assert.IsType<NeportM5eReader>(r);
        Assert.Equal(Reader.MaindBoard_Type.MAINBOARD_SERIAL, r.HwDetails.board);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
        Assert.Equal(new[] { TagA, TagB }, Epcs(r));

        const string NewEpc = "E20000000000000000000C03";
        // TagA sits on antenna 1. After the rewrite, the new EPC ends one digit higher than TagB,
        // so it sorts after it.
        r.ParamSet("TagopAntenna", 1);
        r.WriteTag(Epc(TagA), new TagData(NewEpc));
        Assert.Equal(new[] { TagB, NewEpc }, Epcs(r));

        r.GPOSet(2, true);
        // Simulator state is locked while it is read; pin 2 on the reader is index 1 in Gpo.
        lock (line.Sim.State)
            Assert.True(line.Sim.State.Gpo[1]);
        line.Sim.SetGpi(3, true);
        Assert.True(r.GPIGet(3));
        Assert.False(r.GPIGet(1));
    }

    [Fact]
    public void ASerialBoardKeepsItsConfigurationInTheModulesFlash()
    {
        using Line line = TwoTags("com9");
        using (Reader r = Reader.Create("com9", Region.NA, 1))
        {
            r.ParamSet("Gen2Session", Session.Session2);
            r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_Save));
            r.ParamSet("Gen2Session", Session.Session1);
        }
        using (Reader r = Reader.Create("com9", Region.NA, 1))
        {
            // Session2 was saved and Session1 was only set, so reading Session2 here shows the
            // saved configuration was applied.
            r.ParamGet("InternalSaveConfiguration");
            Assert.Equal(Session.Session2, r.ParamGet("Gen2Session"));
        }
    }

    [Fact]
    public void AnR902ModuleOnASerialPortCreatesAnR902Reader()
    {
        using Line line = TwoTags("com9", "R902_MT100");
        Assert.Equal("1.11.3.0", Reader.GetSoftVersion("com9"));
        using Reader r = Reader.Create("com9", Region.NA, 1);
        Assert.IsType<R902Reader>(r);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1 }));
        Assert.Equal(new[] { TagA }, Epcs(r));
    }

    [Fact]
    public void AnA7BoardOnASerialPortIsAskedAgainWhenItsModuleDoesNotAnswerAtFirst()
    {
        using Line line = TwoTags("com9");
        // With an A7 board and the module muted through MuteModule(1), Create must still find an
        // M5E module and read both tags.
        lock (line.Sim.State)
            line.Sim.State.SetBoard("A7");
        line.Sim.MuteModule(1);
        using Reader r = Reader.Create("com9", Region.NA, 2);
        Assert.Equal(Reader.Module_Type.MODOULE_M5E, r.HwDetails.module);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
        Assert.Equal(new[] { TagA, TagB }, Epcs(r));
    }

    [Fact]
    public void AnR902ModuleBehindAnA7BoardCreatesAnA7R902Reader()
    {
        using Line line = TwoTags("com9", "R902_MT100");
        lock (line.Sim.State)
            line.Sim.State.SetBoard("A7");
        using Reader r = Reader.Create("com9", Region.NA, 1);
        Assert.IsType<R902Reader.ARM7R902Reader>(r);
        Assert.Equal(Reader.MaindBoard_Type.MAINBOARD_ARM7, r.HwDetails.board);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1 }));
        Assert.Equal(new[] { TagA }, Epcs(r));
    }

    [Fact]
    public void ASerialPortThatDoesNotExistFails()
    {
        File.Delete("com8");
        Assert.Equal((int)E.err_IO_com, Sim.Err(() => Reader.Create("com8", Region.NA, 2)));
    }

    // Four antennas through the module's GPO (an SLR1100 module); no main board answers IOGET.
    static Simulator Server() => Sim.Start("--board", "NONE", "--module", "SLR1100", "--tag", TagA + "@4", "--tag", TagB + "@1");

    [Fact]
    public void AModuleBehindASerialToEthernetServerReadsAndKeepsTheServersAddress()
    {
        // TagA is on antenna 4 and no main board is present, so all four antennas must be driven
        // through the module. Each tag must come back with its own antenna.
        using var sim = Server();
        using Reader r = Reader.Create(Sim.Address, Region.NA, 4);
        Assert.IsType<NeportM5eReader>(r);
        Assert.Equal(ReaderType.MT_FOURANTS, r.HwDetails.logictype);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2, 3, 4 }));
        TagReadData[] tags = r.Read(200);
        Assert.Equal(4, tags.Single(t => t.EPCString == TagA).Antenna);
        Assert.Equal(1, tags.Single(t => t.EPCString == TagB).Antenna);

        Assert.Equal(Sim.Address, ((ReaderIPInfo)r.ParamGet("IPAddress")).IP);
        r.ParamSet("IPAddress", ReaderIPInfo.Create("192.168.7.20", "255.255.255.0", "192.168.7.1"));
        ReaderIPInfo ip = (ReaderIPInfo)r.ParamGet("IPAddress");
        Assert.Equal(new[] { "192.168.7.20", "255.255.255.0", "192.168.7.1" }, new[] { ip.IP, ip.SUBNET, ip.GATEWAY });
    }

    [Fact]
    public void AReaderCreatedByTypeCarriesRawFramesAndReadsSensorTags()
    {
        using var sim = Sim.Start("--board", "NONE", "--tag", TagA + "@1", "--temp", "2650", "--tag", TagB + "@1", "--led", "0A0B");
        using Reader r = Reader.Create(Sim.Address, Region.NA, ReaderType.MT_TWOANTS);
        Assert.Equal(new byte[] { 0xFF, 0x14, 0x03, 0, 0 }, r.SendandRev(new byte[] { 0xFF, 0x00, 0x03, 0x1D, 0x0C }, 0).Take(5));
        r.ParamSet("TagopAntenna", 1);
        // 0x0A and 0x5A, read high byte first, make 2650, the value given with --temp; the LED
        // read returns the --led bytes.
        Assert.Equal(new byte[] { 0x0A, 0x5A, 0, 0 }, r.ReadTagTemperture(Epc(TagA), MemBank.USER, 8, 2, 500, 10, 10, 0).Data);
        Assert.Equal(new byte[] { 0x0A, 0x0B }, r.ReadTagLED(Epc(TagB), 500, 0x0080).Data);
    }

    [Fact]
    public void TheServerRefusesAGatewayOffItsNetwork()
    {
        using var sim = Server();
        using Reader r = Reader.Create(Sim.Address, Region.NA, 4);
        // The new gateway lies outside the network given by the new address and mask, so the set
        // fails with err_Set_Ip.
        Assert.Equal((int)E.err_Set_Ip,
            Sim.Err(() => r.ParamSet("IPAddress", ReaderIPInfo.Create("192.168.7.20", "255.255.255.0", "10.0.0.1"))));
    }

    [Fact]
    public void AReaderOnAUsbNodeReportsItsVersionAndReads()
    {
        using Line line = TwoTags("hidraw9");
        // The USB port name is usb followed by the link name the Line made.
        Assert.Equal("01.0B.03.00", Reader.GetSoftVersion("usbhidraw9"));
        using Reader r = Reader.Create("usbhidraw9", Region.NA, 2);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
        Assert.Equal(new[] { TagA, TagB }, Epcs(r));
    }

    [Fact]
    public void AUsbNodeThatDoesNotExistFails()
    {
        File.Delete("hidraw8");
        Assert.Equal((int)E.err_IO_com, Sim.Err(() => Reader.Create("usbhidraw8", Region.NA, ReaderType.MT_TWOANTS)));
    }
}
