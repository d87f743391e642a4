/*
 * Holds a reader's IPv4 address, subnet mask and gateway as dotted-decimal strings, plus a MAC
 * address as raw bytes. Instances come only from the two Create factories: one takes strings, the
 * other takes byte arrays that it formats into strings. IPtoUint parses a dotted string into a
 * 32-bit number with the first octet highest and returns 0 for any malformed input; IPtoBytes and
 * isValid build on it.
 */
using System;

namespace LanmeBex
{
    public class ReaderIPInfo
    {
        private string ip_;
        private string subnet_;
        private string gateway_;
        private byte[] macaddr_ = null;

        private ReaderIPInfo(String ip, String subnet, String gateway)
        {
            this.ip_ = ip;
            this.subnet_ = subnet;
            this.gateway_ = gateway;
        }

        public String MACString
        {
            get
            {
                // MACString and MACADDR share macaddr_, so setting either one changes what the
                // other returns.
                return ByteFormat.ToHex(macaddr_);
            }
            set
            {
                macaddr_ = ByteFormat.FromHex(value);
            }
        }

        public byte[] MACADDR
        {
            get { return this.macaddr_; }
            set { this.macaddr_ = value; }
        }
        public String IP
        {
            get { return this.ip_; }
        }
        public String SUBNET
        {
            get { return this.subnet_; }
        }
        public String GATEWAY
        {
            get { return this.gateway_; }
        }

        public static byte[] IPtoBytes(String ip)
        {
            return ByteConv.EncodeU32(IPtoUint(ip));
        }

        private static uint IPtoUint(String ip)
        {
            String[] items = ip.Split('.');
            uint ipi = (uint)0;

            // A valid IP has 4 items. 
            if (items.Length != 4)
                return 0;

            // Check for valid IP.         
            // 数字范围应当为0-255
            for (int i = 0; i < 4; i++)
            {
                int value;
                try
                {
                    value = Int32.Parse(items[i]);
                }
                catch (Exception)
                {
                    return 0U;
                }
                if ((value < 0) || (value > 255))
                    return 0U;
            }

            //Convert to big-endian
            for (int i = 0; i < items.Length; i++)
                ipi |= (uint)(Byte.Parse(items[i])) << ((items.Length - 1 - i) * 8);

            return ipi;
        }

        private bool isValid()
        {
            int hostlen = 0;
            uint ipv = IPtoUint(this.ip_);
            if (ipv == 0)
                return false;

            uint subnetv = IPtoUint(this.subnet_);
            if (subnetv == 0)
                return false;

            //子网掩码末尾连续的0代表主机位的长度
            while (((subnetv >> hostlen) & 1)== 0) hostlen++;

            if (((int)(subnetv >> hostlen)) != (int)(UInt32.MaxValue >> hostlen))
                return false;

            uint gatewayv = IPtoUint(this.gateway_);

            if (gatewayv == 0)
                return false;

            if ((ipv >> hostlen) != (gatewayv >> hostlen))
                return false;

            return true;
        }

        public static ReaderIPInfo Create(String ip, String subnet, String gateway)
        {
            return new ReaderIPInfo(ip, subnet, gateway);
        }

        public static ReaderIPInfo Create(byte[] ip, byte[] subnet, byte[] gateway,byte[] mac)
        {

            String ipstr = "", subnetstr="", gatewaystr="";
            for (int i = 0; i < 4; i++)
            {
                ipstr += ip[i].ToString();
                if (i != 3)
                    ipstr += ".";
            }

            subnetstr = "";
            for (int i = 0; i < 4; i++)
            {
                subnetstr += subnet[i].ToString();
                if (i != 3)
                    subnetstr += ".";
            }
            gatewaystr = "";
            for (int i = 0; i < 4; i++)
            {
                gatewaystr += gateway[i].ToString();
                if (i != 3)
                    gatewaystr += ".";
            }
            ReaderIPInfo o = new ReaderIPInfo(ipstr, subnetstr, gatewaystr);
            o.MACADDR = mac;
            return o;
        }
    }
}
