// Part of the device stand-in ReaderSim: the console front end of the simulated RFID reader.
// It starts the Simulator with the command-line options and then takes console lines:
//   gpi <pin> high|low   drop [count]   fail <status hex> [opcode hex]   tag <EPC>[@ant]   quit
// At the end of input it keeps serving until the process is stopped.
using System;
using System.Globalization;
using System.Threading;

namespace ReaderSim
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Simulator sim;
            try
            {
                sim = Simulator.FromArgs(args);
                sim.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: ReaderSim [--board A7|A7_CUSTOM|INTEGRATED|ARM9|ARM9_WIFI|ARM9_V2|ARM9_WIFI_V2|NONE] [--serial <pty>] [--module M5E|SLR1100|SLR5100|...] [--switch 2|4] [--port 8080] [--tag <EPC hex>[@antenna[,antenna]]]...");
                return 2;
            }
            Console.WriteLine("ReaderSim: " + sim.State.Board + " board with " + sim.State.Module + " module on " + sim.Link
                + ", " + sim.State.Tags.Count + " tag(s)");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (w.Length == 0)
                        continue;
                    else if (w[0] == "quit")
                        break;
                    else if (w[0] == "gpi" && w.Length == 3)
                        sim.SetGpi(int.Parse(w[1], CultureInfo.InvariantCulture), w[2] == "high" || w[2] == "1");
                    else if (w[0] == "drop")
                        sim.DropNext(w.Length > 1 ? int.Parse(w[1], CultureInfo.InvariantCulture) : 1);
                    else if (w[0] == "fail" && w.Length >= 2)
                        sim.FailNext(ushort.Parse(w[1], NumberStyles.HexNumber),
                            w.Length > 2 ? int.Parse(w[2], NumberStyles.HexNumber) : -1);
                    else if (w[0] == "tag" && w.Length == 2)
                        sim.AddTag(Tag.Parse(w[1]));
                    else
                        Console.WriteLine("?");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            if (line == null)
                Thread.Sleep(Timeout.Infinite);
            sim.Stop();
            return 0;
        }
    }
}
