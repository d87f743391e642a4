// Part of the device stand-in ReaderSim: it stands in for the A7 main board's commands that an
// M6e reader (and any reader on that board) sends besides the module frames:
//   "SM6E"                              → "OK": the board's line to the module now runs at 230400
//   "IPGET"                             → "IPGET" ip(4) mask(4) gateway(4) mac(6) port(2)
//   "IPSET" ip mask gateway mac port    → no answer; the board keeps the new settings
//   "CONFIGRX" bank                     → "CONFIGRX" 00 00 bank data(200)   (banks A0..A3)
//   "CONFIGWX" bank data(200)           → "CONFIGWX" 00 00 bank, or status 00 01 for another bank
// The settings and banks live in the shared State, so they outlast the connection.
using System;
using System.Text;

namespace ReaderSim
{
    public partial class State
    {
        // A7 board: line speed to the module, network settings, configuration banks A0..A3
        public int BoardModuleBaud = 115200;
        public byte[] Ip = { 192, 168, 1, 100 }, Netmask = { 255, 255, 255, 0 }, Gateway = { 192, 168, 1, 1 };
        public byte[] Mac = { 0xFC, 0xFF, 0x00, 0x00, 0x00, 0x01 };
        public int NetPort = 8080;
        public byte[][] ConfigBanks = { new byte[200], new byte[200], new byte[200], new byte[200] };
    }

    internal partial class Board
    {
        /// <summary>"SM6E" after an 'S'; false (and the byte put back) when another command follows the 'S'.</summary>
        bool SwitchBaud()
        {
            int b = s.Next(Session.InterByteMs);
            if (b != 'M')
            {
                if (b >= 0)
                    s.Unread(b);
                return false;
            }
            byte[] rest = s.Take(2);
            if (rest == null || rest[0] != '6' || rest[1] != 'E')
                return true;
            lock (s.State)
                s.State.BoardModuleBaud = 230400;
            s.Reply(Encoding.ASCII.GetBytes("OK"));
            return true;
        }

        void IpGet()
        {
            byte[] r = new byte[25];
            Encoding.ASCII.GetBytes("IPGET").CopyTo(r, 0);
            lock (s.State)
            {
                s.State.Ip.CopyTo(r, 5);
                s.State.Netmask.CopyTo(r, 9);
                s.State.Gateway.CopyTo(r, 13);
                s.State.Mac.CopyTo(r, 17);
                r[23] = (byte)(s.State.NetPort >> 8);
                r[24] = (byte)s.State.NetPort;
            }
            s.Reply(r);
        }

        void IpSet()
        {
            byte[] a = s.Take(20);
            if (a == null)
                return;
            lock (s.State)
            {
                s.State.Ip = Part(a, 0, 4);
                s.State.Netmask = Part(a, 4, 4);
                s.State.Gateway = Part(a, 8, 4);
                s.State.Mac = Part(a, 12, 6);
                s.State.NetPort = a[18] << 8 | a[19];
            }
            s.Reply(null);
        }

        static byte[] Part(byte[] a, int off, int len)
        {
            byte[] r = new byte[len];
            Array.Copy(a, off, r, 0, len);
            return r;
        }

        /// <summary>"CONFIGRX" / "CONFIGWX" after a 'C'.</summary>
        void ConfigBank()
        {
            byte[] rest = s.Take(8);
            if (rest == null)
                return;
            string name = "C" + Encoding.ASCII.GetString(rest, 0, 7);
            if (name != "CONFIGRX" && name != "CONFIGWX")
                return;
            byte bank = rest[7];
            bool ok = bank >= 0xA0 && bank <= 0xA3;
            byte[] data = name == "CONFIGWX" ? s.Take(200) : null;
            if (name == "CONFIGWX" && data == null)
                return;
            byte[] r = new byte[name == "CONFIGRX" ? 211 : 11];
            Encoding.ASCII.GetBytes(name).CopyTo(r, 0);
            r[9] = (byte)(ok ? 0 : 1);
            r[10] = bank;
            if (ok)
                lock (s.State)
                {
                    if (data != null)
                        data.CopyTo(s.State.ConfigBanks[bank - 0xA0], 0);
                    else
                        s.State.ConfigBanks[bank - 0xA0].CopyTo(r, 11);
                }
            s.Reply(r);
        }
    }
}
