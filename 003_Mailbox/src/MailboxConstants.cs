using System;
using System.Linq;
using utilities;

namespace Mailbox
{
    // The extension function must be put in top level namespace
    public static class CommonExtension
    {
        //
        // check AccountTpye value is in range or not
        //      
        public static bool IsValid(this AccountType type)
        {
            // Valid values lie strictly between 0 and MaxAccountType. Both ends are out of range.
            return ((0 < type) && (AccountType.MaxAccountType > type));
        }

        //
        // check UserRole value is in range or not
        //      
        public static bool IsValid(this UserRole role)
        {
            // Same rule as AccountType: 0 and MaxUserRole are both out of range.
            return ((0 < role) && (UserRole.MaxUserRole > role));
        }
    }

    public class Constants
    {
        /// <summary>
        /// 30 * 60 * 1000 = 1,800,000 ms, i.e. 30 minutes.
        /// </summary>
        public const int MAILBOX_FLUSH_INTERVAL_MS = 30 * 60 * 1000;
        /// <summary>
        /// Max(64, 32) = 64. This is static readonly because Math.Max is not a compile-time
        /// constant.
        /// </summary>
        public static readonly int MaxStringLengthDisplayName = Math.Max( Constants.MaxStringLengthUserName, Constants.MaxStringLengthMSAUserID);

        public const string MailboxFormatString_JSON = "json";
        public const string MailboxFormatString_GoogleProtoBuffer = "gpb";


        public const int MaxCountUsers = 12;
        public const int MaxCountIPv4Settings = 2;
        public const int MaxCountIPv6Settings = 2;
        public const int MaxCountDns = 2;
        public const int MaxCountWifiSettings = 10;
        public const int MaxCountDDVAlertCodes = 5;
        public const int MaxCountSOSReasonCodes = 5;
        public const int MaxCountMiscFlags = 14;

        // Hst Embelished Limitations
        public const int MaxStringLengthDDVAlertCode = 18;
        public const int MaxStringLengthHostName = 255;
        public const int MaxStringLengthUserSID = 68;  // check MSDN Windows.Security.Principal.SecurityIdentifier
        public const int MaxStringLengthUserHashCode = 128;
        /// <summary>
        /// Together with MaxStringLengthUserHashCode this gives a length range of 32 to 128
        /// characters.
        /// </summary>
        public const int MinStringLengthUserHashCode = 32;
        public const int MaxStringLengthUserName = 64;
        public const int MaxStringLengthUserPassword = 128;
        public const int MaxStringLengthEmail = 254;  // check MSDN System.Net.Mail.MailAddress
        public const int MaxStringLengthMSAUserID = 32;
        public const int MaxStringLengthWIFISSID = 32; // WLAN_MAX_NAME_LENGTH, check MSDN WlanConnect
        public const int MaxStringLengthWIFIPassword = 64; // "Password can contain up to 64 characters"
        public const int MaxStringLengthWIFIUserName = 64;
        public const int MaxStringLengthMyAccountRefreshToken = 256;
        public const int MaxStringLengthUserActivityLogPath = 64;
        public const int MaxStringLengthURLWebPortal = 128;

        public const int MaxStringLengthChatContinuityToken = 64;
        public const int MaxStringLengthURLChatSpec = 128;

        // mailbox implementation constants
        public const int MaxStringLengthMailboxHeader = 64;
        /// <summary>
        /// The five index constants below run 0 to 4 and must stay below this count.
        /// </summary>
        public const int MailBoxHeaderSubSectionNum = 5;
        public const int MailBoxHeaderSubSectionIndex_Format = 0;
        public const int MailBoxHeaderSubSectionIndex_Version = 1;
        public const int MailBoxHeaderSubSectionIndex_Signature = 2;
        public const int MailBoxHeaderSubSectionIndex_Length = 3;
        public const int MailBoxHeaderSubSectionIndex_SecureNo = 4;

        //
        // Proxy server related constants
        //
        public const int MaxStringLengthProxyServer = 128;
        public const int MaxStringLengthProxyLoginName = 32;
        public const int MaxStringLengthProxyLoginPasswd = 64;

        //
        // port number limitation per http://en.wikipedia.org/wiki/List_of_TCP_and_UDP_port_numbers
        // Port numbers range from 0 to 65535 (16-bit), It is assigned by the Internet Assigned Numbers Authority (IANA).
        public const int MaxProxyPortNum = 65535;

        //
        // diag session constants
        //
        public const int MaxDiagsLogNumLen = 10;
    }
}
