// Part of the device stand-in ReaderSim: the tag operations of the simulated R902 reader module
// (read and write tag memory, write the EPC, lock, kill). Each request is
//   timeout(2) option 00 00 <operation fields> [select filter]
// and works on the first tag the enabled ports see that matches the filter, as a Gen2 tag would:
// the access password opens locked areas, perma-locked areas stay shut, the kill password kills
// (the memory rules of Tag).
using System;
using System.Collections.Generic;
using static ReaderSim.M5eModule;

namespace ReaderSim
{
    internal partial class R902Module
    {
        /// <summary>The first matching tag on the enabled ports; its port in ant.</summary>
        Tag FindTag(Filter f, out int ant)
        {
            foreach (int p in Ports())
                foreach (Tag t in Visible(p, f))
                {
                    ant = p;
                    return t;
                }
            throw new R902Error(NoTag);
        }

        /// <summary>Option echo and the flag of the port the tag answered on, the reply of a tag operation.</summary>
        static byte[] Done(byte opt, int ant)
        {
            int flag = 1 << (ant - 1);
            return new byte[] { opt, (byte)(flag >> 8), (byte)flag };
        }

        /// <summary>
        /// Whether the access password puts the tag into the secured state; a wrong non-zero
        /// password is an error when strict.
        /// </summary>
        static bool Secured(Tag t, uint pwd, bool strict)
        {
            Check(!strict || pwd == 0 || pwd == t.AccessPassword, PasswordError);
            return t.AccessPassword == 0 || pwd == t.AccessPassword;
        }

        /// <summary>The words, or null when out of the bank or not readable unsecured.</summary>
        static byte[] Readable(Tag t, int bank, uint addr, int words, bool secured)
        {
            return t.Readable(bank, addr, words, secured) ? t.ReadWords(bank, addr, words) : null;
        }

        /// <summary>0x28 … bank addr(4) words pwd(4) [filter]: buffer state(2), option, port flags(2), the words.</summary>
        byte[] ReadMem(byte[] a)
        {
            byte opt = a[2];
            int bank = a[5], words = a[10], p = 15;
            uint addr = U32(a, 6), pwd = U32(a, 11);
            Filter f = ParseFilter(opt, a, ref p);
            Check(p == a.Length && bank <= 3 && words > 0, OptionError);
            int ant;
            Tag t = FindTag(f, out ant);
            bool secured = Secured(t, pwd, true);
            Check(t.ReadWords(bank, addr, words) != null, OverMemory);
            byte[] d = Readable(t, bank, addr, words, secured);
            Check(d != null, TagLocked);
            List<byte> r = new List<byte> { 0xFF, 0x00 };
            r.AddRange(Done(opt, ant));
            r.AddRange(d);
            return r.ToArray();
        }

        /// <summary>0x23 … words EPC pwd(4) [filter]: the new EPC, its length put into the PC.</summary>
        byte[] WriteEpc(byte[] a)
        {
            byte opt = a[2];
            int words = a[5], p = 10 + 2 * words;
            uint pwd = U32(a, 6 + 2 * words);
            Filter f = ParseFilter(opt, a, ref p);
            Check(p == a.Length && words > 0, OptionError);
            int ant;
            Tag t = FindTag(f, out ant);
            Check(t.Writable(2, Secured(t, pwd, true)), TagLocked);
            byte[] epc = new byte[2 * words];
            Array.Copy(a, 6, epc, 0, epc.Length);
            t.Epc = epc;
            t.Pc = (ushort)((t.Pc & 0x07FF) | words << 11);
            return Done(opt, ant);
        }

        /// <summary>0x24 … words data bank addr(4) pwd(4) [filter], word by word or as a block (option bit 0x80).</summary>
        byte[] WriteMem(byte[] a)
        {
            byte opt = a[2];
            int words = a[5], q = 6 + 2 * words, p = q + 9;
            int bank = a[q];
            uint addr = U32(a, q + 1), pwd = U32(a, q + 5);
            Filter f = ParseFilter(opt, a, ref p);
            Check(p == a.Length && bank <= 3 && words > 0, OptionError);
            int ant;
            Tag t = FindTag(f, out ant);
            bool secured = Secured(t, pwd, true);
            Check((long)addr * 2 + 2 * words <= t.Bank(bank).Length, OverMemory);
            Check(t.CanWrite(bank, addr, words, secured), TagLocked);
            byte[] data = new byte[2 * words];
            Array.Copy(a, 6, data, 0, data.Length);
            t.WriteWords(bank, addr, data);
            return Done(opt, ant);
        }

        /// <summary>0x25 … pwd(4) mask(2) action(2) [filter]: Gen2 lock, in the secured state only.</summary>
        byte[] Lock(byte[] a)
        {
            byte opt = a[2];
            uint pwd = U32(a, 5);
            int mask = U16(a, 9), action = U16(a, 11), p = 13;
            Filter f = ParseFilter(opt, a, ref p);
            Check(p == a.Length && mask >> 10 == 0, OptionError);
            int ant;
            Tag t = FindTag(f, out ant);
            Check(Secured(t, pwd, true), PasswordError);
            // A perma-locked area keeps its lock state.
            for (int area = 0; area < 5; area++)
            {
                int pair = 3 << 2 * area;
                Check((t.LockBits & 1 << 2 * area) == 0 || ((action ^ t.LockBits) & mask & pair) == 0, TagLocked);
            }
            t.LockBits = (ushort)((t.LockBits & ~mask) | (action & mask));
            return Done(opt, ant);
        }

        /// <summary>0x26 … pwd(4) 00 [filter]: kills the tag when its kill password is set and given.</summary>
        byte[] Kill(byte[] a)
        {
            byte opt = a[2];
            uint pwd = U32(a, 5);
            int p = 10;
            Filter f = ParseFilter(opt, a, ref p);
            Check(p == a.Length, OptionError);
            int ant;
            Tag t = FindTag(f, out ant);
            Check(t.KillPassword != 0 && pwd == t.KillPassword, PasswordError);
            t.Killed = true;
            return Done(opt, ant);
        }
    }
}
