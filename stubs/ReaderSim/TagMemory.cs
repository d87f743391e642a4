// Part of the device stand-in ReaderSim: it stands in for the Gen2 memory rules of the tags in the
// field (lock bits, permalocked blocks, passwords in the reserved bank) and for the vendor features
// of their chips (NXP EAS and read protection, Alien Higgs3 block read lock, Impinj Monza 4 QT) and
// of sensor tags (a temperature value, an LED). Start-up options after a --tag change that tag:
//   --user <hex>   user bank contents      --temp <n>   temperature sensor tag reporting n
//   --led <hex>    LED tag whose data is hex
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ReaderSim
{
    public partial class Tag
    {
        /// <summary>Words per block for block permalock and the Higgs3 block read lock.</summary>
        internal const int BlockWords = 4;

        public bool Eas;
        public bool ReadProtect;
        /// <summary>Impinj QT control word: 0x8000 short range, 0x4000 public memory.</summary>
        public ushort Qt;
        /// <summary>Higgs3 read-locked user blocks, bit i = block i.</summary>
        public byte ReadLockBlocks;
        /// <summary>Permalocked user blocks.</summary>
        public HashSet<int> PermaBlocks = new HashSet<int>();
        /// <summary>Sensor tags: the temperature code it measures; null for a tag without sensor.</summary>
        public int? Temperature;
        /// <summary>LED tags: the data it answers with; null for a tag without LED.</summary>
        public byte[] Led;
        public int LedLit;

        internal uint KillPassword { get { return (uint)(Reserved[0] << 24 | Reserved[1] << 16 | Reserved[2] << 8 | Reserved[3]); } }
        internal uint AccessPassword { get { return (uint)(Reserved[4] << 24 | Reserved[5] << 16 | Reserved[6] << 8 | Reserved[7]); } }

        /// <summary>The 64-bit code an EAS alarm answers with: the first TID bytes.</summary>
        internal byte[] EasCode
        {
            get
            {
                byte[] c = new byte[8];
                Array.Copy(Tid, c, Math.Min(8, Tid.Length));
                return c;
            }
        }

        /// <summary>
        /// Lock area of a word: 0 user, 1 TID, 2 EPC, 3 access password, 4 kill password; the
        /// area's lock bits are (2, 1) shifted left by twice the area (write lock, permalock).
        /// </summary>
        static int Area(int bank, int word)
        {
            return bank == 0 ? (word < 2 ? 4 : 3) : bank == 1 ? 2 : bank == 2 ? 1 : 0;
        }

        /// <summary>Gen2: open area; locked area only when secured; locked and permalocked never.</summary>
        internal bool Writable(int area, bool secured)
        {
            bool locked = (LockBits & (2 << 2 * area)) != 0, perma = (LockBits & (1 << 2 * area)) != 0;
            return !locked || (!perma && secured);
        }

        /// <summary>
        /// Whether words [addr, addr + count) can be read: the passwords follow their lock bits,
        /// read protection and Higgs3 read-locked blocks need the secured state.
        /// </summary>
        internal bool Readable(int bank, uint addr, int count, bool secured)
        {
            if (ReadProtect && !secured)
                return false;
            for (uint w = addr; w < addr + count; w++)
            {
                if (bank == 0 && !Writable(Area(0, (int)w), secured))
                    return false;
                if (bank == 3 && w / BlockWords < 8 && (ReadLockBlocks >> (int)(w / BlockWords) & 1) != 0 && !secured)
                    return false;
            }
            return true;
        }

        /// <summary>Whether words [addr, addr + count) of a bank can be written (lock bits, permalocked blocks).</summary>
        internal bool CanWrite(int bank, uint addr, int count, bool secured)
        {
            for (uint w = addr; w < addr + count; w++)
                if (!Writable(Area(bank, (int)w), secured) || (bank == 3 && PermaBlocks.Contains((int)(w / BlockWords))))
                    return false;
            return true;
        }

        /// <summary>
        /// Stores data at word addr of a bank; false when it does not fit. In the EPC bank the
        /// stored CRC is ignored (it is computed), the PC sets the EPC length, the rest is the EPC.
        /// </summary>
        internal bool WriteWords(int bank, uint addr, byte[] data)
        {
            byte[] m = Bank(bank);
            if (m == null || (long)addr * 2 + data.Length > m.Length)
                return false;
            Array.Copy(data, 0, m, (int)addr * 2, data.Length);
            if (bank == 1)
            {
                Pc = (ushort)(m[2] << 8 | m[3]);
                byte[] epc = new byte[(Pc >> 11) * 2];
                Array.Copy(m, 4, epc, 0, Math.Min(epc.Length, m.Length - 4));
                Epc = epc;
            }
            return true;
        }

        /// <summary>Number of user blocks.</summary>
        internal int UserBlocks { get { return (User.Length / 2 + BlockWords - 1) / BlockWords; } }
    }

    public partial class Options
    {
        /// <summary>--user, --temp and --led: they change the tag of the --tag before them.</summary>
        void TagOption(string name, string v)
        {
            if (Tags.Count == 0)
                throw new ArgumentException(name + " needs a --tag before it");
            Tag t = Tags[Tags.Count - 1];
            if (name == "--user")
                t.User = Tag.Hex(v);
            else if (name == "--temp")
                t.Temperature = int.Parse(v, CultureInfo.InvariantCulture);
            else
                t.Led = Tag.Hex(v);
        }
    }
}
