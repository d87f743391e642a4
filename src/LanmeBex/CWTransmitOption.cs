/*
 * Four plain integer fields holding a CW transmit setting, unvalidated.
 */
using System.Net.NetworkInformation;

namespace LanmeBex
{
    public class CWTransmitOption
    {
        public int antid;
        public int offon;
        public int frequency;
        public int power;
    }
}
