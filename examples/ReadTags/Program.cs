// Example: connect to a reader, print its version, read tags for one second and print them.
// Usage: dotnet run --project examples/ReadTags -- <address>   (for example 127.0.0.1)
using System;
using LanmeBex;

namespace ReadTags
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ReadTags <address>");
                return 2;
            }
            Reader reader = Reader.Create(args[0], Region.NA, 2);
            try
            {
                Console.WriteLine("Software version: " + reader.ParamGet("SoftwareVersion"));
                reader.ParamSet("ReadPlan", new SimpleReadPlan(new int[] { 1, 2 }));
                TagReadData[] tags = reader.Read(1000);
                Console.WriteLine(tags.Length + " tag(s)");
                foreach (TagReadData tag in tags)
                    Console.WriteLine("EPC " + tag.EPCString + "  antenna " + tag.Antenna + "  RSSI " + tag.Rssi + "  count " + tag.ReadCount);
            }
            finally
            {
                reader.Disconnect();
            }
            return 0;
        }
    }
}
