// Part of the device stand-in ReaderSim: it stands in for the reader module's (M5e command set)
// tag operations on the tag it singulates on the tag-operation antenna: 0x23 write EPC, 0x24 write
// words, 0x25 lock, 0x26 kill, 0x28 read checks, 0x2D chip commands (block write, NXP EAS and read
// protect, Alien Higgs3 block read lock, Impinj QT), 0x2E block erase and block permalock, and the
// "Moduletech" AA50 / AA51 sensor-tag commands (temperature, LED). Statuses: no tag 0x0400, wrong
// access password 0x0420, locked memory 0x0424, out of range 0x0423, wrong kill password 0x040C,
// zero kill password 0x040E.
using System;
using System.Collections.Generic;

namespace ReaderSim
{
    internal partial class M5eModule
    {
        const ushort KillFailed = 0x040E, WrongKillPassword = 0x040C, InvalidEpc = 0x0410,
            WrongPassword = 0x0420, MemoryLocked = 0x0424;

        /// <summary>The first live tag on the tag-operation antenna that matches the filter.</summary>
        Tag TagopTarget(Filter f, Predicate<Tag> kind = null)
        {
            Tag t = st.Tags.Find(x => !x.Killed && Array.IndexOf(x.Antennas, st.TxAntenna) >= 0
                && st.Antennas[st.TxAntenna - 1].Connected && (f == null || f.Matches(x)) && (kind == null || kind(x)));
            Check(t != null, NoTags);
            return t;
        }

        /// <summary>Gen2 access: a nonzero password must be the tag's; returns whether the tag is secured.</summary>
        static bool Access(Tag t, uint pwd)
        {
            Check(pwd == 0 || pwd == t.AccessPassword, WrongPassword);
            return t.AccessPassword == 0 || pwd == t.AccessPassword;
        }

        static byte[] Tail(byte[] a, int p, int n)
        {
            Check(p + n == a.Length, WrongLength);
            byte[] r = new byte[n];
            Array.Copy(a, p, r, 0, n);
            return r;
        }

        /// <summary>Read rules for 0x28 (ReadData): password, locked passwords, read protection.</summary>
        static void CheckRead(Tag t, int bank, uint addr, int words, uint pwd)
        {
            Check(t.Readable(bank, addr, words, Access(t, pwd)), MemoryLocked);
        }

        void Write(Tag t, int bank, uint addr, byte[] data, bool secured)
        {
            Check(data.Length > 0 && data.Length % 2 == 0, InvalidParam);
            Check(t.Bank(bank) != null, InvalidParam);
            Check((long)addr * 2 + data.Length <= t.Bank(bank).Length, MemoryOverrun);
            Check(t.CanWrite(bank, addr, data.Length / 2, secured), MemoryLocked);
            t.WriteWords(bank, addr, data);
        }

        byte[] TagOp(byte op, byte[] a)
        {
            byte opt = a[2];
            int p;
            uint pwd = 0;
            Filter f = null;
            Tag t;
            switch (op)
            {
                case 0x23:      // tm opt: 00 00 | 05 pwd | opt pwd mask, then the EPC
                    p = 4;
                    if (opt != 0)
                    {
                        pwd = U32(a, 3);
                        p = 7;
                        f = Filter.Parse(opt, a, ref p);
                    }
                    byte[] epc = Tail(a, p, a.Length - p);
                    Check(epc.Length > 0 && epc.Length % 2 == 0 && epc.Length <= 62, InvalidEpc);
                    t = TagopTarget(f);
                    Check(t.Writable(2, Access(t, pwd)), MemoryLocked);
                    t.Epc = epc;
                    t.Pc = (ushort)(epc.Length / 2 << 11 | t.Pc & 0x7FF);
                    break;
                case 0x24:      // tm opt addr(4) bank [pwd [mask]] data
                    p = 8;
                    if ((opt & 0x07) != 0)
                    {
                        pwd = U32(a, 8);
                        p = 12;
                        f = Filter.Parse(opt, a, ref p);
                    }
                    t = TagopTarget(f);
                    Write(t, a[7], U32(a, 3), Tail(a, p, a.Length - p), Access(t, pwd));
                    break;
                case 0x25:      // tm opt pwd(4) mask(2) action(2) [mask]
                    p = 11;
                    f = Filter.Parse(opt, a, ref p);
                    Check(p == a.Length, WrongLength);
                    t = TagopTarget(f);
                    int mask = U16(a, 7) & 0x3FF, action = U16(a, 9);
                    Check(Access(t, U32(a, 3)), MemoryLocked);
                    for (int area = 0; area < 5; area++)
                    {
                        int bits = 3 << 2 * area;
                        Check((mask & bits) == 0 || (t.LockBits & bits & 0x155) == 0
                            || (action & mask & bits) == (t.LockBits & mask & bits), MemoryLocked);
                    }
                    t.LockBits = (ushort)(t.LockBits & ~mask | action & mask);
                    break;
                case 0x26:      // tm opt killpwd(4) 00 [mask]
                    p = 8;
                    f = Filter.Parse(opt, a, ref p);
                    Check(p == a.Length, WrongLength);
                    t = TagopTarget(f);
                    Check(t.KillPassword != 0, KillFailed);
                    Check(U32(a, 3) == t.KillPassword, WrongKillPassword);
                    t.Killed = true;
                    break;
                case 0x2D: return ChipCmd(a);
                case 0x2E: return BlockCmd(a);
            }
            return new byte[0];
        }

        /// <summary>
        /// 0x2D tm chip [opt|0x40 00] sub …: chip 0 sub C7 block write, chip 2 NXP (01 set / 02
        /// reset read protect, 03 EAS, 04 EAS alarm), chip 5 sub 09 Higgs3 block read lock, chip 8
        /// Impinj QT. Answers chip, opt and the result.
        /// </summary>
        byte[] ChipCmd(byte[] a)
        {
            int chip = a[2], p = 3;
            byte opt = 0;
            if ((a[p] & 0x40) != 0)
            {
                opt = a[p];
                p += 2;
            }
            int sub = a[p++];
            uint pwd = 0;
            Filter f = null;
            List<byte> r = new List<byte> { (byte)chip, opt };
            Tag t;
            if (chip == 0 && sub == 0xC7 || chip == 8 && sub == 0)
            {
                // password before the mask
                if ((opt & 0x07) != 0)
                {
                    pwd = U32(a, p);
                    p += 4;
                    f = Filter.Parse(opt, a, ref p);
                }
                t = TagopTarget(f);
                bool secured = Access(t, pwd);
                if (chip == 0)
                {
                    int bank = a[p + 1];
                    uint addr = U32(a, p + 2);
                    int n = a[p + 6];
                    Write(t, bank, addr, Tail(a, p + 7, n * 2), secured);
                }
                else
                {
                    int bcont = a[p];
                    Tail(a, p + 1, 2);
                    Check(secured, MemoryLocked);
                    if ((bcont & 0x80) != 0)
                        t.Qt = (ushort)(U16(a, p + 1) & 0xC000);
                    Put16(r, t.Qt);
                }
                return r.ToArray();
            }
            // NXP and Alien: the mask comes before the password
            f = Filter.Parse(opt, a, ref p);
            if (chip == 2 && sub == 4)
            {
                Tail(a, p, 3);
                t = TagopTarget(null, x => x.Eas);
                r.AddRange(t.EasCode);
                return r.ToArray();
            }
            Check(chip == 2 && sub >= 1 && sub <= 3 || chip == 5 && sub == 9, InvalidParam);
            pwd = U32(a, p);
            p += 4;
            Tail(a, p, sub == 1 || sub == 2 ? 0 : 1);
            t = TagopTarget(f);
            Check(Access(t, pwd), MemoryLocked);
            if (chip == 5)
                t.ReadLockBlocks = a[p];
            else if (sub == 3)
                t.Eas = a[p] == 1;
            else
            {
                Check(t.AccessPassword != 0, MemoryLocked);
                t.ReadProtect = sub == 1;
            }
            return r.ToArray();
        }

        /// <summary>
        /// 0x2E tm chip opt|0x40 sub [pwd [mask]]: sub 0 erase addr(4) bank count; sub 1 permalock
        /// 00 read0/write1 bank blk(4) range [mask(2·range)], answering chip, opt and the lock bits.
        /// </summary>
        byte[] BlockCmd(byte[] a)
        {
            byte opt = a[3];
            int sub = a[4], p = 5;
            uint pwd = 0;
            Filter f = null;
            if ((opt & 0x07) != 0)
            {
                pwd = U32(a, p);
                p += 4;
                f = Filter.Parse(opt, a, ref p);
            }
            List<byte> r = new List<byte> { a[2], opt };
            Tag t = TagopTarget(f);
            bool secured = Access(t, pwd);
            if (sub == 0)
            {
                Tail(a, p, 6);
                Write(t, a[p + 4], U32(a, p), new byte[a[p + 5] * 2], secured);
                return r.ToArray();
            }
            Check(sub == 1, InvalidParam);
            bool write = a[p + 1] == 1;
            int range = a[p + 7];
            int start = (int)U32(a, p + 3) * 16;
            byte[] mask = Tail(a, p + 8, write ? range * 2 : 0);
            Check(a[p + 2] == 3, InvalidParam);
            Check(secured, MemoryLocked);
            for (int i = 0; i < range * 16; i++)
            {
                int b = start + i;
                if (write && (mask[i / 8] >> (7 - i % 8) & 1) != 0)
                {
                    Check(b < t.UserBlocks, MemoryOverrun);
                    t.PermaBlocks.Add(b);
                }
            }
            for (int w = 0; w < range; w++)
            {
                int bits = 0;
                for (int i = 0; i < 16; i++)
                    if (t.PermaBlocks.Contains(start + w * 16 + i))
                        bits |= 0x8000 >> i;
                Put16(r, bits);
            }
            return r.ToArray();
        }

        /// <summary>
        /// "Moduletech" AA 50 (temperature) / AA 51 (LED) data SUM BB: answers "Moduletech" AA sub,
        /// the request's flags, the metadata it asks for, [the words read,] length PC EPC CRC.
        /// </summary>
        byte[] SensorCmd(byte[] a)
        {
            int sub = a[11];
            int sum = 0;
            for (int i = 10; i < a.Length - 2; i++)
                sum += a[i];
            Check(a.Length >= 14 && a[a.Length - 1] == 0xBB && a[a.Length - 2] == (byte)sum, InvalidParam);
            byte[] d = new byte[a.Length - 14];
            Array.Copy(a, 12, d, 0, d.Length);
            int p = sub == 0x50 ? 6 : 2;
            byte flags = d[p++];
            int meta = 0;
            if ((flags & 0x10) != 0)
            {
                meta = U16(d, p);
                p += 2;
            }
            int bank = 0, words = 0;
            uint addr = 0, pwd = 0;
            if (sub == 0x50)
            {
                bank = d[p];
                addr = U32(d, p + 1);
                words = d[p + 5];
                p += 6;
                if ((flags & 0x07) != 0)
                {
                    pwd = U32(d, p);
                    p += 4;
                }
            }
            Filter f = Filter.Parse(flags, d, ref p);
            Check(p == d.Length, WrongLength);
            Tag t = TagopTarget(f, x => sub == 0x50 ? x.Temperature != null : x.Led != null);

            List<byte> r = new List<byte>(System.Text.Encoding.ASCII.GetBytes("Moduletech"));
            r.Add(0xAA);
            r.Add((byte)sub);
            r.Add(flags);
            if (meta != 0)
            {
                Put16(r, meta);
                if ((meta & 0x01) != 0) r.Add(1);
                if ((meta & 0x02) != 0) r.Add((byte)(sbyte)(t.Rssi + (ReadPowerOf(st.TxAntenna) - 3000) / 100));
                if ((meta & 0x04) != 0) r.Add((byte)st.TxAntenna);
                if ((meta & 0x08) != 0) { uint fr = st.HopTable[st.HopIndex % st.HopTable.Count]; r.Add((byte)(fr >> 16)); r.Add((byte)(fr >> 8)); r.Add((byte)fr); }
                if ((meta & 0x10) != 0) Put32(r, Environment.TickCount & 0x7FFFFFFF);
                if ((meta & 0x20) != 0) Put16(r, t.Crc & 0xFF);
                if ((meta & 0x40) != 0) r.Add(5);
                if ((meta & 0x80) != 0)
                {
                    byte[] data = sub == 0x51 ? t.Led : new byte[0];
                    Put16(r, data.Length * 8);
                    r.AddRange(data);
                }
            }
            if (sub == 0x50)
            {
                // The sensor latches its measurement into the addressed word, then the words are read.
                Check(t.Bank(bank) != null, InvalidParam);
                Check(t.Readable(bank, addr, words, Access(t, pwd)), MemoryLocked);
                Check(t.WriteWords(bank, addr, new byte[] { (byte)(t.Temperature.Value >> 8), (byte)t.Temperature.Value }), MemoryOverrun);
                byte[] w = t.ReadWords(bank, addr, words);
                Check(w != null, MemoryOverrun);
                r.AddRange(w);
                r.Add((byte)(t.Epc.Length + 4));
            }
            else
                t.LedLit++;
            Put16(r, t.Pc);
            r.AddRange(t.Epc);
            Put16(r, t.Crc);
            return r.ToArray();
        }
    }
}
