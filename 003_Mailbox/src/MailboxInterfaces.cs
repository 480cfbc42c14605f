/*
 * Declares the mailbox's contracts: a marker for where it is stored, a description of an account,
 * a format that turns a mailbox into bytes and back, and IMailBox with its get and set pairs. A
 * format's InitFromByteArray yields an IMailBox, and AsByteArray takes an IMailBox back to bytes.
 * Every IMailBox setter returns a Results value instead of void, so a caller learns each write's
 * outcome from its return.
 */
using System;
using System.Collections.Generic;

namespace Mailbox
{
    /// <summary>
    /// Where a mailbox is stored: the firmware flash or a local file.
    /// </summary>
    public interface IStorageDestination
    {
    }

    /// <summary>
    /// An account reports its kind through GetAcctType, a name through DisplayName and its validity
    /// through IsValid. What counts as valid is left to each implementer.
    /// </summary>
    public interface IAccountInfo
    {
        AccountType GetAcctType();
        string DisplayName { get; }
        bool IsValid();
    }

    /// <summary>
    /// A format that turns a mailbox into the stored payload and back.
    /// </summary>
    internal interface IPersistableMailbox
    {
        string GetMailboxVersion();
        IMailBox InitFromByteArray(byte[] buffer);
        /// <summary>
        /// When called through this interface, the default false comes from this declaration. For
        /// example, format.ExcludePrivateFieldsFromSave() passes false whatever default an
        /// implementation declares.
        /// </summary>
        void ExcludePrivateFieldsFromSave(bool excludePrivateFields = false);
        byte[] AsByteArray(IMailBox data);
    }

    /// <summary>
    /// The fields of the mailbox, read and written one by one.
    /// </summary>
    public interface IMailBox
    {
        Results SetWindowsUsers(List<WindowsUserSettings> users);
        List<WindowsUserSettings> GetWindowsUsers();
        Results SetIpv4Configurations(List<IPV4Configuration> ipv4s);
        List<IPV4Configuration> GetIpv4Configurations();
        Results SetWiredProxy(ProxyServer proxy);
        ProxyServer GetWiredProxy();
        Results SetWifiNetworks(List<WifiNetwork> settings);
        List<WifiNetwork> GetWifiNetworks();
        Results SetWifiProxy(ProxyServer proxy);
        ProxyServer GetWifiProxy();
        Results SetChatSettings(ChatSettings settings);
        ChatSettings GetChatSettings();
        Results SetWinVersion(WindowsVersionInfo winVer);
        WindowsVersionInfo GetWinVersion();
        Results SetTimeZone(TimeZoneInfo timeZone);
        TimeZoneInfo GetTimeZone();
        Results SetHostName(String hostName);
        String GetHostName();
        Results SetLocale(int local);
        int GetLocale();
        Results SetWinREDisabledByRepair(Boolean bByRepair);
        Boolean IsWinREDisabledByRepair();
        Results SetMyAccountRefreshToken(String myAccountRefreshToken);
        String GetMyAccountRefreshToken();
        /// <summary>
        /// The setter takes an IList, but GetDDVAlterCodes is typed to return a List. A caller may
        /// pass any list type and gets a List back; the SOS reason codes pair works the same way.
        /// </summary>
        Results SetDDVAlterCodes(IList<String> alerts);
        List<String> GetDDVAlterCodes();
        Results SetSOSReasonCodes(IList<uint> codes);
        List<UInt32> GetSOSReasonCodes();
        Results SetRAIDEnabledFlag(Boolean flag);
        Boolean IsRAIDEnabled();
        Results SetSoftwareBasedEncryptionFlag(Boolean flag);
        Boolean IsUsingSoftwareBasedEncryption();
        Results SetDBarLastStatus(UInt32 state);
        UInt32 GetDBarLastStatus();
        Results SetUserActivityLogPath(String path);
        String GetUserActivityLogPath();
        Results SetWebPortalURL(String url);
        String GetWebPortalURL();
        Results SetHasUserAcceptedEULAFlag(Boolean hasUserAcceptedEULA);
        Boolean HasUserAcceptedEULA();
        Results SetHeartbeatMsgHash(String heartbeatMsgHash);
        String GetHeartbeatMsgHash();
        Results SetDiagsLogNumber(String nr);
        String GetDiagsLogNumber();
        Results SetSOSRepairSessionID(UInt32 sessionID);
        UInt32 GetSOSRepairSessionID();
        /// <summary>
        /// The stamp travels as raw ticks in an Int64, so converting to and from DateTime is left
        /// to the caller.
        /// </summary>
        Results SetSOSRepairTimeStamp(Int64 utcTimeTicks);
        Int64 GetSOSRepairTimeStamp();
        Results SetSOSRepairAttempts(UInt32 attempt);
        UInt32 GetSOSRepairAttempts();
        /// <summary>
        /// Status, attempts, session IDs and timestamp each have their own setter, so nothing in
        /// this interface updates them together.
        /// </summary>
        Results SetSOSRepairStatus(SosRepairStatus type);
        SosRepairStatus GetSOSRepairStatus();
        Results SetLastPassedSOSRepairSessionID(UInt32 sessionID);
        UInt32 GetLastPassedRepairSessionID();
    }
}
