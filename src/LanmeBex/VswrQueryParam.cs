/*
 * Groups power, antenna, region and a frequency list for a VSWR query.
 */
namespace LanmeBex
{
    public class VswrQueryParam
    {
        public ushort Power { get; set; }
        public byte AntId { get; set; }
        public Region Rg { get; set; }
        public int[] Frequencies { get; set; }
    }
}
