// Part of the device stand-in ReaderSim: it stands in for the "EE" commands of the A7 main board's
// HC32F460 application, on the same line as the board's other commands:
//   EE 00 lenH lenL cmd flag content [CRC16-Modbus, low byte first, when flag & 02 (serial)]
//   → FF 00 lenH lenL cmd flag err(4) data [CRC16-Modbus over all before it, when flag & 02]
// err being a 32-bit library error code (0 = done). The board's command ids are its own, so it
// answers every id alike: it keeps one value per id. Content sets the id's value (no data back);
// no content reads it back, and an id that was never set is an unknown command
// (FAULT_INVALID_OPCODE). A frame with a bad CRC is dropped unanswered.
using System;
using System.Collections.Generic;

namespace ReaderSim
{
    public partial class State
    {
        /// <summary>The value kept for each EE command id.</summary>
        internal Dictionary<byte, byte[]> EeValues = new Dictionary<byte, byte[]>();
    }

    internal partial class Board
    {
        const uint EeUnknownCommand = 0x0101;

        /// <summary>Reads the rest of an EE frame whose 0xEE was read, and answers it.</summary>
        void EeCommand()
        {
            byte[] head = s.Take(5);
            if (head == null || head[0] != 0)
                return;
            int len = head[1] << 8 | head[2];
            byte cmd = head[3], flag = head[4];
            bool crc = (flag & 0x02) != 0;
            byte[] rest = s.Take(len + (crc ? 2 : 0));
            if (rest == null)
                return;
            byte[] frame = new byte[6 + len];
            frame[0] = 0xEE;
            Array.Copy(head, 0, frame, 1, 5);
            Array.Copy(rest, 0, frame, 6, len);
            if (crc && Modbus(frame, frame.Length) != (rest[len] | rest[len + 1] << 8))
                return;

            uint err = 0;
            byte[] data = new byte[0];
            lock (s.State)
            {
                if (len > 0)
                {
                    byte[] v = new byte[len];
                    Array.Copy(rest, v, len);
                    s.State.EeValues[cmd] = v;
                }
                else if (!s.State.EeValues.TryGetValue(cmd, out data))
                {
                    data = new byte[0];
                    err = EeUnknownCommand;
                }
            }

            byte[] r = new byte[10 + data.Length + (crc ? 2 : 0)];
            r[0] = 0xFF;
            r[2] = (byte)(data.Length >> 8);
            r[3] = (byte)data.Length;
            r[4] = cmd;
            r[5] = flag;
            for (int i = 0; i < 4; i++)
                r[6 + i] = (byte)(err >> (24 - 8 * i));
            Array.Copy(data, 0, r, 10, data.Length);
            if (crc)
            {
                int c = Modbus(r, 10 + data.Length);
                r[10 + data.Length] = (byte)c;
                r[11 + data.Length] = (byte)(c >> 8);
            }
            s.Reply(r);
        }

        /// <summary>CRC16-Modbus: seed 0xFFFF, reflected polynomial 0xA001.</summary>
        static int Modbus(byte[] d, int len)
        {
            int c = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                c ^= d[i];
                for (int j = 0; j < 8; j++)
                    c = (c & 1) != 0 ? (c >> 1) ^ 0xA001 : c >> 1;
            }
            return c;
        }
    }
}
