using LanmeBex;
using LanmeBex.Gen2;
using ReaderSim;
using Xunit;

// Create a reader and inventory tags: A7 board with an M5e module, through Reader.Create.
public class InventoryTests
{
    const string TagA = "E20000000000000000000112", TagB = "E20000000000000000000113", TagC = "300833B2DDD9014000000001";

    static Simulator ThreeTags() => Sim.Start("--tag", TagA + "@1", "--tag", TagB + "@2", "--tag", TagC + "@1,2");

    [Fact]
    public void CreateDetectsAnA7BoardWithAnM5eModule()
    {
        using var sim = ThreeTags();
        Reader r = Reader.Create(Sim.Address, Region.NA, 2);
        Assert.Equal(Reader.MaindBoard_Type.MAINBOARD_ARM7, r.HwDetails.board);
        Assert.Equal(Reader.Module_Type.MODOULE_M5E, r.HwDetails.module);
        Assert.Equal(ReaderType.MT_A7_TWOANTS, r.HwDetails.logictype);
        r.Disconnect();
        Assert.NotEqual(0, Sim.Err(() => Reader.Create(Sim.Address, Region.NA, 3)));
    }
}
