// Part of the device stand-in ReaderSim: it stands in for what the reader module keeps in its own
// flash besides the user area (M6eModule.cs): the power-on defaults of SLR modules ("Moduletech"
// AA 40 code get|set …) and the encrypted data block ("Moduletech" AA 41 store / AA 42 fetch, in
// frames of at most 234 bytes); and it routes the vendor sub-commands of opcode 0xAA of this file
// and of M5eRfTest.cs. Everything is kept in the shared State, so it outlives connections and
// module resets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ReaderSim
{
    public partial class State
    {
        /// <summary>Saved power-on defaults by "code/item", each as the set command carried it.</summary>
        public Dictionary<string, byte[]> Saved = new Dictionary<string, byte[]>();

        /// <summary>The encrypted data block, the part of a multi-frame write still open, and the fetch position.</summary>
        public byte[] Encrypted = new byte[0];
        internal List<byte> EncryptIn;
        internal int EncryptOut;
    }

    internal partial class M5eModule
    {
        const int EncryptFrame = 234;
        const ushort OneFrame = 0x00FF, StartFrame = 0x0000, MidFrame = 0x0F0F, EndFrame = 0xFFFF;

        /// <summary>Modules that keep power-on defaults (the SLR family apart from the SLR3x00).</summary>
        static readonly string[] SavesDefaults = { "SLR1100", "SLR1200", "SLR5100", "SLR5200", "SLR5300",
            "SLR5800", "SLR5900", "SLR6000", "SLR6100", "SFM2100" };

        /// <summary>
        /// "Lanmebex" / "Moduletech" AA sub args sum BB for the sub-commands of the configuration,
        /// RF-test and calibration areas; null for any other, which Extended then answers. The
        /// checksum is the low byte of the sum of the args ("Lanmebex") or of AA, sub and the args
        /// ("Moduletech"). The answer is "Moduletech" AA sub and the sub-command's result.
        /// </summary>
        byte[] ExtendedConfig(byte[] a)
        {
            string m = Encoding.ASCII.GetString(a, 0, Math.Min(a.Length, 10));
            bool mt = m.StartsWith("Moduletech");
            int p = mt ? 10 : m.StartsWith("Lanmebex") ? 8 : -1;
            if (p < 0 || a.Length < p + 4 || a[p] != 0xAA)
                return null;
            byte sub = a[p + 1];
            if (Array.IndexOf(mt ? ModuletechSubs : LanmebexSubs, sub) < 0)
                return null;
            int sum = 0;
            for (int i = mt ? p : p + 2; i < a.Length - 2; i++)
                sum += a[i];
            Check(a[a.Length - 1] == 0xBB && a[a.Length - 2] == (byte)sum, InvalidParam);
            byte[] d = a[(p + 2)..(a.Length - 2)];
            List<byte> r = new List<byte>(Encoding.ASCII.GetBytes("Moduletech"));
            r.Add(0xAA);
            r.Add(sub);
            if (sub == 0x40)
                SavedDefaults(d, r);
            else if (sub == 0x41)
                EncryptStore(d, r);
            else if (sub == 0x42)
                EncryptFetch(d, r);
            else
                RfSub(sub, d, r);
            return r.ToArray();
        }

        static readonly byte[] ModuletechSubs = { 0x40, 0x41, 0x42, 0x02, 0x03, 0x04, 0x1B, 0x27, 0x2A, 0x2C, 0x2E, 0x2F, 0x31, 0x4A, 0x4D };
        static readonly byte[] LanmebexSubs = { 0x04, 0x27, 0x31, 0x4A, 0x4F };

        /// <summary>
        /// AA 40 code 00 item… (get) or code 01 value… (set; 5A restores the default). The answer
        /// carries code, the get/set byte and, for a get, the saved value (5A when none is saved):
        /// 04 run-app flag(4), 06 baud(4), 97 region code, 91 (ant rp wp dwell) per port (AntPowers),
        /// 95 kHz(4)… or 01 dwell(4), 9A 01 key value, 9B 05 item value…; AA forgets all, AB
        /// prepares an update.
        /// </summary>
        void SavedDefaults(byte[] d, List<byte> r)
        {
            Check(Array.IndexOf(SavesDefaults, st.Module) >= 0, InvalidOpcode);
            Check(d.Length >= 2 && d[1] <= 1, InvalidParam);
            byte code = d[0];
            bool set = d[1] == 1;
            byte[] v = d[2..];
            r.Add(code);
            r.Add(d[1]);
            string key = code.ToString("X2") + "/";
            switch (code)
            {
                case 0x04:
                case 0x06:
                    if (!set)
                    {
                        r.AddRange(st.Saved.ContainsKey(key) ? st.Saved[key] : code == 0x04
                            ? new byte[] { 0xA5, 0xA5, 0x5A, 0x5A } : new byte[] { 0, 1, 0xC2, 0 });
                        return;
                    }
                    Check(v.Length == 4, WrongLength);
                    Check(code == 0x04 || Array.IndexOf(Bauds, U32(v, 0)) >= 0, InvalidParam);
                    break;
                case 0x97:
                    Check(!set || (v.Length == 1 && (v[0] == 0x5A || State.Regions.ContainsKey(v[0]))), InvalidParam);
                    break;
                case 0x91:
                case 0x95:
                    if (set && !(v.Length == 1 && v[0] == 0x5A))
                    {
                        Check(v.Length >= 3 && v.Length == v[0] + 2 && v[1] == code, WrongLength);
                        if (code == 0x91)
                            CheckAntBlock(v);
                        else
                            Check((v[0] == 5 && v[2] == 1) || v[0] % 4 == 0, InvalidParam);
                    }
                    if (code == 0x91)
                        key += set ? (v.Length > 2 ? v[2].ToString("X2") : "") : "04";
                    else if (set ? v.Length > 2 && v[0] == 5 && v[2] == 1 : v.Length > 0 && v[0] == 1)
                        key += "01";
                    break;
                case 0x9A:
                case 0x9B:
                    if (set && !(v.Length == 1 && v[0] == 0x5A))
                        Check(v.Length >= 3, WrongLength);
                    Check(v.Length < 2 || v[0] == (code == 0x9A ? 1 : 5), InvalidParam);
                    key += v.Length > 1 ? v[1].ToString("X2") : "";
                    break;
                case 0xAA:
                    st.Saved.Clear();
                    return;
                case 0xAB:
                    return;
                default:
                    throw new ModuleError(InvalidParam);
            }
            if (set && v.Length == 1 && v[0] == 0x5A)
                Forget(code.ToString("X2") + "/");
            else if (set)
                st.Saved[key] = v;
            else
            {
                byte[] val = st.Saved.ContainsKey(key) ? st.Saved[key] : new byte[] { 0x5A };
                // The frequency list and dwell time come back without their "len 95" lead.
                r.AddRange(code == 0x95 && val.Length > 1 ? val[2..] : code == 0x91 && val.Length > 1 ? AntPowers(val) : val);
            }
        }

        /// <summary>
        /// The kept len 91 04 (ant rp wp dwell)… as the get answers it: one entry per port in port
        /// order (zeros for a port the set left out), led by len 91 04 on a one-port module, by 04
        /// on a four-port one and by 00 len 91 04 on an eight- or sixteen-port one.
        /// </summary>
        byte[] AntPowers(byte[] v)
        {
            int n = st.Antennas.Length;
            List<byte> r = new List<byte> { 0, (byte)(1 + 7 * n), 0x91, 4 };
            r.RemoveRange(0, n == 1 ? 1 : n == 4 ? 3 : 0);
            for (int p = 1; p <= n; p++)
            {
                int i = 3;
                while (i < v.Length && v[i] != p)
                    i += 7;
                r.Add((byte)p);
                r.AddRange(i < v.Length ? v[(i + 1)..(i + 7)] : new byte[6]);
            }
            return r.ToArray();
        }

        static readonly uint[] Bauds = { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };

        void Forget(string prefix)
        {
            foreach (string k in st.Saved.Keys.Where(k => k.StartsWith(prefix)).ToList())
                st.Saved.Remove(k);
        }

        /// <summary>len 91 02 (ant ant)… or len 91 04 (ant rp(2) wp(2) dwell(2))….</summary>
        void CheckAntBlock(byte[] v)
        {
            int step = v[2] == 2 ? 2 : 7;
            Check((v[2] == 2 || v[2] == 4) && (v.Length - 3) % step == 0 && v.Length > 3, InvalidParam);
            for (int i = 3; i < v.Length; i += step)
            {
                CheckAnt(v[i]);
                if (step == 7)
                {
                    CheckPower(U16(v, i + 1));
                    CheckPower(U16(v, i + 3));
                }
            }
        }

        /// <summary>AA 41 type(2) data: one frame (00FF), or start (0000), middle (0F0F) and end (FFFF).</summary>
        void EncryptStore(byte[] d, List<byte> r)
        {
            Check(d.Length >= 2 && d.Length <= 2 + EncryptFrame, WrongLength);
            int type = U16(d, 0);
            byte[] data = d[2..];
            if (type == OneFrame)
                st.Encrypted = data;
            else if (type == StartFrame)
                st.EncryptIn = new List<byte>(data);
            else
            {
                Check((type == MidFrame || type == EndFrame) && st.EncryptIn != null, InvalidParam);
                st.EncryptIn.AddRange(data);
                if (type == EndFrame)
                {
                    st.Encrypted = st.EncryptIn.ToArray();
                    st.EncryptIn = null;
                }
            }
            st.EncryptOut = 0;
            r.AddRange(d[0..2]);
        }

        /// <summary>AA 42: the next frame of the block, type(2) data, in the frame types of AA 41.</summary>
        void EncryptFetch(byte[] d, List<byte> r)
        {
            Check(d.Length == 0, WrongLength);
            byte[] e = st.Encrypted;
            int pos = st.EncryptOut, n = Math.Min(EncryptFrame, e.Length - pos);
            bool last = pos + n >= e.Length;
            int type = pos == 0 && last ? OneFrame : pos == 0 ? StartFrame : last ? EndFrame : MidFrame;
            Put16(r, type);
            r.AddRange(e.Skip(pos).Take(n));
            st.EncryptOut = last ? 0 : pos + n;
        }
    }
}
