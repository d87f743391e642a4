/*
 * Exercises M6eReader against a ReaderSim field holding two Gen2 tags and one ISO 18000-6B tag.
 * Each test starts the field with Field, connects with Open, which sets a four-antenna read plan,
 * and ends with Disconnect. A test that reconnects calls Open again on the same simulator. Results
 * are checked against values read back through the reader or taken straight from the simulator's
 * state. Refused operations are compared as int codes from Sim.Err or from the thrown exception.
 */
using LanmeBex;
using LanmeBex.CustomCmd;
using LanmeBex.Gen2;
using LanmeBex.ISO180006b;
using ReaderSim;
using Xunit;
using ErrCode = ModuleLibrary.Reader_ErrCode;
using Gen2Bank = LanmeBex.Gen2.MemBank;
using IsoBank = LanmeBex.ISO180006b.MemBank;

// M6e readers: an A7 board with an M6e module (ReaderSim --module M6E) reached through Reader.Create,
// which builds M6eReader; it drives the module through the reader-module stand-in (stubs/ThingMagic).
public class M6eTests
{
    /// <summary>
    /// TagB starts with 3 and TagA with E, so sorted lists put TagB first; Uid is loaded as an ISO
    /// 18000-6B tag, not a Gen2 one.
    /// </summary>
    const string TagA = "E20000000000000000000112", TagB = "300833B2DDD9014000000001", Uid = "E004000011223344";

    /// <summary>
    /// TagA is on antenna 1, TagB on antennas 2 and 3, and the 6B tag on antenna 1; extra arguments
    /// are appended. No --board is passed, and the tests expect an A7 board.
    /// </summary>
    static Simulator Field(params string[] more) =>
        Sim.Start(new[] { "--module", "M6E", "--tag", TagA + "@1", "--tag", TagB + "@2,3", "--tag6b", Uid + "@1" }.Concat(more).ToArray());

    static Reader Open()
    {
        // Asks for four antennas, matching the module. The caller owns the returned reader and
        // must Disconnect it.
        Reader r = Reader.Create(Sim.Address, Region.NA, 4);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2, 3, 4 }));
        return r;
    }

    static string[] Epcs(TagReadData[] tags) => tags.Select(t => t.EPCString).OrderBy(e => e).ToArray();

    static int Code(ErrCode c) => (int)c;

    [Fact]
    public void CreateConnectsAnM6eModuleBehindTheA7Board()
    {
        using var sim = Field();
        Reader r = Reader.Create(Sim.Address, Region.EU3, 4);
        Assert.Equal(Reader.MaindBoard_Type.MAINBOARD_ARM7, r.HwDetails.board);
        Assert.Equal(Reader.Module_Type.MODOULE_M6E, r.HwDetails.module);
        Assert.Equal(ReaderType.M6_A7_FOURANTS, r.HwDetails.logictype);
        Assert.Equal(Region.EU3, r.ParamGet("Region"));
        Assert.Equal(WriteMode.WORD_ONLY, r.ParamGet("Gen2WriteMode"));
        Assert.Equal("18.00.00.01", r.ParamGet("HardwareVersion"));
        lock (sim.State)
            Assert.Equal(230400, sim.State.BoardModuleBaud);
        r.Disconnect();
    }

    [Fact]
    public void CreateRefusesAnAntennaCountTheModuleLacksAndFwBaudRate2OtherThan230400()
    {
        using var sim = Field();
        // An antenna count the four-antenna module does not have fails at Create; once connected,
        // FwBaudRate2 set to 115200 is refused too.
        Assert.Equal(Code(ErrCode.Invalid_func_param), Sim.Err(() => Reader.Create(Sim.Address, Region.NA, 2)));
        Reader r = Open();
        Assert.Equal(Code(ErrCode.err_IO_By_Accident), Sim.Err(() => r.ParamSet("FwBaudRate2", 115200)));
        r.Disconnect();
    }

    [Fact]
    public void ReadFollowsSimpleAndMultiReadPlansSingulationAndEmbeddedReads()
    {
        using var sim = Field();
        Reader r = Open();
        TagReadData[] tags = r.Read(200);
        // TagB sits on two antennas yet appears once, and the 6B tag is not read by this plan.
        Assert.Equal(new[] { TagB, TagA }, Epcs(tags));
        Assert.Equal(1, tags.Single(t => t.EPCString == TagA).Antenna);

        // Antenna 1 now runs only the 6B protocol, so TagA, also on antenna 1, is skipped, while
        // Gen2 on antenna 2 finds TagB.
        r.ParamSet("ReadPlan", new MultiReadPlan(new SimpleReadPlan[]
        {
            new SimpleReadPlan(TagProtocol.GEN2, new[] { 2 }),
            new SimpleReadPlan(TagProtocol.ISO180006B, new[] { 1 }),
        }));
        tags = r.Read(200);
        Assert.Equal(new[] { TagB, Uid }, Epcs(tags));
        Assert.IsType<ISO180006bTagData>(tags.Single(t => t.EPCString == Uid).Tag);

        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
        // The 16-bit filter matches 0x30 0x08, the first two bytes of TagB; TagA begins with 0xE2
        // and is dropped. The embedded TID read must equal the simulator's stored TID.
        r.ParamSet("Singulation", new Gen2TagFilter(16, new byte[] { 0x30, 0x08 }, Gen2Bank.EPC, 32, false));
        r.ParamSet("EmbededCmdOfInventory", new EmbededCmdData(Gen2Bank.TID, 0, 12));
        tags = r.Read(200);
        Assert.Equal(new[] { TagB }, Epcs(tags));
        lock (sim.State)
            Assert.Equal(sim.State.Tags.Single(t => Convert.ToHexString(t.Epc) == TagB).Tid, tags[0].EbdData);

        // Null clears each setting before the secure read, which must attach the first four bytes
        // of each tag's user memory.
        r.ParamSet("Singulation", null);
        r.ParamSet("EmbededCmdOfInventory", null);
        r.ParamSet("EmdSecureDataOfInventory", new EmdSecureReadData(EmdSecureReadData.ESRD_TagType.ESRD_Impinj_M4, Gen2Bank.USER, 0, 2, 0));
        tags = r.Read(200);
        Assert.Equal(2, tags.Length);
        lock (sim.State)
            foreach (TagReadData t in tags)
                Assert.Equal(sim.State.Tags.Single(s => Convert.ToHexString(s.Epc) == t.EPCString).User.Take(4), t.EbdData);
        r.Disconnect();
    }

    [Fact]
    public void CountingAndSingleReads()
    {
        using var sim = Field();
        Reader r = Open();
        r.ResetTagCount();
        Assert.Equal(2, r.ReadTagCount(100));
        // The second count is 3, not 5, so the two tags already seen are not added again. After
        // the reset, only antenna 4 is read, and it holds just the new tag.
        sim.AddTag(Tag.Parse("E20000000000000000000999@4"));
        Assert.Equal(3, r.ReadTagCount(100));
        r.ResetTagCount();
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 4 }));
        Assert.Equal(1, r.ReadTagCount(100));

        // ReadSingle uses the tag-operation antenna, not the read plan; antenna 2 holds only TagB.
        r.ParamSet("TagopAntenna", 2);
        TagReadData one = r.ReadSingle(100);
        Assert.Equal(TagB, one.EPCString);
        Assert.Equal(2, one.Antenna);
        r.Disconnect();
    }

    [Fact]
    public void ReadSingleWithoutATagAndReadTagCountWithAMultiPlanFail()
    {
        using var sim = Field();
        Reader r = Open();
        // Antenna 4 has no tag in this field, so ReadSingle throws M5eStatusException with
        // FAULT_NO_TAGS_FOUND instead of returning.
        r.ParamSet("TagopAntenna", 4);
        Assert.Equal(Code(ErrCode.FAULT_NO_TAGS_FOUND), Assert.Throws<ThingMagic.M5eStatusException>(() => r.ReadSingle(50)).Code);
        r.ParamSet("ReadPlan", new MultiReadPlan(new SimpleReadPlan[] { new SimpleReadPlan(new[] { 1 }), new SimpleReadPlan(new[] { 2 }) }));
        Assert.Equal(Code(ErrCode.INVALID_READER_PARAMETER), Sim.Err(() => r.ReadTagCount(50)));
        r.Disconnect();
    }

    /// <summary>
    /// The bit count is four per hex digit, so a 24-digit EPC gives 96 bits.
    /// </summary>
    static Gen2TagFilter EpcIs(string epc) => new Gen2TagFilter(epc.Length * 4, Convert.FromHexString(epc), Gen2Bank.EPC, 32, false);

    [Fact]
    public void Gen2MemoryIsReadWrittenLockedPermalockedAndKilled()
    {
        using var sim = Field();
        Reader r = Open();
        Gen2TagFilter a = EpcIs(TagA);
        byte[] tid;
        lock (sim.State)
            tid = sim.State.Tags[0].Tid;
        // Each word is built high byte first from two TID bytes of TagA, the first tag given to
        // Field; word 0 comes from tid[0] and tid[1].
        Assert.Equal(new[] { tid[0] << 8 | tid[1], tid[2] << 8 | tid[3] }, r.ReadTagMemWords(a, Gen2Bank.TID, 0, 2).Select(w => (int)w));
        r.WriteTagMemWords(a, Gen2Bank.USER, 0, new ushort[] { 0x1111, 0x2222, 0x3333 });
        // Reading from word 1 with count 2 returns the last two of the three words written from
        // word 0, even with no filter.
        Assert.Equal(new ushort[] { 0x2222, 0x3333 }, r.ReadTagMemWords(null, Gen2Bank.USER, 1, 2));
        r.ParamSet("Gen2WriteMode", WriteMode.BLOCK_ONLY);
        r.WriteTagMemWords(a, Gen2Bank.USER, 4, new ushort[] { 0x4444 });
        Assert.Equal(new ushort[] { 0x4444 }, r.ReadTagMemWords(a, Gen2Bank.USER, 4, 1));

        // In Gen2 the reserved bank holds the kill password in words 0 and 1 and the access
        // password in words 2 and 3. This sets kill 0x12345678 and access 0x42, both used below.
        r.WriteTagMemWords(a, Gen2Bank.RESERVED, 0, new ushort[] { 0x1234, 0x5678, 0x0000, 0x0042 });
        r.ParamSet("AccessPassword", 0x42u);
        r.LockTag(a, new Gen2LockAction(new[] { Gen2LockAct.USER_LOCK }));
        // With the password cleared, the locked user bank refuses writes; restoring 0x42 lets them
        // through.
        r.ParamSet("AccessPassword", 0u);
        Assert.Equal(Code(ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED), Sim.Err(() => r.WriteTagMemWords(a, Gen2Bank.USER, 0, new ushort[] { 1 })));
        r.ParamSet("AccessPassword", 0x42u);
        r.WriteTagMemWords(a, Gen2Bank.USER, 0, new ushort[] { 1 });
        Assert.Null(r.Gen2OpBlockPermaLock(a, 0, 1, new byte[] { 0x80, 0x00 }));
        Assert.Equal(new byte[] { 0x80, 0x00 }, r.Gen2OpBlockPermaLock(a, 0, 1, null));

        string newEpc = "E20000000000000000000777";
        r.WriteTag(a, new TagData(newEpc));
        Assert.Equal(new[] { TagB, newEpc }, Epcs(r.Read(200)));
        // The kill uses the password stored in the reserved bank above, and the killed tag no
        // longer answers reads.
        r.KillTag(EpcIs(newEpc), 0x12345678);
        Assert.Equal(new[] { TagB }, Epcs(r.Read(200)));
        r.Disconnect();
    }

    [Fact]
    public void Gen2OperationsNeedTheGen2TagopProtocolAndTheRightKillPassword()
    {
        using var sim = Field();
        Reader r = Open();
        r.WriteTagMemWords(EpcIs(TagA), Gen2Bank.RESERVED, 0, new ushort[] { 0x1234, 0x5678 });
        Assert.Equal(Code(ErrCode.FAULT_PROTOCOL_INVALID_KILL_PASSWORD), Sim.Err(() => r.KillTag(EpcIs(TagA), 0x12345679)));
        // Once the tag-operation protocol is 6B, Gen2 calls fail with Invalid_protocol_param, even
        // a kill with the right password.
        r.ParamSet("TagopProtocol", TagProtocol.ISO180006B);
        Assert.Equal(Code(ErrCode.Invalid_protocol_param), Sim.Err(() => r.ReadTagMemWords(null, Gen2Bank.EPC, 2, 6)));
        Assert.Equal(Code(ErrCode.Invalid_protocol_param), Sim.Err(() => r.KillTag(EpcIs(TagA), 0x12345678)));
        r.Disconnect();
    }

    [Fact]
    public void VendorCommandsChangeTheTag()
    {
        using var sim = Field();
        Reader r = Open();
        Gen2TagFilter a = EpcIs(TagA);
        byte[] pwd = new byte[4];
        Tag tag;
        // tag refers to TagA's simulator entry, so its fields show what each command changed.
        lock (sim.State)
            tag = sim.State.Tags[0];
        r.CustomCmd(a, CustomCmdType.ALIEN_Higgs3_BlockReadLock, new ALIEN_Higgs3_BlockReadLockPara(0x05, pwd));
        Assert.Equal(0x05, tag.ReadLockBlocks);
        r.CustomCmd(CustomCmdType.ALIEN_Higgs3_BlockReadLock, new ALIEN_Higgs3_BlockReadLockPara(0x03, pwd));
        Assert.Equal(0x03, tag.ReadLockBlocks);

        var qt = (IMPINJ_M4_QtResult)r.CustomCmd(a, CustomCmdType.IMPINJ_M4_Qt, new IMPINJ_M4_QtPara(pwd,
            IMPINJ_M4_QtPara.IMPINJ_Qt_Persist_Type.IMPINJ_Qt_Persist_Temp, IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField,
            IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Private));
        Assert.Equal((IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField, IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Private), (qt.RangeType, qt.MemType));
        // Called with only the password, the QT command reads back the range set just before.
        qt = (IMPINJ_M4_QtResult)r.CustomCmd(a, CustomCmdType.IMPINJ_M4_Qt, new IMPINJ_M4_QtPara(pwd));
        Assert.Equal(IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField, qt.RangeType);

        // Unlike the block read lock, the EAS change without a filter returns null and leaves the
        // tag unchanged; with the filter it sets EAS.
        Assert.Null(r.CustomCmd(CustomCmdType.NXP_ChangeEAS, new NXP_ChangeEASPara(pwd, true)));
        Assert.False(tag.Eas);
        r.CustomCmd(a, CustomCmdType.NXP_ChangeEAS, new NXP_ChangeEASPara(pwd, true));
        Assert.True(tag.Eas);
        var eas = (NXP_EASAlarmResult)r.CustomCmd(a, CustomCmdType.NXP_EASAlarm, new NXP_EASAlarmPara(0, 1, 0));
        Assert.Equal(tag.Tid.Take(8), eas.EASAlarmData);
        r.Disconnect();
    }

    [Fact]
    public void VendorCommandsRefuseAWrongParameterAndTypesTheReaderLacks()
    {
        using var sim = Field();
        Reader r = Open();
        byte[] pwd = new byte[4];
        // A parameter object of another command's type is refused with Invalid_func_param, with or
        // without a filter; NXP_SetReadProtect is not supported by this reader.
        Assert.Equal(Code(ErrCode.Invalid_func_param), Sim.Err(() => r.CustomCmd(EpcIs(TagA), CustomCmdType.IMPINJ_M4_Qt, new NXP_ChangeEASPara(pwd, true))));
        Assert.Equal(Code(ErrCode.Invalid_func_param), Sim.Err(() => r.CustomCmd(CustomCmdType.ALIEN_Higgs3_BlockReadLock, new IMPINJ_M4_QtPara(pwd))));
        Assert.Equal(Code(ErrCode.Not_supported_command), Sim.Err(() => r.CustomCmd(EpcIs(TagA), CustomCmdType.NXP_SetReadProtect, new NXP_SetReadProtectPara(pwd))));
        r.Disconnect();
    }

    [Fact]
    public void Iso180006bBytesAreWrittenReadAndLocked()
    {
        using var sim = Field();
        Reader r = Open();
        var tag = new ISO180006bTagData(Convert.FromHexString(Uid));
        r.ParamSet("TagopProtocol", TagProtocol.ISO180006B);
        r.WriteTagMemBytes(tag, IsoBank.ISO180006BMEM, 20, new byte[] { 1, 2, 3 });
        // Bytes 0 to 7 read back the 8-byte UID. Bytes 19 to 22 give 0, then the three bytes
        // written from 20.
        Assert.Equal(Convert.FromHexString(Uid).Concat(new byte[] { 0, 1, 2, 3 }), r.ReadTagMemBytes(tag, IsoBank.ISO180006BMEM, 0, 8).Concat(r.ReadTagMemBytes(tag, IsoBank.ISO180006BMEM, 19, 4)));

        // Locking byte 21 blocks writes there only; byte 22 stays writable, leaving 1, 2, 9 from
        // byte 20.
        r.LockTag(tag, new ISO180006bLockAction(21));
        Assert.Equal(Code(ErrCode.FAULT_PROTOCOL_WRITE_FAILED), Sim.Err(() => r.WriteTagMemBytes(tag, IsoBank.ISO180006BMEM, 21, new byte[] { 9 })));
        r.WriteTagMemBytes(tag, IsoBank.ISO180006BMEM, 22, new byte[] { 9 });
        lock (sim.State)
            Assert.Equal(new byte[] { 1, 2, 9 }, sim.State.Tags6b[0].Memory.Skip(20).Take(3));
        r.Disconnect();
    }

    [Fact]
    public void Iso180006bNeedsItsTagopProtocolAndATagUidAsTarget()
    {
        using var sim = Field();
        Reader r = Open();
        var tag = new ISO180006bTagData(Convert.FromHexString(Uid));
        // Before the 6B protocol is selected, reads fail with Invalid_protocol_param. After it, a
        // Gen2 filter or a null target is refused with Invalid_func_param.
        Assert.Equal(Code(ErrCode.Invalid_protocol_param), Sim.Err(() => r.ReadTagMemBytes(tag, IsoBank.ISO180006BMEM, 0, 8)));
        r.ParamSet("TagopProtocol", TagProtocol.ISO180006B);
        Assert.Equal(Code(ErrCode.Invalid_func_param), Sim.Err(() => r.ReadTagMemBytes(new Gen2TagFilter(8, new byte[] { 0xE0 }, Gen2Bank.EPC, 32, false), IsoBank.ISO180006BMEM, 0, 8)));
        Assert.Equal(Code(ErrCode.Invalid_func_param), Sim.Err(() => r.WriteTagMemBytes(null, IsoBank.ISO180006BMEM, 20, new byte[] { 1 })));
        r.Disconnect();
    }

    [Fact]
    public void GpioReachesTheModulesPins()
    {
        using var sim = Field();
        Reader r = Open();
        sim.SetGpi(3, true);
        // Only pin 3 was raised, so of pins 1 to 4 only the third reads true.
        Assert.Equal(new[] { false, false, true, false }, Enumerable.Range(1, 4).Select(r.GPIGet));
        r.GPOSet(4, true);
        Assert.True(sim.GetGpo(4));
        r.GPOSet(4, false);
        Assert.False(sim.GetGpo(4));
        r.Disconnect();
    }

    [Fact]
    public void SettingsAreReadFromAndWrittenToTheModule()
    {
        using var sim = Field();
        Reader r = Open();
        Assert.Equal("01.0B.03.00", r.ParamGet("SoftwareVersion"));
        Assert.Equal("002420190618", string.Concat((byte[])r.ParamGet("ReaderDetails")));
        // Antennas is indexed from 0, so index 1 is antenna 2, which drops out of the connected
        // list.
        lock (sim.State)
            sim.State.Antennas[1].Connected = false;
        Assert.Equal(new[] { 1, 3, 4 }, (int[])r.ParamGet("ConnectedAntennas"));
        Assert.Equal((byte)30, r.ParamGet("Temperature"));
        Assert.Equal(115200, r.ParamGet("baudRate"));
        Assert.Equal((3000, 500), ((int)r.ParamGet("RfPowerMax"), (int)r.ParamGet("RfPowerMin")));
        Assert.Equal((false, true), ((bool)r.ParamGet("IsTagDataUniqueByAnt"), (bool)r.ParamGet("IsTagDataUniqueByEmddata")));

        // Only antennas 1 and 3 are given power; 2 and 4 keep 3000/3000, the RfPowerMax read
        // above.
        r.ParamSet("AntPowerConf", new[] { new AntPower(1, 2500, 2400), new AntPower(3, 1500, 1400) });
        Assert.Equal(new[] { "1:2500/2400", "2:3000/3000", "3:1500/1400", "4:3000/3000" },
            ((AntPower[])r.ParamGet("AntPowerConf")).Select(p => p.AntId + ":" + p.ReadPower + "/" + p.WritePower));
        r.ParamSet("Region", Region.PRC);
        r.ParamSet("FrequencyHopTable", new uint[] { 920625, 921125 });
        Assert.Equal(Region.PRC, r.ParamGet("Region"));
        Assert.Equal(new uint[] { 920625, 921125 }, (uint[])r.ParamGet("FrequencyHopTable"));

        r.ParamSet("Gen2Session", Session.Session2);
        r.ParamSet("Gen2Target", Target.BA);
        r.ParamSet("Gen2Qvalue", 5);
        r.ParamSet("gen2tagEncoding", 2);
        r.ParamSet("gen2BLF", 400);
        r.ParamSet("Gen2Tari", Tari.Tari_6_25US);
        r.ParamSet("Iso180006bBLF", 40);
        r.ParamSet("PowerMode", (byte)4);
        r.ParamSet("CheckAntConnection", true);
        r.ParamSet("IsTagdataRecordHighestRssi", true);
        r.ParamSet("baudRate", 230400);
        r.ParamSet("IsTransmitPowerSave", true);
        // 0x0C and 0xE4, read high byte first, make 3300, which RfPowerMax reports afterwards.
        r.ParamSet("LicenseMaxPower", new byte[] { 0x0C, 0xE4 });
        r.ParamSet("IsTagDataUniqueByAnt", true);
        Assert.Equal(Session.Session2, r.ParamGet("Gen2Session"));
        Assert.Equal(Target.BA, r.ParamGet("Gen2Target"));
        Assert.Equal(5, r.ParamGet("Gen2Qvalue"));
        Assert.Equal(2, r.ParamGet("gen2tagEncoding"));
        Assert.Equal(400, r.ParamGet("gen2BLF"));
        Assert.Equal(Tari.Tari_6_25US, r.ParamGet("Gen2Tari"));
        Assert.Equal(40, r.ParamGet("Iso180006bBLF"));
        Assert.Equal((byte)4, r.ParamGet("PowerMode"));
        Assert.Equal(true, r.ParamGet("CheckAntConnection"));
        Assert.Equal(true, r.ParamGet("IsTagdataRecordHighestRssi"));
        Assert.Equal(230400, r.ParamGet("baudRate"));
        Assert.Equal(3300, r.ParamGet("RfPowerMax"));
        Assert.Equal(true, r.ParamGet("IsTagDataUniqueByAnt"));
        lock (sim.State)
        {
            Assert.Equal(230400, sim.State.ModuleBaud);
            Assert.True(sim.State.PowerSave);
        }

        // Each preset overwrites the BLF and encoding set above: 640 and 0 for speed, 250 and 3
        // for sensitivity.
        r.ParamSet("BestReadSpeed", true);
        Assert.Equal(640, r.ParamGet("gen2BLF"));
        Assert.Equal(0, r.ParamGet("gen2tagEncoding"));
        r.ParamSet("BestSensitivity", true);
        Assert.Equal(250, r.ParamGet("gen2BLF"));
        Assert.Equal(3, r.ParamGet("gen2tagEncoding"));

        r.ParamSet("TagopProtocol", TagProtocol.ISO180006B);
        r.ParamSet("TagopAntenna", 1);
        // Antenna 1 is set to 3000 with four factors. After a 6B write there, the simulator shows
        // read power 1500, which is 3000 times the second factor, 0.5.
        r.ParamSet("PotlPowerConf", new PotlPowerConf(new[] { new AntPower(1, 3000, 3000) }, 0.9f, 0.5f, 1f, 1f));
        r.WriteTagMemBytes(new ISO180006bTagData(Convert.FromHexString(Uid)), IsoBank.ISO180006BMEM, 30, new byte[] { 7 });
        lock (sim.State)
            Assert.Equal((1500, 7), (sim.State.Antennas[0].ReadPower, (int)sim.State.Tags6b[0].Memory[30]));
        r.Disconnect();
    }

    [Fact]
    public void RfTestsAndStatisticsReachTheModule()
    {
        using var sim = Field();
        Reader r = Open();
        // After the read, the test expects on-time only on antennas 1 and 2. After the PRBS run,
        // it expects only antenna 2 with 100, so earlier counts are not kept between statistics
        // reads.
        r.ParamGet("ReaderStatistics");
        r.ParamSet("ReadPlan", new SimpleReadPlan(new[] { 1, 2 }));
        r.Read(200);
        var stats = (ReaderStatistics)r.ParamGet("ReaderStatistics");
        Assert.Equal(4, stats.numPorts);
        Assert.Equal(new uint[] { 100, 100, 0, 0 }, stats.rfOnTime);
        Assert.Equal(4, stats.noiseFloor.Length);

        r.ParamSet("setOperatingFrequency", 915250u);
        r.ParamSet("setRegulatoryOpAnt", 2);
        r.ParamSet("transmitCWSignal", 1);
        lock (sim.State)
            Assert.Equal((915250u, 2, 1), (sim.State.TestFrequency, sim.State.TxAntenna, sim.State.CwMode));
        r.ParamSet("transmitCWSignal", 0);
        r.ParamSet("turnPRBSOn", (ushort)100);
        Assert.Equal(new uint[] { 0, 100, 0, 0 }, ((ReaderStatistics)r.ParamGet("ReaderStatistics")).rfOnTime);
        r.Disconnect();
    }

    [Fact]
    public void PinsAndSettingsOutsideTheirRangeAreRefused()
    {
        using var sim = Field();
        Reader r = Open();
        // Each value falls outside what other tests accept: GPI pin 5 and GPO pin 0 lie beyond
        // pins 1 to 4, encoding 4 is above 3, and power mode 5 is above 4. BLF 100 and 6B BLF 100
        // are refused, while 250 to 640 and 40 are accepted.
        Assert.Equal(Code(ErrCode.INVALID_READER_PARAMETER), Sim.Err(() => r.GPIGet(5)));
        Assert.Equal(Code(ErrCode.INVALID_READER_PARAMETER), Sim.Err(() => r.GPOSet(0, true)));
        Assert.Equal(Code(ErrCode.Invalid_protocol_param), Sim.Err(() => r.ParamSet("gen2BLF", 100)));
        Assert.Equal(Code(ErrCode.Invalid_protocol_param), Sim.Err(() => r.ParamSet("gen2tagEncoding", 4)));
        Assert.Equal(Code(ErrCode.Invalid_parameter), Sim.Err(() => r.ParamSet("PowerMode", (byte)5)));
        Assert.Equal(Code(ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE), Sim.Err(() => r.ParamSet("Iso180006bBLF", 100)));
        r.Disconnect();
    }

    [Fact]
    public void DataAndConfigurationStayOnTheReader()
    {
        using var sim = Field();
        Reader r = Open();
        // After the erase every byte reads 0xFF, so reading 6 bytes from 8 gives two 0xFF, the
        // three bytes saved at 10, then 0xFF at 13.
        r.EraseDataOnReader();
        r.SaveDataToReader(10, new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 0xFF, 0xFF, 1, 2, 3, 0xFF }, r.ReadDataOnReader(8, 6));

        // Session3 and BLF 640 are saved, then overwritten without saving before the reconnect.
        r.ParamSet("Gen2Session", Session.Session3);
        r.ParamSet("gen2BLF", 640);
        r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_Save));
        r.ParamSet("Gen2Session", Session.Session1);
        r.ParamSet("gen2BLF", 250);
        r.Disconnect();

        r = Open();
        // After reconnecting, the live Session1 still shows. The saved values apply only after
        // InternalSaveConfiguration is read, and the bytes saved on the reader survive as well.
        Assert.Equal(Session.Session1, r.ParamGet("Gen2Session"));
        r.ParamGet("InternalSaveConfiguration");
        Assert.Equal(Session.Session3, r.ParamGet("Gen2Session"));
        Assert.Equal(640, r.ParamGet("gen2BLF"));
        Assert.Equal(new byte[] { 1, 2, 3 }, r.ReadDataOnReader(10, 3));
        r.ParamSet("SaveConfiguration", new ReaderConfiguration(ReaderConfiguration.SaveConfCode.SaveConf_Erase));
        r.ParamSet("Gen2Session", Session.Session1);
        r.ParamGet("InternalSaveConfiguration");
        Assert.Equal(Session.Session1, r.ParamGet("Gen2Session"));
        r.Disconnect();
    }

    [Fact]
    public void IPAddressAndTheProtocolTraceGoThroughTheLink()
    {
        using var sim = Field();
        Reader r = Open();
        var lines = new List<string>();
        // The callback locks the list because the test reads it under the same lock; one ParamGet
        // must produce two trace lines.
        r.ParamSet("SerialCommMsgDebuger", new Reader.SerialCommOutput(s => { lock (lines) lines.Add(s); }));
        r.ParamGet("Temperature");
        lock (lines)
            Assert.Equal(2, lines.Count);

        ReaderIPInfo ip = ReaderIPInfo.Create("10.1.2.3", "255.255.0.0", "10.1.0.1");
        // The MAC is set along with the IP settings and must read back as the uppercase hex of its
        // six bytes.
        ip.MACADDR = new byte[] { 0xFC, 0xFF, 1, 2, 3, 4 };
        r.ParamSet("IPAddress", ip);
        ReaderIPInfo got = (ReaderIPInfo)r.ParamGet("IPAddress");
        Assert.Equal(("10.1.2.3", "255.255.0.0", "10.1.0.1", "FCFF01020304"), (got.IP, got.SUBNET, got.GATEWAY, got.MACString));
        r.Disconnect();
    }
}
