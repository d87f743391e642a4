// Part of the device stand-in ReaderSim: it stands in for the RFID reader's A7 (ARM7) main board,
// which answers short unframed ASCII commands on the same line as the module's frames:
// "IOGET" → "IOGET" + GPI bits, "IOSET" 01 pin level → "IOSETOK", "VER" → 4 version bytes.
using System.Text;

namespace ReaderSim
{
    internal partial class Board
    {
        readonly Session s;

        internal Board(Session session)
        {
            s = session;
        }

        /// <summary>Handles a command whose first byte was already read; unknown bytes are dropped.</summary>
        internal void Command(int first)
        {
            if (first == 'I')
            {
                byte[] rest = s.Take(4);
                if (rest == null)
                    return;
                string name = "I" + Encoding.ASCII.GetString(rest);
                if (name == "IOGET")
                    IoGet();
                else if (name == "IOSET")
                    IoSet();
                else if (name == "INITU")
                    InitUpdate();
                else if (name == "IPGET")
                    IpGet();
                else if (name == "IPSET")
                    IpSet();
            }
            else if (first == 'S' && SwitchBaud())
                return;
            else if (first == 'C')
                ConfigBank();
            else if (first == 'V')
            {
                byte[] rest = s.Take(2);
                if (rest != null && rest[0] == 'E' && rest[1] == 'R')
                {
                    byte[] v;
                    lock (s.State)
                        v = (byte[])s.State.BoardVersion.Clone();
                    s.Reply(v);
                }
            }
            else if (first == 'G' || first == 'S')
                StreamIo(first);
            else if (first == 0xEE)
                EeCommand();
        }

        void IoGet()
        {
            if (Arm9IoGet() || CustomIoGet() || IntegratedIoGet())
                return;
            byte[] r = Encoding.ASCII.GetBytes("IOGET?");
            r[5] = GpiBits();
            s.Reply(r);
        }

        void IoSet()
        {
            if (SetPin() != null)
                s.Reply(Encoding.ASCII.GetBytes("IOSETOK"));
        }

        /// <summary>The input pins as bits, pin 1 in bit 0.</summary>
        byte GpiBits()
        {
            int bits = 0;
            lock (s.State)
                for (int i = 0; i < s.State.Gpi.Length; i++)
                    if (s.State.Gpi[i])
                        bits |= 1 << i;
            return (byte)bits;
        }

        /// <summary>Takes 01 pin level and sets the output pin; returns those 3 bytes, or null when they are not that.</summary>
        byte[] SetPin()
        {
            byte[] a = s.Take(3);
            if (a == null || a[0] != 1)
                return null;
            lock (s.State)
                if (a[1] >= 1 && a[1] <= s.State.Gpo.Length)
                    s.State.Gpo[a[1] - 1] = a[2] != 0;
            return a;
        }
    }
}
