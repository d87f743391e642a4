using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// Integrated serial reader (board answers IOGET with "YITIJI"); used for the firmware update,
    /// sent as the bootloader items of IntegratedCmds.
    /// </summary>
    internal class IntegratedReader
    {
        /// <summary>
        /// Reply frame: header, data length, command, two status bytes, data, two CRC bytes.
        /// </summary>
        public class DataCmdReturn : M5eReader.R2000Command.R2000DataCmdReturn
        {
        }

        /// <summary>
        /// Tag metadata flags, two bytes big-endian on the wire.
        /// </summary>
        public class MetadataFlag : r902Command.R902MetadataFlag
        {
            public MetadataFlag(int mflag)
                : base(mflag)
            {
            }
        }

        private const uint FLASHADDR = 0x0010A000;
        private const int FLASHBLOCK = 128;
        private ByteStream bs;
        private IntegratedCmds icmds = new IntegratedCmds();

        /// <summary>
        /// Open the link: serial port for "com..." ("comN" or "comN:baud"), TCP otherwise ("ip" or "ip:port").
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="baud"></param>
        /// <returns></returns>
        public static IntegratedReader Create(string uri, int baud)
        {
            IntegratedReader rdr = new IntegratedReader();
            string url = uri.ToLower();
            if (url.StartsWith("com"))
                rdr.bs = new SerialByteStream();
            else if (url.StartsWith("usb"))
                rdr.bs = new UsbHidBytesStream();
            else
                rdr.bs = new ARM7SerialOverTcpByteStream();
            rdr.bs.SourUrl = url;
            rdr.bs.Open();
            rdr.bs.PhySpeed = baud;
            rdr.bs.readTimeout = 5000;
            return rdr;
        }

        /// <summary>
        /// Update Frimware: enter bootloader, write the file in 128-byte blocks, check it, run the app.
        /// The link is closed at the end.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="uiupdate">progress (optional, can be null)</param>
        public void FirmwareLoad(string file, Reader.FirmwareUpdate uiupdate)
        {
            try
            {
                byte[] fw = File.ReadAllBytes(file);
                if (fw.Length % 4 != 0)
                    throw new Exception("firmware file length error");

                try
                {
                    SendUpdate(IntegratedCmds.dataCmdCodeE.BOOTLOADER, new List<object>());
                }
                catch (OpFaidedException)
                {
                    Thread.Sleep(1000);
                    bs.ClearRecvBuffer();
                    SendUpdate(IntegratedCmds.dataCmdCodeE.BOOTLOADER, new List<object>());
                }

                int pos = 0;
                while (pos < fw.Length)
                {
                    int len = Math.Min(FLASHBLOCK, fw.Length - pos);
                    byte[] block = new byte[len];
                    Array.Copy(fw, pos, block, 0, len);
                    byte flag = (byte)(pos + len == fw.Length ? 0xFF : 0x00);
                    SendUpdate(IntegratedCmds.dataCmdCodeE.WRITEFLAH,
                        new List<object>() { flag, (Int32)(FLASHADDR + pos), (byte)(len / 4), block });
                    pos += len;
                    if (uiupdate != null)
                        uiupdate((float)pos / fw.Length);
                }

                byte[] check = new M5eReader.R2000Command.R2000CheckFlashSendData(FLASHADDR, fw).To_CmdData();
                SendUpdate(IntegratedCmds.dataCmdCodeE.CHECKFW, new List<object>() {
                    (Int32)ByteConv.ToU32(check, 0), (Int32)ByteConv.ToU32(check, 4), (Int32)ByteConv.ToU32(check, 8) });

                int tryCnt = 0;
                while (true)
                {
                    try
                    {
                        SendUpdate(IntegratedCmds.dataCmdCodeE.BOOLOADORAPP, new List<object>());
                        break;
                    }
                    catch (OpFaidedException)
                    {
                        if (++tryCnt >= 5)
                            throw new OpFaidedException(Reader_ErrCode.WFLASH_ERROR);
                        Thread.Sleep(300);
                        bs.ClearRecvBuffer();
                    }
                }
            }
            finally
            {
                bs.Close();
            }
        }

        /// <summary>
        /// Send one update item (configxxxx AA43 item) and check the reply: header, CRC, command,
        /// status, and the item at Data[12] as IntegratedCmds.GetValue reads it.
        /// </summary>
        private DataCmdReturn SendUpdate(IntegratedCmds.dataCmdCodeE dc, List<object> val)
        {
            icmds.ParamClear();
            icmds.ParamAdd(dc, val);
            byte[] sub = icmds.Build_ToSubOp_Cmds(IntegratedCmds.SUBReCmdCodeE.UPDATERE, dc, icmds.GetParamlistWritebytes()[0]);
            byte[] cmd = icmds.Build_ToOp_Cmds(IntegratedCmds.CmdCodeE.UNIFY, sub);
            bs.Write(cmd, 0, cmd.Length);

            byte[] head = new byte[5];
            ByteStream.ReadAll(bs, head, 0, 5);
            if (head[0] != 0xFF)
            {
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }
            byte[] frame = new byte[head[1] + 7];
            Array.Copy(head, frame, 5);
            ByteStream.ReadAll(bs, frame, 5, head[1] + 2);
            ushort crc = 0xFFFF;
            for (int index = 1; index < frame.Length - 2; index++)
                crc = IntegratedCmds.calcCRC8(crc, frame[index]);
            if (crc != ByteConv.ToU16(frame, frame.Length - 2))
            {
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            }
            if (frame[2] != (byte)IntegratedCmds.CmdCodeE.UNIFY)
                throw new OpFaidedException(Reader_ErrCode.opcode_err);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(frame);
            if (re.Status != 0)
                throw new OpFaidedException(Reader_ErrCode.WFLASH_ERROR, ((IntegratedCmds.StatusE)(int)re.Status).ToString());
            if (re.Data == null || re.Data.Length < 13 || re.Data[12] != (byte)dc)
                throw new OpFaidedException(Reader_ErrCode.opcode_err);
            return re;
        }
    }
}
