/*
 * Converts text to a long, read as hex after a 0x prefix in either case, else as decimal.
 */
using System;

namespace LanmeBex
{
    class IntUtil
    {
        public static long StrToLong(String str)
        {
            if (str.ToLower().StartsWith("0x"))
            {
                // 0xFF gives 255, while sixteen F digits give -1 because they are read as two's
                // complement.
                return long.Parse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            else
            {
                return long.Parse(str);

            }
        }

    }
}
