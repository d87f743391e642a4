using System;
using LanmeBex.CustomCmd;
using ModuleLibrary;

namespace LanmeBex
{
    /// <summary>
    /// Reader on an ARM9 main board.
    /// </summary>
    class SLReader : Reader
    {
        internal override void InitMrdr(string path, ReaderType type)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public override void Disconnect()
        {
        }

        internal override TagReadData[] Read__(int milliseconds)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override CustomResult CustomCmd__(CustomCmdType type, CustomPara para)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        public override void FirmwareLoad(string filename, FirmwareUpdate uiupdate)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override bool GPIGet__(int pin)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void GPOSet__(int pin, bool state)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void KillTag__(TagFilter target, uint password)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void LockTag__(TagFilter target, TagLockAction action)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override int ReadTagCount__(int milliseconds)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void ResetTagCount__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override byte[] ReadTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int byteAddress, int byteCount)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override ushort[] ReadTagMemWords__(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override R2000_calibration.Tagtemperture_DATA ReadTagTemperture__(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount, int alltime, int timeselwait, int timereadwait, ushort metaflag)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override R2000_calibration.TagLED_DATA ReadTagLED__(TagFilter target, int timeout, ushort metaflag)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void WriteTag__(TagFilter target, TagData epc)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void WriteTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int address, byte[] data)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void WriteTagMemWords__(TagFilter target, Gen2.MemBank bank, int address, ushort[] data)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        internal override void ResetModule()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }
    }
}
