/*
 * Module commands for a reader on an ARM9 main board. The board carries the module's opcodes in
 * its own frame, which has a two-byte length: the host sends FF lenH lenL opcode data CRC, and the
 * board answers FF lenH lenL opcode stH stL data CRC. The length counts the data only, and the CRC
 * covers every byte after FF, as r902Command.calcReturnCRC computes it (Reader.getResp reads the
 * replies the same way). The link is SLTcpByteStream on TCP port 8090. SLFrameStream puts each
 * frame that m5eCommands writes into that form and turns each reply back into the module's form,
 * so every m5eCommands operation runs unchanged.
 */
using System;
using LanmeBex;

namespace ModuleLibrary
{
    class SLm5eCommands : m5eCommands
    {
        /// <summary>
        /// TCP port of the ARM9 board, used when the address names none.
        /// </summary>
        internal const int SLPort = 8090;

        /// <summary>
        /// The board link itself, which takes and gives the board's frames as they are.
        /// </summary>
        internal SLTcpByteStream Link = null;

        public override void Open(string source)
        {
            m5e.SourUrl = source;
            m5e.Open();
            m5e.writeTimeout = TransportTimeout;
            IsM5eOpen = true;
        }

        internal override void Init(string devurl, LanmeBex.ReaderType type)
        {
            Link = new SLTcpByteStream();
            Link.SetPort(SLPort);
            m5e = new SLFrameStream(Link);
        }
    }

    /// <summary>
    /// The module's frames over the board link: a module frame written here goes out in the
    /// board's form (anything else goes out as it is), and reads return the board's next reply in
    /// the module's form FF len opcode stH stL data CRC.
    /// </summary>
    class SLFrameStream : ByteStream
    {
        ByteStream link;
        byte[] reply = new byte[0];
        int replypos = 0;

        internal SLFrameStream(ByteStream link)
        {
            this.link = link;
        }

        /// <summary>
        /// The frame followed by the CRC of every byte after its FF, the CRC that both frame forms
        /// end with.
        /// </summary>
        static byte[] AddCRC(byte[] frame)
        {
            byte[] crc = r902Command.calcReturnCRC(frame);
            byte[] r = new byte[frame.Length + 2];
            Array.Copy(frame, r, frame.Length);
            Array.Copy(crc, 0, r, frame.Length, 2);
            return r;
        }

        internal override void Write(byte[] buffer, int offset, int count)
        {
            byte[] f = new byte[count];
            Array.Copy(buffer, offset, f, 0, count);
            if (count < 5 || f[0] != M5eConstants.MSG_HEADER || f[1] + 5 != count
                || ByteConv.ToU16(m5eCommands.calcCRC(f), 0) != ByteConv.ToU16(f, count - 2))
            {
                link.Write(buffer, offset, count);
                return;
            }
            byte[] sl = new byte[count - 1];
            sl[0] = 0xFF;
            sl[1] = 0;
            sl[2] = f[1];
            Array.Copy(f, 2, sl, 3, f[1] + 1);
            sl = AddCRC(sl);
            link.Write(sl, 0, sl.Length);
        }

        /// <summary>
        /// Reads one reply of the board; a reply that does not start with FF is handed on as it
        /// arrives, up to the count the caller wants.
        /// </summary>
        byte[] NextReply(int count)
        {
            byte[] head = new byte[Math.Max(count, 3)];
            ReadAll(link, head, 0, 1);
            if (head[0] != 0xFF)
            {
                Array.Resize(ref head, count > 1 ? link.Read(head, 1, count - 1) + 1 : 1);
                return head;
            }
            ReadAll(link, head, 1, 2);
            int len = head[1] << 8 | head[2];
            byte[] sl = new byte[len + 8];
            Array.Copy(head, sl, 3);
            ReadAll(link, sl, 3, len + 5);
            byte[] body = new byte[len + 6];
            Array.Copy(sl, body, body.Length);
            if (ByteConv.ToU16(r902Command.calcReturnCRC(body), 0) != ByteConv.ToU16(sl, len + 6))
                throw new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            byte[] m = new byte[len + 5];
            m[0] = M5eConstants.MSG_HEADER;
            m[1] = (byte)len;
            Array.Copy(sl, 3, m, 2, len + 3);
            return AddCRC(m);
        }

        internal override int Read(byte[] buffer, int offset, int count)
        {
            if (replypos == reply.Length)
            {
                reply = NextReply(count);
                replypos = 0;
            }
            int n = Math.Min(count, reply.Length - replypos);
            Array.Copy(reply, replypos, buffer, offset, n);
            replypos += n;
            return n;
        }

        internal override int Atom_Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer, offset, count);
        }

        internal override void ClearRecvBuffer()
        {
            reply = new byte[0];
            replypos = 0;
            link.ClearRecvBuffer();
        }

        internal override void GetUrlAddr(ref string ip, ref string subnet, ref string gateway, ref byte[] mac)
        {
            link.GetUrlAddr(ref ip, ref subnet, ref gateway, ref mac);
        }

        internal override void SetUrlAddr(string ip, string subnet, string gateway, byte[] mac)
        {
            link.SetUrlAddr(ip, subnet, gateway, mac);
        }

        internal override void Open()
        {
            link.Open();
        }

        internal override void Close()
        {
            reply = new byte[0];
            replypos = 0;
            link.Close();
        }

        internal override int readTimeout
        {
            get { return link.readTimeout; }
            set { link.readTimeout = value; }
        }

        internal override int writeTimeout
        {
            get { return link.writeTimeout; }
            set { link.writeTimeout = value; }
        }

        internal override int PhySpeed
        {
            set { link.PhySpeed = value; }
        }

        internal override string SourUrl
        {
            set { link.SourUrl = value; }
        }

        internal override bool IsOpen
        {
            get { return link.IsOpen; }
        }

        internal override StreamType SourType
        {
            get { return link.SourType; }
        }
    }
}
