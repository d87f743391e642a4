// Part of the device stand-in ReaderSim: one host connection to the simulated RFID reader. It
// stands in for the reader's serial line as its main board sees it: bytes starting with 0xFF go to
// the module's frame parser, the A7 main board's ASCII commands go to the board, anything else is
// dropped. Each connection has its own parser; the device state is shared.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ReaderSim
{
    internal partial class Session
    {
        /// <summary>Gap after which a partly received frame or command is discarded.</summary>
        internal const int InterByteMs = 150;

        readonly Stream stream;
        readonly Action drop;
        internal readonly State State;
        readonly Board board;
        readonly M5eModule module;
        readonly R902Module r902;

        readonly Queue<byte> rx = new Queue<byte>();
        int pushback = -1;
        bool closed;

        internal Session(Stream stream, State state, Action drop)
        {
            this.stream = stream;
            this.drop = drop;
            State = state;
            board = new Board(this);
            module = new M5eModule(this);
            r902 = state.Module.StartsWith("R902") ? new R902Module(this) : null;
        }

        /// <summary>Serves the connection until the host closes it or it is dropped.</summary>
        internal void Run()
        {
            Thread pump = new Thread(Pump);
            pump.IsBackground = true;
            pump.Start();
            while (true)
            {
                int b = Next(Timeout.Infinite);
                if (b < 0)
                    return;
                if (BootByte(b))
                    continue;
                if (b == 0xFF && State.Arm9)
                    module.SlFrame();
                else if (r902 != null && (b == 0xAA || b == 0xFF))
                    r902.Frame(b);
                else if (b == 0xFF)
                    module.Frame();
                else if (State.Board != "NONE")
                    board.Command(b);
            }
        }

        void Pump()
        {
            byte[] buf = new byte[1024];
            try
            {
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    lock (rx)
                    {
                        for (int i = 0; i < n; i++)
                            rx.Enqueue(buf[i]);
                        Monitor.PulseAll(rx);
                    }
            }
            catch (Exception)
            {
            }
            lock (rx)
            {
                closed = true;
                Monitor.PulseAll(rx);
            }
        }

        /// <summary>Next received byte, or -1 on timeout or when the connection is gone.</summary>
        internal int Next(int timeoutMs)
        {
            if (pushback >= 0)
            {
                int p = pushback;
                pushback = -1;
                return p;
            }
            lock (rx)
            {
                while (rx.Count == 0)
                {
                    if (closed || !Monitor.Wait(rx, timeoutMs))
                        return -1;
                }
                return rx.Dequeue();
            }
        }

        internal void Unread(int b)
        {
            pushback = b;
        }

        /// <summary>Reads the n args and the CRC (over len, opcode and args) of a frame whose length and opcode were read; the args, or null when they do not all come or the CRC fails.</summary>
        internal byte[] TakeArgs(int n, int op)
        {
            return TakeChecked(new byte[] { (byte)n, (byte)op }, n);
        }

        /// <summary>Reads n args and a CRC over head and args; the args, or null when they do not all come or the CRC fails.</summary>
        internal byte[] TakeChecked(byte[] head, int n)
        {
            byte[] rest = Take(n + 2);
            if (rest == null)
                return null;
            byte[] body = new byte[head.Length + n];
            Array.Copy(head, body, head.Length);
            Array.Copy(rest, 0, body, head.Length, n);
            ushort crc = M5eModule.Crc(body, 0, body.Length);
            if (rest[n] != (byte)(crc >> 8) || rest[n + 1] != (byte)crc)
                return null;
            byte[] a = new byte[n];
            Array.Copy(rest, a, n);
            return a;
        }

        /// <summary>Reads the rest of a run of 0xFF bytes whose first three were read; true when the run is 32 or more long, as the board's reset line sends.</summary>
        internal bool ResetRun()
        {
            int run = 3, b;
            while ((b = Next(InterByteMs)) == 0xFF)
                run++;
            if (b >= 0)
                Unread(b);
            return run >= 32;
        }

        /// <summary>Reads count bytes with the inter-byte timeout; null when they do not all come.</summary>
        internal byte[] Take(int count)
        {
            byte[] r = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int b = Next(InterByteMs);
                if (b < 0)
                    return null;
                r[i] = (byte)b;
            }
            return r;
        }

        /// <summary>
        /// Answers a complete request (reply may be null for commands without an answer), or
        /// drops the connection instead when a drop is pending.
        /// </summary>
        internal void Reply(byte[] reply)
        {
            bool dropIt;
            lock (State)
                dropIt = State.TakeDrop();
            if (dropIt)
            {
                drop();
                return;
            }
            if (reply == null)
                return;
            lock (State)
                if (State.TakeCorrupt())
                    reply[reply.Length - 1] ^= 0xFF;
            try
            {
                lock (stream)
                    stream.Write(reply, 0, reply.Length);
                stream.Flush();
            }
            catch (Exception)
            {
            }
        }
    }
}
