// Part of the device stand-in ReaderSim: it stands in for the R902 reader module (R902_MT100 with
// one antenna port, R902_MT200 with four) behind the main board or a serial-to-Ethernet server.
// It parses host frames  AA len cmd data CRC  and answers  AA len cmd status data CRC, computing
// every answer from the shared State and the request. Frames of the M5e command set (0xFF-led) get
// no answer, as this module does not speak it; a run of 32 or more 0xFF bytes resets the module.
// Bad-CRC frames are dropped silently. With --switch 2|4 the A7 board's antenna switch, set by output
// pins, picks the antenna a port reaches.
using System;
using System.Collections.Generic;
using System.Threading;
using static ReaderSim.M5eModule;

namespace ReaderSim
{
    public partial class Options
    {
        /// <summary>--switch 2|4: the A7 board's antenna switch in front of the R902 module's port.</summary>
        public int Switch;
    }

    public partial class State
    {
        // R902 module settings (back to defaults on a module reset)
        /// <summary>Power in dBm (one power for reading and writing).</summary>
        public int R902Power = 23;
        /// <summary>Region code: 1 NA, 2 Europe, 3 Korea, 4 China, 5 the custom table.</summary>
        public byte R902Region = 1;
        public List<uint> R902Table = new List<uint>();
        public int R902Session;
        /// <summary>Enabled antenna ports, bit 0 = port 1.</summary>
        public int R902Ants = 1;
        /// <summary>Antennas the A7 board switches the module's port among: 2 by the module's pin 2, 4 by the board's GPO 1 and 2; 0 none.</summary>
        public int R902Switch;
        internal int R902Hop;
        internal List<TagRecord> R902Buffer = new List<TagRecord>();
        internal int R902Read;

        // Kept over resets: the encrypted-data area and the program flash
        public byte[] R902Secret = new byte[0];
        /// <summary>Program flash from R902FlashBase, null until the first update.</summary>
        public byte[] R902Flash;
        public const int R902FlashBase = 0x100000;
        public bool R902Boot, R902ImageOk;

        internal void R902Reset()
        {
            R902Power = 23;
            R902Region = 1;
            R902Table.Clear();
            R902Session = 0;
            R902Ants = 1;
            R902Buffer.Clear();
            R902Read = 0;
        }
    }

    internal partial class R902Module
    {
        class R902Error : Exception
        {
            internal readonly byte Status;
            internal R902Error(byte status) { Status = status; }
        }

        const byte NoTag = 0x01, OptionError = 0x02, OverMemory = 0x21, TagLocked = 0x22,
            OpFailed = 0x30, PasswordError = 0x50, AntennaProblem = 0xFE;
        // WriteFlash (0x01) statuses
        const byte CommandError = 0x01, AddressError = 0x02, FlashError = 0x03;
        const int SecretMax = 1400, FlashSize = 0x40000;

        /// <summary>Built-in channel plans by region code: lowest kHz, step kHz, channels.</summary>
        static readonly int[][] Bands = { null, new[] { 902750, 500, 50 }, new[] { 865700, 600, 4 },
            new[] { 910700, 150, 18 }, new[] { 920625, 250, 16 } };

        readonly Session s;
        readonly State st;
        // Encrypted data being written, and the read position, of this connection
        List<byte> secretIn;
        int secretOut;

        internal R902Module(Session session)
        {
            s = session;
            st = session.State;
        }

        /// <summary>Reads the rest of a frame whose first byte (0xAA, or 0xFF of an M5e frame) was read.</summary>
        internal void Frame(int first)
        {
            int n = s.Next(Session.InterByteMs);
            int cmd = n < 0 ? -1 : s.Next(Session.InterByteMs);
            if (cmd < 0)
                return;
            if (first == 0xFF)
            {
                IgnoreM5e(n, cmd);
                return;
            }
            byte[] a = s.TakeArgs(n, cmd);
            if (a == null)
                return;

            int fail;
            lock (st)
                fail = st.TakeFail((byte)cmd);
            byte status = 0;
            byte[] payload = new byte[0];
            if (fail >= 0)
                status = (byte)fail;
            else
            {
                try
                {
                    if (cmd == 0x22 || cmd == 0x2D)
                        Thread.Sleep(U16(a, 0));
                    lock (st)
                        payload = Handle((byte)cmd, a);
                }
                catch (R902Error e)
                {
                    status = e.Status;
                    // A tag operation keeps looking for its tag until its timeout.
                    if (status == NoTag && (cmd == 0x21 || (cmd >= 0x23 && cmd <= 0x28)))
                        Thread.Sleep(U16(a, 0));
                }
                catch (IndexOutOfRangeException)
                {
                    status = OptionError;
                }
                catch (ArgumentException)
                {
                    status = OptionError;
                }
            }
            s.Reply(Build((byte)cmd, status, payload));
        }

        /// <summary>An M5e frame goes unanswered; 32 or more 0xFF bytes reset the module.</summary>
        void IgnoreM5e(int n, int op)
        {
            if (n != 0xFF || op != 0xFF)
            {
                s.Take(n + 2);
                return;
            }
            if (s.ResetRun())
                lock (st)
                    st.R902Reset();
        }

        static byte[] Build(byte cmd, byte status, byte[] payload)
        {
            byte[] f = new byte[payload.Length + 6];
            f[0] = 0xAA;
            f[1] = (byte)payload.Length;
            f[2] = cmd;
            f[3] = status;
            Array.Copy(payload, 0, f, 4, payload.Length);
            ushort crc = M5eModule.Crc(f, 1, payload.Length + 3);
            f[payload.Length + 4] = (byte)(crc >> 8);
            f[payload.Length + 5] = (byte)crc;
            return f;
        }

        static void Check(bool ok, byte status)
        {
            if (!ok)
                throw new R902Error(status);
        }


        byte[] Handle(byte cmd, byte[] a)
        {
            List<byte> r = new List<byte>();
            switch (cmd)
            {
                case 0x45:      // carry to program: leave the bootloader if the image checked out
                    Check(a.Length == 0, OptionError);
                    Check(!st.R902Boot || st.R902ImageOk, OpFailed);
                    st.R902Boot = false;
                    r.Add(0);
                    break;
                case 0x44:      // version
                    r.AddRange(st.Firmware);
                    break;
                case 0x0F:      // power, dBm
                    Check(a.Length == 1 && a[0] >= 5 && a[0] <= 23, OptionError);
                    st.R902Power = a[0];
                    break;
                case 0x41:
                    r.Add((byte)st.R902Power);
                    break;
                case 0x10:      // region
                    Check(a.Length == 1 && a[0] >= 1 && a[0] <= 4, OptionError);
                    st.R902Region = a[0];
                    st.R902Hop = 0;
                    break;
                case 0x11:      // custom frequency table: n, n × kHz(4)
                    Check(a.Length > 1 && a.Length == 1 + 4 * a[0], OptionError);
                    List<uint> t = new List<uint>();
                    for (int i = 1; i < a.Length; i += 4)
                    {
                        uint f = U32(a, i);
                        Check(f >= 840000 && f <= 960000 && f % 50 == 0, OptionError);
                        t.Add(f);
                    }
                    st.R902Table = t;
                    st.R902Region = 5;
                    st.R902Hop = 0;
                    break;
                case 0x42:      // region [n, kHz/50 (2) × n]
                    r.Add(st.R902Region);
                    if (st.R902Region == 5)
                    {
                        r.Add((byte)st.R902Table.Count);
                        foreach (uint f in st.R902Table)
                            Put16(r, (int)(f / 50));
                    }
                    break;
                case 0x13:
                    Check(a.Length == 1 && a[0] <= 3, OptionError);
                    st.R902Session = a[0];
                    break;
                case 0x43:
                    r.Add((byte)st.R902Session);
                    break;
                case 0x14:      // enabled antenna ports
                    Check(a.Length == 2, OptionError);
                    int ants = U16(a, 0);
                    Check(ants != 0 && ants >> st.Antennas.Length == 0, OptionError);
                    st.R902Ants = ants;
                    break;
                case 0x16:      // connected antenna ports
                    int conn = 0;
                    for (int i = 0; i < st.Antennas.Length; i++)
                        if (st.Antennas[i].Connected)
                            conn |= 1 << i;
                    r.Add((byte)conn);
                    break;
                case 0x50:      // output pins: set mask(2), levels(2)
                    Check(a.Length == 4, OptionError);
                    int mask = U16(a, 0), levels = U16(a, 2);
                    Check(mask != 0 && mask >> st.Gpo.Length == 0, OptionError);
                    for (int i = 0; i < st.Gpo.Length; i++)
                        if ((mask >> i & 1) != 0)
                            st.Gpo[i] = (levels >> i & 1) != 0;
                    break;
                case 0x51:      // input pins
                    int gpi = 0;
                    for (int i = 0; i < st.Gpi.Length; i++)
                        if (st.Gpi[i])
                            gpi |= 1 << i;
                    Put16(r, gpi);
                    break;
                case 0x22: return Inventory(a, false);
                case 0x2D: return Inventory(a, true);
                case 0x29:
                case 0x2E: return Fetch(a, cmd == 0x2E);
                case 0x21: return SingleInventory(a);
                case 0x28: return ReadMem(a);
                case 0x23: return WriteEpc(a);
                case 0x24: return WriteMem(a);
                case 0x25: return Lock(a);
                case 0x26: return Kill(a);
                case 0x55: WriteSecret(a); break;
                case 0x56: return ReadSecret(a);
                case 0x04:      // ready to write flash: enter the bootloader
                    Check(a.Length == 0, OptionError);
                    if (st.R902Flash == null)
                    {
                        st.R902Flash = new byte[FlashSize];
                        for (int i = 0; i < FlashSize; i++)
                            st.R902Flash[i] = 0xFF;
                    }
                    st.R902Boot = true;
                    st.R902ImageOk = false;
                    break;
                case 0x01: WriteFlash(a); break;
                case 0x03: CheckFlash(a); break;
                default:
                    throw new R902Error(OptionError);
            }
            return r.ToArray();
        }

        /// <summary>Enabled and connected antenna ports; antenna problem when there are none.</summary>
        List<int> Ports()
        {
            List<int> p = new List<int>();
            for (int i = 0; i < st.Antennas.Length; i++)
                if ((st.R902Ants >> i & 1) != 0 && st.Antennas[i].Connected)
                    p.Add(i + 1);
            Check(p.Count > 0, AntennaProblem);
            return p;
        }

        uint NextFrequency()
        {
            int hop = st.R902Hop++;
            if (st.R902Region == 5)
                return st.R902Table[hop % st.R902Table.Count];
            int[] b = Bands[st.R902Region];
            return (uint)(b[0] + hop % b[2] * b[1]);
        }

        /// <summary>Select filter: option (low 3 bits) 1 tag id, 2 TID, 3 USER, 4 EPC; then bit address(4), bit count, data.</summary>
        static Filter ParseFilter(byte opt, byte[] a, ref int p)
        {
            int kind = opt & 0x07;
            if (kind == 0)
                return null;
            Check(kind <= 4, OptionError);
            int end = p + 5 + Math.Max(1, (a[p + 4] + 7) / 8);
            Filter f = Filter.Parse((byte)(kind == 1 ? 4 : kind), a, ref p);
            p = end;
            return f;
        }

        /// <summary>
        /// 0x22 / 0x2D: timeout(2) option 00 00 [filter] [embedded reads: count, then per read
        /// option, length, 28 pwd(4) bank addr(4) words]. Fills the tag buffer with the tags the
        /// enabled ports see and returns option, antenna flags(2), tag count.
        /// </summary>
        byte[] Inventory(byte[] a, bool withData)
        {
            int tm = U16(a, 0);
            byte opt = a[2];
            int p = 5;
            Filter f = ParseFilter(opt, a, ref p);
            List<uint[]> emb = new List<uint[]>();
            if (withData)
            {
                int cnt = a[p++];
                for (int i = 0; i < cnt; i++)
                {
                    int len = a[p + 1];
                    p += 2;
                    Check(len == 11 && a[p] == 0x28, OptionError);
                    emb.Add(new uint[] { U32(a, p + 1), a[p + 5], U32(a, p + 6), a[p + 10] });
                    p += len;
                }
            }
            Check(p == a.Length, OptionError);

            List<int> ports = Ports();
            st.R902Buffer.Clear();
            st.R902Read = 0;
            int reads = Math.Max(1, Math.Min(0xFFFF, tm / 50 / ports.Count)), flags = 0;
            foreach (int ant in ports)
                foreach (Tag t in Visible(ant, f))
                {
                    List<byte> data = new List<byte>();
                    foreach (uint[] e in emb)
                    {
                        byte[] w = Readable(t, (int)e[1], e[2], (int)e[3], Secured(t, e[0], false));
                        if (w != null)
                            data.AddRange(w);
                    }
                    st.R902Buffer.Add(new TagRecord { Tag = t, Antenna = ant, ReadCount = reads,
                        Rssi = t.Rssi + st.R902Power - 30, Frequency = (int)NextFrequency(), Data = data.ToArray() });
                    flags |= 1 << (ant - 1);
                }
            Check(st.R902Buffer.Count > 0, NoTag);
            return new byte[] { opt, (byte)(flags >> 8), (byte)flags, (byte)Math.Min(255, st.R902Buffer.Count) };
        }

        /// <summary>The tags on a port, or on the antenna the A7 board's switch selects (as R902Reader.SwitchAnt sets it).</summary>
        IEnumerable<Tag> Visible(int ant, Filter f)
        {
            if (st.R902Switch == 2)
                ant = st.Gpo[1] ? 2 : 1;
            else if (st.R902Switch == 4)
                ant = (st.Gpo[0] ? 1 : 3) + (st.Gpo[1] ? 0 : 1);
            foreach (Tag t in st.Tags)
                if (!t.Killed && Array.IndexOf(t.Antennas, ant) >= 0 && (f == null || f.Matches(t)))
                    yield return t;
        }

        /// <summary>The metadata fields meta asks for: read count(2), RSSI, antenna, frequency(4).</summary>
        static void Meta(List<byte> x, int meta, TagRecord rec)
        {
            if ((meta & 0x01) != 0) Put16(x, rec.ReadCount);
            if ((meta & 0x02) != 0) x.Add((byte)(sbyte)rec.Rssi);
            if ((meta & 0x04) != 0) x.Add((byte)rec.Antenna);
            if ((meta & 0x08) != 0) Put32(x, rec.Frequency);
        }

        /// <summary>PC, EPC and CRC as the tag backscatters them, after their length(2).</summary>
        static void TagId(List<byte> x, Tag t)
        {
            Put16(x, t.Epc.Length + 4);
            Put16(x, t.Pc);
            x.AddRange(t.Epc);
            Put16(x, t.Crc);
        }

        /// <summary>0x29 / 0x2E meta(2) 00: meta(2), last-batch flag, count, then the next records of the buffer.</summary>
        byte[] Fetch(byte[] a, bool withData)
        {
            Check(a.Length == 3, OptionError);
            int meta = U16(a, 0);
            Check(st.R902Read < st.R902Buffer.Count, NoTag);
            List<byte> r = new List<byte> { a[0], a[1], 0, 0 };
            int n = 0;
            while (st.R902Read < st.R902Buffer.Count && n < 255)
            {
                TagRecord rec = st.R902Buffer[st.R902Read];
                List<byte> x = new List<byte>();
                Meta(x, meta, rec);
                TagId(x, rec.Tag);
                if (withData)
                {
                    x.Add((byte)rec.Data.Length);
                    x.AddRange(rec.Data);
                }
                if (r.Count + x.Count > 255)
                    break;
                r.AddRange(x);
                st.R902Read++;
                n++;
            }
            r[2] = (byte)(st.R902Read == st.R902Buffer.Count ? 1 : 0);
            r[3] = (byte)n;
            return r.ToArray();
        }

        /// <summary>0x21 timeout(2) option|10 00 00 meta(2) [filter]: the strongest tag the enabled ports see.</summary>
        byte[] SingleInventory(byte[] a)
        {
            byte opt = a[2];
            int meta = U16(a, 5), p = 7;
            Filter f = ParseFilter(opt, a, ref p);
            Check(p == a.Length, OptionError);
            TagRecord best = null;
            foreach (int ant in Ports())
                foreach (Tag t in Visible(ant, f))
                    if (best == null || t.Rssi > best.Tag.Rssi)
                        best = new TagRecord { Tag = t, Antenna = ant, ReadCount = 1 };
            Check(best != null, NoTag);
            best.Rssi = best.Tag.Rssi + st.R902Power - 30;
            best.Frequency = (int)NextFrequency();
            List<byte> r = new List<byte> { opt };
            Put16(r, 1 << (best.Antenna - 1));
            Put16(r, meta);
            Meta(r, meta, best);
            Put16(r, best.Tag.Pc);
            r.AddRange(best.Tag.Epc);
            Put16(r, best.Tag.Crc);
            return r.ToArray();
        }

        /// <summary>0x55 flag(2) data: flag 00FF a whole area, 0000 first part, 0F0F middle part, FFFF last part.</summary>
        void WriteSecret(byte[] a)
        {
            int flag = U16(a, 0);
            List<byte> part = new List<byte>(a);
            part.RemoveRange(0, 2);
            if (flag == 0x00FF || flag == 0x0000)
                secretIn = part;
            else
            {
                Check((flag == 0x0F0F || flag == 0xFFFF) && secretIn != null, OptionError);
                secretIn.AddRange(part);
            }
            if (secretIn.Count > SecretMax)
            {
                secretIn = null;
                throw new R902Error(OptionError);
            }
            if (flag == 0x00FF || flag == 0xFFFF)
            {
                st.R902Secret = secretIn.ToArray();
                secretIn = null;
            }
        }

        /// <summary>0x56: the next part of the area, flagged as for writing, 248 bytes at most.</summary>
        byte[] ReadSecret(byte[] a)
        {
            Check(a.Length == 0, OptionError);
            byte[] d = st.R902Secret;
            if (secretOut >= d.Length)
                secretOut = 0;
            int flag, len = Math.Min(248, d.Length - secretOut);
            if (d.Length <= 248)
                flag = 0x00FF;
            else if (secretOut == 0)
                flag = 0x0000;
            else
                flag = d.Length - secretOut > 248 ? 0x0F0F : 0xFFFF;
            List<byte> r = new List<byte>();
            Put16(r, flag);
            r.AddRange(new ArraySegment<byte>(d, secretOut, len));
            secretOut = flag == 0x00FF || flag == 0xFFFF ? 0 : secretOut + len;
            return r.ToArray();
        }

        int AppBase { get { return st.Module == "R902_MT200" ? 0x103800 : 0x10A000; } }

        /// <summary>0x01 flag addr(4) words data[4 × words], in the bootloader, above the boot area.</summary>
        void WriteFlash(byte[] a)
        {
            Check(a.Length >= 6 && a.Length == 6 + 4 * a[5], OptionError);
            Check(st.R902Boot, FlashError);
            long addr = U32(a, 1);
            Check(addr >= AppBase, CommandError);
            Check(addr + a.Length - 6 <= State.R902FlashBase + FlashSize, AddressError);
            Array.Copy(a, 6, st.R902Flash, addr - State.R902FlashBase, a.Length - 6);
        }

        /// <summary>0x03 addr(4) words(4) sums(4): byte sums of the image at positions 0..3 mod 4.</summary>
        void CheckFlash(byte[] a)
        {
            Check(a.Length == 12 && st.R902Boot, OptionError);
            long addr = U32(a, 0), len = 4L * U32(a, 4);
            Check(addr >= AppBase && addr + len <= State.R902FlashBase + FlashSize, OptionError);
            int[] sum = new int[4];
            for (long i = 0; i < len; i++)
                sum[i % 4] += st.R902Flash[addr - State.R902FlashBase + i];
            bool ok = true;
            for (int i = 0; i < 4; i++)
                ok &= (byte)sum[i] == a[8 + i];
            st.R902ImageOk = ok;
            Check(ok, OpFailed);
        }
    }
}
