using System;
using System.Linq;

namespace DorviNor
{
    public static class AccountConstants
    {
        /// <summary>
        /// <remarks> dual use expedience: notation for: .\username or NetAPI by definition
        ///                                notation for: hostMachine's [ADS or WMI] by hook of the machinename feature already in place </remarks>
        /// </summary>
        const string LocalDomainNameByHook = ".";

        /// <summary>
        /// Domain account (New MSDN)
        /// Accounts in the member users fold outside switch Domain
        /// </summary>
        public const string LocalAccountDomainName = LocalDomainNameByHook;

        /// <summary>
        /// Domain account (New MSDN)
        /// Negotiation needed with Microsoft support
        /// </summary>
        public const string MSDNAccountDomainName = @"MicrosoftAccount";

        public const int InvalidSessionID = -1;


        
        /// <summary>
        /// Determine the domain name is the same as the machine name, return true indicates the same
        /// </summary>
        public static bool IsLocalDomain(string machineName, string domainName)
        {
            // A blank or null machine name always yields false, even when the domain is "."; the
            // "." check is case-sensitive and ordinal, while the machine-name match ignores case.
            return string.IsNullOrWhiteSpace(machineName)
                ? false
                : LocalAccountDomainName.Equals(domainName) //NetAPI
                  || machineName.Equals(domainName, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Retrieve Collection's accounts element
        /// </summary>
        /// <param name="userNameWithDomain">format = domainname(.\)\username</param>
        /// <param name="machineName"> Possibly local domain substitution</param>
        public static bool GetUnifiedUserName(string userNameWithDomain, string machineName, out string domainName, out string userName)
        {
            // Both outputs are null whenever the method returns false.
            domainName = userName = null;
            // Exactly one backslash is required, so "user", "@domain" forms and "a\b\c" are all
            // rejected before Split; a null input throws here rather than returning false.
            if (1 != userNameWithDomain.Count(s=>'\\'.Equals(s)))
            {
                //Simple condition to determine the format (Domain \ user name)
                return false;
            }

            var strArray = userNameWithDomain.Split('\\');
            domainName = strArray[0];
            // ".\bob" on machine "PC1" becomes domain "PC1", user "bob"; an empty domain part such
            // as "\bob" is kept as an empty string.
            if (LocalAccountDomainName.Equals(domainName))
            {
                //Is WMI :  domain name be ".\\" but machine name
                //Is ADS :  domain name be ".\\" but "WinNT://.\"           
                domainName = machineName;
            }
            userName = strArray[1];
            return true;
        }
    }
}
