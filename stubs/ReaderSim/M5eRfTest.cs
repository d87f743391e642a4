// Part of the device stand-in ReaderSim: it stands in for the reader module's RF test carrier of
// the "Lanmebex"/"Moduletech" AA 04 (test antenna and power), 27 (test frequency) and 31 (carrier on
// or off) sub-commands, its temperature, antenna return loss (AA 4A), per-antenna hop tables
// (Lanmebex AA 4F) and calibration tables (Moduletech AA 2A/02/03 OEM, 2E/2F MAC, 1B gross gains,
// 2C PA bias, 4D S2 filter); 0xC1/0xC3 and the statistics are in M6eModule.cs, whose test
// frequency and RF on-time this shares. Results are computed from the state: return loss from the
// cabling and frequency, temperature and on-time from the carrier. Simulator.CorruptNext spoils
// the CRC of the next replies (applied in Session.Reply), for the host's bad-CRC path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReaderSim
{
    public partial class State
    {
        // Test carrier of AA 04/31: antenna, power (centi-dBm), the antenna it is on (0 = off) since when.
        public int TestAntenna = 1, TestPower = 3000;
        public int CarrierAntenna;
        DateTime carrierSince;
        /// <summary>Hop tables that replace the region's for one antenna.</summary>
        public Dictionary<int, List<uint>> AntHopTables = new Dictionary<int, List<uint>>();
        // Calibration store: OEM and MAC parameters by address, PA bias coefficients a2 a1 a0.
        public Dictionary<ushort, int> Oem = new Dictionary<ushort, int>(), MacParams = new Dictionary<ushort, int>();
        public int[] PaBias = new int[3];
        // Fault injection: replies whose last (CRC) byte is spoiled.
        internal int CorruptCount;

        /// <summary>30 °C, 8 °C more while a test carrier (CW or AA 31) is on.</summary>
        public int ModuleTemperature => 30 + (CarrierAntenna != 0 || CwMode != 0 ? 8 : 0);

        internal void CarrierOn(int ant)
        {
            CarrierOff();
            CarrierAntenna = ant;
            carrierSince = DateTime.UtcNow;
        }

        /// <summary>Ends the carrier and adds its time to the antenna's RF on-time.</summary>
        internal void CarrierOff()
        {
            if (CarrierAntenna != 0)
                RfOnMs[CarrierAntenna - 1] += (long)(DateTime.UtcNow - carrierSince).TotalMilliseconds;
            CarrierAntenna = 0;
        }

        internal bool TakeCorrupt()
        {
            if (CorruptCount == 0)
                return false;
            CorruptCount--;
            return true;
        }
    }

    public partial class Simulator
    {
        /// <summary>The next count replies carry a wrong CRC.</summary>
        public void CorruptNext(int count = 1)
        {
            lock (State)
                State.CorruptCount = count;
        }
    }

    internal partial class M5eModule
    {
        /// <summary>The next tag-read frequency of an antenna: its own hop table, else the region's.</summary>
        int NextFrequency(int ant)
        {
            List<uint> t = st.AntHopTables.ContainsKey(ant) ? st.AntHopTables[ant] : st.HopTable;
            return (int)t[st.HopIndex++ % t.Count];
        }

        /// <summary>Return loss in dB of an antenna port at a frequency: 1 dB when nothing is connected.</summary>
        int ReturnLoss(int ant, uint khz)
        {
            return st.Antennas[ant - 1].Connected ? 16 + (int)(khz / 500 % 9) : 1;
        }

        /// <summary>The RF-test and calibration sub-commands of ExtendedConfig; d is the args.</summary>
        void RfSub(byte sub, byte[] d, List<byte> r)
        {
            switch (sub)
            {
                case 0x04:      // sub a0(4) a1(4): 0C test antenna a0, power a1; 0B read AD channel a0
                    Check(d.Length == 9, WrongLength);
                    int a0 = (int)U32(d, 1), a1 = (int)U32(d, 5);
                    if (d[0] == 0x0C)
                    {
                        CheckAnt(a0);
                        CheckPower(a1);
                        st.TestAntenna = a0;
                        st.TestPower = a1;
                    }
                    else
                    {
                        // Channel 0: forward, 1: reflected power in centi-dBm while the carrier is on.
                        Check(d[0] == 0x0B && a0 <= 1, InvalidParam);
                        int on = st.CarrierAntenna;
                        a1 = on == 0 ? 0 : a0 == 0 ? st.TestPower : st.TestPower - 100 * ReturnLoss(on, CarrierFrequency());
                    }
                    r.Add(d[0]);
                    Put32(r, a0);
                    Put32(r, a1);
                    break;
                case 0x27:      // reserved(4) kHz(4): test frequency
                    Check(d.Length == 8, WrongLength);
                    Check(st.InBand(U32(d, 4)), InvalidFreq);
                    st.TestFrequency = U32(d, 4);     // the 0xC1 frequency too
                    r.AddRange(d);
                    break;
                case 0x31:      // on/off: the test carrier on the test antenna
                    Check(d.Length == 1 && d[0] <= 1, InvalidParam);
                    if (d[0] == 1)
                        st.CarrierOn(st.TestAntenna);
                    else
                        st.CarrierOff();
                    r.Add(d[0]);
                    break;
                case 0x4A:      // power(2) ant region n kHz(3)…: return loss per frequency
                    ReturnLossTest(d, r);
                    break;
                case 0x4F:      // 01 ant n kHz(4)…: the antenna's own hop table (n = 0: the region's again)
                    Check(d.Length >= 3 && d[0] == 1 && d.Length == 3 + 4 * d[2], WrongLength);
                    CheckAnt(d[1]);
                    List<uint> t = new List<uint>();
                    for (int i = 3; i < d.Length; i += 4)
                    {
                        Check(st.InBand(U32(d, i)), InvalidFreq);
                        t.Add(U32(d, i));
                    }
                    if (t.Count == 0)
                        st.AntHopTables.Remove(d[1]);
                    else
                        st.AntHopTables[d[1]] = t;
                    break;
                case 0x2A:      // format the OEM table
                    st.Oem.Clear();
                    break;
                case 0x02:
                case 0x2E:      // (addr(2) value(4))…: write OEM / MAC parameters
                    Check(d.Length > 0 && d.Length % 6 == 0, WrongLength);
                    for (int i = 0; i < d.Length; i += 6)
                        (sub == 0x02 ? st.Oem : st.MacParams)[(ushort)U16(d, i)] = (int)U32(d, i + 2);
                    break;
                case 0x03:
                case 0x2F:      // addr(2)…: read OEM / MAC parameters as (addr value)…, 0 when never written
                    Check(d.Length > 0 && d.Length % 2 == 0 && d.Length / 2 * 6 <= 249 - r.Count, WrongLength);
                    Dictionary<ushort, int> tab = sub == 0x03 ? st.Oem : st.MacParams;
                    for (int i = 0; i < d.Length; i += 2)
                    {
                        ushort ad = (ushort)U16(d, i);
                        Put16(r, ad);
                        Put32(r, tab.ContainsKey(ad) ? tab[ad] : 0);
                    }
                    break;
                case 0x1B:      // (index addr(4))…: measure the gross gain into OEM[addr]; index gain(4)…
                    Check(d.Length > 0 && d.Length % 5 == 0, WrongLength);
                    int gain = st.TestPower / 10 + ReturnLoss(st.TestAntenna, CarrierFrequency());
                    for (int i = 0; i < d.Length; i += 5)
                    {
                        st.Oem[(ushort)U32(d, i + 1)] = gain;
                        r.Add(d[i]);
                        Put32(r, gain);
                    }
                    break;
                case 0x2C:      // a2 a1 a0 (u32 each): PA bias coefficients; answered with them and the bias now
                    Check(d.Length == 12, WrongLength);
                    int temp = st.ModuleTemperature;
                    for (int i = 0; i < 3; i++)
                        st.PaBias[i] = (int)U32(d, 4 * i);
                    r.AddRange(d);
                    Put32(r, st.PaBias[0] * temp * temp + st.PaBias[1] * temp + st.PaBias[2]);
                    break;
                case 0x4D:      // antbits(2) kHz(4) power(2): S2 compensation, ant and return loss per antenna
                    Check(d.Length == 8, WrongLength);
                    Check(st.InBand(U32(d, 2)), InvalidFreq);
                    CheckPower(U16(d, 6));
                    r.AddRange(d);
                    for (int ant = 1; ant <= 16; ant++)
                        if ((U16(d, 0) & 1 << (ant - 1)) != 0)
                        {
                            CheckAnt(ant);
                            r.Add((byte)ant);
                            r.Add((byte)ReturnLoss(ant, U32(d, 2)));
                        }
                    break;
            }
        }

        uint CarrierFrequency()
        {
            return st.TestFrequency != 0 ? st.TestFrequency : st.HopTable[0];
        }

        /// <summary>
        /// power(2) ant region n kHz(3)…: answered with power ant region k (kHz(3) return loss)…,
        /// for the given frequencies or, when n is 0, the region's channels (at most 58).
        /// </summary>
        void ReturnLossTest(byte[] d, List<byte> r)
        {
            Check(d.Length >= 5 && d.Length == 5 + 3 * d[4], WrongLength);
            CheckPower(U16(d, 0));
            CheckAnt(d[2]);
            Check(State.Regions.ContainsKey(d[3]), InvalidParam);
            int[] band = State.Regions[d[3]];
            List<uint> fs = new List<uint>();
            for (int i = 5; i < d.Length; i += 3)
                fs.Add((uint)(d[i] << 16 | d[i + 1] << 8 | d[i + 2]));
            for (int i = 0; d[4] == 0 && i < band[2] && i < 58; i++)
                fs.Add((uint)(band[0] + i * band[1]));
            Check(fs.Count <= 58, WrongLength);
            foreach (uint f in fs)
                Check(f >= band[0] && f <= band[0] + (band[2] - 1) * band[1], InvalidFreq);
            r.AddRange(d[0..4]);
            r.Add((byte)fs.Count);
            foreach (uint f in fs)
            {
                r.Add((byte)(f >> 16)); r.Add((byte)(f >> 8)); r.Add((byte)f);
                r.Add((byte)ReturnLoss(d[2], f));
            }
        }
    }
}
