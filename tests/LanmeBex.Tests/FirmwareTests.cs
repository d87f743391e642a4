/*
 * Firmware files are built byte by byte with small helpers, written to a fresh temporary folder
 * and handed to the library's load calls against a simulator started for each test. The results
 * are checked in one of three ways: by reading the version back over the link, by the progress
 * values given to the delegate, or by the simulator's recorded flash and bootloader state. Refused
 * inputs are checked by the integer error code that Sim.Err returns for the failing call. Each
 * simulator is disposed when its using scope ends, so a test that starts two gets two independent
 * devices.
 */
using System.Text;
using LanmeBex;
using LanmeBex.Gen2;
using Reader_ErrCode = ModuleLibrary.Reader_ErrCode;
using Xunit;

// Firmware and bootloader update and the version query: the A7 board's bootloader (and its relay to
// the module), the M5e module's bootloader and the SLR module's flash-write commands, against ReaderSim;
// and the board's own commands: HC32 "EE" commands and the A7 custom board's parameter block.
// The library itself waits for the board to restart (about 7.5 s per board image).
public class FirmwareTests
{
    /// <summary>
    /// Big-endian: 0x03000102 becomes 03 00 01 02, the order in which every length, version,
    /// address and CRC field in these files is laid out.
    /// </summary>
    internal static byte[] U32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    /// <summary>
    /// Deterministic filler, truncated to a byte: with seed 1 the bytes run 1, 8, 15, … and index
    /// 37 gives 37*7+1 = 260, which wraps to 4. Different seeds give different images of the same
    /// length.
    /// </summary>
    internal static byte[] Code(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

    /// <summary>A module application: version(4) date(4) model(1) code CRC(2), length bytes in all.</summary>
    internal static byte[] ModuleImage(byte model, uint version, int length)
    {
        // The version leads the image, big-endian, so 0x010C0000 is stored as 01 0C 00 00 and
        // later reads back as "01.0C.00.00".
        List<byte> img = new List<byte>(U32(version));
        img.AddRange(new byte[] { 0x20, 0x25, 0x06, 0x01, model });
        // The length minus 11 leaves room for 4 version, 5 date and model, and 2 CRC bytes, so 480
        // gives 469 code bytes and 480 bytes in all. A length under 11 makes Enumerable.Range
        // throw. The code is seeded with the model byte.
        img.AddRange(Code(length - 11, model));
        // The CRC covers every byte before it and is appended high byte first.
        ushort crc = Sim.Crc(img.ToArray());
        img.Add((byte)(crc >> 8));
        img.Add((byte)crc);
        return img.ToArray();
    }

    /// <summary>An M5e module image file: "TM-S" "Paik", major version 2, size, the image.</summary>
    internal static byte[] M5eFile(byte[] image, string magic = "TM-S") =>
        Encoding.ASCII.GetBytes(magic + "Paik").Concat(U32(2)).Concat(U32((uint)image.Length)).Concat(image).ToArray();

    /// <summary>The board's part of an image file: length, version (entry word), flash address, code, CRC.</summary>
    internal static byte[] BoardPart(byte[] code, uint version, uint address) =>
        U32((uint)code.Length).Concat(U32(version)).Concat(U32(address)).Concat(code).Concat(U32(Sim.Crc(code))).ToArray();

    /// <summary>An A7 board file: FE/FD 19 78 01 26, run mode, the board's part, then the module's part if any.</summary>
    internal static byte[] A7File(byte format, byte runmode, byte[] board, params byte[] module) =>
        new byte[] { format, 0x19, 0x78, 0x01, 0x26, runmode }.Concat(board).Concat(module).ToArray();

    /// <summary>
    /// File.WriteAllBytes replaces any existing file of that name. The full path is returned so it
    /// can go straight to a load call.
    /// </summary>
    internal static string Write(string dir, string name, byte[] content)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Each call makes a new uniquely named temporary subdirectory prefixed "fw", so tests never
    /// see each other's files. Nothing here deletes it.
    /// </summary>
    internal static string NewDir() => Directory.CreateTempSubdirectory("fw").FullName;

    [Fact]
    public void GetSoftVersionReadsTheBoardAndCreateWithASerialTypeTheModule()
    {
        // The first simulator is disposed after this one statement, before the SLR1100 simulator
        // starts.
        using (var sim = Sim.Start())
            Assert.Equal("2.1.0.5", Reader.GetSoftVersion(Sim.Address));
        using (var sim = Sim.Start("--module", "SLR1100"))
        {
            Reader r = Reader.Create(Sim.Address, 20);
            Assert.Equal("01.0B.03.00", r.ParamGet("SoftwareVersion"));
            r.Disconnect();
        }
    }

    [Fact]
    public void FirmwareLoadExWritesABoardImageAndBootsIt()
    {
        using var sim = Sim.Start();
        string file = Write(NewDir(), "a7.bin", A7File(0xFD, 2, BoardPart(Code(700, 1), 0x03000102, 0x102000)));
        List<float> progress = new List<float>();
        Reader.FirmwareLoadEx(Sim.Address, file, p => progress.Add(p));
        Assert.Equal(1f, progress.Last());
        Assert.Equal("3.0.1.2", Reader.GetSoftVersion(Sim.Address));
    }

    [Fact]
    public void FirmwareLoadExWritesAnM5eModuleImageThroughItsBootloader()
    {
        using var sim = Sim.Start();
        // The M5e wrapper puts "TM-S", "Paik", the major version and the size in front of the
        // 480-byte module image.
        string file = Write(NewDir(), "m5e.bin", M5eFile(ModuleImage(0x00, 0x010C0000, 480)));
        List<float> progress = new List<float>();
        Reader.FirmwareLoadEx(Sim.Address, file, p => progress.Add(p));
        // Progress is taken before each 240-byte sector, so two sectors report 0 and 0.5.
        Assert.Equal(new[] { 0f, 0.5f }, progress);
        // The module reports the version the loaded image declares: 0x010C0000 reads as
        // "01.0C.00.00", two hex digits per byte.
        Reader r = Reader.Create(Sim.Address, Region.NA, 2);
        Assert.Equal("01.0C.00.00", r.ParamGet("SoftwareVersion"));
        r.Disconnect();
    }

    [Fact]
    public void FirmwareLoadExWritesAnSlrModuleImageWithTheFlashWriteCommands()
    {
        using var sim = Sim.Start("--module", "SLR1100");
        // The SLR file is the bare module image with no M5e wrapper. Model byte 0xA0 is accepted
        // by the simulated SLR1100, while 0xA3 is refused further down.
        string file = Write(NewDir(), "slr.bin", ModuleImage(0xA0, 0x02000007, 300));
        List<float> progress = new List<float>();
        Reader.FirmwareLoadEx(Sim.Address, file, p => progress.Add(p));
        Assert.Equal(1f, progress.Last());
        Reader r = Reader.Create(Sim.Address, 20);
        Assert.Equal("02.00.00.07", r.ParamGet("SoftwareVersion"));
        r.Disconnect();
    }

    [Fact]
    public void SlrAndR902ModuleImagesAreWrittenWithoutAProgressDelegate()
    {
        using (var sim = Sim.Start("--module", "SLR1100"))
        {
            // A null delegate is passed where the other tests give a progress callback.
            Reader.FirmwareLoadEx(Sim.Address, Write(NewDir(), "slr.bin", ModuleImage(0xA0, 0x02000007, 300)), null);
            Reader r = Reader.Create(Sim.Address, 20);
            Assert.Equal("02.00.00.07", r.ParamGet("SoftwareVersion"));
            r.Disconnect();
        }
        using (var sim = Sim.Start("--module", "R902_MT100"))
        {
            Reader r = Reader.Create(Sim.Address, Region.NA, ReaderType.MT100);
            byte[] image = Code(1000, 13);
            // The R902 image is raw code with no header and is loaded through the instance
            // FirmwareLoad of a reader created with ReaderType.MT100.
            r.FirmwareLoad(Write(NewDir(), "r902.bin", image), null);
            lock (sim.State)
                Assert.Equal(image, sim.State.R902Flash.Skip(0x10A000 - ReaderSim.State.R902FlashBase).Take(image.Length));
            r.Disconnect();
        }
    }

    [Fact]
    public void FirmwareLoadExRefusesAModuleImageWithAWrongHeader()
    {
        // Both simulators write into one shared folder, under different file names.
        string dir = NewDir();
        using (var sim = Sim.Start())
        {
            // Only the magic changes, "TM-X" instead of "TM-S"; the image inside is a valid one.
            string file = Write(dir, "m5e.bin", M5eFile(ModuleImage(0x00, 0x010C0000, 480), "TM-X"));
            Assert.Equal((int)Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE, Sim.Err(() => Reader.FirmwareLoadEx(Sim.Address, file, null)));
        }
        using (var sim = Sim.Start("--module", "SLR1100"))
        {
            // An image built for another model: the module refuses it at CheckFlash with status 01,
            // which the library reports as FAULT_NO_TAGS_FOUND.
            string file = Write(dir, "slr.bin", ModuleImage(0xA3, 0x02000007, 300));
            Assert.Equal((int)Reader_ErrCode.FAULT_NO_TAGS_FOUND, Sim.Err(() => Reader.FirmwareLoadEx(Sim.Address, file, p => { })));
            Reader r = Reader.Create(Sim.Address, 20);
            // The refused image left the module on its previous version, the same "01.0B.03.00"
            // the first test reads.
            Assert.Equal("01.0B.03.00", r.ParamGet("SoftwareVersion"));
            r.Disconnect();
        }
    }

    [Fact]
    public void FirmwareLoadOnABoardReaderRelaysTheModuleImageAndBootFirmwareStartsTheBoard()
    {
        using var sim = Sim.Start();
        byte[] module = M5eFile(ModuleImage(0x00, 0x010D0002, 480));
        // The module section is one type byte (UP_FW_SR), the M5e file's length as a big-endian
        // word, and then the M5e file itself.
        byte[] section = new byte[] { (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_SR }.Concat(U32((uint)module.Length)).Concat(module).ToArray();
        // This file uses format byte FE and carries the module section after the board part,
        // whereas the board-only files use FD and have nothing after it.
        string file = Write(NewDir(), "a7m5e.bin", A7File(0xFE, 3, BoardPart(Code(512, 3), 0x03010000, 0x102000), section));
        Reader r = Reader.Create(Sim.Address, 1);
        List<float> progress = new List<float>();
        r.FirmwareLoad(file, p => progress.Add(p));
        Assert.Equal(1f, progress.Last());
        // Still in its bootloader, the board reports the application it had.
        Assert.Equal("2.1.0.5", Reader.GetSoftVersion(Sim.Address));
        r.ParamSet("BootFirmware", true);
        r.Disconnect();
        Assert.Equal("3.1.0.0", Reader.GetSoftVersion(Sim.Address));
        Reader m = Reader.Create(Sim.Address, Region.NA, 2);
        // The relayed module image declared 0x010D0002, read back as "01.0D.00.02".
        Assert.Equal("01.0D.00.02", m.ParamGet("SoftwareVersion"));
        m.Disconnect();
    }

    [Fact]
    public void FirmwareLoadOnABoardReaderRefusesAFileWithAWrongHeader()
    {
        using var sim = Sim.Start();
        byte[] content = A7File(0xFD, 2, BoardPart(Code(512, 3), 0x03010000, 0x102000));
        // Index 4 is the last of the fixed header bytes 19 78 01 26. Changing 0x26 to 0x27 breaks
        // the header while the board part stays valid.
        content[4] = 0x27;
        string file = Write(NewDir(), "a7.bin", content);
        Reader r = Reader.Create(Sim.Address, 1);
        Assert.Equal((int)Reader_ErrCode.Firmware_file_format_err, Sim.Err(() => r.FirmwareLoad(file, null)));
        r.Disconnect();
    }

    [Fact]
    public void FirmwareLoadExWritesAnIntegratedReaderImageAndRefusesALengthNotAMultipleOf4()
    {
        // An integrated board takes the raw code with no header, written to flash from address
        // 0x0010A000.
        using var sim = Sim.Start("--board", "INTEGRATED");
        string dir = NewDir();
        byte[] image = Code(300, 5);
        List<float> progress = new List<float>();
        Reader.FirmwareLoadEx(Sim.Address, Write(dir, "int.bin", image), p => progress.Add(p));
        Assert.Equal(1f, progress.Last());
        Assert.Equal(image, Enumerable.Range(0, 300).Select(i => sim.State.IntegratedFlash[0x0010A000u + (uint)i]));
        // A successful load leaves the simulated board out of its bootloader.
        Assert.False(sim.State.IntegratedInBootloader);
        string bad = Write(dir, "int3.bin", Code(301, 5));
        // 301 is not a multiple of 4 and is refused with a plain Exception and message, not a
        // reader error code; 300 passed above.
        Assert.Equal("firmware file length error", Assert.Throws<Exception>(() => Reader.FirmwareLoadEx(Sim.Address, bad, null)).Message);
    }

    /// <summary>A bootloader-load image: FF, length, version, flash address, code, CRC.</summary>
    static byte[] BtImage(int length, uint version, uint address, int seed) =>
        new byte[] { 0xFF }.Concat(BoardPart(Code(length, seed), version, address)).ToArray();

    [Fact]
    public void BootloaderLoadLoadsTheThreeImagesFromTheFolderOfTheBootloaderFile()
    {
        using var sim = Sim.Start();
        string dir = NewDir();
        // The library counts progress against 29000 bytes in all.
        Write(dir, "m5e_cbt_1.0.0.0.maf", BtImage(9728, 0x09000001, 0x110000, 1));
        // Only this file's path goes to BootloaderLoad; the two .maf images are found by name in
        // the same folder. The sizes add to 9728 + 9728 + 9544 = 29000.
        string bt = Write(dir, "bt.bin", BtImage(9728, 0x01020000, 0x008000, 2));
        Write(dir, "m5e_wbt_1.0.0.0.maf", BtImage(9544, 0x02020000, 0x104000, 3));
        List<float> progress = new List<float>();
        // The path is given with forward slashes.
        Reader.BootloaderLoad(Sim.Address, bt.Replace('\\', '/'), p => progress.Add(p));
        Assert.Equal(1f, progress.Last());
        Assert.Equal("2.2.0.0", Reader.GetSoftVersion(Sim.Address));
    }

    [Fact]
    public void BootloaderLoadRefusesAnImageWithAWrongHeader()
    {
        using var sim = Sim.Start();
        string dir = NewDir();
        byte[] cbt = BtImage(512, 0x09000001, 0x110000, 1);
        // The leading 0xFF marker of one .maf image is changed while bt.bin stays valid, so the
        // format check covers the images found in the folder.
        cbt[0] = 0xFE;
        Write(dir, "m5e_cbt_1.0.0.0.maf", cbt);
        string bt = Write(dir, "bt.bin", BtImage(512, 0x01020000, 0x008000, 2));
        Assert.Equal((int)Reader_ErrCode.Firmware_file_format_err, Sim.Err(() => Reader.BootloaderLoad(Sim.Address, bt, null)));
    }

    [Fact]
    public void BoardEECommandByAddressKeepsAValuePerCommandId()
    {
        using var sim = Sim.Start();
        // Sending bytes under id 0x30 returns nothing. Sending an empty array under the same id
        // returns the bytes stored before.
        Assert.Empty(Reader.BoardEECommand(Sim.Address, 0x30, 1000, new byte[] { 0x12, 0x34, 0x56 }));
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, Reader.BoardEECommand(Sim.Address, 0x30, 1000, new byte[0]));
    }

    [Fact]
    public void BoardEECommandOfAnA7ReaderGoesOverItsOwnLink()
    {
        using var sim = Sim.Start();
        Reader r = Reader.Create(Sim.Address, Region.NA, 2);
        // The instance form on an A7 reader stores and returns a value under id 0x31 the same way
        // as the static form.
        r.BoardEECommand(0x31, 1000, new byte[] { 0xA5 });
        Assert.Equal(new byte[] { 0xA5 }, r.BoardEECommand(0x31, 1000, new byte[0]));
        r.Disconnect();
    }

    [Fact]
    public void BoardEECommandReportsTheBoardsErrorCode()
    {
        using var sim = Sim.Start();
        // Nothing was set under 0x32: the board does not know the command.
        Assert.Equal((int)Reader_ErrCode.FAULT_INVALID_OPCODE, Sim.Err(() => Reader.BoardEECommand(Sim.Address, 0x32, 1000, new byte[0])));
    }

    /// <summary>
    /// Builds a full parameter block: EU3 with a two-entry hop table, non-zero powers on antennas 1
    /// and 2 only, and one string user parameter. The second test changes the returned object.
    /// </summary>
    static Reader.A7CustomParams CustomParams()
    {
        ReaderIPInfo ip = ReaderIPInfo.Create("192.168.7.20", "255.255.255.0", "192.168.7.1");
        ip.MACADDR = new byte[] { 0xFC, 0xFF, 0, 0, 7, 20 };
        return new Reader.A7CustomParams
        {
            IPInfo = ip,
            Pwrs = new[] { new AntPower(1, 2700, 2600), new AntPower(2, 2500, 2400), new AntPower(3, 0, 0), new AntPower(4, 0, 0) },
            Rg = Region.EU3,
            HopTab = new uint[] { 865700, 866300 },
            Gen2Session = Session.Session1,
            IsChkAnt = true,
            ReadDur = 500,
            ReadInterval = 1000,
            InitGpoState = 0x05,
            GpiTrigger = 2,
            InvAnts = new[] { 1, 2 },
            UDParams = new[] { new Reader.UserDefinedParam { PType = Reader.UserDefinedParam.ParamType.ParamType_String, Name = "site", ValString = "dock 4" } },
        };
    }

    [Fact]
    public void A7CustomParamsReadBackWhatWasSetAndCreateReturnsTheCustomReader()
    {
        using var sim = Sim.Start("--board", "A7_CUSTOM");
        Reader.SetA7CustomParams(Sim.Address, CustomParams());
        Reader.A7CustomParams p = Reader.GetA7CustomParams(Sim.Address);
        Assert.Equal("192.168.7.20", p.IPInfo.IP);
        Assert.Equal(new byte[] { 0xFC, 0xFF, 0, 0, 7, 20 }, p.IPInfo.MACADDR);
        // Only ReadPower is compared per antenna; the block keeps one entry for each of the four
        // antennas.
        Assert.Equal(new ushort[] { 2700, 2500, 0, 0 }, p.Pwrs.Select(a => a.ReadPower).ToArray());
        Assert.Equal((Region.EU3, Session.Session1, true, (ushort)500, 1000u, (byte)5, (byte)2), (p.Rg, p.Gen2Session, p.IsChkAnt, p.ReadDur, p.ReadInterval, p.InitGpoState, p.GpiTrigger));
        Assert.Equal(new uint[] { 865700, 866300 }, p.HopTab);
        Assert.Equal(new[] { 1, 2 }, p.InvAnts);
        Assert.Equal(("site", "dock 4"), (p.UDParams.Single().Name, p.UDParams.Single().ValString));

        // On the A7_CUSTOM board, Create reports an ARM7 board with logical type A7_CUSTOM.
        Reader r = Reader.Create(Sim.Address, Region.NA, 4);
        Assert.Equal(Reader.MaindBoard_Type.MAINBOARD_ARM7, r.HwDetails.board);
        Assert.Equal(ReaderType.A7_CUSTOM, r.HwDetails.logictype);
    }

    [Fact]
    public void A7CustomParamsNeedACustomBoardARegionTheBlockHasAndOneToFourPowers()
    {
        using var sim = Sim.Start();
        // The default simulated board is not the custom board, and reading the block fails with
        // MSG_FORMAT_ERROR.
        Assert.Equal((int)Reader_ErrCode.MSG_FORMAT_ERROR, Sim.Err(() => Reader.GetA7CustomParams(Sim.Address)));
        Reader.A7CustomParams p = CustomParams();
        // The Pwrs setter itself refuses an empty array and a five-entry array, with no device
        // call involved.
        Assert.Equal((int)Reader_ErrCode.Invalid_parameter, Sim.Err(() => p.Pwrs = new AntPower[0]));
        Assert.Equal((int)Reader_ErrCode.Invalid_parameter, Sim.Err(() => p.Pwrs = new AntPower[5]));
        p.Rg = Region.JP;
        // With Rg changed to JP the block is refused with Invalid_parameter.
        Assert.Equal((int)Reader_ErrCode.Invalid_parameter, Sim.Err(() => Reader.SetA7CustomParams(Sim.Address, p)));
    }
}
