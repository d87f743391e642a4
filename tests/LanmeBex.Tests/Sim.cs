using ModuleLibrary;
using ReaderSim;

/// <summary>Starts ReaderSim in-process and reads the library's error codes.</summary>
static class Sim
{
    public const string Address = "127.0.0.1";

    public static Simulator Start(params string[] args)
    {
        Simulator sim = Simulator.FromArgs(args);
        sim.Start();
        return sim;
    }

    /// <summary>The ErrCode of the library exception that the action throws, 0 when it throws none.</summary>
    public static int Err(Action action)
    {
        try
        {
            action();
            return 0;
        }
        catch (ModuleException e)
        {
            return e.ErrCode;
        }
    }
}
