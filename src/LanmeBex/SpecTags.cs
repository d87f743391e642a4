using System;

namespace LanmeBex
{
    /// <summary>
    /// Replies of tags with special inventory modes.
    /// </summary>
    class SpecTags
    {
        const int FastIdTidBytes = 12;

        /// <summary>
        /// A FastID tag answers its PC, its EPC and then its TID in one field. When the field
        /// holds the EPC that the PC announces followed by a TID, epc gets the EPC and the TID,
        /// in that order, and true is returned; otherwise epc is left for a plain copy.
        /// </summary>
        public static bool ParseFastIdEPC(byte[] buf, int offsetOfPC, ref byte[] epc, ref int epclen)
        {
            int pcEpcBytes = ((buf[offsetOfPC] >> 3) & 0x1F) * 2;
            if (epc.Length != pcEpcBytes + FastIdTidBytes)
                return false;
            Array.Copy(buf, offsetOfPC + 2, epc, 0, epc.Length);
            epclen = epc.Length;
            return true;
        }
    }
}
