/*
 * Stand-in for the reader-module library: its exception types, the ones M6eReader and R902Reader
 * catch or throw. SerialReader turns every ModuleLibrary.ModuleException that m5eCommands or the
 * ByteStream throws into one of these (see SerialReader.Map).
 * 替代读写器模块库：异常类型。
 */
using System;

namespace ThingMagic
{
    /// <summary>
    /// 模块库异常基类
    /// </summary>
    public class ReaderException : Exception
    {
        public ReaderException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 与模块通讯失败(链路错误、超时)
    /// </summary>
    public class ReaderCommException : ReaderException
    {
        public ReaderCommException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 致命错误,需重新连接
    /// </summary>
    public class ReaderFatalException : ReaderException
    {
        public ReaderFatalException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 应答数据无法解析
    /// </summary>
    public class ReaderParseException : ReaderException
    {
        public ReaderParseException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 不支持的功能
    /// </summary>
    public class FeatureNotSupportedException : ReaderException
    {
        public FeatureNotSupportedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 模块无响应,需复位模块
    /// </summary>
    public class ReaderModuleDown : ReaderException
    {
        public ReaderModuleDown(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 模块应答帧中的非零状态字
    /// </summary>
    public class M5eStatusException : ReaderException
    {
        private UInt16 code_;

        public M5eStatusException(UInt16 code)
            : base("module status 0x" + code.ToString("X4"))
        {
            code_ = code;
        }

        /// <summary>
        /// 状态字(与 ModuleLibrary.Reader_ErrCode 同值)
        /// </summary>
        public UInt16 Code
        {
            get { return code_; }
        }
    }
}
