/*
 * These tests run IntegratedCmds with no device. Settings added with ParamAdd or ParamAddD are
 * encoded into byte chunks, wrapped into a sub-operation frame by Build_ToSubOp_Cmds, and decoded
 * from that frame by GetValue.
 */
using LanmeBex;
using Xunit;
using Code = LanmeBex.IntegratedCmds.dataCmdCodeE;

public class IntegratedCmdsTests
{
    // Encodes one setting as IntegratedCmds sends it, then decodes the frame data with its GetValue.
    static object RoundTrip(Code code, List<object> value)
    {
        var cmds = new IntegratedCmds();
        cmds.ParamAdd(code, value);
        // A single setting fits in the first write chunk.
        byte[] data = cmds.GetParamlistWritebytes()[0];
        byte[] sub = cmds.Build_ToSubOp_Cmds(IntegratedCmds.SUBReCmdCodeE.SETSAVERE, code, data);
        return cmds.GetValue(sub);
    }

    [Fact]
    public void SettingsEncodeToFramesThatDecodeBackToTheSameValues()
    {
        // The int 115200 is added and comes back decoded as a uint.
        Assert.Equal(115200u, RoundTrip(Code.DEFBAUDRATE, new List<object> { 115200 }));
        // The six communication values decode back as a List<int> with the same order and values.
        Assert.Equal(new List<int> { 192, 168, 1, 100, 8080, 3 },
            RoundTrip(Code.COMMUNITION, new List<object> { 192, 168, 1, 100, 8080, 3 }));
    }

    [Fact]
    public void AValueListOfTheWrongLengthIsRefused()
    {
        var cmds = new IntegratedCmds();
        cmds.ParamAdd(Code.ANTANDPOW, new List<object> { (short)1, (short)3000 });
        // The wrong count is not caught by ParamAdd but by GetParamlistWritebytes, when the
        // settings are encoded.
        Assert.Equal("param len error", Assert.Throws<Exception>(() => cmds.GetParamlistWritebytes()).Message);
    }

    [Fact]
    public void ReadSettingsRequestsAreSplitIntoChunksOfTenBytes()
    {
        var cmds = new IntegratedCmds();
        foreach (Code c in new[] { Code.WORKMODE, Code.READFLAH, Code.REGION, Code.GETSORT, Code.DEFBAUDRATE, Code.INTERVAL,
            Code.COMMUNITION, Code.ANTANDPOW, Code.LEDBUZZER, Code.GETSTATE, Code.RESET })
            cmds.ParamAdd(c, new List<object>());
        // Eleven codes with empty value lists give read chunks of 10 and 1 bytes.
        Assert.Equal(new[] { 10, 1 }, cmds.GetParamlistReadbytes().Select(b => b.Length));
    }

    [Fact]
    public void ATagOperationWithATwoByteFilterDecodesTheMetadataFlagsAfterIt()
    {
        var cmds = new IntegratedCmds();
        cmds.ParamAddD(Code.TAGOP, new Dictionary<string, object>
        {
            { "TAGOP_MODE", 2 }, { "TAGOP_TIME", (short)500 }, { "TAGOP_PWD", null },
            { "TAGOP_FILTER", new LanmeBex.Gen2.Gen2TagFilter(16, new byte[] { 0x30, 0x08 }, LanmeBex.Gen2.MemBank.EPC, 32, false) },
            { "TAGOP_META", new LanmeBex.IntegratedReader.MetadataFlag(0x0A) },
        });
        byte[] sub = cmds.Build_ToSubOp_Cmds(IntegratedCmds.SUBReCmdCodeE.SETSAVERE, Code.TAGOP, cmds.GetParamlistWritebytes()[0]);
        var value = (Dictionary<string, object>)cmds.GetValue(sub);
        Assert.Equal(new byte[] { 0x30, 0x08 }, ((TagFilter)value["TAGOP_FILTER"]).FilterData);
        // MetadataFlag 0x0A encodes as the two bytes 00 0A.
        Assert.Equal(new byte[] { 0x00, 0x0A }, ((LanmeBex.IntegratedReader.MetadataFlag)value["TAGOP_META"]).To_CmdData());
    }
}
