// Part of the device stand-in ReaderSim: it stands in for the reader module's own firmware update.
// startBootloader / ReadyWriteFlash (0x09) puts the module into its bootloader. An M5e module then
// takes EraseFlash (0x07 pwd(4) sector) and WriteFlashSector (0x0D pwd(4) addr(4) sector data) into
// its application sector 2; SLR and E-series modules take WriteFlash (0x01 flag addr(4) words data,
// consecutive addresses from the first) and CheckFlash (0x08 addr(4) words(4) sums(4), the four
// byte-lane sums of the image). bootFirmware / CarrytoProgram (0x04) starts the application again.
// The application image the module keeps is  version(4) date(4) model(1) code... CRC(2), the CRC
// being the frame CRC over everything before it; an image with a bad CRC or built for another
// model is refused, and the version reply reports the version and date of the image last taken.
// The main board's bootloader relays module frames here (Relay).
using System;
using System.Collections.Generic;

namespace ReaderSim
{
    public partial class State
    {
        /// <summary>The module runs its bootloader (after 0x09) until 0x04 starts the application.</summary>
        public bool ModuleInBootloader;
        /// <summary>Whether the module's flash holds a valid application (false once it is erased or overwritten).</summary>
        public bool ModuleAppValid = true;
        /// <summary>The image being written (erased bytes 0xFF), its flash address and written length; null when none.</summary>
        internal byte[] FlashImage;
        internal uint FlashBase;
        internal int FlashEnd;
    }

    internal partial class M5eModule
    {
        const int ImageMax = 0x40000;
        const ushort BadImage = 0x0200, BadAppEnd = 0x0201;
        /// <summary>Erase and write passwords of the application sector (sector 3, user data, is M6eModule.cs's).</summary>
        static readonly Dictionary<byte, uint[]> SectorPasswords = new Dictionary<byte, uint[]>
        {
            { 2, new uint[] { 0x08959121, 0x02254410 } },     // application
        };

        /// <summary>SLR and E-series modules answer in the flash-write command set, whose status is the high byte.</summary>
        bool FlashWriteModel
        {
            get { return st.Model >= 0xA0 || (st.Model >= 0x31 && st.Model <= 0x34); }
        }

        ushort Refused
        {
            get { return FlashWriteModel ? (ushort)0x0100 : BadImage; }
        }

        /// <summary>
        /// The module's update commands: 0x09, 0x04, 0x01, 0x08, and 0x07 / 0x0D on the application
        /// sector; false leaves other requests (the other sectors among them) to the rest of Handle.
        /// </summary>
        bool FlashOp(byte op, byte[] a)
        {
            if (op == 0x07 || op == 0x0D)
            {
                int sector = op == 0x07 ? 4 : 8;
                if (a.Length <= sector || !SectorPasswords.ContainsKey(a[sector]))
                    return false;
            }
            else if (op != 0x09 && op != 0x04 && op != 0x01 && op != 0x08)
                return false;
            if (op == 0x09)
            {
                st.ModuleInBootloader = true;
                st.FlashImage = null;
                return true;
            }
            if (op == 0x04)
            {
                if (st.ModuleInBootloader)
                {
                    Check(st.ModuleAppValid, Refused);
                    st.ModuleInBootloader = false;
                }
                return true;
            }
            Check(st.ModuleInBootloader, FlashWriteModel ? (ushort)0x0100 : InvalidOpcode);
            switch (op)
            {
                case 0x07:
                    Check(a.Length == 5, WrongLength);
                    CheckSector(a[4], U32(a, 0), 0);
                    NewImage(0);
                    break;
                case 0x0D:
                    Check(a.Length > 9, WrongLength);
                    CheckSector(a[8], U32(a, 0), 1);
                    Check(st.FlashImage != null, InvalidParam);
                    WriteImage(U32(a, 4), a, 9, InvalidParam);
                    if (ImageError(st.FlashImage, st.FlashEnd) == null)
                        TakeImage();
                    break;
                case 0x01:
                    Check(a.Length >= 6 && a.Length - 6 == a[5] * 4, 0x0100);
                    if (st.FlashImage == null)
                        NewImage(U32(a, 1));
                    Check(U32(a, 1) == st.FlashBase + st.FlashEnd, 0x0100);
                    WriteImage(U32(a, 1), a, 6, 0x0100);
                    break;
                case 0x08:
                    Check(a.Length == 12, 0x0100);
                    Check(st.FlashImage != null && U32(a, 0) == st.FlashBase && U32(a, 4) * 4 == st.FlashEnd, 0x0100);
                    for (int k = 0; k < 4; k++)
                    {
                        int sum = 0;
                        for (int i = k; i < st.FlashEnd; i += 4)
                            sum += st.FlashImage[i];
                        Check((byte)sum == a[8 + k], 0x0100);
                    }
                    Check(ImageError(st.FlashImage, st.FlashEnd) == null, 0x0100);
                    TakeImage();
                    break;
            }
            return true;
        }

        void CheckSector(byte sector, uint password, int which)
        {
            Check(SectorPasswords[sector][which] == password, InvalidParam);
        }

        void NewImage(uint address)
        {
            st.FlashImage = new byte[ImageMax];
            for (int i = 0; i < ImageMax; i++)
                st.FlashImage[i] = 0xFF;
            st.FlashBase = address;
            st.FlashEnd = 0;
            st.ModuleAppValid = false;
        }

        /// <summary>Programs data a[from..] at a flash address; only erased bytes inside the image area can be written.</summary>
        void WriteImage(uint address, byte[] a, int from, ushort status)
        {
            long off = (long)address - st.FlashBase;
            int len = a.Length - from;
            Check(off >= 0 && off + len <= ImageMax, FlashWriteModel ? status : BadAppEnd);
            for (int i = 0; i < len; i++)
                Check(st.FlashImage[off + i] == 0xFF, status);
            Array.Copy(a, from, st.FlashImage, off, len);
            st.FlashEnd = Math.Max(st.FlashEnd, (int)off + len);
        }

        /// <summary>Why the first len bytes are no application for this module, or null when they are one.</summary>
        string ImageError(byte[] img, int len)
        {
            if (len < 11)
                return "too short";
            ushort crc = Crc(img, 0, len - 2);
            if (img[len - 2] != (byte)(crc >> 8) || img[len - 1] != (byte)crc)
                return "bad CRC";
            if (img[8] != st.Model)
                return "built for model " + img[8].ToString("X2");
            return null;
        }

        /// <summary>The written image becomes the application: the version reply reports its version and date.</summary>
        void TakeImage()
        {
            st.Firmware = new byte[4];
            st.FirmwareDate = new byte[4];
            Array.Copy(st.FlashImage, 0, st.Firmware, 0, 4);
            Array.Copy(st.FlashImage, 4, st.FirmwareDate, 0, 4);
            st.ModuleAppValid = true;
        }

        /// <summary>
        /// Answers one module frame that the main board relays (FF len opcode args CRC); null when
        /// the frame is not a whole, well-formed one, for which the module says nothing.
        /// </summary>
        internal byte[] Relay(byte[] f)
        {
            if (f.Length < 5 || f[0] != 0xFF || f.Length != f[1] + 5)
                return null;
            ushort crc = Crc(f, 1, f.Length - 3);
            if (f[f.Length - 2] != (byte)(crc >> 8) || f[f.Length - 1] != (byte)crc)
                return null;
            byte[] a = new byte[f[1]];
            Array.Copy(f, 3, a, 0, a.Length);
            byte[] payload;
            ushort status = Answer(f[2], a, out payload);
            return Build(f[2], status, payload);
        }
    }
}
