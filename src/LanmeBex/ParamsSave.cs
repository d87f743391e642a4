/*
 * Serializes a reader's settings into a length-prefixed, CRC-checked byte record and restores them
 * from such a record. ParamsTobytes frames the output of ParamTobytes, which fetches each setting
 * with Reader.ParamGet and writes a one-byte PARAMLS tag followed by its value. The ALL tag
 * expands to every name in the reader's ParamList that GetKeys knows. BytesToParams checks the
 * frame and CRC, then hands the payload to BytesToParam, which walks it tag by tag through a
 * shared index and calls ParamSet only for names the reader lists, so both directions must keep
 * each tag's byte layout identical. Defining DEBUG keeps the Debug.WriteLine traces compiled in.
 */
#define DEBUG//define the symbol 'DEBUG'
using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;

using ModuleLibrary;
using LanmeBex.Gen2;
using LanmeBex;
namespace LanmeBex
{
    /// <summary>
    /// Static helpers only; nothing is kept between calls, so the reader's ParamList is queried
    /// again on every save and restore.
    /// </summary>
    public class ParamsSave
    {
        /// <summary>
        /// Maps the names that can appear in the reader's ParamList to their tags for ALL
        /// serialization. The name "Region" maps to RegionE, and TransportTimeout has no entry, so
        /// ALL never writes it. Adding a setting to ALL needs an entry here plus matching cases in
        /// ParamTobytes and BytesToParam.
        /// </summary>
        private static Dictionary<string, PARAMLS> GetKeys()
        {
            Dictionary<string, PARAMLS> keys = new Dictionary<string, PARAMLS>();
            keys.Add("Gen2Session", PARAMLS.Gen2Session);
            keys.Add("Gen2Target", PARAMLS.Gen2Target);
            keys.Add("Gen2Qvalue", PARAMLS.Gen2Qvalue);
            keys.Add("Region", PARAMLS.RegionE);
            keys.Add("gen2tagEncoding", PARAMLS.gen2tagEncoding);
            keys.Add("CheckAntConnection", PARAMLS.CheckAntConnection);
            keys.Add("AntPowerConf", PARAMLS.AntPowerConf);
            keys.Add("IsTagDataUniqueByEmddata", PARAMLS.IsTagDataUniqueByEmddata);
            keys.Add("IsTagDataUniqueByAnt", PARAMLS.IsTagDataUniqueByAnt);
            keys.Add("IsTagdataRecordHighestRssi", PARAMLS.IsTagdataRecordHighestRssi);
            keys.Add("FrequencyHopTable", PARAMLS.FrequencyHopTable);
            keys.Add("PowerMode", PARAMLS.PowerMode);
            keys.Add("MaxEPCLength", PARAMLS.MaxEPCLength);
            keys.Add("Gen2WriteMode", PARAMLS.Gen2WriteMode);
            keys.Add("Gen2Tari", PARAMLS.Gen2Tari);
            keys.Add("gen2BLF", PARAMLS.gen2BLF);
            keys.Add("IsFastReadMode", PARAMLS.IsFastReadMode);
            keys.Add("Iso180006bBLF", PARAMLS.Iso180006bBLF);
            return keys;
        }
        /// <summary>
        /// Returns one tag byte plus the value of setting ps as read from rd, or an empty array for
        /// tags without a case, such as NONE. Each ParamGet result is unboxed to a fixed type, so a
        /// reader returning a different type throws InvalidCastException here.
        /// </summary>
        private static byte[] ParamTobytes(Reader rd, PARAMLS ps)
        {
            List<byte> subdata = new List<byte>();
            switch (ps)
            {
                case PARAMLS.ALL:
                    Dictionary<string, PARAMLS> keys = GetKeys();
                    subdata.Add((byte)PARAMLS.ALL);
                    // Index 0 of ParamList is skipped and names without a GetKeys entry are
                    // dropped. Each known name is appended by recursion as a full tagged entry
                    // with no count in front, so the decoder reads ALL entries until the payload
                    // ends.
                    string[] names = (string[])(rd.ParamGet("ParamList"));
                    //跳过第一个参数 
                    for (int i = 1; i < names.Length; i++)
                    {
                        if (keys.ContainsKey(names[i])) subdata.AddRange(ParamTobytes(rd, keys[names[i]]));
                    }
                    break;
                case PARAMLS.AntPowerConf:
                    subdata.Add((byte)PARAMLS.AntPowerConf);
                    AntPower[] powers = (AntPower[])rd.ParamGet("AntPowerConf");
                    // The entry count takes one byte, and each antenna then takes 5 bytes (id,
                    // read power, write power); two antennas give 1 + 1 + 10 = 12 bytes including
                    // the tag.
                    subdata.Add((byte)powers.Length);
                    for (int i = 0; i < powers.Length; i++)
                    {
                        subdata.Add(powers[i].AntId);
                        subdata.AddRange(ByteConv.EncodeU16(powers[i].ReadPower));
                        subdata.AddRange(ByteConv.EncodeU16(powers[i].WritePower));
                    }
                    break;
                case PARAMLS.CheckAntConnection:
                    subdata.Add((byte)PARAMLS.CheckAntConnection);
                    bool check = (bool)rd.ParamGet("CheckAntConnection");
                    subdata.Add((byte)(check ? 0x01 : 0x00));
                    break;
                case PARAMLS.FrequencyHopTable:
                    subdata.Add((byte)PARAMLS.FrequencyHopTable);
                    uint[] freqs = (uint[])rd.ParamGet("FrequencyHopTable");
                    // A count byte, then 4 bytes per frequency; three frequencies make 1 + 1 + 12
                    // = 14 bytes including the tag.
                    subdata.Add((byte)freqs.Length);
                    for (int i = 0; i < freqs.Length; i++) subdata.AddRange(ByteConv.EncodeU32(freqs[i]));
                    break;
                case PARAMLS.gen2BLF:
                    subdata.Add((byte)PARAMLS.gen2BLF);
                    int linkRate = (int)rd.ParamGet("gen2BLF");
                    subdata.AddRange(ByteConv.EncodeU32((uint)linkRate));
                    Debug.WriteLine("save PARAMLS.gen2BLF");
                    break;
                case PARAMLS.Gen2Qvalue:
                    subdata.Add((byte)PARAMLS.Gen2Qvalue);
                    int q = (int)rd.ParamGet("Gen2Qvalue");
                    // A Q of -1 is stored as 0xFF by this cast, and BytesToParam maps 0xFF back to
                    // -1.
                    subdata.Add((byte)q);
                    break;
                case PARAMLS.Gen2Session:
                    subdata.Add((byte)PARAMLS.Gen2Session);
                    Session session = (Session)rd.ParamGet("Gen2Session");
                    subdata.Add((byte)session);
                    break;
                case PARAMLS.gen2tagEncoding:
                    subdata.Add((byte)PARAMLS.gen2tagEncoding);
                    int encode = (int)rd.ParamGet("gen2tagEncoding");
                    subdata.AddRange(ByteConv.EncodeU32((uint)encode));
                    Debug.WriteLine("save PARAMLS.gen2tagEncoding");
                    break;
                case PARAMLS.Gen2Target:
                    subdata.Add((byte)PARAMLS.Gen2Target);
                    Target ta = (Target)rd.ParamGet("Gen2Target");
                    subdata.Add((byte)ta);
                    break;
                case PARAMLS.Gen2Tari:
                    subdata.Add((byte)PARAMLS.Gen2Tari);
                    Tari tari = (Tari)rd.ParamGet("Gen2Tari");
                    subdata.Add((byte)tari);
                    break;
                case PARAMLS.Gen2WriteMode:
                    subdata.Add((byte)PARAMLS.Gen2WriteMode);
                    WriteMode wm = (WriteMode)rd.ParamGet("Gen2WriteMode");
                    subdata.Add((byte)wm);
                    break;
                case PARAMLS.IsFastReadMode:
                    subdata.Add((byte)PARAMLS.IsFastReadMode);
                    bool fastread = (bool)rd.ParamGet("IsFastReadMode");
                    subdata.Add((byte)(fastread ? 0x01 : 0x00));
                    break;
                case PARAMLS.Iso180006bBLF:
                    subdata.Add((byte)PARAMLS.Iso180006bBLF);
                    int isoLinkRate = (int)rd.ParamGet("Iso180006bBLF");
                    subdata.AddRange(ByteConv.EncodeU32((uint)isoLinkRate));
                    break;
                case PARAMLS.IsTagdataRecordHighestRssi:
                    subdata.Add((byte)PARAMLS.IsTagdataRecordHighestRssi);
                    bool highestrssi = (bool)rd.ParamGet("IsTagdataRecordHighestRssi");
                    subdata.Add((byte)(highestrssi ? 0x01 : 0x00));
                    break;
                case PARAMLS.IsTagDataUniqueByAnt:
                    subdata.Add((byte)PARAMLS.IsTagDataUniqueByAnt);
                    bool uniquebyant = (bool)rd.ParamGet("IsTagDataUniqueByAnt");
                    subdata.Add((byte)(uniquebyant ? 0x01 : 0x00));
                    break;
                case PARAMLS.IsTagDataUniqueByEmddata:
                    subdata.Add((byte)PARAMLS.IsTagDataUniqueByEmddata);
                    bool uniquebyemd = (bool)rd.ParamGet("IsTagDataUniqueByEmddata");
                    subdata.Add((byte)(uniquebyemd ? 0x01 : 0x00));
                    break;
                case PARAMLS.MaxEPCLength:
                    subdata.Add((byte)PARAMLS.MaxEPCLength);
                    int maxEPC = (int)rd.ParamGet("MaxEPCLength");
                    subdata.AddRange(ByteConv.EncodeU32((uint)maxEPC));
                    break;
                case PARAMLS.PowerMode:
                    subdata.Add((byte)PARAMLS.PowerMode);
                    // PowerMode is unboxed as a byte, not an int, and stored unchanged in a single
                    // byte.
                    byte powerMode = (byte)rd.ParamGet("PowerMode");
                    subdata.Add(powerMode);
                    break;
                case PARAMLS.RegionE:
                    subdata.Add((byte)PARAMLS.RegionE);
                    Region region = (Region)rd.ParamGet("Region");
                    subdata.Add((byte)region);
                    break;
                case PARAMLS.TransportTimeout:
                    subdata.Add((byte)PARAMLS.TransportTimeout);
                    int ms = (int)rd.ParamGet("TransportTimeout");
                    subdata.AddRange(ByteConv.EncodeU32((uint)ms));
                    break;
                default: break;
            }
            return subdata.ToArray();
        }
        /// <summary>
        /// Feeds every byte of command, starting from 0xffff, through r902Command.calcCRC8, then
        /// reverses BitConverter's byte order, which on a little-endian host puts the high byte
        /// first. Command needs at least two bytes, because the first two are read unconditionally.
        /// </summary>
        public static byte[] calcCRC_params(byte[] command)
        {
            ushort value = 0xffff;
            value = r902Command.calcCRC8(value, command[0]);
            value = r902Command.calcCRC8(value, command[1]);
            byte[] bytVal = new byte[2];

            // Starting at index 2 means that, together with the two calls above, each of the
            // Length bytes is fed exactly once.
            for (int i = 0; i < command.Length - 2; i++)
            {
                value = r902Command.calcCRC8(value, command[2 + i]);
            }
            bytVal = BitConverter.GetBytes(value);
            Array.Reverse(bytVal);
            return bytVal;
        }
        /// <summary>
        /// Builds the full record: two length bytes, a flag byte (0 for NONE, else 1), the
        /// ParamTobytes payload and a two-byte CRC. The length counts everything including the CRC;
        /// a CheckAntConnection record is 3 header bytes + 2 payload bytes + 2 CRC bytes = 7. The
        /// frame is also written in hex to the console before the CRC is added.
        /// </summary>
        public static byte[] ParamsTobytes(Reader rd, PARAMLS ps)
        {
            List<byte> data = new List<byte>();
            // Placeholders for the length, overwritten once the payload size is known.
            data.Add(0x00);
            data.Add(0x00);
            if (ps == PARAMLS.NONE)
                data.Add(0x00);
            else
                data.Add(0x01);
            data.AddRange(ParamTobytes(rd, ps));
            // The +2 counts the CRC that is appended after this point.
            byte[] sLength = ByteConv.EncodeU16((ushort)(data.Count + 2));
            data[0] = sLength[0];
            data[1] = sLength[1];
            Console.WriteLine("read:");
            for (int i = 0; i < data.Count; i++)
            {
                Console.Write("{0:X2} ", data[i]);
            }
            Console.WriteLine("");

            // The CRC covers the length, flag and payload bytes and is appended high byte first;
            // these are the two bytes BytesToParams compares against its own recomputation.
            ushort crc = LanmeBex.ParamsSave.calcCRC_params2(data.ToArray());
            byte[] crcBytes = new byte[2];
            crcBytes[0]=(byte)((crc & 0xff00 )>>8);
            crcBytes[1]=(byte)(crc&0xff);
            data.AddRange(crcBytes);
            return data.ToArray();
        }
        /// <summary>
        /// Runs each byte through cRC_calcCrc8_params2 with polynomial 0x1021 from an initial
        /// 0xffff; only the low 8 bits of the buffer length are used as the byte count.
        /// </summary>
        public static ushort calcCRC_params2(byte[] msgbuf)
        {
            ushort crcValue = 0xffff;
            int len = msgbuf.Length & 0xff;
            for (int i = 0; i < len; i++)
            {
                crcValue = cRC_calcCrc8_params2(crcValue, 0x1021, msgbuf[i]);
            }
            return crcValue;
        }
        /// <summary>
        /// Shifts one data byte into the 16-bit register, most significant bit first. For each bit
        /// the register's top bit is saved, the register moves left, the data bit enters at bit 0,
        /// and if the saved top bit was 1 the register is XORed with poly (0x1021 here, x^16 + x^12
        /// + x^5 + 1).
        /// </summary>
        private static ushort cRC_calcCrc8_params2(ushort crcReg, ushort poly, ushort u8Data)
        {
            ushort i, chkBit;
            ushort mask1, mask2;
            // mask1 walks from 0x80 down to 0x01, picking out the data bit for each of the 8
            // rounds.
            mask1 = 0x80;
            mask2 = 0;
            for (i = 0; i < 8; i++)
            {
                chkBit = (ushort)(crcReg & 0x8000);
                crcReg = (ushort)(crcReg << 1);
                if ((u8Data & mask1) == mask1)
                    mask2 = 1;
                else
                    mask2 = 0;
                crcReg = (ushort)(crcReg | mask2);
                if (chkBit > 0)
                {
                    crcReg = (ushort)(crcReg ^ poly);
                }
                mask1 >>= 1;
            }
            return crcReg;
        }
        /// <summary>
        /// Restores settings from a record built by ParamsTobytes. It returns silently on null or
        /// empty input, on a zero flag byte or on a CRC mismatch, so callers get no signal that
        /// nothing was applied. If BytesToParam throws, for example by reading past a truncated
        /// payload, restoring stops, but settings already set stay applied.
        /// </summary>
        public static void BytesToParams(Reader rd, byte[] data)
        {
            if (data == null || data.Length == 0) return;
            int paramsInd = 2;
            // The stored length includes the two CRC bytes, so the payload ends at paramsLen - 2.
            int paramsLen = ByteConv.ToU16(data, 0);
            if (data[2] == 0) return;
            // sr is the record without its trailing CRC. It is both hashed and parsed, so the
            // parsing never reads the CRC bytes.
            byte[] sr = new byte[data.Length - 2];
            Array.Copy(data, 0, sr, 0, sr.Length);
            ushort crc=calcCRC_params2(sr);
            if (ByteConv.ToU16(data, data.Length - 2) != crc)
                return;

            List<string> paramlists = new List<string>();
            paramlists.AddRange((string[])rd.ParamGet("ParamList"));
            // Moves past the flag byte to the first tag at index 3.
            paramsInd++;

            Debug.WriteLine("start recover conf -----------");
            // ParamsTobytes writes one top-level entry, either a single setting or ALL with
            // everything nested in it, so one pass normally consumes the whole payload.
            while (paramsInd < (paramsLen - 2))
            {
                int bak = paramsInd;
                try
                {
                    BytesToParam(rd, paramlists, sr, ref paramsInd);
                }
                catch (Exception)
                {
                    return;
                }
                // An unchanged index means an unrecognized tag; stopping here keeps the loop from
                // spinning on it.
                if (paramsInd == bak)
                {
                    break;
                }
                else
                {
                    // After a full entry the index sits at the payload end, so this step carries
                    // it beyond paramsLen - 2 and ends the loop.
                    paramsInd = paramsInd + 1;
                }
            }
            Debug.WriteLine("end recover conf -----------");
            return;
        }
        /// <summary>
        /// Decodes the tagged entry at data[p] and leaves p on the byte after it; unknown tags
        /// leave p unchanged, which callers use as their stop signal. A value is applied with
        /// ParamSet only if its name is in lstr, but its bytes are always consumed so later entries
        /// stay aligned.
        /// </summary>
        public static void BytesToParam(Reader rd, List<string> lstr, byte[] data, ref int p)
        {
            int bak;
            switch ((PARAMLS)data[p])
            {
                case PARAMLS.ALL:
                    p = p + 1;
                    // Nested entries run to the end of data; an unknown tag leaves p unchanged and
                    // ends the loop.
                    while (p < data.Length)
                    {
                        bak = p;
                        BytesToParam(rd, lstr, data, ref p);
                        if (bak == p) { break; }
                    }
                    break;
                case PARAMLS.AntPowerConf:
                    // data[++p] is the count byte; each antenna follows as an id byte, then read
                    // and write power as 16-bit values, high byte first.
                    AntPower[] lst = new AntPower[data[++p]];
                    p = p + 1;
                    for (int i = 0; i < lst.Length; i++)
                    {
                        lst[i].AntId = data[p++];
                        lst[i].ReadPower = (ushort)(data[p] << 8 | data[p + 1]);
                        p = p + 2;
                        lst[i].WritePower = (ushort)(data[p] << 8 | data[p + 1]);
                        p = p + 2;
                    }
                    if (lstr.Contains("AntPowerConf"))
                        rd.ParamSet("AntPowerConf", lst);
                    break;
                case PARAMLS.CheckAntConnection:
                    bool ckant = (data[++p] == 0x01);
                    p = p + 1;
                    if (lstr.Contains("CheckAntConnection"))
                        rd.ParamSet("CheckAntConnection", ckant);
                    break;
                case PARAMLS.FrequencyHopTable:
                    uint[] lstfrq = new uint[data[++p]];
                    p = p + 1;
                    // An empty saved table is skipped, and the reader keeps its current table.
                    if (lstfrq.Length != 0)
                    {
                        for (int i = 0; i < lstfrq.Length; i++)
                        {
                            lstfrq[i] = (uint)(data[p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3]);
                            p = p + 4;
                        }
                        if (lstr.Contains("FrequencyHopTable"))
                            rd.ParamSet("FrequencyHopTable", lstfrq);
                    }
                    break;
                case PARAMLS.gen2BLF:
                    p = p + 1;
                    int linkrate = data[p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3];
                    p = p + 4;
                    if (lstr.Contains("gen2BLF"))
                        rd.ParamSet("gen2BLF", linkrate);
                    break;
                case PARAMLS.Gen2Qvalue:
                    int q = data[++p];
                    // 0xFF is how (byte)q in ParamTobytes stored -1; values 0 to 254 pass through
                    // unchanged.
                    if (q == 255) q = -1;
                    p = p + 1;
                    if (lstr.Contains("Gen2Qvalue"))
                        rd.ParamSet("Gen2Qvalue", q);
                    break;
                case PARAMLS.Gen2Session:
                    Session session = (Session)data[++p];
                    p = p + 1;
                    if (lstr.Contains("Gen2Session"))
                        rd.ParamSet("Gen2Session", session);
                    break;
                case PARAMLS.gen2tagEncoding:
                    p = p + 1;
                    int code = data[p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3];
                    p = p + 4;
                    if (lstr.Contains("gen2tagEncoding"))
                    {
                        // When the encoding is restored and gen2BLF is supported, the link rate is
                        // first forced to 250. A gen2BLF entry decoded later replaces that value,
                        // so the entry order in the payload matters.
                        if (lstr.Contains("gen2BLF"))
                        {
                            rd.ParamSet("gen2BLF", 250);
                        }
                        rd.ParamSet("gen2tagEncoding", code);
                    }
                    break;
                case PARAMLS.Gen2Target:
                    Target target = (Target)data[++p];
                    p = p + 1;
                    if (lstr.Contains("Gen2Target"))
                        rd.ParamSet("Gen2Target", target);
                    break;
                case PARAMLS.Gen2Tari:
                    Tari tari = (Tari)data[++p];
                    p = p + 1;
                    if (lstr.Contains("Gen2Tari"))
                    {
                        rd.ParamSet("Gen2Tari", tari);
                    }
                    break;
                case PARAMLS.Gen2WriteMode:
                    WriteMode writeMode = (WriteMode)data[++p];
                    p = p + 1;
                    if (lstr.Contains("Gen2WriteMode"))
                        rd.ParamSet("Gen2WriteMode", writeMode);
                    break;
                case PARAMLS.IsFastReadMode:
                    bool fastread = (data[++p] == 0x01);
                    p = p + 1;
                    if (lstr.Contains("IsFastReadMode"))
                        rd.ParamSet("IsFastReadMode", fastread);
                    break;
                case PARAMLS.Iso180006bBLF:
                    p = p + 1;
                    int isolinkRate = data[p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3];
                    p = p + 4;
                    if (lstr.Contains("Iso180006bBLF"))
                        rd.ParamSet("Iso180006bBLF", isolinkRate);
                    break;
                case PARAMLS.IsTagdataRecordHighestRssi:
                    bool highestrssi = (data[++p] == 0x01);
                    p = p + 1;
                    if (lstr.Contains("IsTagdataRecordHighestRssi"))
                        rd.ParamSet("IsTagdataRecordHighestRssi", highestrssi);
                    break;
                case PARAMLS.IsTagDataUniqueByAnt:
                    bool uniquebyant = (data[++p] == 0x01);
                    p = p + 1;
                    if (lstr.Contains("IsTagDataUniqueByAnt"))
                        rd.ParamSet("IsTagDataUniqueByAnt", uniquebyant);
                    break;
                case PARAMLS.IsTagDataUniqueByEmddata:
                    bool uniquebyemd = (data[++p] == 0x01);
                    p = p + 1;
                    if (lstr.Contains("IsTagDataUniqueByEmddata"))
                        rd.ParamSet("IsTagDataUniqueByEmddata", uniquebyemd);
                    break;
                case PARAMLS.MaxEPCLength:
                    // C# evaluates operands left to right, so ++p runs before data[p + 1] is read
                    // and the four bytes start right after the tag; p + 4 then lands on the next
                    // tag.
                    int maxEPCLen = data[++p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3];
                    p = p + 4;
                    if (lstr.Contains("MaxEPCLength"))
                        rd.ParamSet("MaxEPCLength", maxEPCLen);
                    break;
                case PARAMLS.PowerMode:
                    p = p + 1;
                    // Reads the single value byte and moves past it in one step.
                    byte powerMode = data[p++];
                    if (lstr.Contains("PowerMode"))
                        rd.ParamSet("PowerMode", powerMode);
                    break;
                case PARAMLS.RegionE:
                    Region region = (Region)data[++p];
                    p = p + 1;
                    if (lstr.Contains("Region"))
                        rd.ParamSet("Region", region);
                    break;
                case PARAMLS.TransportTimeout:
                    // Only reached when TransportTimeout was saved on its own, since GetKeys has
                    // no entry for it and ALL never writes it.
                    int TransportTimeOut = data[++p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3];
                    p = p + 4;
                    if (lstr.Contains("TransportTimeout"))
                        rd.ParamSet("TransportTimeout", TransportTimeOut);
                    break;
                default: break;
            }
        }
    }
}
