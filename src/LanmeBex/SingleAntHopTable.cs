/*
 * Pairs one antenna ID with its own hop frequency table.
 */
namespace LanmeBex
{
    public class SingleAntHopTable
    {
        public int AntId { get; set; }
        public int[] HopFreTable { get; set; }
    }
}
