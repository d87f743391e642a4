namespace LanmeBex
{
    /// <summary>
    /// NTP settings
    /// </summary>
    public class NtpSetting
    {
        private bool IsEnableNtp_ = false;
        /// <summary>
        /// NTP Enable/Disable
        /// </summary>
        public bool IsEnableNtp
        {
            get { return IsEnableNtp_; }
            set { IsEnableNtp_ = value; }
        }
        private string NtpServerIp_ = null;
        /// <summary>
        /// NTP Server IP
        /// </summary>
        public string NtpServerIp
        {
            get { return NtpServerIp_; }
            set { NtpServerIp_ = value; }
        }
    }
}
