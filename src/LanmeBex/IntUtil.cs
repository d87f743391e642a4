using System;

namespace LanmeBex
{
    class IntUtil
    {
        public static long StrToLong(String str)
        {
            if (str.ToLower().StartsWith("0x"))
            {
                return int.Parse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            else
            {
                return int.Parse(str);

            }
        }

    }
}
