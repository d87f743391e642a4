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

    /// <summary>The 16-bit CRC of module and board frames and of firmware images: seed 0xFFFF, polynomial 0x1021, bits shifted in MSB first.</summary>
    public static ushort Crc(IEnumerable<byte> d)
    {
        ushort reg = 0xFFFF;
        foreach (byte b in d)
            for (int i = 7; i >= 0; i--)
            {
                bool carry = (reg & 0x8000) != 0;
                reg = (ushort)((reg << 1) | ((b >> i) & 1));
                if (carry)
                    reg ^= 0x1021;
            }
        return reg;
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
