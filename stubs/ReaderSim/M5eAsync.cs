// Part of the device stand-in ReaderSim: it stands in for the reader module's module-driven
// ("fast", asynchronous) inventory and for the A7 main board's GPIO commands while it runs.
// 0xAA "Lanmebex" AA 48 (or AA 58 with an Ex10 fast-mode type first) acks, then streams frames
// FF len AA 00 00 payload CRC from the field until a stop (AA 49 / 59): tag records laid out by
// the requested metadata flags (FastID adds the TID after the EPC), module-status records
// CC 33 ..., and "XTSJ" heartbeats. AA 4C loads the module's select filters. The board answers
// the raw "GIO" / "SIO" commands with frames of the same kind while the module streams.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace ReaderSim
{
    public partial class State
    {
        /// <summary>Select filters loaded with AA 4C; a start with option 7 reads only tags matching one of them.</summary>
        internal List<Filter> MultiFilters = new List<Filter>();
    }

    internal partial class Session
    {
        /// <summary>Writes an unsolicited frame; false once the connection is gone.</summary>
        internal bool Push(byte[] frame)
        {
            try
            {
                lock (stream)
                    stream.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    internal partial class Board
    {
        /// <summary>"GIO" → frame "GIO" + GPI bits; "SIO" 01 pin level → sets the pin, frame "SIO" 01 pin level.</summary>
        void StreamIo(int first)
        {
            byte[] rest = s.Take(2);
            if (rest == null || rest[0] != 'I' || rest[1] != 'O')
                return;
            List<byte> r = new List<byte>(Encoding.ASCII.GetBytes(first == 'G' ? "GIO" : "SIO"));
            if (first == 'G')
                r.Add(GpiBits());
            else
            {
                byte[] a = SetPin();
                if (a == null)
                    return;
                r.AddRange(a);
            }
            s.Reply(M5eModule.StreamFrame(r.ToArray()));
        }
    }

    internal partial class M5eModule
    {
        /// <summary>What a start asked for; read by the streaming thread.</summary>
        class StreamRequest
        {
            internal int Meta;
            internal bool FastId, TagFocus, MultiFilter;
            internal Filter Filter;
            internal List<int[]> Embedded = new List<int[]>();
            internal int ModuleStatus = -1;
            internal List<int> Ants = new List<int>();
        }

        const int DwellMs = 20, HeartbeatMs = 1000;

        readonly object streamLock = new object();
        StreamRequest pending;
        int generation;

        internal static byte[] StreamFrame(byte[] payload)
        {
            return Build(0xAA, 0, payload);
        }

        /// <summary>
        /// "Lanmebex" AA sub args SUM BB, SUM = low byte of the sum of args: 0x48 / 0x58 start
        /// streaming once the ack is out, 0x4C loads select filters.
        /// </summary>
        byte[] AsyncCommand(byte sub, byte[] a)
        {
            int p = 10, end = a.Length - 2;
            Check(end >= p && a[end + 1] == 0xBB, InvalidParam);
            int sum = 0;
            for (int i = p; i < end; i++)
                sum += a[i];
            Check((byte)sum == a[end], InvalidParam);
            if (sub == 0x4C)
                LoadFilters(a, p, end);
            else
            {
                if (sub == 0x58)
                    p += 20;    // Ex10 type and 19 reserved bytes
                pending = ParseStart(a, p, end);
            }
            return new byte[0];
        }

        /// <summary>selflags(2) count (len bank addr(4) bits data)×count; selflags 0xFFFF or 0x0000 start a new set.</summary>
        void LoadFilters(byte[] a, int p, int end)
        {
            int sel = U16(a, p);
            int count = a[p + 2];
            p += 3;
            List<Filter> fs = new List<Filter>();
            for (int i = 0; i < count; i++)
            {
                int next = p + a[p];
                int bank = a[p + 1];
                Check(bank >= 1 && bank <= 3, InvalidParam);
                int q = p + 2;
                fs.Add(Filter.Parse((byte)(bank == 1 ? 4 : bank), a, ref q));
                Check(q <= next, WrongLength);
                p = next;
            }
            Check(p == end, WrongLength);
            if (sel == 0xFFFF || sel == 0x0000)
                st.MultiFilters.Clear();
            st.MultiFilters.AddRange(fs);
        }

        /// <summary>
        /// meta(2) opt sflags(2) [CC 33 cmd b b status(2)] [pwd(4) [mask]] [embedded read]. Option
        /// 0x10 announces the status block, 0x80 asks for FastID; search flag 0x10 is TagFocus.
        /// </summary>
        StreamRequest ParseStart(byte[] a, int p, int end)
        {
            StreamRequest q = new StreamRequest();
            q.Meta = U16(a, p);
            byte opt = a[p + 2];
            int sflags = U16(a, p + 3);
            p += 5;
            q.FastId = (opt & 0x80) != 0;
            q.TagFocus = (sflags & 0x10) != 0;
            if ((opt & 0x10) != 0)
            {
                Check(a[p] == 0xCC && a[p + 1] == 0x33, InvalidParam);
                Check(a[p + 2] == 1, InvalidParam);
                q.ModuleStatus = a[p + 6] & 0x07;
                p += 7;
            }
            if ((opt & 0x07) != 0)
            {
                p += 4;
                q.Filter = Filter.Parse((byte)(opt & 0x2F), a, ref p);
                q.MultiFilter = (opt & 0x07) == 7;
            }
            if ((sflags & 0x0004) != 0)
            {
                int cnt = a[p];
                p += 6;     // count, length, 0x28, timeout(2), option
                for (int i = 0; i < cnt; i++, p += 6)
                    q.Embedded.Add(new int[] { a[p], (int)U32(a, p + 1), a[p + 5] });
            }
            Check(p == end, WrongLength);
            q.Ants.AddRange(SearchAntennas(sflags));
            if (st.Config[0x04] == 1)
                foreach (int ant in q.Ants)
                    Check(st.Antennas[ant - 1].Connected, AntennaNotConnected);
            return q;
        }

        /// <summary>Ends streaming; after it returns no stream frame is written any more.</summary>
        void StopStream()
        {
            lock (streamLock)
                generation++;
            pending = null;
        }

        /// <summary>Called once the reply to a frame is out: starts the stream a start asked for.</summary>
        void AfterReply()
        {
            StreamRequest q;
            lock (st)
            {
                q = pending;
                pending = null;
            }
            if (q == null)
                return;
            int gen;
            lock (streamLock)
                gen = ++generation;
            Thread t = new Thread(() => Stream(q, gen));
            t.IsBackground = true;
            t.Start();
        }

        bool Emit(int gen, List<byte[]> frames)
        {
            lock (streamLock)
            {
                if (gen != generation)
                    return false;
                foreach (byte[] f in frames)
                    if (!s.Push(st.Arm9 ? SlBuild(f[2], 0, f[5..^2]) : f))
                    {
                        generation++;
                        return false;
                    }
                return true;
            }
        }

        /// <summary>The streaming thread: one dwell per antenna in turn, a heartbeat every second.</summary>
        void Stream(StreamRequest q, int gen)
        {
            Stopwatch clock = Stopwatch.StartNew();
            long beat = 0;
            HashSet<string> focused = new HashSet<string>();
            for (int i = 0; ; i = (i + 1) % q.Ants.Count)
            {
                List<byte[]> frames = new List<byte[]>();
                lock (st)
                    Dwell(q, q.Ants[i], (int)clock.ElapsedMilliseconds, focused, frames);
                if (clock.ElapsedMilliseconds - beat >= HeartbeatMs)
                {
                    beat = clock.ElapsedMilliseconds;
                    frames.Add(StreamFrame(Encoding.ASCII.GetBytes("XTSJ")));
                }
                if (!Emit(gen, frames))
                    return;
                Thread.Sleep(DwellMs);
            }
        }

        /// <summary>One dwell on an antenna: the status record if asked for, then one record per tag it sees.</summary>
        void Dwell(StreamRequest q, int ant, int ms, HashSet<string> focused, List<byte[]> frames)
        {
            Antenna port = st.Antennas[ant - 1];
            int ch = st.HopIndex++ % st.HopTable.Count;
            uint freq = st.HopTable[ch];
            if (q.ModuleStatus >= 0)
            {
                List<byte> m = new List<byte> { 0xCC, 0x33 };
                Put32(m, q.ModuleStatus);
                m.Add((byte)ant);
                m.Add((byte)(freq >> 16)); m.Add((byte)(freq >> 8)); m.Add((byte)freq);
                if ((q.ModuleStatus & 1) != 0) m.Add((byte)(port.Connected ? 1 : 0));
                if ((q.ModuleStatus & 2) != 0) m.Add((byte)ReturnLoss(ant, freq));
                if ((q.ModuleStatus & 4) != 0) m.Add((byte)st.ModuleTemperature);
                frames.Add(StreamFrame(m.ToArray()));
            }
            if (!port.Connected)
                return;
            foreach (Tag t in st.Tags)
            {
                if (t.Killed || Array.IndexOf(t.Antennas, ant) < 0 || (q.Filter != null && !q.Filter.Matches(t))
                    || (q.MultiFilter && !st.MultiFilters.Exists(f => f.Matches(t))))
                    continue;
                // TagFocus: a tag read once stays quiet on that antenna for the rest of the run.
                if (q.TagFocus && !focused.Add(BitConverter.ToString(t.Epc) + "@" + ant))
                    continue;
                List<byte> x = new List<byte>();
                Put16(x, q.Meta);
                if ((q.Meta & 0x01) != 0) x.Add(1);
                // The RSSI follows the port's power and drops by a dB per channel step within four.
                if ((q.Meta & 0x02) != 0) x.Add((byte)(sbyte)(t.Rssi + (ReadPowerOf(ant) - 3000) / 100 - ch % 4));
                if ((q.Meta & 0x04) != 0) x.Add((byte)((ant & 0x0F) << 4 | (ant & 0x0F)));
                if ((q.Meta & 0x08) != 0) { x.Add((byte)(freq >> 16)); x.Add((byte)(freq >> 8)); x.Add((byte)freq); }
                if ((q.Meta & 0x10) != 0) Put32(x, ms);
                if ((q.Meta & 0x20) != 0) Put16(x, (t.Crc + ant * 37 + ch) & 0xFF);
                if ((q.Meta & 0x40) != 0) x.Add(5);
                if ((q.Meta & 0x80) != 0)
                {
                    List<byte> d = new List<byte>();
                    foreach (int[] e in q.Embedded)
                    {
                        byte[] w = t.ReadWords(e[0], (uint)e[1], e[2]);
                        if (w != null)
                            d.AddRange(w);
                    }
                    Put16(x, d.Count * 8);
                    x.AddRange(d);
                }
                // PC, EPC, and with FastID the TID, then the CRC over all of them.
                List<byte> field = new List<byte>();
                Put16(field, t.Pc);
                field.AddRange(t.Epc);
                if (q.FastId)
                    field.AddRange(t.Tid);
                x.Add((byte)(field.Count + 2));
                x.AddRange(field);
                Put16(x, Tag.Gen2Crc(field));
                frames.Add(StreamFrame(x.ToArray()));
            }
        }
    }
}
