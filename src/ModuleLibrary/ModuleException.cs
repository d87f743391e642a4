/*
 * Defines the reader module's exception types. Each one stores a Reader_ErrCode and builds its
 * message once in the base constructor: the code is appended as hex and, when the enum member
 * carries an EnumDetailAttribute, its Chinese or English text is added according to the current
 * thread culture. GetAttribute finds that attribute by reflection on the enum member's name. The
 * subclasses only supply a fixed message prefix, and OpFaidedException also appends an extra
 * string and a timestamp.
 */
using System;
using System.Threading;

namespace ModuleLibrary
{
    /// <summary>
    /// 模块异常
    /// </summary>
    public class ModuleException : Exception
    {
        internal Reader_ErrCode errcode;
        /// <summary>
        /// 模块内部错误码
        /// </summary>
        public int ErrCode
        {
            get { return (int)errcode; }
        }
        protected string msgstr = "";
        internal ModuleException(string msg, Reader_ErrCode err)
        {
            errcode = err;

            // The no-reader code gets a fixed suffix instead of the hex code and detail text.
            if (errcode == Reader_ErrCode.bt_can_not_reader)
            {
                msgstr = msg + ", can not find reader";
            }
            else
            {
                // For example, a code of 10 is formatted as "0A".
                msgstr = msg + ", errcode : " + ((int)errcode).ToString("X2");

                EnumDetailAttribute detail = errcode.GetAttribute<EnumDetailAttribute>();
                if (detail != null)
                {
                    // The culture is read when the exception is constructed, not when its message
                    // is shown.
                    msgstr += "(" + (IsChineseSimple() ? detail.Ch : detail.En) + ")";
                }
            }
        }

        public override string ToString()
        {
            return msgstr;
        }

        /// <summary>
        /// 判断当前系统是否为中文
        /// </summary>
        public static bool IsChineseSimple()
        {
            // Only the exact name "zh-CN" matches, so a culture such as "zh-TW" gets the English
            // text.
            return Thread.CurrentThread.CurrentCulture.Name == "zh-CN";
        }
    }

    /// <summary>
    /// 枚举详细信息
    /// </summary>
    public class EnumDetailAttribute : Attribute
    {
        /// <summary>
        /// 中文介绍
        /// </summary>
        public string Ch { get; set; }
        /// <summary>
        /// 英文介绍
        /// </summary>
        public string En { get; set; }
    }

    /// <summary>
    /// 枚举扩展
    /// </summary>
    internal static class EnumExtensions
    {
        /// <summary>
        /// 根据枚举获取属性
        /// </summary>
        public static T GetAttribute<T>(this Enum @enum) where T : Attribute
        {
            Type type = @enum.GetType();

            // A value with no named member formats as digits, so no member is found and null is
            // returned.
            var memInfo = type.GetMember(@enum.ToString());
            if (memInfo.Length == 0 || memInfo == null)
                return default(T);

            // Inherited attributes are ignored, and only the first match is used.
            var attributes = memInfo[0].GetCustomAttributes(typeof(T), false);
            if (attributes.Length == 0 || attributes == null)
                return default(T);

            return (T)attributes[0];
        }
    }

    /// <summary>
    /// 硬件故障系统复位异常
    /// </summary>
    public class FatalInternalException : ModuleException
    {
        internal FatalInternalException(Reader_ErrCode err)
            : base("Internal error, please reconnect reader", err)
        {
        }
    }

    /// <summary>
    /// 操作失败异常
    /// </summary>
    public class OpFaidedException : ModuleException
    {
        string estr_;
        internal OpFaidedException(Reader_ErrCode err)
            : base("Operation failed", err)
        {

        }
        internal OpFaidedException(Reader_ErrCode err, string estr)
          : base("Operation failed", err)
        {
            estr_ = estr;
        }
        public override string ToString()
        {
            // The time is taken at each ToString call, not when the exception was created; with
            // the one-argument constructor estr_ is null and adds nothing.
            return base.ToString() + "--" + estr_ + ":" + DateTime.Now.ToString();
        }
    }

    /// <summary>
    /// 硬件告警异常
    /// </summary>
    public class HardwareAlertException : ModuleException
    {
        internal HardwareAlertException(Reader_ErrCode err)
            : base("Hardware alarm, dangerous operation,check the environment", err)
        {
        }
    }
}
