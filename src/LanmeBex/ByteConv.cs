/*
 * Packs unsigned integers into big-endian bytes and reads them back. The 32-bit forms are built
 * from two 16-bit halves, high half first, so both directions keep one byte order. Alongside sit
 * hex text conversion, a four-byte stream read decoded the same way, and the header and success
 * byte values of module frames.
 */
using System;
using System.IO;

namespace LanmeBex
{
    /// <summary>
    /// Big-endian packing of integers into bytes and back.
    /// </summary>
    class ByteConv
    {
        public static byte[] EncodeU16(ushort val)
        {
            byte[] bytes = new byte[2];
            FromU16(bytes, 0, val);
            return bytes;
        }

        public static byte[] EncodeU32(uint val)
        {
            byte[] bytes = new byte[4];
            FromU32(bytes, 0, val);
            return bytes;
        }

        /// <summary>
        /// Writes the high byte first and returns the count written, so callers can advance an
        /// offset; 0x1234 gives 12 34.
        /// </summary>
        public static int FromU16(byte[] dst, int offset, ushort val)
        {
            dst[offset] = (byte)(val >> 8);
            dst[offset + 1] = (byte)val;
            return 2;
        }

        public static int FromU32(byte[] dst, int offset, uint val)
        {
            // The high half goes to offset and the low half to offset+2, so 0x12345678 becomes 12
            // 34 56 78.
            FromU16(dst, offset, (ushort)(val >> 16));
            FromU16(dst, offset + 2, (ushort)val);
            return 4;
        }

        public static ushort ToU16(byte[] src, int offset)
        {
            return (ushort)((src[offset] << 8) | src[offset + 1]);
        }

        public static uint ToU32(byte[] src, int offset)
        {
            return ((uint)ToU16(src, offset) << 16) | ToU16(src, offset + 2);
        }

        /// <summary>
        /// Encoding.ASCII turns each byte above 0x7F into '?'.
        /// </summary>
        public static string ToAscii(byte[] src, int offset, int length)
        {
            return System.Text.Encoding.ASCII.GetString(src, offset, length);
        }

        public static int BytesPerBits(int bitCount)
        {
            // Rounds up to whole bytes: 9 bits give 2 bytes, 8 give 1, 0 give 0.
            return (bitCount + 7) / 8;
        }

        public static int WordsPerBytes(int byteCount)
        {
            return (byteCount + 1) / 2;
        }
    }

    /// <summary>
    /// Hex text of byte arrays.
    /// </summary>
    class ByteFormat
    {
        public static string ToHex(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        public static byte[] FromHex(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }

    /// <summary>
    /// Big-endian reads from a binary stream.
    /// </summary>
    class ByteIO
    {
        public static uint ReadU32(BinaryReader br)
        {
            // At end of stream ReadBytes returns fewer than four bytes, and ToU32 then indexes
            // past the array and throws.
            return ByteConv.ToU32(br.ReadBytes(4), 0);
        }
    }

    /// <summary>
    /// Header and status bytes of module frames.
    /// </summary>
    class M5eConstants
    {
        public const byte MSG_HEADER = 0xFF;
        public const byte MSG_SUCCESS = 0xAA;
    }
}
