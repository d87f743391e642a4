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
        byte[] data = cmds.GetParamlistWritebytes()[0];
        byte[] sub = cmds.Build_ToSubOp_Cmds(IntegratedCmds.SUBReCmdCodeE.SETSAVERE, code, data);
        return cmds.GetValue(sub);
    }

    [Fact]
    public void SettingsEncodeToFramesThatDecodeBackToTheSameValues()
    {
        Assert.Equal(115200u, RoundTrip(Code.DEFBAUDRATE, new List<object> { 115200 }));
        Assert.Equal(new List<int> { 192, 168, 1, 100, 8080, 3 },
            RoundTrip(Code.COMMUNITION, new List<object> { 192, 168, 1, 100, 8080, 3 }));
    }

    [Fact]
    public void AValueListOfTheWrongLengthIsRefused()
    {
        var cmds = new IntegratedCmds();
        cmds.ParamAdd(Code.ANTANDPOW, new List<object> { (short)1, (short)3000 });
        Assert.Equal("param len error", Assert.Throws<Exception>(() => cmds.GetParamlistWritebytes()).Message);
    }
}
