/*
 * Holds a port count and three public arrays; the class does not tie the arrays' lengths to
 * numPorts.
 */
using System;

namespace LanmeBex
{
    public class ReaderStatistics
    {
        /**
             * numPorts.
             */
        public Int32 numPorts;

        /**
         * rfOnTime.
         */
        public UInt32[] rfOnTime;

        /**
         * noiseFloor.
         */
        public Byte[] noiseFloor;

        /**
         * noiseFloorTxOn.
         */
        public Byte[] noiseFloorTxOn;
    }
}
