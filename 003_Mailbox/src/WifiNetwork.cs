/*
 * Holds one Wi-Fi network entry with value equality over SSID, password, user and security type.
 * The constructor normalizes its inputs, while CopyContent overwrites an existing entry in place.
 */
using System;
using utilities;

namespace Mailbox
{
    public class WifiNetwork
    {
        public string SSID { get; set; }
        public string Password { get; set; }
        public WifiSecurity Security { get; set; }
        public string User { get; set; }

        public WifiNetwork(string SSID, string Password, WifiSecurity Security = WifiSecurity.WPA2PSK, string User = "")
        {
            Utils.Log.FatalIf( (null != SSID && SSID.Trim().Length > 0 && null != User), "public WifiNetwork() parameter error!");


            // SSID and User are trimmed and nulls become empty, but Password keeps its spaces, so
            // " pw " and "pw" differ.
            this.SSID = null == SSID ? string.Empty : SSID.Trim();
            this.Password = null == Password ? string.Empty : Password;
            this.User = null == User ? string.Empty : User.Trim();
            this.Security = Security;
        }

        public void CopyContent(WifiNetwork fromUser)
        {
            // Copies values as stored, without the trimming the constructor applies.
            this.SSID = fromUser.SSID;
            this.Password = fromUser.Password;
            this.User = fromUser.User;
            this.Security = fromUser.Security;
        }

        public override bool Equals(Object obj) 
        {
            bool result = false;
            if (null != obj)
            {
                WifiNetwork other = obj as WifiNetwork;
                if (null != other)
                {
                    // The comparison is ordinal and case-sensitive, so "Home" and "home" are
                    // different networks.
                    result = this.SSID.Equals(other.SSID)
                        && this.Password.Equals(other.Password)
                        && this.User.Equals(other.User)
                        && this.Security == other.Security;
                }
            }

            return result;
        }

        public override int GetHashCode()
        {
            // Combines the same four fields that Equals compares, so equal networks hash alike.
            return SSID.GetHashCode() ^ Password.GetHashCode() ^ User.GetHashCode() ^ Security.GetHashCode();
        }

        public override string ToString()
        {
            // The password is left out of this text.
            return "WIFI {SSID:" + this.SSID + ", User:" + this.User + "}";
        }
    }
}
