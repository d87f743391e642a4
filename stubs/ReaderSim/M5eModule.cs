// Part of the device stand-in ReaderSim: it stands in for the RFID reader module (M5e command set)
// behind the main board. It parses host frames  FF len opcode args CRC  and answers
// FF len opcode status payload CRC, computing every answer from the shared State and the request.
// Bad-CRC frames are dropped silently; unknown opcodes get status 0x0101 at once.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace ReaderSim
{
    internal partial class M5eModule
    {
        class ModuleError : Exception
        {
            internal readonly ushort Status;
            internal ModuleError(ushort status) { Status = status; }
        }

        const ushort WrongLength = 0x0100, InvalidOpcode = 0x0101, PowerTooHigh = 0x0103,
            InvalidFreq = 0x0104, InvalidParam = 0x0105, PowerTooLow = 0x0106, NoTags = 0x0400,
            InvalidProtocol = 0x0402, MemoryOverrun = 0x0423, AntennaNotConnected = 0x0503,
            NotEnoughTags = 0x0600;

        readonly Session s;
        State st;

        internal M5eModule(Session session)
        {
            s = session;
            st = session.State;
        }

        /// <summary>The 16-bit frame CRC: seed 0xFFFF, polynomial 0x1021, data bits shifted in MSB first.</summary>
        internal static ushort Crc(byte[] d, int off, int len)
        {
            ushort reg = 0xFFFF;
            for (int k = off; k < off + len; k++)
                for (int i = 0; i < 8; i++)
                {
                    bool carry = (reg & 0x8000) != 0;
                    reg = (ushort)((reg << 1) | ((d[k] >> (7 - i)) & 1));
                    if (carry)
                        reg ^= 0x1021;
                }
            return reg;
        }

        /// <summary>Reads the rest of a frame whose 0xFF header was read, and answers it.</summary>
        internal void Frame()
        {
            int n = s.Next(Session.InterByteMs);
            int op = n < 0 ? -1 : s.Next(Session.InterByteMs);
            if (op < 0)
                return;
            if (n == 0xFF && op == 0xFF)
            {
                if (s.ResetRun())
                    lock (st)
                        st.ResetModule();
                return;
            }
            byte[] a = s.TakeArgs(n, op);
            if (a == null)
                return;
            lock (st)
                if (op == 0x03 && st.MuteCount > 0)
                {
                    st.MuteCount--;
                    return;
                }

            byte[] payload;
            ushort status = Answer((byte)op, a, out payload);
            s.Reply(Build((byte)op, status, payload));
            AfterReply();
        }

        /// <summary>Runs a checked request: an injected failure, or the handler; returns the status.</summary>
        internal ushort Answer(byte op, byte[] a, out byte[] payload)
        {
            int fail;
            lock (st)
                fail = st.TakeFail(op);
            ushort status = 0;
            payload = new byte[0];
            if (fail >= 0)
                status = (ushort)fail;
            else
            {
                try
                {
                    if (op == 0x22 && a.Length >= 5)
                        Thread.Sleep(a[3] << 8 | a[4]);
                    lock (st)
                        payload = Handle(op, a);
                }
                catch (ModuleError e)
                {
                    status = e.Status;
                }
                catch (IndexOutOfRangeException)
                {
                    status = WrongLength;
                }
                catch (ArgumentException)
                {
                    status = WrongLength;
                }
            }
            return status;
        }

        static byte[] Build(byte op, ushort status, byte[] payload)
        {
            byte[] f = new byte[payload.Length + 7];
            f[0] = 0xFF;
            f[1] = (byte)payload.Length;
            f[2] = op;
            f[3] = (byte)(status >> 8);
            f[4] = (byte)status;
            Array.Copy(payload, 0, f, 5, payload.Length);
            ushort crc = Crc(f, 1, payload.Length + 4);
            f[payload.Length + 5] = (byte)(crc >> 8);
            f[payload.Length + 6] = (byte)crc;
            return f;
        }

        static void Check(bool ok, ushort status)
        {
            if (!ok)
                throw new ModuleError(status);
        }

        internal static int U16(byte[] a, int p) { return a[p] << 8 | a[p + 1]; }
        internal static uint U32(byte[] a, int p) { return (uint)(a[p] << 24 | a[p + 1] << 16 | a[p + 2] << 8 | a[p + 3]); }
        internal static void Put16(List<byte> l, int v) { l.Add((byte)(v >> 8)); l.Add((byte)v); }
        internal static void Put32(List<byte> l, long v) { l.Add((byte)(v >> 24)); l.Add((byte)(v >> 16)); l.Add((byte)(v >> 8)); l.Add((byte)v); }

        byte[] Handle(byte op, byte[] a)
        {
            List<byte> r = new List<byte>();
            if (FlashOp(op, a))         // M5eFlash.cs
                return r.ToArray();
            if (M6eCommand(op, a, r))   // M6eModule.cs
                return r.ToArray();
            switch (op)
            {
                case 0x03:      // version
                    r.AddRange(st.Bootloader);
                    r.AddRange(new byte[] { st.Model, 0, 0, 1 });
                    r.AddRange(st.FirmwareDate);
                    r.AddRange(st.Firmware);
                    Put32(r, 0x10);     // protocol mask: Gen2 (id 5)
                    break;
                case 0x93:      // set protocol
                    Check(a.Length == 2, WrongLength);
                    // This stub accepts only Gen2 (protocol 5) and answers any other protocol with
                    // 0x0402, and its version reply at 572 advertises only that protocol. A real
                    // M5e-family module also accepts the other air protocols it supports, such as
                    // ISO 18000-6B.
                    Check(U16(a, 0) == 5, InvalidProtocol);
                    st.Protocol = 5;
                    break;
                case 0x10:      // hardware details: TLVs after two echoed bytes
                    r.Add(a[0]); r.Add(a[1]);
                    Tlv(r, 0x10, st.Module);
                    Tlv(r, 0x20, "A1");
                    Tlv(r, 0x40, "SIM" + st.Model.ToString("X2") + "0001");
                    break;
                case 0x91: SetAntenna(a); break;
                case 0x61: AntennaInfo(a, r); break;
                case 0x62:
                case 0x64:      // read / write power
                    Check(a.Length == 1 && a[0] <= 1, InvalidParam);
                    r.Add(a[0]);
                    Put16(r, op == 0x62 ? st.ReadPower : st.WritePower);
                    if (a[0] == 1)
                    {
                        Put16(r, st.PowerMax);
                        Put16(r, st.PowerMin);
                    }
                    break;
                case 0x92:
                case 0x94:
                    Check(a.Length == 2, WrongLength);
                    int pw = U16(a, 0);
                    CheckPower(pw);
                    if (op == 0x92) st.ReadPower = pw; else st.WritePower = pw;
                    break;
                case 0x65:      // hop table / hop-antenna time
                    if (a.Length == 0)
                        foreach (uint f in st.HopTable)
                            Put32(r, f);
                    else
                    {
                        Check(a.Length == 1 && a[0] == 2, InvalidParam);
                        r.Add(2);
                        Put32(r, st.HopAntTime);
                    }
                    break;
                case 0x95:
                    if (a.Length == 5 && a[0] == 2)
                        st.HopAntTime = (int)U32(a, 1);
                    else
                    {
                        Check(a.Length > 0 && a.Length % 4 == 0, InvalidParam);
                        List<uint> t = new List<uint>();
                        for (int i = 0; i < a.Length; i += 4)
                        {
                            Check(st.InBand(U32(a, i)), InvalidFreq);
                            t.Add(U32(a, i));
                        }
                        st.HopTable = t;
                        st.HopIndex = 0;
                    }
                    break;
                case 0x67:      // region and hop mode
                    r.Add(st.Region);
                    r.Add((byte)st.HopMode);
                    break;
                case 0x97:
                    Check(a.Length == 1 || a.Length == 2, WrongLength);
                    Check(State.Regions.ContainsKey(a[0]), InvalidParam);
                    Check(a.Length == 1 || a[1] <= 3, InvalidParam);
                    st.SetRegion(a[0], a.Length == 2 ? a[1] : 0);
                    break;
                case 0x71:      // available regions
                    r.AddRange(State.Regions.Keys);
                    break;
                case 0x68:
                    r.Add(st.PowerMode);
                    break;
                case 0x98:
                    Check(a.Length == 1, WrongLength);
                    Check(a[0] <= (st.IsM6e ? 4 : 3), InvalidParam);    // the M6e also sleeps (4)
                    st.PowerMode = a[0];
                    break;
                case 0x72:      // temperature
                    r.Add((byte)st.ModuleTemperature);
                    break;
                case 0x6A:      // reader configuration
                    Check(a.Length == 2 && a[0] == 1, WrongLength);
                    Check(st.Config.ContainsKey(a[1]), InvalidParam);
                    r.Add(1); r.Add(a[1]); r.Add(st.Config[a[1]]);
                    break;
                case 0x9A:
                    Check(a.Length == 3 && a[0] == 1, WrongLength);
                    Check(st.Config.ContainsKey(a[1]) && a[2] <= (a[1] == 0x03 ? 2 : 1), InvalidParam);
                    st.Config[a[1]] = a[2];
                    break;
                case 0x6B: Gen2Get(a, r); break;
                case 0x9B: Gen2Set(a); break;
                case 0x66:      // GPI levels, one byte per pin
                    foreach (bool g in st.Gpi)
                        r.Add((byte)(g ? 1 : 0));
                    break;
                case 0x96:
                    Check(a.Length == 2, WrongLength);
                    Check(a[0] >= 1 && a[0] <= 4 && a[1] <= 1, InvalidParam);
                    st.Gpo[a[0] - 1] = a[1] == 1;
                    break;
                case 0x22: return Inventory(a);
                case 0x29: return FetchTags(a);
                case 0x2A:
                    st.Buffer.Clear();
                    st.BufferRead = 0;
                    break;
                case 0x28: return ReadData(a);
                case 0x23: case 0x24: case 0x25: case 0x26:
                case 0x2D: case 0x2E: return TagOp(op, a);
                case 0x09:      // start the bootloader: the flash commands reach the user area
                    break;
                case 0xAA: return Integrated(a) ?? ExtendedConfig(a) ?? Extended(a);
                default:
                    throw new ModuleError(InvalidOpcode);
            }
            return r.ToArray();
        }

        static void Tlv(List<byte> r, byte type, string value)
        {
            r.Add(type);
            r.Add((byte)value.Length);
            r.AddRange(Encoding.ASCII.GetBytes(value));
        }

        void CheckPower(int pw)
        {
            Check(pw <= st.PowerMax, PowerTooHigh);
            Check(pw >= st.PowerMin, PowerTooLow);
        }

        void CheckAnt(int ant)
        {
            Check(ant >= 1 && ant <= st.Antennas.Length, InvalidParam);
        }

        int ReadPowerOf(int ant)
        {
            int p = st.Antennas[ant - 1].ReadPower;
            return p != 0 ? p : st.ReadPower;
        }

        void SetAntenna(byte[] a)
        {
            if (a[0] == 0)
            {
                Check(a.Length == 3, WrongLength);
                CheckAnt(a[1]);
                CheckAnt(a[2]);
                st.TxAntenna = a[1];
            }
            else if (a[0] == 2)
            {
                Check(a.Length >= 3 && a.Length % 2 == 1, WrongLength);
                List<int> ants = new List<int>();
                for (int i = 1; i < a.Length; i += 2)
                {
                    CheckAnt(a[i]);
                    CheckAnt(a[i + 1]);
                    ants.Add(a[i]);
                }
                st.SearchAnts = ants;
            }
            else if (a[0] == 4)
            {
                Check(a.Length >= 8 && (a.Length - 1) % 7 == 0, WrongLength);
                for (int i = 1; i < a.Length; i += 7)
                {
                    CheckAnt(a[i]);
                    CheckPower(U16(a, i + 1));
                    CheckPower(U16(a, i + 3));
                }
                for (int i = 1; i < a.Length; i += 7)
                {
                    st.Antennas[a[i] - 1].ReadPower = U16(a, i + 1);
                    st.Antennas[a[i] - 1].WritePower = U16(a, i + 3);
                }
            }
            else
                throw new ModuleError(InvalidParam);
        }

        void AntennaInfo(byte[] a, List<byte> r)
        {
            Check(a.Length == 1, WrongLength);
            if (a[0] == 1)
            {
                r.Add((byte)st.TxAntenna);
                r.Add((byte)st.TxAntenna);
                foreach (Antenna an in st.Antennas)
                    r.Add((byte)(an.Connected ? 1 : 0));
                return;
            }
            Check(a[0] == 3 || a[0] == 5, InvalidParam);
            r.Add(a[0]);
            for (int i = 1; i <= st.Antennas.Length; i++)
            {
                r.Add((byte)i);
                if (a[0] == 3)
                {
                    Put16(r, ReadPowerOf(i));
                    int w = st.Antennas[i - 1].WritePower;
                    Put16(r, w != 0 ? w : st.WritePower);
                }
                else
                    r.Add((byte)(st.Antennas[i - 1].Connected ? 1 : 0));
            }
        }

        void Gen2Get(byte[] a, List<byte> r)
        {
            Check(a.Length == 2, WrongLength);
            Check(a[0] == 5, InvalidProtocol);
            r.Add(5);
            r.Add(a[1]);
            switch (a[1])
            {
                case 0x00: r.Add((byte)st.Session); break;
                case 0x01: r.Add((byte)st.TargetSingle); r.Add((byte)st.TargetValue); break;
                case 0x02: r.Add((byte)st.Encoding); break;
                case 0x12: r.Add((byte)st.QMode); r.Add((byte)st.Q); break;
                default: throw new ModuleError(InvalidParam);
            }
        }

        void Gen2Set(byte[] a)
        {
            Check(a.Length >= 3, WrongLength);
            Check(a[0] == 5, InvalidProtocol);
            switch (a[1])
            {
                case 0x00:
                    Check(a.Length == 3, WrongLength);
                    Check(a[2] <= 3, InvalidParam);
                    st.Session = a[2];
                    break;
                case 0x01:
                    Check(a.Length == 4, WrongLength);
                    Check(a[2] <= 1 && a[3] <= 1, InvalidParam);
                    st.TargetSingle = a[2];
                    st.TargetValue = a[3];
                    break;
                case 0x02:
                    Check(a.Length == 3, WrongLength);
                    Check(a[2] <= 3, InvalidParam);
                    st.Encoding = a[2];
                    break;
                case 0x12:
                    Check(a[2] <= 1, InvalidParam);
                    Check(a.Length == 3 + a[2], WrongLength);
                    Check(a[2] == 0 || a[3] <= 15, InvalidParam);
                    st.QMode = a[2];
                    if (a[2] == 1)
                        st.Q = a[3];
                    break;
                default:
                    throw new ModuleError(InvalidParam);
            }
        }

        /// <summary>
        /// 0x22: opt sflags(2) timeout(2) [pwd(4) [mask]] [embedded read]. Adds the tags seen on
        /// the searched antennas that match the filter to the tag buffer and returns
        /// opt sflags count (count = records in the buffer).
        /// </summary>
        byte[] Inventory(byte[] a)
        {
            byte opt = a[0];
            int sflags = U16(a, 1);
            int tm = U16(a, 3);
            int p = 5;
            Filter f = null;
            if ((opt & 0x07) != 0)
            {
                p += 4;
                f = Filter.Parse(opt, a, ref p);
            }
            List<int[]> emb = new List<int[]>();
            if ((sflags & 0x0004) != 0)
            {
                int cnt = a[p];
                p += 6;     // count, length, 0x28, timeout(2), option
                for (int i = 0; i < cnt; i++, p += 6)
                    emb.Add(new int[] { a[p], (int)U32(a, p + 1), a[p + 5] });
            }
            Check(p == a.Length, WrongLength);

            List<int> ants = SearchAntennas(sflags);
            if (st.Config[0x04] == 1)
                foreach (int ant in ants)
                    Check(st.Antennas[ant - 1].Connected, AntennaNotConnected);

            int reads = Math.Max(1, Math.Min(255, tm / 50 / ants.Count));
            bool byAnt = st.Config[0x00] == 0, byData = st.Config[0x08] == 0, highest = st.Config[0x06] == 1;
            for (int ai = 0; ai < ants.Count; ai++)
            {
                int ant = ants[ai];
                if (!st.Antennas[ant - 1].Connected)
                    continue;
                foreach (Tag t in st.Tags)
                {
                    if (t.Killed || Array.IndexOf(t.Antennas, ant) < 0 || (f != null && !f.Matches(t)))
                        continue;
                    List<byte> data = new List<byte>();
                    foreach (int[] e in emb)
                    {
                        byte[] w = t.ReadWords(e[0], (uint)e[1], e[2]);
                        if (w != null)
                            data.AddRange(w);
                    }
                    TagRecord rec = st.Buffer.Find(x => x.Tag == t && (!byAnt || x.Antenna == ant)
                        && (!byData || Convert.ToBase64String(x.Data) == Convert.ToBase64String(data.ToArray())));
                    int rssi = t.Rssi + (ReadPowerOf(ant) - 3000) / 100;
                    if (rec == null)
                    {
                        rec = new TagRecord { Tag = t, Antenna = ant, Rssi = rssi, Data = data.ToArray(),
                            Timestamp = ai * tm / ants.Count };
                        st.Buffer.Add(rec);
                    }
                    else if (!highest || rssi > rec.Rssi)
                        rec.Rssi = rssi;
                    rec.ReadCount = Math.Min(255, rec.ReadCount + reads);
                    rec.Frequency = NextFrequency(ant);
                }
            }
            Check(st.Buffer.Count > 0, NoTags);
            return new byte[] { opt, (byte)(sflags >> 8), (byte)sflags, (byte)Math.Min(255, st.Buffer.Count) };
        }

        /// <summary>
        /// 0x29 meta(2) opt: the next tag-buffer records, each with the metadata fields meta asks
        /// for; 0x29 alone: read position and record count.
        /// </summary>
        byte[] FetchTags(byte[] a)
        {
            List<byte> r = new List<byte>();
            if (a.Length == 0)
            {
                Put16(r, st.BufferRead);
                Put16(r, st.Buffer.Count);
                return r.ToArray();
            }
            Check(a.Length == 3, WrongLength);
            int meta = U16(a, 0);
            Check(st.BufferRead < st.Buffer.Count, NotEnoughTags);
            r.Add(a[0]); r.Add(a[1]); r.Add(a[2]); r.Add(0);
            int n = 0;
            while (st.BufferRead < st.Buffer.Count)
            {
                TagRecord rec = st.Buffer[st.BufferRead];
                List<byte> x = new List<byte>();
                if ((meta & 0x01) != 0) x.Add((byte)rec.ReadCount);
                if ((meta & 0x02) != 0) x.Add((byte)(sbyte)rec.Rssi);
                if ((meta & 0x04) != 0) x.Add((byte)((rec.Antenna & 0x0F) << 4 | (rec.Antenna & 0x0F)));
                if ((meta & 0x08) != 0) { x.Add((byte)(rec.Frequency >> 16)); x.Add((byte)(rec.Frequency >> 8)); x.Add((byte)rec.Frequency); }
                if ((meta & 0x10) != 0) Put32(x, rec.Timestamp);
                if ((meta & 0x20) != 0) Put16(x, (rec.Tag.Crc + rec.Antenna * 37) & 0xFF);
                if ((meta & 0x40) != 0) x.Add(5);
                if ((meta & 0x80) != 0) { Put16(x, rec.Data.Length * 8); x.AddRange(rec.Data); }
                Put16(x, (rec.Tag.Epc.Length + 4) * 8);
                Put16(x, rec.Tag.Pc);
                x.AddRange(rec.Tag.Epc);
                Put16(x, rec.Tag.Crc);
                if (r.Count + x.Count > 255)
                    break;
                r.AddRange(x);
                st.BufferRead++;
                n++;
            }
            r[3] = (byte)n;
            return r.ToArray();
        }

        /// <summary>0x28 timeout(2) opt bank addr(4) words [pwd(4) [mask]]: opt echo + the words.</summary>
        byte[] ReadData(byte[] a)
        {
            byte opt = a[2];
            int bank = a[3];
            uint addr = U32(a, 4);
            int words = a[8];
            int p = 9;
            Filter f = null;
            if ((opt & 0x07) != 0)
            {
                p += 4;
                f = Filter.Parse(opt, a, ref p);
            }
            Check(p == a.Length, WrongLength);
            Tag t = st.Tags.Find(x => !x.Killed && Array.IndexOf(x.Antennas, st.TxAntenna) >= 0
                && st.Antennas[st.TxAntenna - 1].Connected && (f == null || f.Matches(x)));
            Check(t != null, NoTags);
            Check(t.Bank(bank) != null, InvalidParam);
            if (words == 0)
                words = Math.Max(0, t.Bank(bank).Length / 2 - (int)addr);
            byte[] d = t.ReadWords(bank, addr, words);
            Check(d != null, MemoryOverrun);
            CheckRead(t, bank, addr, words, (opt & 0x07) != 0 ? U32(a, 9) : 0);
            List<byte> r = new List<byte>();
            r.Add(opt);
            r.AddRange(d);
            return r.ToArray();
        }

        /// <summary>
        /// 0xAA "Lanmebex"/"Moduletech" AA sub …: Lanmebex 0x48/0x58/0x4C go to AsyncCommand
        /// (M5eAsync.cs); the stop of module-driven reading (0x49, 0x59) ends the stream and is
        /// answered with the stop reply, at once while nothing streams.
        /// </summary>
        byte[] Extended(byte[] a)
        {
            string s = Encoding.ASCII.GetString(a);
            int p = s.StartsWith("Lanmebex") ? 8 : s.StartsWith("Moduletech") ? 10 : -1;
            Check(p > 0 && a.Length > p + 1 && a[p] == 0xAA, InvalidParam);
            byte sub = a[p + 1];
            if (p == 10 && (sub == 0x50 || sub == 0x51))
                return SensorCmd(a);
            if (p == 8 && (sub == 0x48 || sub == 0x58 || sub == 0x4C))
                return AsyncCommand(sub, a);
            Check(sub == 0x49 || sub == 0x59, InvalidOpcode);
            StopStream();
            List<byte> r = new List<byte>(Encoding.ASCII.GetBytes("Moduletech"));
            r.Add(0xAA);
            r.Add(sub);
            return r.ToArray();
        }
    }
}
