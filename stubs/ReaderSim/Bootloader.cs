// Part of the device stand-in ReaderSim: it stands in for the bootloader of the RFID reader's A7
// (ARM7) main board. "INITUPFV" sends the running board into its bootloader, which from then on
// takes only frames  FF lenH lenL code data CRC  (CRC as the module's, over everything after FF)
// and answers  FF lenH lenL code status(2) data CRC,  a nonzero status being the library's error
// code; every other byte is dropped. Codes: 00 bootloader version, 01 application version (+
// bootloader version), 02 write a 256-byte flash page, 04 verify the application, 05 verify the
// boot parameters, 06 set the module link's baud rate, 07 relay a module frame, 08 boot the
// application, 09/0A module power on/off. Flash page p lies at 0x100000 + p * 256 (p a signed
// 16-bit number); the boot parameters (page 1023, this bootloader being a V2 one) are
//   updateflag addr len crc version checksum  (little-endian 32-bit words, checksum = sum + 123),
// crc being the module frame CRC over the application's len bytes at addr. Booting takes the
// application if the parameters are whole, its update flag is 0 and its CRC holds; the board then
// reports the parameters' version word as its version (VER, code 01).
using System;
using System.Collections.Generic;
using System.Text;

namespace ReaderSim
{
    public partial class State
    {
        /// <summary>The main board runs its bootloader (after INITUPFV) until code 08 boots the application.</summary>
        public bool BoardInBootloader;
        /// <summary>Version of the board's bootloader; '1' in its second byte marks the V2 kind.</summary>
        public byte[] BoardBootloader = { 2, (byte)'1', 0, 1 };
        /// <summary>The board's flash, 256-byte pages by (signed) page number.</summary>
        internal Dictionary<int, byte[]> BoardFlash = new Dictionary<int, byte[]>();
        internal bool ModulePowered = true;
        internal uint RelayBaud = 115200;
    }

    internal partial class Session
    {
        internal M5eModule Module
        {
            get { return module; }
        }

        /// <summary>While the board runs its bootloader, it takes every byte: frames from 0xFF, the rest dropped.</summary>
        internal bool BootByte(int b)
        {
            lock (State)
                if (!State.BoardInBootloader)
                    return false;
            if (b == 0xFF)
                board.BootFrame();
            return true;
        }
    }

    internal partial class Board
    {
        class BootError : Exception
        {
            internal readonly ushort Status;
            internal BootError(ushort status) { Status = status; }
        }

        const int ParamsPage = 1023;
        // The library's error codes (Reader_ErrCode) the bootloader answers with.
        const ushort VerifyFlashErr = 0x9012, VerifyParamsErr = 0x9015, OutOfRange = 0x902e;

        /// <summary>"INITUPFV": the board restarts into its bootloader.</summary>
        void InitUpdate()
        {
            byte[] rest = s.Take(3);
            if (rest == null || Encoding.ASCII.GetString(rest) != "PFV")
                return;
            lock (s.State)
                s.State.BoardInBootloader = true;
        }

        /// <summary>Reads the rest of a bootloader frame whose 0xFF was read, and answers it.</summary>
        internal void BootFrame()
        {
            byte code;
            byte[] d = s.TakeSlFrame(out code);
            if (d == null)
                return;
            ushort status = 0;
            byte[] data = new byte[0];
            try
            {
                lock (s.State)
                    data = BootCommand(code, d);
            }
            catch (BootError e)
            {
                status = e.Status;
            }
            catch (IndexOutOfRangeException)
            {
                status = OutOfRange;
            }
            s.Reply(M5eModule.SlBuild(code, status, data));
        }

        static void Check(bool ok, ushort status)
        {
            if (!ok)
                throw new BootError(status);
        }

        byte[] BootCommand(byte code, byte[] d)
        {
            State st = s.State;
            List<byte> r = new List<byte>();
            switch (code)
            {
                case 0x00:
                    r.AddRange(st.BoardBootloader);
                    break;
                case 0x01:
                    r.AddRange(st.BoardVersion);
                    r.AddRange(st.BoardBootloader);
                    break;
                case 0x02:      // page(2) wordaddr(2) data: the page is erased and programmed
                    int off = (d[2] << 8 | d[3]) * 4;
                    Check(d.Length - 4 + off <= 256, OutOfRange);
                    byte[] page = new byte[256];
                    for (int i = 0; i < 256; i++)
                        page[i] = 0xFF;
                    Array.Copy(d, 4, page, off, d.Length - 4);
                    st.BoardFlash[(short)(d[0] << 8 | d[1])] = page;
                    break;
                case 0x04:
                    uint[] p = Params(st);
                    Check(p != null, VerifyParamsErr);
                    Check(AppCrc(st, p) == p[3], VerifyFlashErr);
                    break;
                case 0x05:
                    Check(Params(st) != null, VerifyParamsErr);
                    break;
                case 0x06:      // comid baud(4)
                    Check(d.Length == 5 && d[0] == 1, OutOfRange);
                    st.RelayBaud = (uint)(d[1] << 24 | d[2] << 16 | d[3] << 8 | d[4]);
                    break;
                case 0x07:      // timeout(2) delay(2) frame: the module's reply, nothing when it is silent
                    Check(d.Length > 4, OutOfRange);
                    if (st.ModulePowered && st.RelayBaud == st.ModuleBaud)
                    {
                        byte[] frame = new byte[d.Length - 4];
                        Array.Copy(d, 4, frame, 0, frame.Length);
                        byte[] reply = s.Module.Relay(frame);
                        if (reply != null)
                            r.AddRange(reply);
                    }
                    break;
                case 0x08:
                    if (st.BoardFlash.ContainsKey(ParamsPage))
                    {
                        uint[] q = Params(st);
                        Check(q != null, VerifyParamsErr);
                        Check(q[0] == 0 && AppCrc(st, q) == q[3], VerifyFlashErr);
                        st.BoardVersion = new byte[] { (byte)(q[4] >> 24), (byte)(q[4] >> 16), (byte)(q[4] >> 8), (byte)q[4] };
                    }
                    st.BoardInBootloader = false;
                    break;
                case 0x09:      // module power on: it starts afresh and runs its application
                    if (!st.ModulePowered)
                    {
                        st.ResetModule();
                        st.ModuleInBootloader = !st.ModuleAppValid;
                    }
                    st.ModulePowered = true;
                    break;
                case 0x0A:
                    st.ModulePowered = false;
                    break;
                default:
                    throw new BootError(OutOfRange);
            }
            return r.ToArray();
        }

        /// <summary>The boot parameters (updateflag addr len crc version), or null when the page does not hold whole ones.</summary>
        static uint[] Params(State st)
        {
            byte[] pg;
            if (!st.BoardFlash.TryGetValue(ParamsPage, out pg))
                return null;
            uint[] w = new uint[6];
            for (int i = 0; i < 6; i++)
                w[i] = (uint)(pg[i * 4] | pg[i * 4 + 1] << 8 | pg[i * 4 + 2] << 16 | pg[i * 4 + 3] << 24);
            if (w[0] + w[1] + w[2] + w[3] + w[4] + 123 != w[5])
                return null;
            return w;
        }

        /// <summary>The CRC of the len bytes of flash at addr (unwritten bytes read 0xFF).</summary>
        static uint AppCrc(State st, uint[] p)
        {
            if (p[2] > 0x100000)
                return 0xFFFFFFFF;
            byte[] img = new byte[p[2]];
            for (long i = 0; i < img.Length; i++)
            {
                long a = p[1] + i - 0x100000;
                int pg = (int)Math.Floor(a / 256.0);
                byte[] page;
                img[i] = st.BoardFlash.TryGetValue(pg, out page) ? page[a - pg * 256L] : (byte)0xFF;
            }
            return M5eModule.Crc(img, 0, img.Length);
        }
    }
}
