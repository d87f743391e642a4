// Part of the device stand-in ReaderSim: the state of the simulated RFID reader (main board pins,
// the reader module's settings and tag buffer, the tags in its field) that every connection
// shares. Callers lock the State object while they read or change it.
using System;
using System.Collections.Generic;

namespace ReaderSim
{
    /// <summary>Settings of one module antenna port.</summary>
    public class Antenna
    {
        public bool Connected = true;
        /// <summary>Per-port powers in centi-dBm; 0 means "use the module's power".</summary>
        public int ReadPower;
        public int WritePower;
    }

    /// <summary>One record of the module's tag buffer.</summary>
    internal class TagRecord
    {
        internal Tag Tag;
        internal int Antenna;
        internal int ReadCount;
        internal int Rssi;
        internal int Frequency;
        internal int Timestamp;
        internal byte[] Data = new byte[0];
    }

    public partial class State
    {
        // Identity
        public string Module;
        public byte Model;
        public byte[] BoardVersion = { 2, 1, 0, 5 };
        public byte[] Bootloader = { 0x12, 0x02, 0x26, 0x00 };
        public byte[] FirmwareDate = { 0x20, 0x19, 0x06, 0x18 };
        public byte[] Firmware = { 0x01, 0x0B, 0x03, 0x00 };

        // Main board pins: GPI 1..4, GPO 1..5 (index 0 = pin 1)
        public bool[] Gpi = new bool[4];
        public bool[] Gpo = new bool[5];

        // Module settings (back to defaults on a module reset)
        public Antenna[] Antennas;
        public int PowerMax = 3000, PowerMin = 500;
        public int ReadPower, WritePower;
        public byte Region;
        public int HopMode;
        public List<uint> HopTable = new List<uint>();
        public int HopAntTime;
        public int Session, TargetSingle, TargetValue, Encoding, QMode, Q;
        public Dictionary<byte, byte> Config = new Dictionary<byte, byte>();
        public byte PowerMode;
        public byte Protocol;
        public int TxAntenna;
        public List<int> SearchAnts = new List<int>();

        // The field and the module's tag buffer
        public List<Tag> Tags = new List<Tag>();
        internal List<TagRecord> Buffer = new List<TagRecord>();
        internal int BufferRead;
        internal int HopIndex;

        // Fault injection
        internal int DropCount;
        internal int MuteCount;
        internal List<KeyValuePair<int, ushort>> Fails = new List<KeyValuePair<int, ushort>>();

        /// <summary>Model byte of the version reply and number of antenna ports per module name.</summary>
        internal static readonly Dictionary<string, KeyValuePair<byte, int>> Modules = new Dictionary<string, KeyValuePair<byte, int>>
        {
            { "M5E", new KeyValuePair<byte, int>(0x00, 2) },
            { "M5E_C", new KeyValuePair<byte, int>(0x01, 1) },
            { "M5E_PRC", new KeyValuePair<byte, int>(0x02, 2) },
            { "M6E", new KeyValuePair<byte, int>(0x18, 4) },
            { "M6E_PRC", new KeyValuePair<byte, int>(0x19, 4) },
            { "M6E_MICRO", new KeyValuePair<byte, int>(0x20, 2) },
            { "SLR1100", new KeyValuePair<byte, int>(0xA0, 4) },
            { "SLR1200", new KeyValuePair<byte, int>(0xA1, 1) },
            { "SLR3000", new KeyValuePair<byte, int>(0xA2, 1) },
            { "SLR5100", new KeyValuePair<byte, int>(0xA3, 1) },
            { "SLR5200", new KeyValuePair<byte, int>(0xA4, 1) },
            { "SLR3100", new KeyValuePair<byte, int>(0xA5, 1) },
            { "SLR5300", new KeyValuePair<byte, int>(0xA6, 1) },
            { "SLR3200", new KeyValuePair<byte, int>(0xA7, 1) },
            { "SLR5800", new KeyValuePair<byte, int>(0xA8, 8) },
            { "SLR5900", new KeyValuePair<byte, int>(0xA9, 16) },
            { "SLR6000", new KeyValuePair<byte, int>(0xAA, 8) },
            { "SLR6100", new KeyValuePair<byte, int>(0xAB, 16) },
            { "SFM2100", new KeyValuePair<byte, int>(0xB1, 1) },
            { "R902_MT100", new KeyValuePair<byte, int>(0x00, 1) },
            { "R902_MT200", new KeyValuePair<byte, int>(0x00, 4) },
        };

        /// <summary>Regions the module accepts: code → (lowest kHz, channel step kHz, channels).</summary>
        internal static readonly Dictionary<byte, int[]> Regions = new Dictionary<byte, int[]>
        {
            { 0x01, new[] { 902750, 500, 50 } },   // NA
            { 0x02, new[] { 865700, 600, 4 } },    // EU
            { 0x03, new[] { 917300, 600, 6 } },    // KR
            { 0x04, new[] { 865100, 600, 4 } },    // IN
            { 0x05, new[] { 916800, 1200, 4 } },   // JP
            { 0x06, new[] { 920625, 250, 16 } },   // PRC
            { 0x07, new[] { 865700, 600, 4 } },    // EU2
            { 0x08, new[] { 865700, 600, 4 } },    // EU3
            { 0x0A, new[] { 840625, 250, 16 } },   // PRC2
            { 0xFF, new[] { 840000, 250, 481 } },  // OPEN
        };

        public State(string module)
        {
            Module = module.ToUpperInvariant();
            if (!Modules.ContainsKey(Module))
                throw new ArgumentException("unknown module " + module);
            Model = Modules[Module].Key;
            Antennas = new Antenna[Modules[Module].Value];
            for (int i = 0; i < Antennas.Length; i++)
                Antennas[i] = new Antenna();
            ResetModule();
        }

        /// <summary>Power-on defaults of the module; tags, cabling and board pins are kept.</summary>
        public void ResetModule()
        {
            foreach (Antenna an in Antennas)
                an.ReadPower = an.WritePower = 0;
            ReadPower = WritePower = PowerMax;
            SetRegion(0x01, 0);
            HopAntTime = 1000;
            Session = 0; TargetSingle = 1; TargetValue = 0; Encoding = 0; QMode = 0; Q = 4;
            Config.Clear();
            foreach (byte k in new byte[] { 0x00, 0x02, 0x03, 0x04, 0x06, 0x08 })
                Config[k] = 0;
            Config[0x09] = 1;
            PowerMode = 0;
            Protocol = 0;
            TxAntenna = 1;
            SearchAnts.Clear();
            MultiFilters.Clear();
            Buffer.Clear();
            BufferRead = 0;
        }

        internal void SetRegion(byte code, int mode)
        {
            int[] r = Regions[code];
            Region = code;
            HopMode = mode;
            HopTable.Clear();
            for (int i = 0; i < r[2] && i < 62; i++)
                HopTable.Add((uint)(r[0] + i * r[1]));
            HopIndex = 0;
        }

        /// <summary>Whether a frequency lies inside the current region's band.</summary>
        internal bool InBand(uint khz)
        {
            int[] r = Regions[Region];
            return khz >= r[0] && khz <= r[0] + (r[2] - 1) * r[1];
        }

        /// <summary>Consumes one pending connection drop.</summary>
        internal bool TakeDrop()
        {
            if (DropCount == 0)
                return false;
            DropCount--;
            return true;
        }

        /// <summary>Consumes the first pending error status for this opcode (or for any opcode).</summary>
        internal int TakeFail(byte op)
        {
            for (int i = 0; i < Fails.Count; i++)
                if (Fails[i].Key < 0 || Fails[i].Key == op)
                {
                    ushort st = Fails[i].Value;
                    Fails.RemoveAt(i);
                    return st;
                }
            return -1;
        }
    }
}
