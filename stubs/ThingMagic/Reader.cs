/*
 * Stand-in for the reader-module library: Reader, the reader object M6eReader drives
 * (Create / Connect / ParamGet / ParamSet / Read / tag memory, lock, kill / GPIO). Only the
 * members M6eReader and R2000_calibration call. Create("tmr:///" + path) gives a SerialReader on
 * that path, which does the work over the module's FF-framed protocol.
 * 替代读写器模块库：读写器基类。
 */
using System;
using System.Collections.Generic;

namespace ThingMagic
{
    public abstract class Reader : IDisposable
    {
        /// <summary>
        /// 频率区域,值为模块的区域码
        /// </summary>
        public enum Region
        {
            UNSPEC = 0x00,
            NA = 0x01,
            EU = 0x02,
            KR = 0x03,
            IN = 0x04,
            JP = 0x05,
            PRC = 0x06,
            EU2 = 0x07,
            EU3 = 0x08,
            KR2 = 0x09,
            PRC2 = 0x0A,
            OPEN = 0xFF
        }

        /// <summary>
        /// uriString 形如 "tmr:///com5" 或 "tmr:///192.168.1.100"
        /// </summary>
        public static Reader Create(string uriString)
        {
            const string scheme = "tmr:///";
            if (uriString == null || uriString.Length <= scheme.Length
                || !uriString.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                throw new ReaderException("unsupported reader uri: " + uriString);
            return new SerialReader(uriString.Substring(scheme.Length));
        }

        public abstract void Connect();
        public abstract void Dispose();
        public abstract object ParamGet(string key);
        public abstract void ParamSet(string key, object value);
        public abstract TagReadData[] Read(int milliseconds);
        public abstract UInt16[] ReadTagMemWords(TagFilter target, int bank, int wordAddress, int wordCount);
        public abstract void WriteTagMemWords(TagFilter target, int bank, int wordAddress, UInt16[] data);
        public abstract byte[] ReadTagMemBytes(TagFilter target, int bank, int byteAddress, int byteCount);
        public abstract void WriteTagMemBytes(TagFilter target, int bank, int byteAddress, byte[] data);
        public abstract void WriteTag(TagFilter target, TagData epc);
        public abstract void LockTag(TagFilter target, TagLockAction action);
        public abstract void KillTag(TagFilter target, TagAuthentication auth);
        public abstract GpioPin[] GpiGet();
        public abstract void GpoSet(ICollection<GpioPin> state);
    }
}
