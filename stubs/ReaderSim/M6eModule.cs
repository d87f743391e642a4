// Part of the device stand-in ReaderSim: it stands in for what an M6e reader module (--module M6E,
// M6E_PRC, M6E_MICRO) answers beyond the M5e command set, and for the ISO 18000-6B tags in its field
// (--tag6b <UID hex>[@antenna[,antenna]]): 0x93 00 03 switches the module to ISO 18000-6B, after
// which inventory (0x22), byte read (0x28), byte write (0x24) and byte lock (0x25) reach the 6B tags;
// Gen2 BLF and Tari and the ISO 18000-6B BLF (0x6B/0x9B protocol 10|11), transmit power save
// (configuration key 0x0A), the protocol license key (0x9E 01 max-power(2)), the Alien Higgs3
// LoadImage (0x2D chip 05 sub 01: passwords, PC, EPC and user bank of the tag in one write), a
// 4-byte tag count when inventory asks for a large tag population (search flag 0x10), a serial
// number of digits.
// For any module it also answers the flash sector commands (0x07 erase, 0x0D write, 0x02 read),
// the statistics (0x6C: RF on-time per antenna, noise floor), the serial speed (0x06) and the RF
// test commands (0xC1 frequency, 0xC3 CW / PRBS). Every answer comes from the shared State.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ReaderSim
{
    /// <summary>
    /// An ISO 18000-6B tag: 256 bytes of memory, the 8-byte UID at 0..7 and factory data up to 17
    /// locked from the start; every byte can be locked once (ISO lock), after which it cannot be written.
    /// </summary>
    public class Iso6bTag : Tag
    {
        public byte[] Memory = new byte[256];
        public bool[] Locked = new bool[256];

        public Iso6bTag(byte[] uid, params int[] antennas)
            : base(uid, antennas)
        {
            if (uid.Length != 8)
                throw new FormatException("an ISO 18000-6B UID has 8 bytes");
            Array.Copy(uid, Memory, 8);
            for (int i = 0; i < 18; i++)
                Locked[i] = true;
        }

        /// <summary>Parses the command-line form UID-hex[@antenna[,antenna...]].</summary>
        public static Iso6bTag Parse6b(string spec)
        {
            Tag t = Tag.Parse(spec);
            return new Iso6bTag(t.Epc, t.Antennas);
        }
    }

    public partial class Options
    {
        public List<Iso6bTag> Tags6b = new List<Iso6bTag>();
    }

    public partial class State
    {
        // ISO 18000-6B tags in the field
        public List<Iso6bTag> Tags6b = new List<Iso6bTag>();

        // M6e link settings
        public int Gen2Blf = 250, Gen2Tari = 0, Iso6bBlf = 160;
        public bool PowerSave;

        // Module serial speed, RF tests, statistics since the last query (ms per antenna)
        public int ModuleBaud = 115200;
        public uint TestFrequency;
        public int CwMode;
        public long[] RfOnMs = new long[16];

        // Module flash sector 3 (user data), erased state 0xFF
        public byte[] Flash = NewFlash();

        internal static byte[] NewFlash()
        {
            byte[] f = new byte[4096];
            for (int i = 0; i < f.Length; i++)
                f[i] = 0xFF;
            return f;
        }

        internal bool IsM6e { get { return Model == 0x18 || Model == 0x19 || Model == 0x20; } }
    }

    internal partial class M5eModule
    {
        const ushort InvalidBaud = 0x010A, InvalidAddress = 0x0409, WriteFailed = 0x0406;
        const uint FlashErasePassword = 0x79138766, FlashWritePassword = 0x76346700;
        const byte ProtoIso6b = 0x03, ProtoGen2 = 0x05;

        /// <summary>
        /// Answers (into r) the commands above that M5eModule's own switch lacks or that an M6e
        /// module answers otherwise; false leaves the request to that switch.
        /// </summary>
        bool M6eCommand(byte op, byte[] a, List<byte> r)
        {
            if (op == 0x22)
                CountRfOn(a);
            switch (op)
            {
                case 0x07:      // erase flash: pwd(4) sector
                    Check(a.Length == 5, WrongLength);
                    Check(a[4] == 3 && U32(a, 0) == FlashErasePassword, InvalidParam);
                    st.Flash = State.NewFlash();
                    return true;
                case 0x0D:      // write flash: pwd(4) addr(4) sector data
                    Check(a.Length >= 9, WrongLength);
                    Check(a[8] == 3 && U32(a, 0) == FlashWritePassword, InvalidParam);
                    Check(U32(a, 4) + a.Length - 9 <= st.Flash.Length, InvalidAddress);
                    Array.Copy(a, 9, st.Flash, (int)U32(a, 4), a.Length - 9);
                    return true;
                case 0x02:      // read flash: addr(4) sector len
                    Check(a.Length == 6, WrongLength);
                    Check(a[4] == 3 && a[5] <= 249, InvalidParam);
                    Check(U32(a, 0) + a[5] <= st.Flash.Length, InvalidAddress);
                    for (int i = 0; i < a[5]; i++)
                        r.Add(st.Flash[U32(a, 0) + i]);
                    return true;
                case 0x06:      // serial speed
                    Check(a.Length == 4, WrongLength);
                    Check(Array.IndexOf(new uint[] { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 }, U32(a, 0)) >= 0, InvalidBaud);
                    st.ModuleBaud = (int)U32(a, 0);
                    return true;
                case 0x6C:      // statistics: 00 flags
                    Check(a.Length == 2 && a[0] == 0, WrongLength);
                    Statistics(a[1], r);
                    return true;
                case 0xC1:      // test frequency
                    Check(a.Length == 4, WrongLength);
                    Check(st.InBand(U32(a, 0)), InvalidFreq);
                    st.TestFrequency = U32(a, 0);
                    return true;
                case 0xC3:      // 00 off, 01 CW, 02 t(2) PRBS for t ms
                    Check(a.Length == 1 && a[0] <= 1 || a.Length == 3 && a[0] == 2, WrongLength);
                    st.CwMode = a[0] == 2 ? 0 : a[0];
                    if (a[0] == 2)
                        st.RfOnMs[st.TxAntenna - 1] += U16(a, 1);
                    return true;
            }
            if (!st.IsM6e)
                return false;
            switch (op)
            {
                case 0x93:
                    Check(a.Length == 2, WrongLength);
                    Check(U16(a, 0) == ProtoGen2 || U16(a, 0) == ProtoIso6b, InvalidProtocol);
                    st.Protocol = a[1];
                    return true;
                case 0x10:      // hardware details, the serial number is 12 digits
                    r.Add(a[0]); r.Add(a[1]);
                    Tlv(r, 0x10, st.Module);
                    Tlv(r, 0x20, "A1");
                    Tlv(r, 0x40, st.Model.ToString("D4", CultureInfo.InvariantCulture)
                        + BitConverter.ToString(st.FirmwareDate).Replace("-", ""));
                    return true;
                case 0x6B:
                case 0x9B:
                    if (a.Length < 2 || (a[1] != 0x10 && a[1] != 0x11))
                        return false;
                    LinkParam(op == 0x9B, a, r);
                    return true;
                case 0x6A:
                case 0x9A:
                    if (a.Length < 2 || a[1] != 0x0A)
                        return false;
                    Check(a.Length == (op == 0x6A ? 2 : 3) && a[0] == 1, WrongLength);
                    if (op == 0x9A)
                        st.PowerSave = a[2] == 1;
                    else
                        r.AddRange(new byte[] { 1, 0x0A, (byte)(st.PowerSave ? 1 : 0) });
                    return true;
                case 0x9E:      // license key: 01 licensed maximum power (centi-dBm)
                    Check(a.Length == 3 && a[0] == 1, WrongLength);
                    Check(U16(a, 1) > st.PowerMin && U16(a, 1) <= 3300, InvalidParam);
                    st.PowerMax = U16(a, 1);
                    return true;
                case 0x2D:      // Alien Higgs3 LoadImage: tm(2) 05 40 00 01 curpwd accpwd killpwd pc epc+user
                    if (a.Length < 6 || a[2] != 0x05 || a[5] != 0x01)
                        return false;
                    LoadImage(a, r);
                    return true;
            }
            if (st.Protocol != ProtoIso6b)
            {
                if (op == 0x22 && (U16(a, 1) & 0x10) != 0)
                {
                    // large tag population: the count takes four bytes
                    byte[] inv = Inventory(a);
                    r.AddRange(new byte[] { inv[0], inv[1], inv[2] });
                    Put32(r, st.Buffer.Count);
                    return true;
                }
                return false;
            }
            switch (op)
            {
                case 0x22: IsoInventory(a, r); return true;
                case 0x28: IsoRead(a, r); return true;
                case 0x24: IsoWrite(a); return true;
                case 0x25: IsoLock(a); return true;
                case 0x23:
                case 0x26:
                case 0x2D:
                case 0x2E:
                    throw new ModuleError(0x0407);      // not implemented for this protocol
            }
            return false;
        }

        /// <summary>The antennas an inventory searches: the multi-antenna list when its flags ask for it, else the transmit antenna.</summary>
        List<int> SearchAntennas(int sflags)
        {
            List<int> ants = new List<int>();
            if ((sflags & 0x03) != 0 && st.SearchAnts.Count > 0)
                ants.AddRange(st.SearchAnts);
            else
                ants.Add(st.TxAntenna);
            return ants;
        }

        /// <summary>RF on-time of an inventory: its time spread over the antennas it searches.</summary>
        void CountRfOn(byte[] a)
        {
            if (a.Length < 5)
                return;
            List<int> ants = SearchAntennas(U16(a, 1));
            foreach (int ant in ants)
                if (ant >= 1 && ant <= st.Antennas.Length)
                    st.RfOnMs[ant - 1] += U16(a, 3) / ants.Count;
        }

        /// <summary>Blocks of flag, length, data: RF on-time (ms, 4 bytes per port), noise floor with transmitter off and on.</summary>
        void Statistics(byte flags, List<byte> r)
        {
            r.Add(0);
            r.Add(flags);
            int n = st.Antennas.Length;
            if ((flags & 0x01) != 0)
            {
                r.Add(0x01);
                r.Add((byte)(4 * n));
                for (int i = 0; i < n; i++)
                {
                    Put32(r, st.RfOnMs[i]);
                    st.RfOnMs[i] = 0;
                }
            }
            if ((flags & 0x02) != 0)
            {
                r.Add(0x02);
                r.Add((byte)n);
                foreach (Antenna an in st.Antennas)
                    r.Add((byte)(an.Connected ? 80 : 95));
            }
            if ((flags & 0x08) != 0)
            {
                r.Add(0x08);
                r.Add((byte)n);
                for (int i = 1; i <= n; i++)
                    r.Add((byte)((st.Antennas[i - 1].Connected ? 80 : 95) - ReadPowerOf(i) / 300));
            }
        }

        /// <summary>0x6B/0x9B proto 10 blf(2) | 05 11 tari: link frequency (kHz) and Gen2 Tari.</summary>
        void LinkParam(bool set, byte[] a, List<byte> r)
        {
            Check(a[0] == ProtoGen2 || a[0] == ProtoIso6b && a[1] == 0x10, InvalidProtocol);
            if (!set)
            {
                Check(a.Length == 2, WrongLength);
                r.Add(a[0]);
                r.Add(a[1]);
                if (a[1] == 0x11)
                    r.Add((byte)st.Gen2Tari);
                else
                    Put16(r, a[0] == ProtoGen2 ? st.Gen2Blf : st.Iso6bBlf);
                return;
            }
            if (a[1] == 0x11)
            {
                Check(a.Length == 3, WrongLength);
                Check(a[2] <= 2, InvalidParam);
                st.Gen2Tari = a[2];
                return;
            }
            Check(a.Length == 4, WrongLength);
            int blf = U16(a, 2);
            if (a[0] == ProtoGen2)
            {
                Check(blf == 40 || blf == 250 || blf == 400 || blf == 640, InvalidParam);
                st.Gen2Blf = blf;
            }
            else
            {
                Check(blf == 40 || blf == 160, InvalidParam);
                st.Iso6bBlf = blf;
            }
        }

        /// <summary>
        /// Higgs3 LoadImage on the tag on the tag-operation antenna: with the current access
        /// password it writes the access and kill passwords, the PC, the EPC and the user bank at once.
        /// </summary>
        void LoadImage(byte[] a, List<byte> r)
        {
            Check(a[3] == 0x40 && a.Length >= 20, WrongLength);
            Tag t = TagopTarget(null);
            bool secured = Access(t, U32(a, 6));
            int pc = U16(a, 18);
            int epcLen = (pc >> 11) * 2, userLen = a.Length - 20 - epcLen;
            Check(epcLen > 0 && userLen >= 0 && userLen <= t.User.Length, InvalidParam);
            Check(t.CanWrite(0, 0, 4, secured) && t.CanWrite(1, 1, 1 + epcLen / 2, secured) && t.CanWrite(3, 0, userLen / 2, secured), MemoryLocked);
            Array.Copy(a, 14, t.Reserved, 0, 4);
            Array.Copy(a, 10, t.Reserved, 4, 4);
            t.Pc = (ushort)pc;
            t.Epc = new byte[epcLen];
            Array.Copy(a, 20, t.Epc, 0, epcLen);
            Array.Copy(a, 20 + epcLen, t.User, 0, userLen);
            r.Add(a[2]);
            r.Add(a[3]);
        }

        /// <summary>The 6B tag on the tag-operation antenna whose UID the 0x01 option's mask names.</summary>
        Iso6bTag IsoTarget(byte[] a, ref int p)
        {
            Check(a[p] == 64 && p + 9 <= a.Length, InvalidParam);
            byte[] uid = new byte[8];
            Array.Copy(a, p + 1, uid, 0, 8);
            p += 9;
            Iso6bTag t = st.Tags6b.Find(x => Array.IndexOf(x.Antennas, st.TxAntenna) >= 0
                && st.Antennas[st.TxAntenna - 1].Connected && Convert.ToHexString(x.Epc) == Convert.ToHexString(uid));
            Check(t != null, NoTags);
            return t;
        }

        /// <summary>0x22 opt sflags(2) tm(2) [pwd]: the 6B tags seen on the searched antennas go to the tag buffer.</summary>
        void IsoInventory(byte[] a, List<byte> r)
        {
            int sflags = U16(a, 1), tm = U16(a, 3);
            Check(a.Length == 5 || a.Length == 9 && a[0] == 0x05, WrongLength);
            List<int> ants = SearchAntennas(sflags);
            bool byAnt = st.Config[0x00] == 0;
            foreach (int ant in ants)
            {
                if (!st.Antennas[ant - 1].Connected)
                    continue;
                foreach (Iso6bTag t in st.Tags6b)
                {
                    if (Array.IndexOf(t.Antennas, ant) < 0)
                        continue;
                    TagRecord rec = st.Buffer.Find(x => x.Tag == t && (!byAnt || x.Antenna == ant));
                    if (rec == null)
                    {
                        rec = new TagRecord { Tag = t, Antenna = ant, Rssi = t.Rssi + (ReadPowerOf(ant) - 3000) / 100 };
                        st.Buffer.Add(rec);
                    }
                    rec.ReadCount = Math.Min(255, rec.ReadCount + Math.Max(1, tm / 80 / ants.Count));
                    rec.Frequency = (int)st.HopTable[st.HopIndex++ % st.HopTable.Count];
                }
            }
            Check(st.Buffer.Count > 0, NoTags);
            r.AddRange(new byte[] { a[0], a[1], a[2] });
            if ((sflags & 0x10) != 0)
                Put32(r, st.Buffer.Count);
            else
                r.Add((byte)Math.Min(255, st.Buffer.Count));
        }

        /// <summary>0x28 tm(2) 01 bank addr(4) count pwd(4) 40 UID: opt + count bytes from addr.</summary>
        void IsoRead(byte[] a, List<byte> r)
        {
            Check(a[2] == 0x01, InvalidParam);
            uint addr = U32(a, 4);
            int count = a[8];
            int p = 13;
            Iso6bTag t = IsoTarget(a, ref p);
            Check(p == a.Length, WrongLength);
            Check(count > 0 && addr + count <= t.Memory.Length, InvalidAddress);
            r.Add(a[2]);
            for (int i = 0; i < count; i++)
                r.Add(t.Memory[addr + i]);
        }

        /// <summary>0x24 tm(2) 01 addr(4) bank pwd(4) 40 UID data: writes the bytes unless one is locked.</summary>
        void IsoWrite(byte[] a)
        {
            Check(a[2] == 0x01, InvalidParam);
            uint addr = U32(a, 3);
            int p = 12;
            Iso6bTag t = IsoTarget(a, ref p);
            int n = a.Length - p;
            Check(n > 0 && addr + n <= t.Memory.Length, InvalidAddress);
            for (int i = 0; i < n; i++)
                Check(!t.Locked[addr + i], WriteFailed);
            Array.Copy(a, p, t.Memory, (int)addr, n);
        }

        /// <summary>0x25 tm(2) 01 addr 40 UID: locks the byte at addr for good.</summary>
        void IsoLock(byte[] a)
        {
            Check(a[2] == 0x01, InvalidParam);
            int addr = a[3];
            int p = 4;
            Iso6bTag t = IsoTarget(a, ref p);
            Check(p == a.Length, WrongLength);
            t.Locked[addr] = true;
        }
    }
}
