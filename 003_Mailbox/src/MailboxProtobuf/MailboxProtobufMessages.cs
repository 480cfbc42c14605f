/*
 * Wraps the mailbox's protobuf schema as typed messages and builders. Each message reads a field
 * through Get or GetRepeated with that field's accessor index, and each builder writes through Set
 * or AddRange with the same index. Each message takes its accessor table from a static member of
 * MailboxProtobufWrapper. Mailbox is the root: it nests MainOSProfile, NetworkConfig, MiscFlags,
 * UserPreference and SosRepairSessionInfo, which in turn nest the smaller messages. Builders come
 * in two styles: chainable Set methods and get-set properties.
 */
#pragma warning disable 1591
#region Designer generated code

using pb = global::Google.ProtocolBuffers;
using scg = global::System.Collections.Generic;
namespace MailboxProtobuf {
  // The message types of the schema that MailboxProtobufWrapper parses, in its order, with the members the
  // mailbox uses. Accessor index i of a message is its i-th field in declaration order; field numbers,
  // labels and enum values come from the parsed descriptor.
  #region Enums
  public enum WifiSecurity {
    /// <summary>
    /// This enum has the same names in the same order as Mailbox.WifiSecurity, so both share the C#
    /// values 0 to 3.
    /// </summary>
    None,
    WEP,
    WPAPSK,
    WPA2PSK,
  }

  /// <summary>
  /// This enum has the same names and order as Mailbox.SosRepairStatus, from Notstarted at 0 to
  /// Canceled at 4.
  /// </summary>
  public enum SosRepairStatus {
    Notstarted,
    Passed,
    Failed,
    Inprogress,
    Canceled,
  }

  /// <summary>
  /// Mailbox.UserRole has Invalid = 0 and Admin = 1, but this enum starts at Admin = 0. An integer
  /// cast therefore shifts the meaning: (Mailbox.UserRole)UserRole.Admin is Invalid, and
  /// Mailbox.UserRole.Guest (3) has no name here.
  /// </summary>
  public enum UserRole {
    Admin,
    User,
    Guest,
  }

  /// <summary>
  /// Values 0 to 2 match Mailbox.AccountType, spelled Unknown here and Unkonwn there.
  /// Mailbox.AccountType.MaxAccountType (3) has no name here.
  /// </summary>
  public enum AcctType {
    Unknown,
    Local,
    MSA,
  }
  #endregion

  #region Messages
  public sealed partial class IPV4Configuration : pb::GeneratedMessage<IPV4Configuration, IPV4Configuration.Builder> {
    /// <summary>
    /// Hands the base class this message's accessor table, read from MailboxProtobufWrapper. The
    /// indexes 0 to 5 used below are positions in that table.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<IPV4Configuration, IPV4Configuration.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_IPV4Configuration__FieldAccessorTable; }
    }
    public bool ShouldUseDHCP {
      get { return Get<bool>(0); }
    }
    /// <summary>
    /// The address is a single 32-bit unsigned value; Mask and Gateway use the same form.
    /// </summary>
    public uint IP {
      get { return Get<uint>(1); }
    }
    public uint Mask {
      get { return Get<uint>(2); }
    }
    public uint Gateway {
      get { return Get<uint>(3); }
    }
    /// <summary>
    /// A 48-bit MAC address fits in the low bits of this 64-bit value.
    /// </summary>
    public ulong MacAddress {
      get { return Get<ulong>(4); }
    }
    /// <summary>
    /// This is the one repeated field here, so it is read with GetRepeated rather than Get.
    /// </summary>
    public scg::IList<uint> DNSList {
      get { return GetRepeated<uint>(5); }
    }
    /// <summary>
    /// Returns a new builder. Every message below that has setters offers the same entry point,
    /// except AcctLocal and AcctMSA.
    /// </summary>
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<IPV4Configuration, Builder> {
      /// <summary>
      /// Each Set call writes one field by index and returns the builder, so calls chain, as in
      /// CreateBuilder().SetIP(a).SetMask(m).
      /// </summary>
      public Builder SetShouldUseDHCP(bool value) {
        return Set(0, value);
      }
      public Builder SetIP(uint value) {
        return Set(1, value);
      }
      public Builder SetMask(uint value) {
        return Set(2, value);
      }
      public Builder SetGateway(uint value) {
        return Set(3, value);
      }
      public Builder SetMacAddress(ulong value) {
        return Set(4, value);
      }
      /// <summary>
      /// Hands the whole sequence to AddRange at index 5; the builder has no single-value add for
      /// DNS.
      /// </summary>
      public Builder AddRangeDNS(scg::IEnumerable<uint> values) {
        return AddRange(5, values);
      }
    }
  }

  public sealed partial class IPv6IP : pb::GeneratedMessage<IPv6IP, IPv6IP.Builder> {
    /// <summary>
    /// Only the accessor table is declared, with no getters, setters or CreateBuilder, so nothing
    /// in this code reads or writes an IPv6IP.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<IPv6IP, IPv6IP.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_IPv6IP__FieldAccessorTable; }
    }
    public sealed partial class Builder : pb::GeneratedBuilder<IPv6IP, Builder> {
    }
  }

  public sealed partial class IPV6Configuration : pb::GeneratedMessage<IPV6Configuration, IPV6Configuration.Builder> {
    /// <summary>
    /// Like IPv6IP, this message declares only its accessor table.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<IPV6Configuration, IPV6Configuration.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_IPV6Configuration__FieldAccessorTable; }
    }
    public sealed partial class Builder : pb::GeneratedBuilder<IPV6Configuration, Builder> {
    }
  }

  public sealed partial class WifiNetwork : pb::GeneratedMessage<WifiNetwork, WifiNetwork.Builder> {
    /// <summary>
    /// The accessor table for WifiNetwork, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<WifiNetwork, WifiNetwork.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_WifiNetwork__FieldAccessorTable; }
    }
    public string SSID {
      get { return Get<string>(0); }
    }
    /// <summary>
    /// The password is held as raw bytes, unlike ProxyConfig.Passwd, so text must be turned into a
    /// ByteString before SetPassword.
    /// </summary>
    public pb::ByteString Password {
      get { return Get<pb::ByteString>(1); }
    }
    public string UserName {
      get { return Get<string>(2); }
    }
    /// <summary>
    /// Security reads index 4. Index 3 has no accessor in this class, so it is neither read nor set
    /// here.
    /// </summary>
    public global::MailboxProtobuf.WifiSecurity Security {
      get { return Get<global::MailboxProtobuf.WifiSecurity>(4); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<WifiNetwork, Builder> {
      public Builder SetSSID(string value) {
        return Set(0, value);
      }
      public Builder SetPassword(pb::ByteString value) {
        return Set(1, value);
      }
      public Builder SetUserName(string value) {
        return Set(2, value);
      }
      /// <summary>
      /// Writes index 4, skipping 3 to match the getter.
      /// </summary>
      public Builder SetSecurity(global::MailboxProtobuf.WifiSecurity value) {
        return Set(4, value);
      }
    }
  }

  public sealed partial class ProxyConfig : pb::GeneratedMessage<ProxyConfig, ProxyConfig.Builder> {
    /// <summary>
    /// The accessor table for ProxyConfig, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<ProxyConfig, ProxyConfig.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_ProxyConfig__FieldAccessorTable; }
    }
    public string ProxyServer {
      get { return Get<string>(0); }
    }
    /// <summary>
    /// PortNum is a signed int, and no check here keeps it within 0 to 65535.
    /// </summary>
    public int PortNum {
      get { return Get<int>(1); }
    }
    /// <summary>
    /// Each field is written on its own, so setting UserName or Passwd leaves AuthFlag as it was.
    /// </summary>
    public bool AuthFlag {
      get { return Get<bool>(2); }
    }
    public string UserName {
      get { return Get<string>(3); }
    }
    public string Passwd {
      get { return Get<string>(4); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<ProxyConfig, Builder> {
      public Builder SetProxyServer(string value) {
        return Set(0, value);
      }
      public Builder SetPortNum(int value) {
        return Set(1, value);
      }
      public Builder SetAuthFlag(bool value) {
        return Set(2, value);
      }
      public Builder SetUserName(string value) {
        return Set(3, value);
      }
      public Builder SetPasswd(string value) {
        return Set(4, value);
      }
    }
  }

  public sealed partial class NetworkConfig : pb::GeneratedMessage<NetworkConfig, NetworkConfig.Builder> {
    /// <summary>
    /// The accessor table for NetworkConfig, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<NetworkConfig, NetworkConfig.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_NetworkConfig__FieldAccessorTable; }
    }
    /// <summary>
    /// Index 0 holds the wired IPv4 list. The class has no accessor for index 1, and WiredProxy
    /// continues at 2.
    /// </summary>
    public scg::IList<global::MailboxProtobuf.IPV4Configuration> WiredIPv4List {
      get { return GetRepeated<global::MailboxProtobuf.IPV4Configuration>(0); }
    }
    public global::MailboxProtobuf.ProxyConfig WiredProxy {
      get { return Get<global::MailboxProtobuf.ProxyConfig>(2); }
    }
    /// <summary>
    /// WIFIConnectionList at 3 is a list of WifiNetwork messages. WifiProxy at 4 uses the same
    /// ProxyConfig message as WiredProxy.
    /// </summary>
    public scg::IList<global::MailboxProtobuf.WifiNetwork> WIFIConnectionList {
      get { return GetRepeated<global::MailboxProtobuf.WifiNetwork>(3); }
    }
    public global::MailboxProtobuf.ProxyConfig WifiProxy {
      get { return Get<global::MailboxProtobuf.ProxyConfig>(4); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<NetworkConfig, Builder> {
      /// <summary>
      /// Takes one IPV4Configuration and passes it to Set at index 0, the repeated wired list;
      /// there is no range form like the one for DNS.
      /// </summary>
      public Builder AddWiredIPv4(global::MailboxProtobuf.IPV4Configuration value) {
        return Set(0, value);
      }
      public Builder SetWiredProxy(global::MailboxProtobuf.ProxyConfig value) {
        return Set(2, value);
      }
      /// <summary>
      /// Follows the same pattern for index 3, handing one WifiNetwork to Set.
      /// </summary>
      public Builder AddWIFIConnection(global::MailboxProtobuf.WifiNetwork value) {
        return Set(3, value);
      }
      public Builder SetWifiProxy(global::MailboxProtobuf.ProxyConfig value) {
        return Set(4, value);
      }
    }
  }

  public sealed partial class SosRepairSessionInfo : pb::GeneratedMessage<SosRepairSessionInfo, SosRepairSessionInfo.Builder> {
    /// <summary>
    /// The accessor table for SosRepairSessionInfo, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<SosRepairSessionInfo, SosRepairSessionInfo.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_SosRepairSessionInfo__FieldAccessorTable; }
    }
    /// <summary>
    /// Indexes 0 to 4 hold session ID, timestamp, attempts, status and last passed session ID, in
    /// the same order as IMailBox's repair members.
    /// </summary>
    public uint Repairsessionid {
      get { return Get<uint>(0); }
    }
    /// <summary>
    /// This is a signed 64-bit value, the same type SetSOSRepairTimeStamp takes, so a tick count
    /// passes without narrowing.
    /// </summary>
    public long Repairtimestamp {
      get { return Get<long>(1); }
    }
    public uint Repairattempts {
      get { return Get<uint>(2); }
    }
    public global::MailboxProtobuf.SosRepairStatus Repairstatus {
      get { return Get<global::MailboxProtobuf.SosRepairStatus>(3); }
    }
    public uint Lastpassedrepairid {
      get { return Get<uint>(4); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<SosRepairSessionInfo, Builder> {
      /// <summary>
      /// Builder properties read back from result, the message being filled, and write through Set.
      /// The builder that Set returns is dropped, so unlike the Set methods these cannot be
      /// chained.
      /// </summary>
      public uint Repairsessionid {
        get { return result.Repairsessionid; }
        set { Set(0, value); }
      }
      public long Repairtimestamp {
        get { return result.Repairtimestamp; }
        set { Set(1, value); }
      }
      public uint Repairattempts {
        get { return result.Repairattempts; }
        // For example, b.Repairattempts = b.Repairattempts + 1 reads the count through result and
        // writes the new one through Set. At uint.MaxValue the sum wraps to 0 unless the code runs
        // in a checked context.
        set { Set(2, value); }
      }
      public global::MailboxProtobuf.SosRepairStatus Repairstatus {
        get { return result.Repairstatus; }
        set { Set(3, value); }
      }
      public uint Lastpassedrepairid {
        get { return result.Lastpassedrepairid; }
        set { Set(4, value); }
      }
    }
  }

  public sealed partial class AcctLocal : pb::GeneratedMessage<AcctLocal, AcctLocal.Builder> {
    /// <summary>
    /// AcctLocal holds only CredHashCode at index 0 and declares no CreateBuilder, so this code
    /// offers no entry point for building one.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<AcctLocal, AcctLocal.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_AcctLocal__FieldAccessorTable; }
    }
    public string CredHashCode {
      get { return Get<string>(0); }
    }
    public sealed partial class Builder : pb::GeneratedBuilder<AcctLocal, Builder> {
      public Builder SetCredHashCode(string value) {
        return Set(0, value);
      }
    }
  }

  public sealed partial class AcctMSA : pb::GeneratedMessage<AcctMSA, AcctMSA.Builder> {
    /// <summary>
    /// AcctMSA holds Email at 0 and ID at 1; like AcctLocal, it declares no CreateBuilder.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<AcctMSA, AcctMSA.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_AcctMSA__FieldAccessorTable; }
    }
    public string Email {
      get { return Get<string>(0); }
    }
    public string ID {
      get { return Get<string>(1); }
    }
    public sealed partial class Builder : pb::GeneratedBuilder<AcctMSA, Builder> {
      public Builder SetEmail(string value) {
        return Set(0, value);
      }
      public Builder SetID(string value) {
        return Set(1, value);
      }
    }
  }

  public sealed partial class UserPreference : pb::GeneratedMessage<UserPreference, UserPreference.Builder> {
    /// <summary>
    /// The accessor table for UserPreference, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<UserPreference, UserPreference.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_UserPreference__FieldAccessorTable; }
    }
    public string SID {
      get { return Get<string>(0); }
    }
    public string LocalUserName {
      get { return Get<string>(1); }
    }
    /// <summary>
    /// Role is this file's UserRole, not Mailbox.UserRole, so a value from the other enum has to be
    /// mapped by name rather than by number.
    /// </summary>
    public global::MailboxProtobuf.UserRole Role {
      get { return Get<global::MailboxProtobuf.UserRole>(2); }
    }
    /// <summary>
    /// AcctType is at index 3, separate from the two account messages at 5 and 6. The builder lets
    /// either or both account messages be set whatever AcctType holds.
    /// </summary>
    public global::MailboxProtobuf.AcctType AcctType {
      get { return Get<global::MailboxProtobuf.AcctType>(3); }
    }
    /// <summary>
    /// Keyboard, and Language at index 8, are plain ints; this code gives them no named values.
    /// </summary>
    public int Keyboard {
      get { return Get<int>(4); }
    }
    public global::MailboxProtobuf.AcctLocal AcctLocal {
      get { return Get<global::MailboxProtobuf.AcctLocal>(5); }
    }
    public global::MailboxProtobuf.AcctMSA AcctMSA {
      get { return Get<global::MailboxProtobuf.AcctMSA>(6); }
    }
    public string DisplayName {
      get { return Get<string>(7); }
    }
    public int Language {
      get { return Get<int>(8); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<UserPreference, Builder> {
      public Builder SetSID(string value) {
        return Set(0, value);
      }
      public Builder SetLocalUserName(string value) {
        return Set(1, value);
      }
      public Builder SetRole(global::MailboxProtobuf.UserRole value) {
        return Set(2, value);
      }
      public Builder SetAcctType(global::MailboxProtobuf.AcctType value) {
        return Set(3, value);
      }
      public Builder SetKeyboard(int value) {
        return Set(4, value);
      }
      public Builder SetAcctLocal(global::MailboxProtobuf.AcctLocal value) {
        return Set(5, value);
      }
      public Builder SetAcctMSA(global::MailboxProtobuf.AcctMSA value) {
        return Set(6, value);
      }
      public Builder SetDisplayName(string value) {
        return Set(7, value);
      }
      public Builder SetLanguage(int value) {
        return Set(8, value);
      }
    }
  }

  public sealed partial class MiscFlags : pb::GeneratedMessage<MiscFlags, MiscFlags.Builder> {
    /// <summary>
    /// The accessor table for MiscFlags, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<MiscFlags, MiscFlags.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_MiscFlags__FieldAccessorTable; }
    }
    /// <summary>
    /// Three unrelated values share this message: the RAID flag, the software encryption flag and
    /// the DBar status code. Their names line up with IMailBox's SetRAIDEnabledFlag,
    /// SetSoftwareBasedEncryptionFlag and SetDBarLastStatus.
    /// </summary>
    public bool IsRaidActivated {
      get { return Get<bool>(0); }
    }
    public bool IsSoftBasedEncryptionUsed {
      get { return Get<bool>(1); }
    }
    public uint DBarStatusCode {
      get { return Get<uint>(2); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<MiscFlags, Builder> {
      /// <summary>
      /// Each property writes only its own index, so assigning one flag leaves the other two as
      /// result already holds them.
      /// </summary>
      public bool IsRaidActivated {
        get { return result.IsRaidActivated; }
        set { Set(0, value); }
      }
      public bool IsSoftBasedEncryptionUsed {
        get { return result.IsSoftBasedEncryptionUsed; }
        set { Set(1, value); }
      }
      public uint DBarStatusCode {
        get { return result.DBarStatusCode; }
        set { Set(2, value); }
      }
    }
  }

  public sealed partial class TimeZoneInformation : pb::GeneratedMessage<TimeZoneInformation, TimeZoneInformation.Builder> {
    /// <summary>
    /// The accessor table for TimeZoneInformation, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<TimeZoneInformation, TimeZoneInformation.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_TimeZoneInformation__FieldAccessorTable; }
    }
    /// <summary>
    /// The time zone is kept as a single string, while IMailBox deals in TimeZoneInfo, so a time
    /// zone has to cross between the two as text.
    /// </summary>
    public string SerializedData {
      get { return Get<string>(0); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<TimeZoneInformation, Builder> {
      public Builder SetSerializedData(string value) {
        return Set(0, value);
      }
    }
  }

  public sealed partial class WindowsVersion : pb::GeneratedMessage<WindowsVersion, WindowsVersion.Builder> {
    /// <summary>
    /// The accessor table for WindowsVersion, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<WindowsVersion, WindowsVersion.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_WindowsVersion__FieldAccessorTable; }
    }
    /// <summary>
    /// All nine fields, at indexes 0 to 8, are strings, including the version and build numbers, so
    /// nothing here compares them as numbers.
    /// </summary>
    public string ProductName {
      get { return Get<string>(0); }
    }
    public string CurrentVersion {
      get { return Get<string>(1); }
    }
    public string CurrentBuildNumber {
      get { return Get<string>(2); }
    }
    public string EditionID {
      get { return Get<string>(3); }
    }
    public string PathName {
      get { return Get<string>(4); }
    }
    public string SystemRoot {
      get { return Get<string>(5); }
    }
    public string CurrentMajorVersion {
      get { return Get<string>(6); }
    }
    public string CurrentMinorVersion {
      get { return Get<string>(7); }
    }
    public string OsName {
      get { return Get<string>(8); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<WindowsVersion, Builder> {
      /// <summary>
      /// Every field has a get-set property and none has a Set method, so a WindowsVersion is
      /// filled by assignment, one property at a time.
      /// </summary>
      public string ProductName {
        get { return result.ProductName; }
        set { Set(0, value); }
      }
      public string CurrentVersion {
        get { return result.CurrentVersion; }
        set { Set(1, value); }
      }
      public string CurrentBuildNumber {
        get { return result.CurrentBuildNumber; }
        set { Set(2, value); }
      }
      public string EditionID {
        get { return result.EditionID; }
        set { Set(3, value); }
      }
      public string PathName {
        get { return result.PathName; }
        set { Set(4, value); }
      }
      public string SystemRoot {
        get { return result.SystemRoot; }
        set { Set(5, value); }
      }
      public string CurrentMajorVersion {
        get { return result.CurrentMajorVersion; }
        set { Set(6, value); }
      }
      public string CurrentMinorVersion {
        get { return result.CurrentMinorVersion; }
        set { Set(7, value); }
      }
      public string OsName {
        get { return result.OsName; }
        set { Set(8, value); }
      }
    }
  }

  public sealed partial class MainOSProfile : pb::GeneratedMessage<MainOSProfile, MainOSProfile.Builder> {
    /// <summary>
    /// The accessor table for MainOSProfile, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<MainOSProfile, MainOSProfile.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_MainOSProfile__FieldAccessorTable; }
    }
    /// <summary>
    /// Indexes 0 to 4 line up with IMailBox's GetWinVersion, GetTimeZone, GetLocale, GetHostName
    /// and IsWinREDisabledByRepair.
    /// </summary>
    public global::MailboxProtobuf.WindowsVersion WinVersion {
      get { return Get<global::MailboxProtobuf.WindowsVersion>(0); }
    }
    public global::MailboxProtobuf.TimeZoneInformation TimeZone {
      get { return Get<global::MailboxProtobuf.TimeZoneInformation>(1); }
    }
    public int Locale {
      get { return Get<int>(2); }
    }
    public string HostName {
      get { return Get<string>(3); }
    }
    public bool IsWinREDisabledByRepair {
      get { return Get<bool>(4); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<MainOSProfile, Builder> {
      /// <summary>
      /// This builder mixes styles: WinVersion and TimeZone are properties, while Locale, HostName
      /// and the WinRE flag use chainable Set methods.
      /// </summary>
      public global::MailboxProtobuf.WindowsVersion WinVersion {
        get { return result.WinVersion; }
        set { Set(0, value); }
      }
      public global::MailboxProtobuf.TimeZoneInformation TimeZone {
        get { return result.TimeZone; }
        set { Set(1, value); }
      }
      public Builder SetLocale(int value) {
        return Set(2, value);
      }
      public Builder SetHostName(string value) {
        return Set(3, value);
      }
      public Builder SetIsWinREDisabledByRepair(bool value) {
        return Set(4, value);
      }
    }
  }

  public sealed partial class Mailbox : pb::GeneratedMessage<Mailbox, Mailbox.Builder> {
    /// <summary>
    /// The accessor table for the root Mailbox message, read from MailboxProtobufWrapper.
    /// </summary>
    protected override pb::FieldAccess.FieldAccessorTable<Mailbox, Mailbox.Builder> InternalFieldAccessors {
      get { return global::MailboxProtobuf.MailboxProtobufWrapper.internal__static_Torritix_Mailbox__FieldAccessorTable; }
    }
    /// <summary>
    /// The root message has accessors at every index from 0 to 14.
    /// </summary>
    public global::MailboxProtobuf.MainOSProfile MainOSProfile {
      get { return Get<global::MailboxProtobuf.MainOSProfile>(0); }
    }
    public global::MailboxProtobuf.NetworkConfig NetConfig {
      get { return Get<global::MailboxProtobuf.NetworkConfig>(1); }
    }
    /// <summary>
    /// ChatContinuityToken and MyAccountRefreshToken at index 5 are raw bytes, but IMailBox's
    /// refresh token is a String. The value therefore has to be converted between String and
    /// ByteString in each direction.
    /// </summary>
    public pb::ByteString ChatContinuityToken {
      get { return Get<pb::ByteString>(2); }
    }
    public string ChatSpecURL {
      get { return Get<string>(3); }
    }
    public string WebportalURL {
      get { return Get<string>(4); }
    }
    public pb::ByteString MyAccountRefreshToken {
      get { return Get<pb::ByteString>(5); }
    }
    /// <summary>
    /// There are two repeated lists: DDV alert codes as strings at 6 and SOS reason codes as uints
    /// at 7.
    /// </summary>
    public scg::IList<string> DDVAlterCodesList {
      get { return GetRepeated<string>(6); }
    }
    public scg::IList<uint> SOSReasonCodesList {
      get { return GetRepeated<uint>(7); }
    }
    public string UserActivityLogPath {
      get { return Get<string>(8); }
    }
    /// <summary>
    /// HasUserAcceptedEULA is the only bool directly on Mailbox; the URL, log path, hash and
    /// diagnostics number around it are strings.
    /// </summary>
    public bool HasUserAcceptedEULA {
      get { return Get<bool>(9); }
    }
    public string HeartbeatMsgHash {
      get { return Get<string>(10); }
    }
    public string DiagsLogNumber {
      get { return Get<string>(11); }
    }
    /// <summary>
    /// MiscFlags is a nested message, so the RAID, encryption and DBar values live one level down
    /// rather than on Mailbox itself.
    /// </summary>
    public global::MailboxProtobuf.MiscFlags MiscFlags {
      get { return Get<global::MailboxProtobuf.MiscFlags>(12); }
    }
    /// <summary>
    /// Each user's settings are one UserPreference in this repeated field at index 13.
    /// </summary>
    public scg::IList<global::MailboxProtobuf.UserPreference> UserPreferencesList {
      get { return GetRepeated<global::MailboxProtobuf.UserPreference>(13); }
    }
    /// <summary>
    /// The repair session is the last index, 14, held as a nested SosRepairSessionInfo.
    /// </summary>
    public global::MailboxProtobuf.SosRepairSessionInfo SosRepairSessionInfo {
      get { return Get<global::MailboxProtobuf.SosRepairSessionInfo>(14); }
    }
    public static Builder CreateBuilder() { return new Builder(); }
    public sealed partial class Builder : pb::GeneratedBuilder<Mailbox, Builder> {
      /// <summary>
      /// MainOSProfile is the only builder property here; the other members are methods that return
      /// the builder.
      /// </summary>
      public global::MailboxProtobuf.MainOSProfile MainOSProfile {
        get { return result.MainOSProfile; }
        set { Set(0, value); }
      }
      public Builder SetNetConfig(global::MailboxProtobuf.NetworkConfig value) {
        return Set(1, value);
      }
      public Builder SetChatContinuityToken(pb::ByteString value) {
        return Set(2, value);
      }
      public Builder SetChatSpecURL(string value) {
        return Set(3, value);
      }
      public Builder SetWebportalURL(string value) {
        return Set(4, value);
      }
      public Builder SetMyAccountRefreshToken(pb::ByteString value) {
        return Set(5, value);
      }
      /// <summary>
      /// Passes the whole sequence to AddRange at index 6. An IList such as the one
      /// SetDDVAlterCodes receives fits this IEnumerable parameter as it is.
      /// </summary>
      public Builder AddRangeDDVAlterCodes(scg::IEnumerable<string> values) {
        return AddRange(6, values);
      }
      public Builder AddRangeSOSReasonCodes(scg::IEnumerable<uint> values) {
        return AddRange(7, values);
      }
      public Builder SetUserActivityLogPath(string value) {
        return Set(8, value);
      }
      public Builder SetHasUserAcceptedEULA(bool value) {
        return Set(9, value);
      }
      public Builder SetHeartbeatMsgHash(string value) {
        return Set(10, value);
      }
      public Builder SetDiagsLogNumber(string value) {
        return Set(11, value);
      }
      public Builder SetMiscFlags(global::MailboxProtobuf.MiscFlags value) {
        return Set(12, value);
      }
      /// <summary>
      /// Passes one UserPreference to Set at index 13, the repeated preferences list.
      /// </summary>
      public Builder AddUserPreferences(global::MailboxProtobuf.UserPreference value) {
        return Set(13, value);
      }
      /// <summary>
      /// Sets the whole repair session in one call, as a SosRepairSessionInfo whose fields are
      /// filled through its builder's properties.
      /// </summary>
      public Builder SetSosRepairSessionInfo(global::MailboxProtobuf.SosRepairSessionInfo value) {
        return Set(14, value);
      }
    }
  }
  #endregion
}

#endregion Designer generated code
