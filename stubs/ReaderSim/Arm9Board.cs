// Part of the device stand-in ReaderSim: it stands in for an ARM9 main board (--board ARM9,
// ARM9_WIFI, ARM9_V2 or ARM9_WIFI_V2) in front of the reader module. The board answers IOGET with
// "SLPO", its letter and the module's code, and passes the module's opcodes in its own frames
//   FF lenH lenL opcode args CRC  →  FF lenH lenL opcode status payload CRC
// (the length counts args or payload only; the CRC covers every byte after FF), and streams the
// module's async frames in the same form. It listens on port 8090 as well as on the main port,
// where detection asks IOGET, and answers both from the same module state and tag field.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ReaderSim
{
    public partial class Options
    {
        /// <summary>--board A7|ARM9|ARM9_WIFI|ARM9_V2|ARM9_WIFI_V2.</summary>
        public string Board = "A7";
    }

    public partial class State
    {
        /// <summary>The main board in front of the module.</summary>
        public string Board = "A7";

        internal bool Arm9 { get { return Arm9Letters.ContainsKey(Board); } }

        /// <summary>Letter of each ARM9 board in its IOGET reply.</summary>
        static readonly Dictionary<string, char> Arm9Letters = new Dictionary<string, char>
        {
            { "ARM9", 'T' }, { "ARM9_WIFI", 'W' }, { "ARM9_V2", 'X' }, { "ARM9_WIFI_V2", 'Y' },
        };

        /// <summary>Code of each module in an ARM9 board's IOGET reply.</summary>
        static readonly Dictionary<string, byte> Arm9ModuleCodes = new Dictionary<string, byte>
        {
            { "M5E", 1 }, { "M5E_PRC", 2 }, { "M5E_C", 3 }, { "M6E", 4 }, { "M6E_PRC", 5 },
            { "SLR1100", 8 }, { "M6E_MICRO", 9 }, { "SLR1200", 10 }, { "SLR3000", 11 }, { "SLR3100", 12 },
            { "SLR3200", 13 }, { "SLR5100", 14 }, { "SLR5200", 15 }, { "SLR5300", 16 }, { "SFM2100", 0xB1 },
        };

        /// <summary>Sets the main board; an ARM9 board takes only a module it has a code for.</summary>
        public void SetBoard(string board)
        {
            board = board.ToUpperInvariant();
            if (board != "A7" && board != "NONE" && board != "A7_CUSTOM" && board != "INTEGRATED" && !Arm9Letters.ContainsKey(board))
                throw new ArgumentException("unknown board " + board);
            if (Arm9Letters.ContainsKey(board) && !Arm9ModuleCodes.ContainsKey(Module))
                throw new ArgumentException("an ARM9 board has no code for module " + Module);
            Board = board;
        }

        /// <summary>"SLPO", the board's letter and the module's code.</summary>
        internal byte[] Slpo()
        {
            List<byte> r = new List<byte>(System.Text.Encoding.ASCII.GetBytes("SLPO"));
            r.Add((byte)Arm9Letters[Board]);
            r.Add(Arm9ModuleCodes[Module]);
            return r.ToArray();
        }
    }

    public partial class Simulator
    {
        /// <summary>Port of an ARM9 board's frames.</summary>
        public const int Arm9Port = 8090;

        TcpListener arm9Listener;

        /// <summary>On an ARM9 board, starts listening on 127.0.0.1:8090 too.</summary>
        void StartArm9()
        {
            if (!State.Arm9)
                return;
            arm9Listener = new TcpListener(IPAddress.Loopback, Arm9Port);
            if (OperatingSystem.IsLinux())
                arm9Listener.Server.SetRawSocketOption(1, 2, BitConverter.GetBytes(1));
            arm9Listener.Start();
            Thread t = new Thread(Accept);
            t.IsBackground = true;
            t.Start(arm9Listener);
        }

        void StopArm9()
        {
            if (arm9Listener != null)
                arm9Listener.Stop();
            arm9Listener = null;
        }
    }

    internal partial class Session
    {
        /// <summary>
        /// Reads the rest of a frame  FF lenH lenL code data CRC  (ARM9 board and A7 bootloader)
        /// whose 0xFF was read: its data and code, or null when it is not whole or its CRC fails.
        /// </summary>
        internal byte[] TakeSlFrame(out byte code)
        {
            code = 0;
            byte[] head = Take(3);
            if (head == null)
                return null;
            code = head[2];
            return TakeChecked(head, head[0] << 8 | head[1]);
        }
    }

    internal partial class Board
    {
        /// <summary>Answers IOGET as an ARM9 board does; false on an A7 board.</summary>
        bool Arm9IoGet()
        {
            if (!s.State.Arm9)
                return false;
            s.Reply(s.State.Slpo());
            return true;
        }
    }

    internal partial class M5eModule
    {
        /// <summary>Reads the rest of an ARM9 board frame whose 0xFF header was read, and answers it.</summary>
        internal void SlFrame()
        {
            byte op;
            byte[] a = s.TakeSlFrame(out op);
            if (a == null)
                return;
            byte[] payload;
            ushort status = Answer(op, a, out payload);
            s.Reply(SlBuild(op, status, payload));
            AfterReply();
        }

        /// <summary>A frame in the board's form: FF lenH lenL opcode status payload CRC.</summary>
        internal static byte[] SlBuild(byte op, ushort status, byte[] payload)
        {
            byte[] f = new byte[payload.Length + 8];
            f[0] = 0xFF;
            f[1] = (byte)(payload.Length >> 8);
            f[2] = (byte)payload.Length;
            f[3] = op;
            f[4] = (byte)(status >> 8);
            f[5] = (byte)status;
            Array.Copy(payload, 0, f, 6, payload.Length);
            ushort crc = Crc(f, 1, payload.Length + 5);
            f[payload.Length + 6] = (byte)(crc >> 8);
            f[payload.Length + 7] = (byte)crc;
            return f;
        }
    }
}
