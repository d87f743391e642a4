/*
 * Pairs a ReaderIPInfo with a network type and Wi-Fi settings. Everything is fixed at construction
 * except IPInfo, which can be replaced later. WifiSetting bundles the authentication mode, SSID,
 * key type and key as read-only values.
 */
namespace LanmeBex
{
    public class ReaderIPInfo_Ex
    {
        public enum NetType
        {
            NetType_None = 0x00,
            NetType_Ethernet = 0x01,
            NetType_Wifi = 0x02,
        }
        public class WifiSetting
        {
            /// <summary>
            /// Both enums start with a none member at 0; the constructor does not check that the
            /// key type suits the authentication mode.
            /// </summary>
            public enum KeyType
            {
                KeyType_NONE = 0x00,
                KeyType_ASC2 = 0x01,
                KeyType_HEX = 0x02
            };
            public enum AuthMode
            {
                AuthMode_none = 0x00,
                AuthMode_Open = 0x01,
                AuthMode_Open_Wep = 0x02,
                AuthMode_Shared_Wep = 0x03,
                AuthMode_Wpa_Psk = 0x04,
                AuthMode_Wpa2_Psk = 0x05,
            }

            private KeyType ktype_;
            private AuthMode auth_;
            private string ssid_;
            private string key_;

            public WifiSetting(AuthMode auth, string ssid, KeyType ktype, string key)
            {
                this.auth_ = auth;
                this.ssid_ = ssid;
                this.key_ = key;
                this.ktype_ = ktype;
            }

            public KeyType KType { get { return ktype_; } }
            public AuthMode Auth { get { return auth_; } }
            public string SSID { get { return ssid_; } }
            public string KEY { get { return key_; } }
        }
        private ReaderIPInfo Ip_;

        private NetType NType_;
        private WifiSetting Wifisetting_;
        /// <summary>
        /// Stores all three values as given with no null checks, so a caller may pass
        /// NetType_Ethernet together with a WifiSetting, and both are kept.
        /// </summary>
        public ReaderIPInfo_Ex(ReaderIPInfo ip, NetType type, WifiSetting wifi)
        {
            this.Ip_ = ip;
            this.NType_ = type;
            this.Wifisetting_ = wifi;
        }
        public ReaderIPInfo IPInfo
        {
            get { return this.Ip_; }
            set { this.Ip_ = value; }
        }
        public NetType NType { get { return NType_; } }
        public WifiSetting Wifi { get { return Wifisetting_; } }
    }
}
