/*
 * Builds the byte frames sent to a reader over a command and sub-command protocol, and decodes the
 * responses that come back. Callers stage request parameters in the shared ParamList, keyed by
 * data command code, through ParamAdd or ParamAddD. GetParamlistWritebytes or
 * GetParamlistReadbytes then turns every staged entry into one byte stream, and SpitToArry cuts
 * that stream into chunks of 256 or 10 bytes. Build_ToSubOp_Cmds wraps a payload with a fixed
 * prefix, an additive checksum and an end byte. Build_ToOp_Cmds wraps a payload as header, length,
 * command, payload and a CRC-16. GetValue decodes a response by the code at byte 12, and for the
 * READERCOF and PROTOCOL 0x5a replies it reads ParamList, so the matching request must still be
 * staged when the reply is parsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LanmeBex.Gen2;
using IntegratedReader.Params;

namespace LanmeBex
{
    public class IntegratedCmds
    {
        #region Low Level Setting
        private const int MAXEPCBYTESCNT = 0x3e;
        private const int MAXEMBDATALEN = 0x80;
        /// <summary>
        /// End byte that both Build_ToSubOp_Cmds overloads append after the checksum. GetSubcrc
        /// does not include it in the sum.
        /// </summary>
        private const byte Subendcode = 0xBB;
        /// <summary>
        /// Chunk size that GetParamlistReadbytes passes to SpitToArry, so each read-request chunk
        /// holds at most 10 bytes.
        /// </summary>
        private const int MAXREGISTER = 0x0A;
        /// <summary>
        /// Chunk size that GetParamlistWritebytes passes to SpitToArry. For example, a 300-byte
        /// write stream becomes chunks of 256 and 44 bytes.
        /// </summary>
        private const int MAXBYRES = 0x100;

        /// <summary>
        /// Command Code
        /// </summary>
        public enum CmdCodeE : int
        {
            /// <summary>
            /// Command for Field Update
            /// </summary>
            UNIFY = 0xAA,
        }

        /// <summary>
        /// Sub Command Code
        /// </summary>
        public enum SUBReCmdCodeE : int
        {
            /// <summary>
            /// Update Frimware
            /// </summary>
            UPDATERE = 0xAA43,
            /// <summary>
            /// Set Frequency to store in UIB
            /// </summary>
            SETSAVERE = 0xAA44,
        }
        /// <summary>
        /// Status Code
        /// </summary>
        public enum StatusE : int
        {
            /// <summary>
            /// No Error
            /// </summary>
            OK = 0x0000,
            LEN_ERR = 0X0100,
            /// <summary>
            /// Invalid Command
            /// </summary>
            INVAILDCMD = 0x0101,
            /// <summary>
            /// Invalid Param
            /// </summary>
            INVAILDPAM = 0x0105,
            /// <summary>
            /// Invalid Baudrate
            /// </summary>
            INVAILDBAUD = 0x010A,
            /// <summary>
            /// Invalid Region
            /// </summary>
            INVAILDREGION = 0x010B,
            CRC_ERR = 0X0200,
            FLASH_ERR = 0x0302,
            /// <summary>
            /// No Tag in The Field
            /// </summary>
            NOFOUND = 0X0400,
            PRO_ERR = 0x0402,
            USUALLY_ERR = 0X040A,
            LENGTH_ERR = 0X040B,
            /// <summary>
            /// KillPass word is invalid
            /// </summary>
            INVAILDKILLPWD = 0X040C,
            /// <summary>
            /// Other Gen2Error
            /// </summary>
            GEN2OTHER_ERR = 0X0420,
            MEMORY_OVERRUN_BAD_PC = 0X0423,
            MEM_LOCKED = 0X0424,
            INSUFFICIENT_POWER = 0X042B,
            NON_SPECIFIC_ERR = 0X042F,
            UNKNOWN_ERR = 0X0430,
            INVALIED_FREQUENCY = 0x0500,
            /// <summary>
            /// write to register or memory of M5e failed
            /// </summary>
            TIMP_ERR = 0X0504,
            HIGH_RETURN_LOSS = 0x0505,
            /// <summary>
            /// M5e failed 
            /// </summary>
            UNKNOW_ERR = 0X7F00,
            OEM_FORMAT_FAILED = 0Xaa2a,
            OEM_WRITE_FAILED = 0Xaa02,
            OEM_READ_FAILED = 0Xaa03,
            TEST_FAILED = 0Xaa04,
            GROSS_GAIN_FAILED = 0Xaa1b,
            CMD_AA24_FAILED = 0xaa24,
            CMD_AA27_FAILED = 0xaa27,
            CMD_AA2C_FAILED = 0xaa2C,
            MAC_WRITE_FAILED = 0xaa2e,
            MAC_READ_FAILED = 0xaa2f,
            MAC_TIMER_FAILED = 0XFF01,
            MAC_OEM_INIT_FAILED = 0XFF02,
            CMD_FF03_FAILED = 0Xff03,
            CMD_FF04_FAILED = 0XFF04,
            CMD_FF05_FAILED = 0XFF05,
            CMD_FF06_FAILED = 0XFF06,
            CMD_FF07_FAILED = 0XFF07,
            CMD_FF08_FAILED = 0XFF08,
            GPIO_SET_ERR = 0xFF09,
            QM100_INIT_FAILED = 0xFF0A,
            CMD_FF0B_FAILED = 0xff0b,
            CMD_FF0C_FAILED = 0xFF0C,
            CMD_FF0D_FAILED = 0xFF0D,
            CMD_FF0E_FAILED = 0xFF0E,
        }
        #endregion
        /// <summary>
        /// Update Data Command
        /// </summary>
        public enum dataCmdCodeE : int
        {
            #region BtL Command
            /// <summary>
            /// Every code here and in the application block below must fit in one byte.
            /// Build_ToSubOp_Cmds casts udc to byte, and GetValue reads the code back from a single
            /// byte (data[12]). Codes must also stay distinct, because each one is a ParamList key
            /// and a case label in the switches below.
            /// </summary>
            WRITEFLAH = 0x01,
            READFLAH = 0x02,
            GETBLFWVER = 0x03,
            CHECKFW = 0x08,
            BOOTLOADER = 0x09,
            BOOLOADORAPP = 0x0C,
            GETSORT = 0x10,
            #endregion
            #region Application Command 
            /// <summary>
            /// These codes share the one-byte space of the block above. A new code needs a case in
            /// GetValue, in GetParamlistWritebytes and, if it can be read, in
            /// GetParamlistReadbytes. A code without a case in a switch writes nothing, or falls to
            /// the default decoding.
            /// </summary>
            WORKMODE = 0X05,
            DEFBAUDRATE = 0X06,
            COMMUNITION = 0X07,
            TAGOP = 0X22,
            ANTANDPOW = 0X91,
            FREQUENCY = 0X95,
            REGION = 0X97,
            READERCOF = 0X9A,
            PROTOCOL = 0X9B,
            RESET = 0X31,
            SWREBOOT = 0X32,
            MODULE = 0x33,
            WEGEN = 0x34,
            SORTHWER = 0x35,
            SETTINGMODE = 0x36,
            LEDBUZZER = 0x37,
            REBOOT = 0x38,
            GETSTATE = 0x39,
            INTERVAL = 0x3a,
            #endregion
        }
        #region Low Level Setting
        /// <summary>
        /// Staged parameters, one entry per dataCmdCodeE. The value is a List&lt;object&gt;, or a
        /// Dictionary&lt;string, object&gt; for TAGOP. Hashtable enumeration order is not insertion
        /// order, so the order of sections in a serialised stream does not follow the order of the
        /// ParamAdd calls. GetValue reads element 0 of the READERCOF and PROTOCOL lists, so those
        /// entries must stay staged until the reply is decoded.
        /// </summary>
        private Hashtable ParamList = new Hashtable();
        /// <summary>
        /// Returns a new ten-byte array on each call. Both Build_ToSubOp_Cmds overloads put it in
        /// front of the sub-command body, and GetSubcrc does not include it in the sum.
        /// </summary>
        private byte[] getMTbytes()
        {
            byte[] data = { 99, 111, 110, 102, 105, 103, 120, 120, 120, 120 };
            return data;
        }
        /// <summary>
        /// Additive checksum: adds every byte as an int and keeps the low 8 bits. For example, AA
        /// 44 95 sums to 0x183 and gives 0x83. An empty array gives 0. The int total cannot
        /// overflow for any array under about 8 million bytes.
        /// </summary>
        private byte GetSubcrc(byte[] data)
        {
            int total = 0;
            for (int i = 0; i < data.Length; i++)
            {
                total += data[i];
            }
            return (byte)(total & 0xFF);
        }
        #endregion
        /// <summary>
        /// Get  Response
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public object GetValue(byte[] data)
        {

            // The data command code is read from absolute byte 12 and the payload starts at byte
            // 14. A frame shorter than 13 bytes throws IndexOutOfRangeException here. The return
            // type depends on the code (a list, uint, enum, Dictionary, int, byte or null), so
            // callers must cast according to the code they asked for.
            dataCmdCodeE DataCode = (dataCmdCodeE)data[12];
            int offset = 14;
            switch (DataCode)
            {
                // Handles two reply lengths. A 15-byte frame carries one payload byte and returns
                // a one-element list. A frame of 24 bytes or more returns antenna, read power and
                // write power.
                case dataCmdCodeE.ANTANDPOW:
                    #region Antenna Config
                    if (data.Length == 15)
                        return new List<int>() { data[offset] };
                    // Skips four bytes past the payload start and reads three big-endian 16-bit
                    // values at bytes 18–23. For example, 00 01 0B B8 0B 54 gives [1, 3000, 2900].
                    // This matches the three Int16 values that GetParamlistWritebytes emits for
                    // ANTANDPOW.
                    if (data.Length >= 24)
                    {
                        offset += 4;
                        int antennas = ((data[offset] << 8) | data[offset + 1]);
                        int readPower = ((data[offset + 2] << 8) | data[offset + 3]);
                        int writePower = ((data[offset + 4] << 8) | data[offset + 5]);
                        return new List<int>() { antennas, readPower, writePower };
                    }
                    // Frames of 16 to 23 bytes, and frames of 14 or fewer bytes, reach this line
                    // and decode to null.
                    return null;
                    #endregion
                // These codes carry no decoded value and return null. A caller cannot tell this
                // null apart from the null of a short ANTANDPOW reply without checking the code.
                case dataCmdCodeE.BOOLOADORAPP:
                    return null;
                case dataCmdCodeE.BOOTLOADER:
                    return null;
                case dataCmdCodeE.CHECKFW:
                    return null;
                // Reads seven payload bytes as six ints: four single bytes, one big-endian 16-bit
                // value, then one more byte. This mirrors the write side, where element 4 of the
                // list is split into two bytes.
                case dataCmdCodeE.COMMUNITION:
                    List<int> lr = new List<int>();
                    lr.Add(data[offset++]);
                    lr.Add(data[offset++]);
                    lr.Add(data[offset++]);
                    lr.Add(data[offset++]);
                    // C# evaluates operands left to right, so the first data[offset++] is the high
                    // byte and the second is the low byte. For example, 01 F4 gives 500.
                    lr.Add((data[offset++] << 8 | data[offset++]));
                    lr.Add(data[offset++]);
                    return lr;
                // Combines four payload bytes big-endian into a UInt32. For example, 00 01 C2 00
                // gives 115200, the same bytes the DEFBAUDRATE write branch emits for that value.
                case dataCmdCodeE.DEFBAUDRATE:
                    UInt32 baudrates =(UInt32)data[offset] << 24 | (UInt32)data[offset + 1] << 16 | (UInt32)data[offset + 2] << 8 |(UInt32)data[offset + 3];
                    return baudrates;
                // When the first payload byte is 0x5a, the reply carries no value, and the result
                // is a fixed value chosen by the item staged at ParamList[READERCOF][0]. If that
                // entry is missing, the cast of the null lookup throws NullReferenceException.
                case dataCmdCodeE.READERCOF:
                    if (data[offset] == 0x5a)
                    {
                        Param_ReaderConf rec = (Param_ReaderConf)((List<object>)ParamList[dataCmdCodeE.READERCOF])[0];
                        switch (rec)
                        {
                            case Param_ReaderConf.Antenna_Identifier:
                            case Param_ReaderConf.GPIO_Antenna_Switch:
                            case Param_ReaderConf.Check_Antenna_Connection:
                                return 0;
                            case Param_ReaderConf.Maximum_EPC_Length:
                                return 96;
                            case Param_ReaderConf.Record_highest_RSSI:
                                return 0;
                            case Param_ReaderConf.TagData_Identifier:
                                return 0x01;
                            case Param_ReaderConf.Transmit_Mode:
                                return 0x00;
                            // Items without a case leave the inner switch and reach the null
                            // return below.
                            default:
                                break;
                        }

                    }
                    else if (data[offset] == 0x01)
                    {

                        // After the 0x01 marker, byte offset+1 holds the item code and offset+2
                        // holds its value. This is the same 01, item, value order that the write
                        // branch emits for a two-element READERCOF list.
                        return (int)(data[offset + 2]);

                    }
                    return null;
                // The first payload byte selects the layout. 0x5a returns [0x5a]. 0x01 is followed
                // by one big-endian 32-bit value. Any other first byte starts a run of 32-bit
                // values that begins at the payload itself.
                case dataCmdCodeE.FREQUENCY:
                    if (data[offset] == 0x5a)
                    {
                        return new List<uint>() { 0x5a };
                    }
                    else if (data[offset] == 0x01)
                    {
                        // Reads bytes offset+1 to offset+4 big-endian. For example, 00 0D BB A0
                        // gives 900000. The int result is then cast to uint.
                        int fre = data[offset + 1] << 24 | data[offset + 2] << 16 | data[offset + 3] << 8 | data[offset + 4];
                        return new List<uint>() { (uint)fre };
                    }
                    else
                    {
                        // In this branch the first payload byte belongs to the first value, not a
                        // marker. For example, eight payload bytes 00 0D BB A0 00 0D C3 70 give
                        // [900000, 902000].
                        List<uint> li = new List<uint>();
                        // Steps four bytes at a time to the end of the frame. The payload length
                        // after offset must be a multiple of four, or the last pass indexes past
                        // the end and throws IndexOutOfRangeException.
                        for (int i = offset; i < data.Length; i = i + 4)
                        {
                            li.Add((UInt32)(data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3]));
                        }

                        return li;
                    }
                case dataCmdCodeE.GETSORT:
                    return null;
                case dataCmdCodeE.GETBLFWVER:
                    return null;
                // Reads a 32-bit pattern. A5A55A5A gives Active and 5A5AA5A5 gives Trigger. Every
                // other value gives Passivity, including the 00000000 the write branch emits for
                // Passivity.
                case dataCmdCodeE.WORKMODE:
                    Param_WorkMode wm;
                    // data[offset] << 24 is computed as an int and can be negative when the top
                    // byte is 0x80 or more. The uint cast keeps the same bit pattern, so the
                    // comparison with 0xA5A55A5A works.
                    uint work = (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
                    if (work == 0xA5A55A5A)
                    {
                        wm = Param_WorkMode.Active;
                    }
                    else if (work == 0x5A5AA5A5)
                    {
                        wm = Param_WorkMode.Trigger;
                    }
                    else
                        wm = Param_WorkMode.Passivity;
                    // Returns the boxed Param_WorkMode enum, so callers must unbox it as that type
                    // and not as int.
                    return wm;
                case dataCmdCodeE.PROTOCOL:
                    // Like READERCOF, a 0x5a reply returns a fixed value picked by the item staged
                    // at ParamList[PROTOCOL][0]. That entry must hold a non-empty list when the
                    // reply is decoded.
                    if (data[offset] == 0x5a)
                    {

                        Param_Protocol pt = (Param_Protocol)((List<object>)ParamList[dataCmdCodeE.PROTOCOL])[0];
                        switch (pt)
                        {
                            case Param_Protocol.Gen2_Session:
                                return Session.Session0;

                            case Param_Protocol.Gen2_Target:
                                return Target.A;

                            case Param_Protocol.Gen2_M:
                                return 2;

                            case Param_Protocol.Gen2_Q:
                                // For Gen2_Q, -1 is the value that the 0x05 branch below and the
                                // write side both use for the case where the first Q byte is 0x00.
                                return -1;

                            default:
                                break;
                        }

                    }
                    else if (data[offset] == 0x05)
                    {
                        // After the 0x05 marker, the next byte is the Param_Protocol item and the
                        // bytes after it are its value. This is the layout the PROTOCOL write
                        // branch produces.
                        switch ((Param_Protocol)(data[offset + 1]))
                        {
                            case Param_Protocol.Gen2_Session:
                                // The session byte is cast straight to Session, and its range is
                                // not checked.
                                return (Session)(data[offset + 2]);

                            case Param_Protocol.Gen2_Target:
                                // Two flag bytes. A first byte of 0x00 picks a pair: AB when the
                                // second byte is 0x00, otherwise BA. A nonzero first byte picks a
                                // single target: A when the second byte is 0x00, otherwise B.
                                if (data[offset + 2] == 0x00)
                                {
                                    if (data[offset + 3] == 0x00) return Target.AB;
                                    else return Target.BA;
                                }
                                else
                                {
                                    if (data[offset + 3] == 0x00) return Target.A;
                                    else return Target.B;
                                }

                            case Param_Protocol.Gen2_M:
                                return (int)(data[offset + 2]);

                            case Param_Protocol.Gen2_Q:
                                // A first byte of 0x00 decodes to -1, and the byte after it is not
                                // read. Otherwise the Q value is the following byte. For example,
                                // 01 04 gives 4.
                                if (data[offset + 2] == 0x00)
                                {
                                    return -1;
                                }
                                return (int)(data[offset + 3]);

                            default:
                                break;
                        }
                    }
                    // Replies with any marker other than 0x5a or 0x05, and items without a case,
                    // return null.
                    return null;
                // Maps the region byte. 0x5a also maps to NA. Any unlisted byte maps to OPEN,
                // including the 0xff the write side sends for a region it does not map.
                case dataCmdCodeE.REGION:
                    Region ret = Region.OPEN;
                    if (data[offset] == 0x1)
                        ret = Region.NA;
                    else if (data[offset] == 0x6)
                        ret = Region.PRC;
                    else if (data[offset] == 0x8)
                        ret = Region.EU;
                    else if (data[offset] == 0x0A)
                        ret = Region.PRC2;
                    else if (data[offset] == 0x5a)
                        ret = Region.NA;
                    else
                        ret = Region.OPEN;
                    return ret;
                case dataCmdCodeE.RESET:
                    return null;
                case dataCmdCodeE.READFLAH:
                    return null;
                // Compares the first payload byte with the MODEL_ constants, which must be
                // compile-time constants to serve as case labels. Any byte without a case gives
                // MODOULE_NONE. MODEL_SLR5101 maps to MODOULE_SLR5100, the same pairing the MODULE
                // write branch uses.
                case dataCmdCodeE.MODULE:
                    Reader.Module_Type mt = Reader.Module_Type.MODOULE_NONE;
                    switch (data[offset])
                    {
                        case MODEL_M5E:
                            mt = Reader.Module_Type.MODOULE_M5E;
                            break;
                        case MODEL_M5E_PRC:
                            mt = Reader.Module_Type.MODOULE_M5E_PRC;
                            break;
                        case MODEL_M5E_COMPACT:
                            mt = Reader.Module_Type.MODOULE_M5E_C;
                            break;
                        case MODEL_M6E:
                            mt = Reader.Module_Type.MODOULE_M6E;
                            break;
                        case MODEL_M6E_PRC:
                            mt = Reader.Module_Type.MODOULE_M6E_PRC;
                            break;
                        case MODEL_M6E_MICRO:
                            mt = Reader.Module_Type.MODOULE_M6E_MICRO;
                            break;
                        case MODEL_SLR1100:
                            mt = Reader.Module_Type.MODOULE_SLR1100;
                            break;
                        case MODEL_SLR1200:
                            mt = Reader.Module_Type.MODOULE_SLR1200;
                            break;
                        case MODEL_SLR3000:
                            mt = Reader.Module_Type.MODOULE_SLR3000;
                            break;
                        case MODEL_SLR3100:
                            mt = Reader.Module_Type.MODOULE_SLR3100;
                            break;
                        case MODEL_SLR3200:
                            mt = Reader.Module_Type.MODOULE_SLR3200;
                            break;
                        case MODEL_SLR5101:
                            mt = Reader.Module_Type.MODOULE_SLR5100;
                            break;
                        case MODEL_SLR5200:
                            mt = Reader.Module_Type.MODOULE_SLR5200;
                            break;
                        default:
                            mt = Reader.Module_Type.MODOULE_NONE;
                            break;
                    }
                    return mt;
                case dataCmdCodeE.SETTINGMODE:
                    // Casts the byte straight to Param_ConfigMode, so an undefined byte gives an
                    // enum value with no named member instead of an error.
                    return (Param_ConfigMode)(data[offset]);
                case dataCmdCodeE.SWREBOOT:
                    return null;
                case dataCmdCodeE.SORTHWER:
                    // Requires at least 16 payload bytes, a frame of 30 bytes or more, before
                    // reading. Shorter frames throw here with a plain Exception.
                    if (data.Length < offset + 16) throw new Exception("data length error");
                    // band copies the whole payload from byte 14 to the end of the frame. The
                    // write branch for SORTHWER accepts this List<byte> as val[0].
                    List<byte> band = new List<byte>();
                    for (int index = offset; index < data.Length; index++)
                    {
                        band.Add(data[index]);
                    }
                    List<string> str = new List<string>();

                    // a and b are hex renderings of fixed absolute ranges: bytes 14–17 (four
                    // bytes) and bytes 18–29 (twelve bytes). The bytes are separated by spaces,
                    // with no trailing space. For example, 01 02 0A FF renders as "01 02 0A FF".
                    string a = "", b = "";
                    for (int i = offset; i < 18; i++)
                    {
                        if (i < 17)
                            a += data[i].ToString("X2") + " ";
                        else
                            a += data[i].ToString("X2");
                    }

                    for (int i = 18; i < 30; i++)
                    {
                        if (i < 29)
                            b += data[i].ToString("X2") + " ";
                        else
                            b += data[i].ToString("X2");
                    }
                    str.Add(a); str.Add(b);
                    // Returns [band, str]: the raw payload bytes, then the list of the two hex
                    // strings.
                    return new List<object>() { band, str };
                case dataCmdCodeE.TAGOP:
                    Dictionary<string, object> retval = new Dictionary<string, object>();
                    // Skips the byte at 14, so the mode marker is at byte 15. 0x21, 0x22 and 0x28
                    // set TAGOP_MODE to 1, 2 and 3. Any other marker returns an empty dictionary.
                    offset++;
                    if (data[offset] == 0x21)
                    {
                        offset++;
                        retval.Add("TAGOP_MODE", 1);
                        // The time is big-endian 16-bit. The type byte that follows carries flags.
                        // Bit 0x10 means two metadata bytes follow. The low nibble selects the
                        // filter form. Bit 0x08 sets the filter's invert flag.
                        retval.Add("TAGOP_TIME", data[offset++] << 8 | data[offset++]);
                        byte type = data[offset++];
                        if ((type & 0x10) == 0)
                        {
                            var mdata = new IntegratedReader.MetadataFlag(0);
                            retval.Add("TAGOP_META", mdata);
                        }
                        else
                        {
                            var mdata = new IntegratedReader.MetadataFlag((data[offset++] << 8) | data[offset++]);
                            retval.Add("TAGOP_META", mdata);
                        }
                        // A low nibble of 0 or 5 means no filter. Otherwise bit 0x01 marks the
                        // short form below, and every other nibble uses the long form, which
                        // carries an explicit address.
                        if ((type & 0x0F) == 0x00 || ((type & 0x0F) == 0x05))
                        {
                            retval.Add("TAGOP_FILTER", null);
                        }
                        else
                        { 
                            if ((type & 0x01) == 0x01)
                            {
                                // The short form has no address field. The address is fixed at 32
                                // and the bank at EPC, matching the write side, which leaves out
                                // the address only for an EPC filter at address 32.
                                int address = 32;
                                int lens = data[offset++];
                                // The filter length is in bits and is rounded up to whole bytes.
                                // For example, a length of 12 copies 2 bytes, and a length of 16
                                // also copies 2.
                                byte[] Fdata = new byte[(lens / 8) + (lens % 8 == 0 ? 0 : 1)];
                                Array.Copy(data, offset++, Fdata, 0, Fdata.Length);
                                MemBank Fmb = MemBank.EPC;
                                bool RFL = ((type & 0x08) == 0x08) ? true : false;
                                var mdata = new Gen2TagFilter(lens, Fdata, Fmb, address, RFL);
                                retval.Add("TAGOP_FILTER", mdata);
                            }
                            else
                            {
                                // The long form reads a big-endian 32-bit address, a bit length
                                // and the data. The bank comes from the low three bits of the type
                                // byte, and RFU is replaced by EPC.
                                int address = (data[offset++] << 24) | (data[offset++] << 16) | (data[offset++] << 8) | (data[offset++]);
                                int lens = data[offset++];
                                byte[] Fdata = new byte[(lens / 8) + (lens % 8 == 0 ? 0 : 1)];
                                Array.Copy(data, offset++, Fdata, 0, Fdata.Length);
                                MemBank Fmb = (MemBank)(type & 0x7);
                                if (Fmb == MemBank.RFU)
                                    Fmb = MemBank.EPC;
                                bool RFL = ((type & 0x08) == 0x08) ? true : false;
                                var mdata = new Gen2TagFilter(lens, Fdata, Fmb, address, RFL);
                                retval.Add("TAGOP_FILTER", mdata);
                            }
                        }
                    }
                    else if (data[offset] == 0x22)
                    {
                        offset++;
                        retval.Add("TAGOP_MODE", 2);
                        // The type byte comes right after the marker in this mode. The two bytes
                        // skipped next match the 00 00 that the write side puts after the type
                        // byte.
                        byte pwdmode = data[offset];
                        offset++;
                        offset += 2;
                        retval.Add("TAGOP_TIME", data[offset ++] << 8 | data[offset ++]);
                        // A nonzero low nibble means a 4-byte password follows. It is returned as
                        // an 8-character uppercase hex string. For example, 12 34 AB CD gives
                        // "1234ABCD".
                        if ((pwdmode & 0x0F) != 0x00)
                            retval.Add("TAGOP_PWD", data[offset++].ToString("X2") +
                            data[offset++].ToString("X2") + data[offset++].ToString("X2") +
                             data[offset++].ToString("X2"));
                        else
                            retval.Add("TAGOP_PWD", null);
                        if ((pwdmode & 0x0F) == 0x00 || ((pwdmode & 0x0F) == 0x05))
                        {
                            retval.Add("TAGOP_FILTER", null);
                        }
                        else
                        {
                            if ((pwdmode & 0x01) == 0x01)
                            {
                                int address = 32;
                                int lens = data[offset++];
                                byte[] Fdata = new byte[(lens / 8) + (lens % 8 == 0 ? 0 : 1)];
                                // Unlike mode 1, offset moves past the filter data here, because
                                // the metadata still follows it.
                                Array.Copy(data, offset, Fdata, 0, Fdata.Length);
                                offset += Fdata.Length;
                                MemBank Fmb = MemBank.EPC;
                                bool RFL = ((pwdmode & 0x08) == 0x08) ? true : false;
                                var mdata = new Gen2TagFilter(lens, Fdata, Fmb, address, RFL);
                                retval.Add("TAGOP_FILTER", mdata);
                            }
                            else
                            {
                                int address = (data[offset++] << 24) | (data[offset++] << 16) | (data[offset++] << 8) | (data[offset++]);
                                int lens = data[offset++];
                                byte[] Fdata = new byte[(lens / 8) + (lens % 8 == 0 ? 0 : 1)];
                                Array.Copy(data, offset, Fdata, 0, Fdata.Length);
                                offset += Fdata.Length;
                                MemBank Fmb = (MemBank)(pwdmode & 0x7);
                                if (Fmb == MemBank.RFU)
                                    Fmb = MemBank.EPC;
                                bool RFL = ((pwdmode & 0x08) == 0x08) ? true : false;
                                var mdata = new Gen2TagFilter(lens, Fdata, Fmb, address, RFL);
                                retval.Add("TAGOP_FILTER", mdata);
                            } 
                        }
                        // Skips the two bytes the write side emits as 03 29 before the metadata.
                        // Mode 2 always reads two metadata bytes, because the type byte has no
                        // 0x10 flag in this mode.
                        offset += 2;
                        var meta = new IntegratedReader.MetadataFlag((data[offset++] << 8) | data[offset++]);
                        retval.Add("TAGOP_META", meta);
                    }
                    else if (data[offset] == 0x28)
                    {
                        offset++;
                        retval.Add("TAGOP_MODE", 3);
                        retval.Add("TAGOP_TIME", data[offset++]<<8|data[offset++]);
                        // Mode 3 type byte: the same filter and 0x10 metadata flags as mode 1. Its
                        // nonzero low nibble also means a password is present.
                        byte type = data[offset++];
                        if ((type & 0x10) == 0)
                            retval.Add("TAGOP_META", new IntegratedReader.MetadataFlag(0));
                        else
                            retval.Add("TAGOP_META", new IntegratedReader.MetadataFlag((data[offset++]<<8)|data[offset++]));
                        // After the optional metadata come a memory bank byte, a 4-byte address
                        // read by ByteConv.ToU32, and a length byte, in the same order the mode 3
                        // write branch emits them.
                        retval.Add("TAGOP_MEMBNK", (int)data[offset++]);
                        int addr = (int)ByteConv.ToU32(data, offset);
                        offset += 4;
                        retval.Add("TAGOP_MEMADR", addr);
                        retval.Add("TAGOP_MEMLEN", (int)data[offset++]);
                        if ((type & 0x0F) != 0x00)
                            retval.Add("TAGOP_PWD", data[offset++].ToString("X2") +
                            data[offset++].ToString("X2") + data[offset++].ToString("X2") + 
                            data[offset++].ToString("X2"));
                        else
                            retval.Add("TAGOP_PWD", null);
                        if ((type & 0x0F) == 0x00 || ((type & 0x0F) == 0x05))
                        {
                            retval.Add("TAGOP_FILTER", null);
                        }
                        else
                        {
                            if ((type & 0x01) == 0x01)
                            {
                                int address = 32;
                                int lens = data[offset++];
                                byte[] Fdata = new byte[(lens / 8) + (lens % 8 == 0 ? 0 : 1)];
                                Array.Copy(data, offset, Fdata, 0, Fdata.Length);
                                MemBank Fmb = MemBank.EPC;
                                bool RFL = ((type & 0x08) == 0x08) ? true : false;
                                var mdata = new Gen2TagFilter(lens, Fdata, Fmb, address, RFL);
                                retval.Add("TAGOP_FILTER", mdata);
                            }
                            else
                            {
                                int address = (data[offset++] << 24) | (data[offset++] << 16) | (data[offset++] << 8) | (data[offset++]);
                                int lens = data[offset++];
                                byte[] Fdata = new byte[(lens / 8) + (lens % 8 == 0 ? 0 : 1)];
                                Array.Copy(data, offset, Fdata, 0, Fdata.Length);
                                MemBank Fmb = (MemBank)(type & 0x7);
                                if (Fmb == MemBank.RFU)
                                    Fmb = MemBank.EPC;
                                bool RFL = ((type & 0x08) == 0x08) ? true : false;
                                var mdata = new Gen2TagFilter(lens, Fdata, Fmb, address, RFL);
                                retval.Add("TAGOP_FILTER", mdata);
                            }
                        }
                    }
                    return retval;
                case dataCmdCodeE.WEGEN:
                    // Returns [config byte, 16-bit value]. data[15] and data[16] are the absolute
                    // bytes that follow the byte at offset 14, so the three payload bytes are read
                    // in order. For example, 01 00 1A gives [1, 26].
                    List<int> retw = new List<int>();
                    retw.Add((int)data[offset]);
                    retw.Add((data[15] << 8) | data[16]);
                    return retw;
                case dataCmdCodeE.WRITEFLAH:
                    return null;
                case dataCmdCodeE.LEDBUZZER:
                    // Returns the byte boxed as a byte, so callers must unbox it as byte. Unboxing
                    // it as int throws InvalidCastException.
                    return data[offset];
                case dataCmdCodeE.INTERVAL:
                    // Big-endian 16-bit value returned as int. For example, 01 F4 gives 500, the
                    // value the INTERVAL write branch encodes as those same bytes.
                    return data[offset] << 8 | data[offset + 1];
                case dataCmdCodeE.GETSTATE:
                    // Copies nine bytes, 14 to 22, so the frame needs at least 23 bytes.
                    List<byte> outlist = new List<byte>();
                    for (int index = 0; index < 9; index++)
                    {
                        outlist.Add(data[offset++]);
                    }
                    return outlist;
                default:
                    // Any other code decodes bytes 14–17 as a big-endian 32-bit int. For example,
                    // 00 00 01 00 gives 256.
                    return data[offset] << 24 | data[15] << 16 | data[16] << 8 | data[17];
            }
        }
        #region Low Level Setting
        /// <summary>
        /// Empties the staged parameters. This is needed before staging a new request, because
        /// ParamAdd rejects a code already present and both serialisers emit every entry left in
        /// ParamList.
        /// </summary>
        public void ParamClear()
        {
            ParamList.Clear();
        }
        /// <summary>
        /// Stages a list for one code and returns false, keeping the earlier value, when the code
        /// is already present. A null list is stored as well, but GetParamlistWritebytes later
        /// throws "value error" for it.
        /// </summary>
        public bool ParamAdd(dataCmdCodeE mdc, List<object> val)
        {
            if (ParamList.ContainsKey(mdc)) return false;
            else
            {
                ParamList.Add(mdc, val);
                return true;
            }
        }
        /// <summary>
        /// Stages a keyed dictionary (used by TAGOP) in the same key space as ParamAdd, so one code
        /// holds either a list or a dictionary. GetParamlistReadbytes casts every value to
        /// List&lt;object&gt;, so a staged dictionary makes it throw InvalidCastException.
        /// </summary>
        public bool ParamAddD(dataCmdCodeE mdc, Dictionary<string, object> val)
        {
            if (ParamList.ContainsKey(mdc)) return false;
            else
            {
                ParamList.Add(mdc, val);
                return true;
            }
        }
        /// <summary>
        /// Get Write Settings Command bytes
        /// </summary>
        /// <returns></returns>
        public List<byte[]> GetParamlistWritebytes()
        {
            // Every staged code adds its own section to this one stream with no separator. The
            // device side has to split it by code, and that depends on each section's fixed
            // layout.
            List<byte> lstb = new List<byte>();

            if (ParamList.Count > 0)
            {
                IDictionaryEnumerator enu = ParamList.GetEnumerator();
                while (enu.MoveNext())
                {
                    // Each value is unboxed with the exact type its branch expects, such as Int16,
                    // Int32, byte or an enum. A boxed value of another numeric type throws
                    // InvalidCastException.
                    dataCmdCodeE mdc = (dataCmdCodeE)enu.Key;

                    List<object> val = null;


                    Dictionary<string, object> dval = null;

                    // Only List<object> and Dictionary<string, object> are accepted. Null or any
                    // other type throws. The dictionary form is used only by the TAGOP branch, and
                    // other branches dereference val.
                    if (enu.Value is List<object>)
                        val = (List<object>)(enu.Value);
                    else if (enu.Value is Dictionary<string, object>)
                        dval = (Dictionary<string, object>)(enu.Value);
                    else
                        throw new Exception("value error");
                    // Codes without a case, such as GETSTATE, add nothing to the stream.
                    switch (mdc)
                    {
                        // Writes 0x01, then either 0x5a for a one-element list or 08 91 04 01 and
                        // three big-endian Int16 values (antennas, read power, write power) for a
                        // three-element list. Any other count throws "param len error".
                        case dataCmdCodeE.ANTANDPOW:
                            lstb.Add(1);
                            if (val.Count == 1)
                            {
                                lstb.Add(0x5a); break;
                            }
                            else if (val.Count == 3)
                            {
                                lstb.Add(0x08);
                                lstb.Add(0x91);
                                lstb.Add(0x04);
                                lstb.Add(0x01);
                                // BitConverter yields host byte order, and the reverse makes it
                                // big-endian on little-endian hosts. For example, 3000 gives 0B
                                // B8. The elements must be boxed Int16, not int.
                                byte[] anttbyte = BitConverter.GetBytes((Int16)val[0]);
                                Array.Reverse(anttbyte);
                                lstb.AddRange(anttbyte);
                                byte[] rpbyte = BitConverter.GetBytes((Int16)val[1]);
                                Array.Reverse(rpbyte);
                                lstb.AddRange(rpbyte);
                                byte[] wpbyte = BitConverter.GetBytes((Int16)val[2]);
                                Array.Reverse(wpbyte);
                                lstb.AddRange(wpbyte);
                            }
                            else
                            {
                                throw new Exception("param len error");
                            }
                            break;
                        case dataCmdCodeE.CHECKFW:
                            // Writes three boxed Int32 values big-endian, with no leading 0x01.
                            // Fewer than three elements throws.
                            if (val.Count < 3) throw new Exception("value length error");
                            byte[] checkaddr = BitConverter.GetBytes((Int32)val[0]);
                            Array.Reverse(checkaddr);
                            lstb.AddRange(checkaddr);


                            byte[] checkslen = BitConverter.GetBytes((Int32)val[1]);
                            Array.Reverse(checkslen);
                            lstb.AddRange(checkslen);

                            byte[] checkcrc = BitConverter.GetBytes((Int32)val[2]);
                            Array.Reverse(checkcrc);
                            lstb.AddRange(checkcrc);
                            break;
                        // Both codes write only the single byte 0x01.
                        case dataCmdCodeE.BOOTLOADER:
                        case dataCmdCodeE.BOOLOADORAPP:
                            lstb.Add(0x01);
                            break;
                        case dataCmdCodeE.COMMUNITION:
                            // Writes 0x01 and then six values. Element 4 is split into high and
                            // low bytes, and the others keep only their low byte. For example,
                            // [1,2,3,4,500,6] gives 01 01 02 03 04 01 F4 06. GetValue reads the
                            // same seven-byte layout back.
                            lstb.Add(0x01);
                            // The 0x01 is already in lstb when this check throws. The whole call
                            // fails, so no partial stream is returned.
                            if (val.Count < 6) throw new Exception("value length error");
                            for (int index = 0; index < 6; index++)
                            {
                                if (index == 4)
                                {
                                    lstb.Add((byte)((((int)val[index]) & 0xFF00) >> 8));
                                    lstb.Add((byte)((int)val[index] & 0x00ff));
                                }
                                else
                                    lstb.Add((byte)(Int32)val[index]);
                            } break;
                        case dataCmdCodeE.READERCOF:
                            // Writes 0x01, then 0x5a for one element or 01, item, value for two
                            // elements. Any other count emits only the 0x01.
                            lstb.Add(0x01);
                            if (val.Count == 1)
                            {
                                lstb.Add(0x5a);
                            }
                            else if (val.Count == 2)
                            {
                                lstb.Add(0x01);
                                lstb.Add((byte)(Param_ReaderConf)(val[0]));
                                lstb.Add((byte)(Int32)val[1]);
                            } break;
                        case dataCmdCodeE.FREQUENCY:
                            // An int equal to 0x5a writes the 0x5a marker, so 0x5a cannot be sent
                            // as a frequency value. Any other int writes 05 95 01 and the value
                            // big-endian.
                            lstb.Add(0x01);
                            if (val.Count == 1 && val[0] is int)
                            {
                                if ((int)val[0] == 0x5a)
                                {
                                    lstb.Add(0x5a);
                                }
                                else
                                {
                                    lstb.Add(0x05);
                                    lstb.Add(0x95);
                                    lstb.Add(0x01);
                                    byte[] fre = BitConverter.GetBytes((int)val[0]);
                                    Array.Reverse(fre);
                                    lstb.AddRange(fre);
                                }
                            }
                            else if (val.Count == 1 && val[0] is int[])
                            {
                                // An int[] writes a count byte of four times the array length,
                                // then 0x95, then each value big-endian. For example, two values
                                // give 08 95 plus eight bytes. Arrays of 64 or more entries wrap
                                // the count byte, since 64 × 4 = 256 becomes 0.
                                int[] fres = (int[])val[0];
                                lstb.Add((byte)(fres.Length * 4));
                                lstb.Add(0x95);
                                for (int index = 0; index < fres.Length; index++)
                                {
                                    byte[] fre = BitConverter.GetBytes(fres[index]);
                                    Array.Reverse(fre);
                                    lstb.AddRange(fre);
                                }
                            }
                            else
                            {
                                // Anything else throws, including lists with more than one
                                // element, so at most one frequency element is staged.
                                throw new Exception("param len error");
                            }
                            break;
                        case dataCmdCodeE.GETBLFWVER:
                        case dataCmdCodeE.GETSORT:
                            // These codes add nothing to the stream.
                            break;
                        case dataCmdCodeE.DEFBAUDRATE:
                            lstb.Add(0x01);
                            // Writes 0x01 and then the baud rate big-endian. For example, 115200
                            // gives 00 01 C2 00.
                            byte[] baudbytes = BitConverter.GetBytes((Int32)val[0]);
                            Array.Reverse(baudbytes);
                            lstb.AddRange(baudbytes);
                            break;
                        case dataCmdCodeE.WORKMODE:
                            lstb.Add(0x01);
                            // Active writes A5A55A5A and Passivity writes 00000000. Every other
                            // mode writes 5A5AA5A5, which GetValue decodes back as Trigger.
                            Param_WorkMode wcw = (Param_WorkMode)val[0];
                            if (wcw == Param_WorkMode.Active)
                                lstb.AddRange(ByteFormat.FromHex("A5A55A5A"));
                            else if (wcw == Param_WorkMode.Passivity)
                                lstb.AddRange(ByteFormat.FromHex("00000000"));
                            else
                                lstb.AddRange(ByteFormat.FromHex("5A5AA5A5"));
                            break;
                        case dataCmdCodeE.PROTOCOL:
                            lstb.Add(0x01);
                            // An empty list writes 01 5a. Otherwise it writes 01 05, the item byte
                            // and the item's value bytes, which is the layout GetValue's 0x05
                            // branch reads.
                            if (val.Count == 0)
                            {
                                lstb.Add(0x5a);
                            }
                            else
                            {
                                lstb.Add(0x05);
                                Param_Protocol ft = (Param_Protocol)(val[0]);
                                lstb.Add((byte)ft);
                                switch (ft)
                                {
                                    case Param_Protocol.Gen2_Session:
                                        lstb.Add((byte)(Session)val[1]);
                                        break;

                                    case Param_Protocol.Gen2_Target:
                                        // A target whose value is 0, or Target.B, writes 01 and
                                        // then the target byte. AB writes 00 00, and any other
                                        // target writes 00 01. These are the same pairs GetValue
                                        // maps back to A/B and AB/BA.
                                        if (((int)(Target)val[1] == 0) || ((Target)val[1]) == Target.B)
                                        {
                                            lstb.Add(0x01);
                                            lstb.Add((byte)(Target)val[1]);
                                        }
                                        else
                                        {
                                            lstb.Add(0x00);
                                            if (((Target)val[1]) == Target.AB)
                                                lstb.Add(0x00);
                                            else lstb.Add(0x01);
                                        }
                                        break;
                                    case Param_Protocol.Gen2_M:
                                        lstb.Add((byte)(Int32)val[1]);
                                        break;

                                    case Param_Protocol.Gen2_Q:
                                        // -1 writes the single byte 00. Any other Q writes 01 and
                                        // then the value. For example, 4 gives 01 04.
                                        if ((int)val[1] == -1)
                                            lstb.Add(0x00);
                                        else
                                        {
                                            lstb.Add(0x01);
                                            lstb.Add((byte)(int)val[1]);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            } break;
                        case dataCmdCodeE.REGION:
                            lstb.Add(0x01);
                            // A boxed int in val[0] writes the 0x5a marker. A Region writes its
                            // byte, and regions without a mapping write 0xff, which GetValue
                            // decodes as OPEN.
                            if (val[0] is int)
                            {
                                lstb.Add(0x5a);
                                break;
                            }
                            Region rec = (Region)val[0];
                            if (rec == Region.NA)
                                lstb.Add(0x1);
                            else if (rec == Region.PRC)
                                lstb.Add(0x6);
                            else if (rec == Region.EU)
                                lstb.Add(0x8);
                            else if (rec == Region.PRC2)
                                lstb.Add(0x0a);

                            else
                                lstb.Add(0xff);
                            break;
                        case dataCmdCodeE.RESET:
                            lstb.Add(0x01);
                            break;
                        case dataCmdCodeE.READFLAH:
                            // Writes a big-endian Int32 and then val[1] as one byte. val[1] must
                            // be a boxed byte, because unboxing a boxed int as byte throws
                            // InvalidCastException.
                            if (val.Count < 2) throw new Exception("value length error");
                            byte[] flashlens = BitConverter.GetBytes((Int32)val[0]);
                            Array.Reverse(flashlens);
                            lstb.AddRange(flashlens);
                            lstb.Add((byte)(val[1]));
                            break;
                        case dataCmdCodeE.MODULE:
                            lstb.Add(0x01);
                            // -1 marks a module type with no model constant and produces four 0xFF
                            // bytes.
                            int by = -1;
                            switch ((Reader.Module_Type)val[0])
                            {
                                case Reader.Module_Type.MODOULE_M5E:
                                    by = MODEL_M5E;
                                    break;
                                case Reader.Module_Type.MODOULE_M5E_PRC:
                                    by = MODEL_M5E_PRC;
                                    break;
                                case Reader.Module_Type.MODOULE_M5E_C:
                                    by = MODEL_M5E_COMPACT;
                                    break;
                                case Reader.Module_Type.MODOULE_M6E:
                                    by = MODEL_M6E;
                                    break;
                                case Reader.Module_Type.MODOULE_M6E_PRC:
                                    by = MODEL_M6E_PRC;
                                    break;
                                case Reader.Module_Type.MODOULE_M6E_MICRO:
                                    by = MODEL_M6E_MICRO;
                                    break;
                                case Reader.Module_Type.MODOULE_SLR1100:
                                    by = MODEL_SLR1100;
                                    break;
                                case Reader.Module_Type.MODOULE_SLR1200:
                                    by = MODEL_SLR1200;
                                    break;
                                case Reader.Module_Type.MODOULE_SLR3000:
                                    by = MODEL_SLR3000;
                                    break;
                                case Reader.Module_Type.MODOULE_SLR3100:
                                    by = MODEL_SLR3100;
                                    break;
                                case Reader.Module_Type.MODOULE_SLR3200:
                                    by = MODEL_SLR3200;
                                    break;
                                case Reader.Module_Type.MODOULE_SLR5100:
                                    by = MODEL_SLR5101;
                                    break;
                                case Reader.Module_Type.MODOULE_SLR5200:
                                    by = MODEL_SLR5200;
                                    break;
                                default:
                                    by = -1;
                                    break;
                            }
                            // No reversal is done here, so the four bytes stay in host order. On a
                            // little-endian host, MODEL_SLR1200 (161) gives A1 00 00 00, with the
                            // model byte first.
                            byte[] mtype = BitConverter.GetBytes(by);
                            lstb.AddRange(mtype);
                            break;
                        case dataCmdCodeE.SETTINGMODE:
                            lstb.Add(0x01);
                            // SettingMode writes 01 and WorkMode writes 00. Any other value writes
                            // only the leading 0x01.
                            Param_ConfigMode wc = (Param_ConfigMode)val[0];
                            if (wc == Param_ConfigMode.SettingMode)
                                lstb.Add(0x01);
                            else if (wc == Param_ConfigMode.WorkMode)
                                lstb.Add(0x00);
                            break;
                        case dataCmdCodeE.SORTHWER:
                            lstb.Add(0x01);
                            // val[0] must be a List<byte>, the same type GetValue puts first in
                            // its SORTHWER result. It is appended byte for byte.
                            lstb.AddRange((List<byte>)val[0]);
                            break;
                        case dataCmdCodeE.SWREBOOT:
                            lstb.Add(0x01);
                            break;
                        case dataCmdCodeE.TAGOP:
                            // Every key that a mode reads must exist in dval, even with a null
                            // value, because the Dictionary indexer throws KeyNotFoundException
                            // for a missing key.
                            lstb.Add(0x01);
                            List<byte> tagopaddarray = new List<byte>();
                            // Placeholder for the section length. Each mode overwrites it once the
                            // rest of the section is built. An unknown mode leaves it at 0 and
                            // emits just 01 00.
                            tagopaddarray.Add(0x00);
                            int tagopMode = (int)dval["TAGOP_MODE"];
                            if (tagopMode == 0 || tagopMode == 1)
                            {
                                tagopaddarray.Add(0x21);
                                // TAGOP_TIME must be a boxed Int16 and is written big-endian.
                                byte[] Ttime = BitConverter.GetBytes((Int16)dval["TAGOP_TIME"]);
                                Array.Reverse(Ttime);
                                tagopaddarray.AddRange(Ttime);
                                // Type byte flags. The filter form goes in the low bits: the bank
                                // value for an EPC filter at address 32, 0x04 for an EPC filter
                                // elsewhere, or the bank value for any other bank. 0x08 marks an
                                // inverted filter, and 0x10 marks present metadata.
                                byte type = 0;
                                if (dval["TAGOP_FILTER"] != null)
                                {
                                    Gen2TagFilter filter1 = (Gen2TagFilter)dval["TAGOP_FILTER"];
                                    if (filter1.FilterBank == (int)MemBank.EPC)
                                    {
                                        if (filter1.FilterAddress == 32)
                                            type |= (byte)filter1.FilterBank;
                                        else
                                            type |= 0x04;
                                    }
                                    else
                                        type |= (byte)filter1.FilterBank;
                                    type |= (byte)(filter1.IsInvert ? 0x08 : 0x00);
                                }
                                if (dval["TAGOP_META"] != null) type |= 0x10;
                                tagopaddarray.Add(type);
                                if (dval["TAGOP_META"] != null)
                                {
                                    IntegratedReader.MetadataFlag meta = (IntegratedReader.MetadataFlag)dval["TAGOP_META"];
                                    tagopaddarray.AddRange(meta.To_CmdData());
                                }
                                if (dval["TAGOP_FILTER"] != null)
                                {
                                    Gen2TagFilter filter1 = (Gen2TagFilter)dval["TAGOP_FILTER"];

                                    // The address is written only when the filter is not EPC at
                                    // address 32. The decoder keys this on bit 0x01 of the type
                                    // byte.
                                    if (filter1.FilterBank != (int)MemBank.EPC || filter1.FilterAddress != 32)
                                    {
                                        byte[] add = BitConverter.GetBytes(filter1.FilterAddress);
                                        Array.Reverse(add);
                                        tagopaddarray.AddRange(add);
                                    }
                                    tagopaddarray.Add((byte)filter1.FilterLength);
                                    tagopaddarray.AddRange(filter1.FilterData);
                                }
                                // The length excludes the length byte and the 0x21 marker. For
                                // example, with no filter and null metadata, [len, 21, t1, t2,
                                // type] has count 5, so len is 3.
                                tagopaddarray[0] = (byte)(tagopaddarray.Count - 2);
                            }
                            else if (tagopMode == 2)
                            {
                                tagopaddarray.Add(0x22);
                                // Mode 2 never sets 0x10. With no filter, a password sets the low
                                // nibble to 0x05, so the decoder reads a password but no filter.
                                byte type = 0;
                                if (dval["TAGOP_FILTER"] != null)
                                {
                                    Gen2TagFilter filter1 = (Gen2TagFilter)dval["TAGOP_FILTER"];
                                    if (filter1.FilterBank == (int)MemBank.EPC)
                                    {
                                        if (filter1.FilterAddress == 32)
                                            type |= (byte)filter1.FilterBank;
                                        else
                                            type |= 0x04;
                                    }
                                    else
                                        type |= (byte)filter1.FilterBank;
                                    type |= (byte)(filter1.IsInvert ? 0x08 : 0x00);
                                }
                                else
                                {
                                    if (dval["TAGOP_PWD"] != null)
                                        type |= 0x05;
                                }
                                tagopaddarray.Add(type);
                                // Two zero bytes follow the type byte. GetValue skips them before
                                // reading the time.
                                tagopaddarray.Add(0x00);
                                tagopaddarray.Add(0x00);
                                byte[] Ttimes = BitConverter.GetBytes((Int16)dval["TAGOP_TIME"]);
                                Array.Reverse(Ttimes);
                                tagopaddarray.AddRange(Ttimes);
                                if (dval["TAGOP_PWD"] != null)
                                {
                                    // TAGOP_PWD must be a boxed UInt32 here and is written
                                    // big-endian. For example, 0x1234ABCD gives 12 34 AB CD.
                                    byte[] pw = BitConverter.GetBytes((UInt32)dval["TAGOP_PWD"]);
                                    Array.Reverse(pw);
                                    tagopaddarray.AddRange(pw);
                                }
                                else if (dval["TAGOP_FILTER"] != null)
                                {
                                    // With a filter but no password, four zero bytes take the
                                    // password's place. GetBytes(0) is all zeros whatever the host
                                    // byte order.
                                    tagopaddarray.AddRange(BitConverter.GetBytes(0));
                                }
                                if (dval["TAGOP_FILTER"] != null)
                                {
                                    Gen2TagFilter filter2 = (Gen2TagFilter)dval["TAGOP_FILTER"];
                                    if (filter2.FilterBank != (int)MemBank.EPC || filter2.FilterAddress != 32)
                                    {
                                        byte[] add = BitConverter.GetBytes(filter2.FilterAddress);
                                        Array.Reverse(add);
                                        tagopaddarray.AddRange(add);
                                    }
                                    tagopaddarray.Add((byte)filter2.FilterLength);
                                    tagopaddarray.AddRange(filter2.FilterData);
                                }
                                // The fixed pair 03 29 comes before the metadata. GetValue skips
                                // these two bytes in mode 2.
                                tagopaddarray.Add(0x03);
                                tagopaddarray.Add(0x29);
                                if (dval["TAGOP_META"] != null)
                                {
                                    IntegratedReader.MetadataFlag meta = (IntegratedReader.MetadataFlag)dval["TAGOP_META"];
                                    tagopaddarray.AddRange(meta.To_CmdData());
                                }
                                // A trailing 00 ends the mode 2 section.
                                tagopaddarray.Add(0x00);
                                // Subtracts five more than the other modes. For example, with no
                                // filter, password or metadata, [len,22,type,00,00,t1,t2,03,29,00]
                                // has count 10, so len is 3.
                                tagopaddarray[0] = (byte)(tagopaddarray.Count - 2 - 5);
                            }
                            else if (tagopMode == 3)
                            {
                                tagopaddarray.Add(0x28);
                                byte[] Ttime = BitConverter.GetBytes((Int16)dval["TAGOP_TIME"]);
                                Array.Reverse(Ttime);
                                tagopaddarray.AddRange(Ttime);
                                byte type = 0;
                                // The flags are set as in mode 2, except that metadata also sets
                                // 0x10 here, as in mode 1.
                                if (dval["TAGOP_FILTER"] != null)
                                {
                                    Gen2TagFilter filter1 = (Gen2TagFilter)dval["TAGOP_FILTER"];
                                    if (filter1.FilterBank == (int)MemBank.EPC)
                                    {
                                        if (filter1.FilterAddress == 32)
                                            type |= (byte)filter1.FilterBank;
                                        else
                                            type |= 0x04;
                                    }
                                    else
                                        type |= (byte)filter1.FilterBank;
                                    type |= (byte)(filter1.IsInvert ? 0x08 : 0x00);
                                }
                                else
                                {
                                    if (dval["TAGOP_PWD"] != null)
                                        type |= 0x05;
                                }
                                if (dval["TAGOP_META"] != null) type |= 0x10;
                                tagopaddarray.Add(type);
                                if (dval["TAGOP_META"] != null)
                                {
                                    IntegratedReader.MetadataFlag meta = (IntegratedReader.MetadataFlag)dval["TAGOP_META"];
                                    tagopaddarray.AddRange(meta.To_CmdData());
                                }
                                // TAGOP_MEMBNK, TAGOP_MEMADR and TAGOP_MEMLEN must be boxed ints.
                                // The bank and length are cut to one byte, and the address is
                                // written big-endian as four bytes.
                                tagopaddarray.Add((byte)(int)dval["TAGOP_MEMBNK"]);
                                byte[] addrs = BitConverter.GetBytes((int)dval["TAGOP_MEMADR"]);
                                Array.Reverse(addrs);
                                tagopaddarray.AddRange(addrs);
                                tagopaddarray.Add((byte)(int)dval["TAGOP_MEMLEN"]);
                                if (dval["TAGOP_PWD"] != null)
                                {
                                    byte[] pw = BitConverter.GetBytes((UInt32)dval["TAGOP_PWD"]);
                                    Array.Reverse(pw);
                                    tagopaddarray.AddRange(pw);
                                }
                                else if (dval["TAGOP_FILTER"] != null)
                                {
                                    tagopaddarray.AddRange(BitConverter.GetBytes(0));
                                }
                                if (dval["TAGOP_FILTER"] != null)
                                {
                                    Gen2TagFilter filter2 = (Gen2TagFilter)dval["TAGOP_FILTER"];
                                    if (filter2.FilterBank != (int)MemBank.EPC || filter2.FilterAddress != 32)
                                    {
                                        byte[] add = BitConverter.GetBytes(filter2.FilterAddress);
                                        Array.Reverse(add);
                                        tagopaddarray.AddRange(add);
                                    }
                                    tagopaddarray.Add((byte)filter2.FilterLength);
                                    tagopaddarray.AddRange(filter2.FilterData);
                                }
                                // As in mode 1, the length excludes only the length byte and the
                                // 0x28 marker.
                                tagopaddarray[0] = (byte)(tagopaddarray.Count-2);

                            }
                            lstb.AddRange(tagopaddarray.ToArray()); 
                            break;
                        case dataCmdCodeE.WEGEN:
                            lstb.Add(0x01);
                            if (val.Count < 2) throw new Exception("value length error");
                            // Writes 0x01, the config byte and the value as big-endian Int16. For
                            // example, [1, 26] gives 01 01 00 1A. Values above 32767 wrap in the
                            // Int16 cast.
                            byte cfg = (byte)(int)val[0];
                            lstb.Add(cfg);
                            byte[] wiegandval = BitConverter.GetBytes((Int16)(int)val[1]);
                            Array.Reverse(wiegandval);
                            lstb.AddRange(wiegandval);
                            break;
                        case dataCmdCodeE.WRITEFLAH:
                            lstb.Add(0x01);
                            if (val.Count < 4) throw new Exception("value length error");
                            // val[0] and val[2] must be boxed bytes. The length byte comes from
                            // val[2] and is not compared with the length of the val[3] array.
                            byte lastflag = (byte)val[0];
                            lstb.Add(lastflag);
                            byte[] flashaddr = BitConverter.GetBytes((Int32)val[1]);
                            Array.Reverse(flashaddr);
                            lstb.AddRange(flashaddr);
                            byte leng = (byte)val[2];
                            lstb.Add(leng);
                            lstb.AddRange((byte[])val[3]);
                            break;
                        case dataCmdCodeE.LEDBUZZER:
                            lstb.Add(0x01);
                            // Only the low byte of the int is kept. For example, 0x102 writes 02.
                            lstb.Add((byte)(int)val[0]);
                            break;
                        case dataCmdCodeE.REBOOT:
                            lstb.Add(0x01);
                            break;
                        case dataCmdCodeE.INTERVAL:
                            lstb.Add(0x1);
                            // Writes 0x01 and then the value as big-endian Int16. For example, 500
                            // gives 01 F4.
                            byte[] bytevalue = BitConverter.GetBytes((Int16)(int)val[0]);
                            System.Array.Reverse(bytevalue);
                            lstb.AddRange(bytevalue);
                            break;
                    }
                }
            }
            return SpitToArry(lstb, MAXBYRES);
        }
        /// <summary>
        /// Cuts the stream into full chunks of count bytes, then one final chunk for any remainder.
        /// For example, 600 bytes with count 256 give 256, 256 and 88. An empty list gives no
        /// chunks, and count 0 throws DivideByZeroException.
        /// </summary>
        public List<byte[]> SpitToArry(List<byte> lb, int count)
        {
            List<byte[]> retlists = new List<byte[]>();
            byte[] read = lb.ToArray();
            int readcount = read.Length / count;
            for (int index = 0; index < readcount; index++)
            {
                byte[] list = new byte[count];
                Array.Copy(read, index * count, list, 0, count);
                retlists.Add(list);
            }
            if (read.Length % count != 0)
            {
                int leng = read.Length % count;
                byte[] list = new byte[leng];
                // The remainder is the last read.Length % count bytes, taken from the end of the
                // stream.
                Array.Copy(read, read.Length - leng, list, 0, leng);
                retlists.Add(list);
            }
            return retlists;
        }
        /// <summary>
        /// Get Read Settings Command bytes
        /// </summary>
        /// <returns></returns>
        public List<byte[]> GetParamlistReadbytes()
        {
            List<byte> lstb = new List<byte>();
            if (ParamList.Count > 0)
            {
                IDictionaryEnumerator enu = ParamList.GetEnumerator();
                while (enu.MoveNext())
                {
                    dataCmdCodeE mdc = (dataCmdCodeE)enu.Key;
                    // Every value must be a List<object>. A null value passes the cast, but
                    // indexing it in the branches below throws.
                    List<object> val = (List<object>)enu.Value;
                    switch (mdc)
                    {
                        case dataCmdCodeE.GETSORT:
                        case dataCmdCodeE.GETBLFWVER:
                        case dataCmdCodeE.WRITEFLAH:
                        case dataCmdCodeE.RESET:
                        case dataCmdCodeE.SWREBOOT:
                        case dataCmdCodeE.MODULE:
                        case dataCmdCodeE.WEGEN:
                        case dataCmdCodeE.CHECKFW:
                        case dataCmdCodeE.BOOTLOADER:
                        case dataCmdCodeE.BOOLOADORAPP:
                        case dataCmdCodeE.SORTHWER:
                        case dataCmdCodeE.SETTINGMODE:
                        case dataCmdCodeE.TAGOP:
                        case dataCmdCodeE.LEDBUZZER:
                        case dataCmdCodeE.GETSTATE:
                        case dataCmdCodeE.COMMUNITION:
                        case dataCmdCodeE.ANTANDPOW:
                        case dataCmdCodeE.DEFBAUDRATE:
                        case dataCmdCodeE.INTERVAL:
                            // Each of these codes contributes a single 00 byte.
                            lstb.Add(0x00);
                            break;
                        case dataCmdCodeE.WORKMODE:
                            lstb.Add(0x00); break;
                        case dataCmdCodeE.READFLAH:
                            lstb.Add(0x00); break;
                        case dataCmdCodeE.REGION:
                            lstb.Add(0x00); break;

                        case dataCmdCodeE.READERCOF:
                            // Writes 00 01 and then the staged item byte. The item is unboxed
                            // through Param_Protocol and only its byte value is sent.
                            lstb.Add(0x00);
                            lstb.Add(0x01);
                            lstb.Add((byte)(Param_Protocol)(val[0]));
                            break;
                        case dataCmdCodeE.FREQUENCY:
                            lstb.Add(0x00);
                            // val[0] must be a boxed int. 0 writes only 00, and any other value
                            // writes 00 01.
                            if (((int)val[0] == 0)) { }
                            else lstb.Add(0x01);
                            break;
                        case dataCmdCodeE.PROTOCOL:
                            lstb.Add(0x00);
                            // Writes 00 05 and then the item byte, using the same 05 marker
                            // GetValue expects for PROTOCOL replies.
                            lstb.Add(0x05); lstb.Add((byte)(Param_Protocol)(val[0]));
                            break;
                    }
                }
            }
            return SpitToArry(lstb, MAXREGISTER);
        }
        /// <summary>
        /// Feeds one byte into a 16-bit CRC with polynomial 0x1021, MSB first. Each step notes the
        /// top bit, shifts left, puts the next data bit into bit 0, and XORs with 0x1021 if the old
        /// top bit was set. For example, 0x8000 with a zero data bit becomes 0x1021.
        /// </summary>
        internal static UInt16 calcCRC8(UInt16 beginner, byte ch)
        {
            byte[] temp;
            byte tempbyte;
            byte mask = 0;
            mask = 0x80;
            byte check = 0;
            bool[] bitlist = new bool[16];
            for (int i = 0; i < 8; i++)
            {
                // The byte reversal puts the high byte first on little-endian hosts. BitArray
                // numbers bits from the low end of each byte, so reversing each 8-bit half makes
                // index 0 the value's bit 15.
                temp = BitConverter.GetBytes(beginner);
                Array.Reverse(temp);
                BitArray ba = new BitArray(temp);
                for (int index = 0; index < ba.Count; index++)
                {
                    bitlist[index] = ba[index];
                }
                Array.Reverse(bitlist, 0, 8);
                Array.Reverse(bitlist, 8, 8);
                for (int index = 0; index < ba.Count; index++)
                {
                    ba[index] = bitlist[index];
                }
                // Converting a bool through BitConverter gives 1 for true and 0 for false, so
                // tempbyte is the old top bit.
                tempbyte = BitConverter.GetBytes(ba.Get(0))[0];
                beginner <<= 1;
                check = (byte)(ch & mask);
                if (check != 0x00)
                {
                    beginner++;
                }
                if (tempbyte != 0x00)
                {
                    beginner ^= 0X1021;
                }
                mask >>= 1;
            }
            return beginner;


        }
        /// <summary>
        /// Calc Cmd CRC
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        internal static byte[] calcCRC(byte[] command)
        {
            // Seeds with 0xFFFF and runs the length byte, the command byte and then command[1]
            // payload bytes. The header at index 0 is not covered. The array must hold at least 3
            // + command[1] bytes.
            UInt16 crc = calcCRC8(0xFFFF, command[1]);
            crc = calcCRC8(crc, command[2]);
            byte[] retCrc = new Byte[2];
            if (command[1] != 0)
            {
                for (int i = 0; i < command[1]; i++)
                {
                    crc = calcCRC8(crc, command[3 + i]);
                }
            }
            retCrc = BitConverter.GetBytes(crc);
            // Reversal gives the high byte first on little-endian hosts, ready to append as the
            // frame's last two bytes.
            Array.Reverse(retCrc);
            return retCrc;
        }
        #endregion
        /// <summary>
        /// Build To Sub -> update Cmd
        /// </summary>
        /// <param name="Rcc"></param>
        /// <param name="udc"></param>
        /// <returns></returns>
        public byte[] Build_ToSubOp_Cmds(SUBReCmdCodeE Rcc, dataCmdCodeE udc)
        {
            // Frame: the ten-byte prefix, the sub-code high and low bytes, the data code, the
            // checksum of those three bytes and 0xBB. For example, SETSAVERE with FREQUENCY (0x95)
            // ends AA 44 95 83 BB, for 15 bytes in all.
            List<byte> list = new List<byte>();
            List<byte> retlist = new List<byte>();
            retlist.AddRange(getMTbytes());
            list.Add((byte)(((int)Rcc & 0xFF00) >> 8));
            list.Add((byte)((int)Rcc & 0X00ff));
            list.Add((byte)udc);
            // The checksum covers only list, so the prefix and the end byte are excluded. It is
            // added before Subendcode so it does not sum itself or the end byte.
            list.Add(GetSubcrc(list.ToArray()));
            list.Add(Subendcode);
            retlist.AddRange(list);
            return retlist.ToArray();
        }
        /// <summary>
        /// Same frame with data between the data code and the checksum. The checksum also covers
        /// data, and a null data array throws.
        /// </summary>
        public byte[] Build_ToSubOp_Cmds(SUBReCmdCodeE Rcc, dataCmdCodeE udc, byte[] data)
        {
            List<byte> list = new List<byte>();
            List<byte> retlist = new List<byte>();
            retlist.AddRange(getMTbytes());
            list.Add((byte)(((int)Rcc & 0xFF00) >> 8));
            list.Add((byte)((int)Rcc & 0X00ff));
            list.Add((byte)udc);
            list.AddRange(data);
            list.Add(GetSubcrc(list.ToArray()));
            list.Add(Subendcode);
            retlist.AddRange(list);
            return retlist.ToArray();
        }
        /// <summary>
        /// Build Cmd with data
        /// </summary>
        /// <param name="Rcc"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] Build_ToOp_Cmds(CmdCodeE Rcc, byte[] data)
        {
            // Frame: header, payload length, command, payload, then two CRC bytes, for 5 +
            // data.Length bytes. Payloads over 255 bytes wrap the length byte, and calcCRC then
            // covers only that wrapped count.
            byte[] cmd = new byte[5 + data.Length];
            cmd[0] = HeaderCode;
            cmd[1] = (byte)data.Length;
            cmd[2] = (byte)Rcc;
            for (int index = 0; index < data.Length; index++)
            {
                cmd[index + 3] = data[index];
            }
            // The CRC is computed while the last two bytes are still zero. calcCRC stops at index
            // 2 + length, so those zeros are not included.
            byte[] crc = calcCRC(cmd);
            cmd[cmd.Length - 2] = crc[0];
            cmd[cmd.Length - 1] = crc[1];
            return cmd;
        }
        /// <summary>
        /// Build Cmd without data
        /// </summary>
        /// <param name="Rcc"></param>
        /// <returns></returns>
        public byte[] Build_ToOp_Cmds(CmdCodeE Rcc)
        {
            // A frame with no payload: header, 00, command code, CRC, with the CRC taken over 00
            // and the command byte only.
            byte[] cmd = new byte[5];
            cmd[0] = HeaderCode;
            cmd[1] = 0x00;
            cmd[2] = (byte)Rcc;
            byte[] crc = calcCRC(cmd);
            cmd[cmd.Length - 2] = crc[0];
            cmd[cmd.Length - 1] = crc[1];
            return cmd;
        }




        /// <summary>
        /// Static and not readonly, so it is shared by all instances. It is the first byte of every
        /// Build_ToOp_Cmds frame, and calcCRC leaves it out of the CRC.
        /// </summary>
        private static byte HeaderCode = 0XFF;

        /// <summary>
        /// Does nothing. ParamList is created by its field initializer, so a new instance starts
        /// with no staged parameters.
        /// </summary>
        public IntegratedCmds()
        {
        }

        #region Model number
        /// <summary>
        /// Module model byte codes. GetValue matches a MODULE reply byte against them, and the
        /// MODULE write branch emits them as four host-order bytes.
        /// </summary>
        private const byte MODEL_M5E = 0x00;
        private const byte MODEL_M5E_COMPACT = 0x01;
        private const byte MODEL_M5E_PRC = 0x02;
        private const byte MODEL_M4E = 0x03;
        private const byte MODEL_M6E = 24;
        private const byte MODEL_M6E_PRC = 25;
        private const byte MODEL_M6E_MICRO = 32;
        private const byte MODEL_SLR1100 = 160;
        private const byte MODEL_SLR1200 = 161;
        private const byte MODEL_SLR3000 = 162;
        private const byte MODEL_SLR5101 = 163;
        private const byte MODEL_SLR5200 = 164;
        private const byte MODEL_SLR3100 = 165;
        private const byte MODEL_SLR3200 = 167;
        #endregion
    }
}
