/*
 * Wraps one settable integer, ex10_type, which defaults to zero.
 */
namespace LanmeBex
{
    public class Ex10FastModeParams
    {
        public int ex10_type { get; set; }
    }
}
