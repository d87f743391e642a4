// Part of the device stand-in ReaderSim: it stands in for the A7 "custom" main board (--board
// A7_CUSTOM), an A7 board whose application keeps one block of reader parameters. It answers
//   "IOGET"                       → "CUTOMD" (after a short wait for more bytes)
//   "IOGET" 01 00 00              → FF lenH lenL 01 00 00 + the block
//   "IOGET" 02 lenH lenL block    → FF 00 00 02 status(2); a whole block is kept, status 0, else
//                                   MSG_FORMAT_ERROR and the old block stays
// The block: ip mask gateway(4 each) mac(6), 4 × (read, write power)(2 each), session, check
// antennas, read duration(2), read interval(4), GPO state, GPI trigger, n antennas(1) + n, region
// code, n hops(1) + n × kHz(4), n user parameters(1) + n × (type, name length(1) + name,
// value length(2) + value), big-endian. Until one is set it is built from the board's network
// settings and the module's powers, session, antennas, region and hop table. Everything else is
// the A7 board's.
using System;
using System.Collections.Generic;
using System.Text;

namespace ReaderSim
{
    public partial class State
    {
        /// <summary>The custom board's parameter block as last set; null until then.</summary>
        internal byte[] CustomParams;
    }

    internal partial class Board
    {
        const ushort FormatError = 0x9001;

        /// <summary>Answers IOGET (and the parameter commands behind it) as the custom board does; false on another board.</summary>
        bool CustomIoGet()
        {
            if (s.State.Board != "A7_CUSTOM")
                return false;
            int op = s.Next(Session.InterByteMs);
            byte[] len = op == 1 || op == 2 ? s.Take(2) : null;
            if (len == null)
            {
                if (op >= 0)
                    s.Unread(op);
                s.Reply(Encoding.ASCII.GetBytes("CUTOMD"));
                return true;
            }
            byte[] block = s.Take(len[0] << 8 | len[1]);
            if (block == null)
                return true;
            List<byte> r = new List<byte> { 0xFF, 0, 0, (byte)op, 0, 0 };
            lock (s.State)
            {
                if (op == 1)
                    r.AddRange(s.State.CustomParams ?? DefaultParams(s.State));
                else if (Whole(block))
                    s.State.CustomParams = block;
                else
                {
                    r[4] = FormatError >> 8;
                    r[5] = FormatError & 0xFF;
                }
            }
            r[1] = (byte)((r.Count - 6) >> 8);
            r[2] = (byte)(r.Count - 6);
            s.Reply(r.ToArray());
            return true;
        }

        static byte[] DefaultParams(State st)
        {
            List<byte> b = new List<byte>();
            b.AddRange(st.Ip);
            b.AddRange(st.Netmask);
            b.AddRange(st.Gateway);
            b.AddRange(st.Mac);
            for (int i = 0; i < 4; i++)
            {
                Antenna a = i < st.Antennas.Length ? st.Antennas[i] : null;
                int rp = a != null && a.ReadPower != 0 ? a.ReadPower : st.ReadPower;
                int wp = a != null && a.WritePower != 0 ? a.WritePower : st.WritePower;
                b.AddRange(new[] { (byte)(rp >> 8), (byte)rp, (byte)(wp >> 8), (byte)wp });
            }
            b.Add((byte)st.Session);
            b.AddRange(new byte[9]);        // no antenna check, read duration, interval, GPO state, GPI trigger
            b.Add((byte)st.Antennas.Length);
            for (int i = 1; i <= st.Antennas.Length; i++)
                b.Add((byte)i);
            b.Add(st.Region);
            b.Add((byte)st.HopTable.Count);
            foreach (uint f in st.HopTable)
                b.AddRange(new[] { (byte)(f >> 24), (byte)(f >> 16), (byte)(f >> 8), (byte)f });
            b.Add(0);
            return b.ToArray();
        }

        /// <summary>Whether the block holds every field and nothing after them.</summary>
        static bool Whole(byte[] b)
        {
            int p = 44;
            if (p >= b.Length)
                return false;
            p += 1 + b[p] + 1;          // antennas, region
            if (p >= b.Length)
                return false;
            p += 1 + b[p] * 4;          // hop table
            if (p >= b.Length)
                return false;
            int n = b[p++];
            for (int i = 0; i < n; i++)
            {
                if (p + 2 > b.Length)
                    return false;
                p += 2 + b[p + 1];      // type, name
                if (p + 2 > b.Length)
                    return false;
                p += 2 + (b[p] << 8 | b[p + 1]);
            }
            return p == b.Length;
        }
    }
}
