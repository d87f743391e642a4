// Part of the device stand-in ReaderSim: it stands in for the board of the integrated serial reader
// (--board INTEGRATED). It answers IOGET with "YITIJI", and takes the firmware update as module
// frames  FF len AA "configxxxx" AA 43 item data sum BB CRC  (sum: low byte of the bytes from AA
// to the end of data):  09 01  enters its bootloader;  01 01 flag addr(4) words data  writes the
// words * 4 bytes at addr;  08 addr(4) words(4) s0 s1 s2 s3  checks the words * 4 bytes at addr,
// s[k] being the low byte of the sum of every fourth byte from k (unwritten bytes read 0xFF);
// 0C 01  runs the application. The answer is  FF len AA status(2) "configxxxx" AA 43 item sum BB
// CRC. A bad frame gets 0x0105, an unknown item or one outside the bootloader 0x0101, a wrong
// length 0x0100, a failed check 0x0302. Everything else is the A7 board's.
using System.Collections.Generic;
using System.Text;

namespace ReaderSim
{
    public partial class State
    {
        public bool IntegratedInBootloader;
        /// <summary>The integrated board's flash as written, by byte address.</summary>
        public Dictionary<uint, byte> IntegratedFlash = new Dictionary<uint, byte>();
    }

    internal partial class Board
    {
        bool IntegratedIoGet()
        {
            if (s.State.Board != "INTEGRATED")
                return false;
            s.Reply(Encoding.ASCII.GetBytes("YITIJI"));
            return true;
        }
    }

    internal partial class M5eModule
    {
        const ushort FlashError = 0x0302;

        /// <summary>Answers an update item of the integrated board; null on another board or frame.</summary>
        byte[] Integrated(byte[] a)
        {
            if (st.Board != "INTEGRATED" || a.Length < 15 || Encoding.ASCII.GetString(a, 0, 10) != "configxxxx")
                return null;
            int sum = 0;
            for (int i = 10; i < a.Length - 2; i++)
                sum += a[i];
            Check(a[10] == 0xAA && a[11] == 0x43 && a[a.Length - 2] == (byte)sum && a[a.Length - 1] == 0xBB, InvalidParam);
            byte item = a[12];
            byte[] d = a[13..(a.Length - 2)];
            Check(item == 0x09 || st.IntegratedInBootloader && (item == 0x01 || item == 0x08 || item == 0x0C), InvalidOpcode);
            if (item == 0x01)
            {
                Check(d.Length > 6 && d.Length == 7 + d[6] * 4, WrongLength);
                for (int i = 7; i < d.Length; i++)
                    st.IntegratedFlash[U32(d, 2) + (uint)i - 7] = d[i];
            }
            else if (item == 0x08)
            {
                Check(d.Length == 12, WrongLength);
                byte b;
                for (uint i = 0; i < U32(d, 4) * 4; i++)
                    d[8 + i % 4] -= st.IntegratedFlash.TryGetValue(U32(d, 0) + i, out b) ? b : (byte)0xFF;
                Check(U32(d, 8) == 0, FlashError);
            }
            else
            {
                Check(d.Length == 1 && d[0] == 1, WrongLength);
                st.IntegratedInBootloader = item == 0x09;
            }
            List<byte> r = new List<byte>(a[0..13]);
            r.Add((byte)(0xAA + 0x43 + item));
            r.Add(0xBB);
            return r.ToArray();
        }
    }
}
