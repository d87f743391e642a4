using System.Linq;

namespace LanmeBex
{
    /// <summary>
    /// Reader Configuration option such as Vswr Monitoring time
    /// </summary>
    public class ReaderConfiguration
    {
        /// <summary>
        /// Save configuration code values
        /// </summary>
        public enum SaveConfCode
        {
            /// <summary>
            /// No operation
            /// </summary>
            SaveConf_None = 0,
            /// <summary>
            /// Save configuration to module
            /// </summary>
            SaveConf_Save = 1,
            /// <summary>
            /// Erase configuration from module
            /// </summary>
            SaveConf_Erase = 2,
        }
        private SaveConfCode confcode_ = SaveConfCode.SaveConf_Save;
        public ReaderConfiguration(SaveConfCode sccode)
        {
            this.confcode_ = sccode;
        }


        /// <summary>
        /// Configuration Code
        /// </summary>
        public SaveConfCode ReaderConfCode
        {
            get { return confcode_; }
            set { confcode_ = value; }
        }
    }
}
