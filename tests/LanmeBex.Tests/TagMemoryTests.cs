/*
 * Exercises Gen2 tag memory, lock, kill, vendor custom commands and sensor tags through a reader
 * created with 2 as its last argument. Most tests use TwoTags and Open, which put both tags on
 * antenna 1 and make it the antenna for tag operations and reads. SetAccessPassword writes the
 * access password into each tag's reserved bank and only then sets it on the reader. Later steps
 * can then lock a tag and either use or withhold that password. Some tests inspect the simulator's
 * Tag objects to see what a command changed.
 */
using LanmeBex;
using LanmeBex.CustomCmd;
using LanmeBex.Gen2;
using ReaderSim;
using Xunit;
using E = ModuleLibrary.Reader_ErrCode;

// Tag memory, lock, kill, vendor tag commands and sensor tags through the M5e reader.
public class TagMemoryTests
{
    const string TagA = "E20000000000000000000A01", TagB = "E20000000000000000000B02";
    /// <summary>
    /// Pwd and PwdBytes are the same password: a number for the AccessPassword setting and
    /// big-endian bytes for custom-command parameters.
    /// </summary>
    const uint Pwd = 0x11223344;
    static readonly byte[] PwdBytes = { 0x11, 0x22, 0x33, 0x44 };

    // 70 user words 0x0000, 0x0001, ... on tag A.
    static readonly string UserHex = string.Concat(Enumerable.Range(0, 70).Select(i => i.ToString("X4")));

    /// <summary>
    /// Both tags sit on antenna 1, so calls with a null filter can reach either of them.
    /// </summary>
    static Simulator TwoTags() => Sim.Start("--tag", TagA + "@1", "--user", UserHex, "--tag", TagB + "@1");

    static Reader Open()
    {
        Reader r = Reader.Create(Sim.Address, Region.NA, 2);
        r.ParamSet("TagopAntenna", 1);
        r.ParamSet("ReadPlan", new SimpleReadPlan(new int[] { 1 }));
        return r;
    }

    static Gen2TagFilter Epc(string epc) => new Gen2TagFilter(Convert.FromHexString(epc), MemBank.EPC, 32, false);

    /// <summary>
    /// Four hex characters make one word, so "E200" gives 0xE200. A trailing remainder shorter than
    /// four characters is dropped.
    /// </summary>
    static ushort[] Words(string hex) =>
        Enumerable.Range(0, hex.Length / 4).Select(i => Convert.ToUInt16(hex.Substring(i * 4, 4), 16)).ToArray();

    // Gives the tags an access password (written while they have none) and makes the reader use it.
    static void SetAccessPassword(Reader r, params TagFilter[] tags)
    {
        // Reserved words 2 and 3 hold the Gen2 access password. They are written while the tag has
        // none, and the reader switches to Pwd only afterwards.
        foreach (TagFilter f in tags)
            r.WriteTagMemWords(f, MemBank.RESERVED, 2, new ushort[] { 0x1122, 0x3344 });
        r.ParamSet("AccessPassword", Pwd);
    }

    static string[] Epcs(Reader r) => r.Read(100).Select(t => t.EPCString).ToArray();

    [Fact]
    public void ReadTagMemWordsReadsEachBankOverTheChunkWithAndWithoutAFilter()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        // A null filter reads all 70 user words of tag A, more than one chunk.
        Assert.Equal(Words(UserHex), r.ReadTagMemWords(null, MemBank.USER, 0, 70));
        // EPC bank words 0 and 1 are the CRC and PC, so words 2 to 7 are tag B's 6-word EPC.
        Assert.Equal(Words(TagB), r.ReadTagMemWords(Epc(TagB), MemBank.EPC, 2, 6));
        // The simulator's TID is six words: a fixed 12-character prefix followed by the last 12
        // hex characters of the EPC.
        Assert.Equal(Words("E28011050000" + TagB.Substring(12)), r.ReadTagMemWords(Epc(TagB), MemBank.TID, 0, 6));
        // A tag with no passwords written reads four zero words from its reserved bank.
        Assert.Equal(new ushort[4], r.ReadTagMemWords(Epc(TagB), MemBank.RESERVED, 0, 4));
    }

    [Fact]
    public void ReadTagMemWordsFailsWithoutTagopAntennaPastTheBankAndWithoutAMatchingTag()
    {
        using var sim = TwoTags();
        using Reader r = Reader.Create(Sim.Address, Region.NA, 2);
        // Without a TagopAntenna, the read fails with NO_ANTENNAS.
        Assert.Equal((int)E.NO_ANTENNAS, Sim.Err(() => r.ReadTagMemWords(null, MemBank.USER, 0, 1)));
        r.ParamSet("TagopAntenna", 1);
        // Start 65 with count 6 reaches word 70, one past the 70-word bank of words 0 to 69.
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_OVERRUN_BAD_PC, Sim.Err(() => r.ReadTagMemWords(null, MemBank.USER, 65, 6)));
        Assert.Equal((int)E.FAULT_NO_TAGS_FOUND, Sim.Err(() => r.ReadTagMemWords(Epc("AAAA"), MemBank.USER, 0, 1)));
    }

    [Fact]
    public void WriteTagChangesTheEpcThatTheNextReadReports()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        r.WriteTag(Epc(TagB), new TagData("300833B2DDD9014000000001"));
        Assert.Equal(new[] { "300833B2DDD9014000000001", TagA }, Epcs(r).OrderBy(e => e));
    }

    [Fact]
    public void WriteTagMemWordsWritesOverTheChunkInWordAndBlockModeAndBlockEraseClears()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        // The 40 words cover words 10 to 49. The block-only write then sets 50 and 51, and
        // BlockErase clears 8 to 11, wiping words 10 and 11 of the first write.
        ushort[] data = Enumerable.Range(0, 40).Select(i => (ushort)(0xA000 + i)).ToArray();
        r.WriteTagMemWords(null, MemBank.USER, 10, data);
        r.ParamSet("Gen2WriteMode", WriteMode.BLOCK_ONLY);
        r.WriteTagMemWords(null, MemBank.USER, 50, new ushort[] { 0xBEEF, 0xCAFE });
        r.BlockErase(null, (int)MemBank.USER, 8, 4);
        // The expected bank is built in the same order as the operations, so the erase wins over
        // the earlier write.
        ushort[] want = Words(UserHex);
        data.CopyTo(want, 10);
        want[50] = 0xBEEF;
        want[51] = 0xCAFE;
        Array.Clear(want, 8, 4);
        Assert.Equal(want, r.ReadTagMemWords(null, MemBank.USER, 0, 70));
    }

    [Fact]
    public void BlockOnlyWritesGoToTheTagopAntennaAndNeedOne()
    {
        using var sim = Sim.Start("--tag", TagA + "@1", "--tag", TagB + "@2");
        using Reader r = Reader.Create(Sim.Address, Region.NA, 2);
        // BLOCK_ONLY writes also need a TagopAntenna and fail with NO_ANTENNAS without one.
        r.ParamSet("Gen2WriteMode", WriteMode.BLOCK_ONLY);
        Assert.Equal((int)E.NO_ANTENNAS, Sim.Err(() => r.WriteTagMemWords(null, MemBank.USER, 0, new ushort[] { 0xBEEF })));
        r.ParamSet("TagopAntenna", 1);
        // Tag A on antenna 1 has no user data set, so its first word reads as zero.
        Assert.Equal(new ushort[1], r.ReadTagMemWords(null, MemBank.USER, 0, 1));
        r.ParamSet("TagopAntenna", 2);
        r.WriteTagMemWords(null, MemBank.USER, 0, new ushort[] { 0xBEEF });
        // Simulator tags are in creation order, A then B. Tag A's first word stays 0 and tag B's
        // becomes 0xBEEF, so the write went only to antenna 2.
        lock (sim.State)
            Assert.Equal(new byte[] { 0, 0, 0xBE, 0xEF }, sim.State.Tags.SelectMany(t => t.User.Take(2)));
    }

    [Fact]
    public void WritesPastTheBankAndTheFallbackWriteModeAreRefused()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        // Start 69 with two words reaches word 70, past the bank. BlockErase of TID words 4 to 7
        // runs past the six-word TID.
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_OVERRUN_BAD_PC, Sim.Err(() => r.WriteTagMemWords(null, MemBank.USER, 69, new ushort[2])));
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_OVERRUN_BAD_PC, Sim.Err(() => r.BlockErase(null, (int)MemBank.TID, 4, 4)));
        // BLOCK_FALLBACK is refused as unsupported when a write is tried, not when the mode is
        // set.
        r.ParamSet("Gen2WriteMode", WriteMode.BLOCK_FALLBACK);
        Assert.Equal((int)E.err_Not_Support_Op, Sim.Err(() => r.WriteTagMemWords(null, MemBank.USER, 0, new ushort[1])));
    }

    [Fact]
    public void LockTagMakesWritesNeedTheAccessPassword()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        SetAccessPassword(r, Epc(TagA));
        r.LockTag(null, new Gen2LockAction(new[] { Gen2LockAct.USER_LOCK }));
        // After the lock, the write is refused as locked while the reader's password is 0, and it
        // succeeds once Pwd is restored.
        r.ParamSet("AccessPassword", 0u);
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, Sim.Err(() => r.WriteTagMemWords(null, MemBank.USER, 0, new ushort[] { 7 })));
        r.ParamSet("AccessPassword", Pwd);
        r.WriteTagMemWords(null, MemBank.USER, 0, new ushort[] { 7 });
        Assert.Equal(new ushort[] { 7 }, r.ReadTagMemWords(null, MemBank.USER, 0, 1));
    }

    [Fact]
    public void BlockPermaLockPermalocksUserBlocks()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        SetAccessPassword(r, Epc(TagA));
        // The mask is written for one block starting at block 0. Passing null instead reads the
        // mask back.
        r.Gen2OpBlockPermaLock(null, 0, 1, new byte[] { 0x40, 0x00 });
        Assert.Equal(new byte[] { 0x40, 0x00 }, r.Gen2OpBlockPermaLock(null, 0, 1, null));
        // After that mask, word 5 is expected to be permalocked while word 3 stays writable.
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, Sim.Err(() => r.WriteTagMemWords(null, MemBank.USER, 5, new ushort[1])));
        r.WriteTagMemWords(null, MemBank.USER, 3, new ushort[1]);
    }

    [Fact]
    public void KillTagRemovesTheTagFromTheNextRead()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        // Reserved words 0 and 1 are the kill password, so tag B is killed with 0xDEADBEEF.
        r.WriteTagMemWords(Epc(TagB), MemBank.RESERVED, 0, new ushort[] { 0xDEAD, 0xBEEF });
        r.KillTag(Epc(TagB), 0xDEADBEEF);
        Assert.Equal(new[] { TagA }, Epcs(r));
    }

    [Fact]
    public void WrongPasswordsPermalockedAreasAndShortPermalockMasksAreRefused()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        // Before any kill password is written, the kill fails with FAULT_PROTOCOL_KILL_FAILED.
        // Once one is written, a wrong password gives FAULT_PROTOCOL_INVALID_KILL_PASSWORD.
        Assert.Equal((int)E.FAULT_PROTOCOL_KILL_FAILED, Sim.Err(() => r.KillTag(Epc(TagB), 0x12345678)));
        r.WriteTagMemWords(Epc(TagB), MemBank.RESERVED, 0, new ushort[] { 0xDEAD, 0xBEEF });
        Assert.Equal((int)E.FAULT_PROTOCOL_INVALID_KILL_PASSWORD, Sim.Err(() => r.KillTag(Epc(TagB), 0x12345678)));
        SetAccessPassword(r, Epc(TagA));
        // After USER_PERMALOCK, a USER_UNLOCK and a user write are both refused as locked, even
        // with the right access password.
        r.LockTag(null, new Gen2LockAction(new[] { Gen2LockAct.USER_PERMALOCK }));
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, Sim.Err(() => r.LockTag(null, new Gen2LockAction(new[] { Gen2LockAct.USER_UNLOCK }))));
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, Sim.Err(() => r.WriteTagMemWords(null, MemBank.USER, 0, new ushort[1])));
        // A wrong access password makes the lock fail with FAULT_GEN2_PROTOCOL_OTHER_ERROR.
        r.ParamSet("AccessPassword", 0x99999999u);
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_OTHER_ERROR, Sim.Err(() => r.LockTag(null, new Gen2LockAction(new[] { Gen2LockAct.EPC_LOCK }))));
        // A one-byte mask is refused with Invalid_func_param, where a count of 1 took a two-byte
        // mask before.
        Assert.Equal((int)E.Invalid_func_param, Sim.Err(() => r.Gen2OpBlockPermaLock(null, 0, 1, new byte[1])));
    }

    [Fact]
    public void NxpCommandsSetEasAndReadProtectionOnTheTag()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        // a and b are the simulator's own Tag objects, so the assertions see the flags the
        // commands left on them.
        Tag a = sim.State.Tags[0], b = sim.State.Tags[1];
        SetAccessPassword(r, Epc(TagA), Epc(TagB));
        // The filtered call sets EAS on tag B only, and the alarm then returns the first 8 bytes
        // of tag B's TID.
        r.CustomCmd(Epc(TagB), CustomCmdType.NXP_ChangeEAS, new NXP_ChangeEASPara(PwdBytes, true));
        Assert.True(b.Eas && !a.Eas);
        var alarm = (NXP_EASAlarmResult)r.CustomCmd(Epc(TagB), CustomCmdType.NXP_EASAlarm, new NXP_EASAlarmPara(0, 1, 0));
        Assert.Equal(b.Tid.Take(8), alarm.EASAlarmData);
        // With tag B's EAS cleared, the unfiltered calls act on tag A, as the alarm data from tag
        // A's TID shows.
        r.CustomCmd(Epc(TagB), CustomCmdType.NXP_ChangeEAS, new NXP_ChangeEASPara(PwdBytes, false));
        r.CustomCmd(CustomCmdType.NXP_ChangeEAS, new NXP_ChangeEASPara(PwdBytes, true));
        alarm = (NXP_EASAlarmResult)r.CustomCmd(CustomCmdType.NXP_EASAlarm, new NXP_EASAlarmPara(0, 1, 0));
        Assert.Equal(a.Tid.Take(8), alarm.EASAlarmData);

        // Read protection is set on tag B through its filter and then without a filter, after
        // which both tags are protected.
        r.CustomCmd(Epc(TagB), CustomCmdType.NXP_SetReadProtect, new NXP_SetReadProtectPara(PwdBytes));
        r.CustomCmd(CustomCmdType.NXP_SetReadProtect, new NXP_SetReadProtectPara(PwdBytes));
        Assert.True(a.ReadProtect && b.ReadProtect);
        // With the reader's password at 0, a TID read of a protected tag is refused as locked.
        // After both protections are reset, the first TID word reads again.
        r.ParamSet("AccessPassword", 0u);
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, Sim.Err(() => r.ReadTagMemWords(Epc(TagB), MemBank.TID, 0, 1)));
        r.CustomCmd(Epc(TagB), CustomCmdType.NXP_ResetReadProtect, new NXP_ResetReadProtectPara(PwdBytes));
        r.CustomCmd(CustomCmdType.NXP_ResetReadProtect, new NXP_ResetReadProtectPara(PwdBytes));
        Assert.False(a.ReadProtect || b.ReadProtect);
        Assert.Equal(new ushort[] { 0xE280 }, r.ReadTagMemWords(Epc(TagB), MemBank.TID, 0, 1));
    }

    [Fact]
    public void Higgs3CommandsReadLockAndPermalockUserBlocks()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        Tag a = sim.State.Tags[0], b = sim.State.Tags[1];
        SetAccessPassword(r, Epc(TagA), Epc(TagB));
        // Tag B gets read-lock mask 0x01 through its filter, and the unfiltered call gives tag A
        // 0x02.
        r.CustomCmd(Epc(TagB), CustomCmdType.ALIEN_Higgs3_BlockReadLock, new ALIEN_Higgs3_BlockReadLockPara(0x01, PwdBytes));
        r.CustomCmd(CustomCmdType.ALIEN_Higgs3_BlockReadLock, new ALIEN_Higgs3_BlockReadLockPara(0x02, PwdBytes));
        Assert.Equal(new byte[] { 0x02, 0x01 }, new[] { a.ReadLockBlocks, b.ReadLockBlocks });
        r.ParamSet("AccessPassword", 0u);
        // Word 4 of the user bank is read-locked, while word 3 still reads back 3, since UserHex
        // words hold their own index.
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED, Sim.Err(() => r.ReadTagMemWords(null, MemBank.USER, 4, 1)));
        Assert.Equal(new ushort[] { 3 }, r.ReadTagMemWords(null, MemBank.USER, 3, 1));

        // Mask 0x8000 sets the most significant bit, which the simulator records as block 0 of tag
        // A. The BPL_Read call then returns the same bitmap.
        r.CustomCmd(CustomCmdType.ALIEN_Higgs3_BlockPermaLock,
            new ALIEN_Higgs3_BlockPermaLockPara(0x8000, PwdBytes, ALIEN_Higgs3_BlockPermaLockPara.Cmd_Type.BPL_Lock));
        Assert.Equal(new[] { 0 }, a.PermaBlocks);
        var bits = (ALIEN_Higgs3_BlockPermaLockResult)r.CustomCmd(Epc(TagA), CustomCmdType.ALIEN_Higgs3_BlockPermaLock,
            new ALIEN_Higgs3_BlockPermaLockPara(0, PwdBytes, ALIEN_Higgs3_BlockPermaLockPara.Cmd_Type.BPL_Read));
        Assert.Equal(0x8000, bits.BlkBitMap);
    }

    [Fact]
    public void ImpinjQtWritesAndReadsTheTagsQtControl()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        SetAccessPassword(r, Epc(TagB));
        // The Qt write leaves 0x8000 in tag B's Qt field. The overload taking only the password
        // reads back the range and memory type.
        r.CustomCmd(Epc(TagB), CustomCmdType.IMPINJ_M4_Qt, new IMPINJ_M4_QtPara(PwdBytes, IMPINJ_M4_QtPara.IMPINJ_Qt_Persist_Type.IMPINJ_Qt_Persist_Perm,
            IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField, IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Private));
        Assert.Equal(0x8000, sim.State.Tags[1].Qt);
        var qt = (IMPINJ_M4_QtResult)r.CustomCmd(Epc(TagB), CustomCmdType.IMPINJ_M4_Qt, new IMPINJ_M4_QtPara(PwdBytes));
        Assert.Equal(IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_NearField, qt.RangeType);
        Assert.Equal(IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Private, qt.MemType);
    }

    [Fact]
    public void CustomCmdRefusesAWrongParameterAnUnsupportedTypeAndAWrongPassword()
    {
        using var sim = TwoTags();
        using Reader r = Open();
        // A parameter object of the wrong type for the command gives Invalid_func_param. The Qt
        // command without a filter gives err_Not_Support_Op, although the filtered form works.
        Assert.Equal((int)E.Invalid_func_param, Sim.Err(() => r.CustomCmd(CustomCmdType.NXP_ChangeEAS, new NXP_SetReadProtectPara(PwdBytes))));
        Assert.Equal((int)E.err_Not_Support_Op, Sim.Err(() => r.CustomCmd(CustomCmdType.IMPINJ_M4_Qt, new IMPINJ_M4_QtPara(PwdBytes))));
        SetAccessPassword(r, Epc(TagA));
        // The password bytes 09 09 09 09 differ from the tag's access password, so setting read
        // protection fails with FAULT_GEN2_PROTOCOL_OTHER_ERROR.
        Assert.Equal((int)E.FAULT_GEN2_PROTOCOL_OTHER_ERROR,
            Sim.Err(() => r.CustomCmd(CustomCmdType.NXP_SetReadProtect, new NXP_SetReadProtectPara(new byte[] { 9, 9, 9, 9 }))));
    }

    const string TagS = "E20000000000000000000C03", TagL = "E20000000000000000000D04";

    /// <summary>
    /// Each --temp or --led option follows a --tag. This attaches temperature 2650 to tag S and LED
    /// data 0A0B to tag L, leaving tag A a plain tag.
    /// </summary>
    static Simulator SensorTags() => Sim.Start("--tag", TagA + "@1", "--tag", TagS + "@1", "--temp", "2650", "--tag", TagL + "@1", "--led", "0A0B");

    [Fact]
    public void SensorTagsReportTheirTemperatureAndLedData()
    {
        using var sim = SensorTags();
        using Reader r = Open();
        // The null filter still finds tag S, the only tag with a temperature.
        var t = r.ReadTagTemperture(null, MemBank.USER, 8, 2, 500, 10, 10, 0);
        // 0x0A5A is 10 * 256 + 90 = 2650, the temperature the simulator was given, followed by two
        // zero bytes.
        Assert.Equal(new byte[] { 0x0A, 0x5A, 0, 0 }, t.Data);
        Assert.Equal(TagS, Convert.ToHexString(t.TagEpc));
        var led = r.ReadTagLED(Epc(TagL), 500, 0x0080);
        Assert.Equal(new byte[] { 0x0A, 0x0B }, led.Data);
        Assert.Equal(TagL, Convert.ToHexString(led.TagEpc));
        // Tags[2] is tag L, the third tag created. LedLit 1 shows the LED command reached it.
        Assert.Equal(1, sim.State.Tags[2].LedLit);
    }

    [Fact]
    public void SensorCommandsFailWithoutTagopAntennaForAPlainTagAndForAReservedBankFilter()
    {
        using var sim = SensorTags();
        using Reader r = Reader.Create(Sim.Address, Region.NA, 2);
        // Sensor commands also fail with NO_ANTENNAS until a TagopAntenna is set.
        Assert.Equal((int)E.NO_ANTENNAS, Sim.Err(() => r.ReadTagLED(null, 500, 0)));
        r.ParamSet("TagopAntenna", 1);
        // Tag A carries no temperature data, so the temperature read finds no tag.
        Assert.Equal((int)E.FAULT_NO_TAGS_FOUND, Sim.Err(() => r.ReadTagTemperture(Epc(TagA), MemBank.USER, 8, 1, 500, 10, 10, 0)));
        var reserved = new Gen2TagFilter(new byte[2], MemBank.RESERVED, 0, false);
        // A filter on the reserved bank is refused with FAULT_MSG_INVALID_PARAMETER_VALUE.
        Assert.Equal((int)E.FAULT_MSG_INVALID_PARAMETER_VALUE, Sim.Err(() => r.ReadTagLED(reserved, 500, 0)));
    }
}
