// Part of the device stand-in ReaderSim: it stands in for the UHF RFID tags in the field of the
// simulated reader (their memory banks and where they can be seen) and for the Gen2 select filter
// the reader module applies to them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ReaderSim
{
    /// <summary>
    /// One Gen2 tag in the field. Banks: 0 reserved (kill and access password), 1 EPC (CRC, PC,
    /// EPC), 2 TID, 3 user.
    /// </summary>
    public partial class Tag
    {
        public byte[] Epc;
        public ushort Pc;
        public byte[] Tid;
        public byte[] User = new byte[32];
        public byte[] Reserved = new byte[8];
        /// <summary>Antennas (logical module ports) that see the tag.</summary>
        public int[] Antennas;
        /// <summary>RSSI in dBm at a read power of 30 dBm.</summary>
        public int Rssi;
        public bool Killed;
        /// <summary>Gen2 lock bits as the lock command's action word sets them.</summary>
        public ushort LockBits;

        public Tag(byte[] epc, params int[] antennas)
        {
            Epc = (byte[])epc.Clone();
            Pc = (ushort)(((epc.Length + 1) / 2) << 11);
            Antennas = antennas.Length == 0 ? new int[] { 1 } : antennas;
            int h = 0;
            foreach (byte b in epc)
                h = h * 31 + b;
            Rssi = -40 - (int)((uint)h % 25);
            // TID: a class E2 header with a model word, then the last six EPC bytes as serial.
            Tid = new byte[12];
            Tid[0] = 0xE2; Tid[1] = 0x80; Tid[2] = 0x11; Tid[3] = 0x05;
            for (int i = 0; i < 6 && i < epc.Length; i++)
                Tid[11 - i] = epc[epc.Length - 1 - i];
        }

        /// <summary>Parses the command-line form EPC-hex[@antenna[,antenna...]].</summary>
        public static Tag Parse(string spec)
        {
            string[] parts = spec.Split('@');
            List<int> ants = new List<int>();
            if (parts.Length > 1)
                foreach (string a in parts[1].Split(','))
                    ants.Add(int.Parse(a, CultureInfo.InvariantCulture));
            return new Tag(Hex(parts[0]), ants.ToArray());
        }

        internal static byte[] Hex(string s)
        {
            if (s.Length % 2 != 0)
                throw new FormatException("odd hex length: " + s);
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber);
            return b;
        }

        /// <summary>Gen2 CRC-16 of PC and EPC, as the tag backscatters it.</summary>
        public ushort Crc
        {
            get
            {
                byte[] d = new byte[2 + Epc.Length];
                d[0] = (byte)(Pc >> 8); d[1] = (byte)Pc;
                Array.Copy(Epc, 0, d, 2, Epc.Length);
                return Gen2Crc(d);
            }
        }

        /// <summary>Gen2 CRC-16 (CCITT, preset FFFF, inverted) as a tag backscatters it.</summary>
        internal static ushort Gen2Crc(IEnumerable<byte> d)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in d)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return (ushort)~crc;
        }

        /// <summary>Contents of a memory bank; null for an unknown bank.</summary>
        internal byte[] Bank(int bank)
        {
            switch (bank)
            {
                case 0: return Reserved;
                case 1:
                    byte[] m = new byte[4 + Epc.Length];
                    ushort crc = Crc;
                    m[0] = (byte)(crc >> 8); m[1] = (byte)crc;
                    m[2] = (byte)(Pc >> 8); m[3] = (byte)Pc;
                    Array.Copy(Epc, 0, m, 4, Epc.Length);
                    return m;
                case 2: return Tid;
                case 3: return User;
            }
            return null;
        }

        /// <summary>wordCount words from wordAddr of a bank, or null when out of range.</summary>
        internal byte[] ReadWords(int bank, uint wordAddr, int wordCount)
        {
            byte[] m = Bank(bank);
            if (m == null || (wordAddr + (uint)wordCount) * 2 > m.Length)
                return null;
            byte[] r = new byte[wordCount * 2];
            Array.Copy(m, (int)wordAddr * 2, r, 0, r.Length);
            return r;
        }
    }

    /// <summary>
    /// Select filter of a module command: option byte plus mask. Option (low 3 bits) 1 = EPC
    /// match (bit count, EPC), 2/3/4 = TID/USER/EPC bank bits (bit address, bit count, data);
    /// 0x08 inverts, 0x20 means a two-byte bit count.
    /// </summary>
    internal class Filter
    {
        int bank;
        uint bitAddr;
        int bits;
        byte[] data;
        bool invert;

        /// <summary>Reads the mask at a[p..]; returns null when the option carries none.</summary>
        internal static Filter Parse(byte opt, byte[] a, ref int p)
        {
            int kind = opt & 0x07;
            Filter f = new Filter();
            f.invert = (opt & 0x08) != 0;
            if (kind == 1)
            {
                f.bank = 1;
                f.bitAddr = 32;
                f.bits = a[p++];
            }
            else if (kind >= 2 && kind <= 4)
            {
                f.bank = kind == 2 ? 2 : kind == 3 ? 3 : 1;
                f.bitAddr = (uint)(a[p] << 24 | a[p + 1] << 16 | a[p + 2] << 8 | a[p + 3]);
                p += 4;
                if ((opt & 0x20) != 0)
                {
                    f.bits = a[p] << 8 | a[p + 1];
                    p += 2;
                }
                else
                    f.bits = a[p++];
            }
            else
                return null;
            int n = (f.bits + 7) / 8;
            f.data = new byte[n];
            Array.Copy(a, p, f.data, 0, n);
            p += n;
            return f;
        }

        internal bool Matches(Tag t)
        {
            byte[] m = t.Bank(bank);
            bool ok = m != null && bitAddr + bits <= m.Length * 8;
            for (int i = 0; ok && i < bits; i++)
            {
                int tb = (m[(bitAddr + i) / 8] >> (int)(7 - (bitAddr + i) % 8)) & 1;
                int fb = (data[i / 8] >> (7 - i % 8)) & 1;
                ok = tb == fb;
            }
            return ok != invert;
        }
    }
}
