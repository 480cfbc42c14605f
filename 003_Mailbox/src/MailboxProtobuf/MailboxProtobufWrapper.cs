#pragma warning disable 1591, 0612
#region Designer generated code

using pb = global::Google.ProtocolBuffers;
using pbc = global::Google.ProtocolBuffers.Collections;
using pbd = global::Google.ProtocolBuffers.Descriptors;
using scg = global::System.Collections.Generic;
namespace MailboxProtobuf {
  #region Messages
  /// <summary>
  /// The debugger treats this class as non-user code, so with Just My Code enabled, stepping passes
  /// over its members instead of entering them.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static class MailboxProtobufWrapper {
    #region Static variables
    /// <summary>
    /// Each descriptor and accessor-table pair below belongs to one message type and is written
    /// only inside the assigner delegate; the descriptor is that type's schema entry, and the table
    /// maps its fields to properties.
    /// </summary>
    internal static pbd::MessageDescriptor internal__static_Torritix_IPV4Configuration__Descriptor;
    /// <summary>
    /// The type arguments tie the table to both the immutable message class and its Builder, so
    /// reflective reads go through the message and reflective writes go through the builder.
    /// </summary>
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.IPV4Configuration, global::MailboxProtobuf.IPV4Configuration.Builder> internal__static_Torritix_IPV4Configuration__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_Torritix_IPv6IP__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.IPv6IP, global::MailboxProtobuf.IPv6IP.Builder> internal__static_Torritix_IPv6IP__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_Torritix_IPV6Configuration__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.IPV6Configuration, global::MailboxProtobuf.IPV6Configuration.Builder> internal__static_Torritix_IPV6Configuration__FieldAccessorTable;
    /// <summary>
    /// WifiNetwork's pair is filled from index 3 of the descriptor's message types, the fourth
    /// entry in the embedded schema.
    /// </summary>
    internal static pbd::MessageDescriptor internal__static_Torritix_WifiNetwork__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.WifiNetwork, global::MailboxProtobuf.WifiNetwork.Builder> internal__static_Torritix_WifiNetwork__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_Torritix_ProxyConfig__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.ProxyConfig, global::MailboxProtobuf.ProxyConfig.Builder> internal__static_Torritix_ProxyConfig__FieldAccessorTable;
    /// <summary>
    /// NetworkConfig's accessor names list the wired and wireless settings, so its table resolves
    /// five properties, including WiredIPv4 and WIFIConnection.
    /// </summary>
    internal static pbd::MessageDescriptor internal__static_Torritix_NetworkConfig__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.NetworkConfig, global::MailboxProtobuf.NetworkConfig.Builder> internal__static_Torritix_NetworkConfig__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_Torritix_SosRepairSessionInfo__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.SosRepairSessionInfo, global::MailboxProtobuf.SosRepairSessionInfo.Builder> internal__static_Torritix_SosRepairSessionInfo__FieldAccessorTable;
    /// <summary>
    /// AcctLocal and AcctMSA are two separate message types, and UserPreference refers to both by
    /// name in its accessor list.
    /// </summary>
    internal static pbd::MessageDescriptor internal__static_Torritix_AcctLocal__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.AcctLocal, global::MailboxProtobuf.AcctLocal.Builder> internal__static_Torritix_AcctLocal__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_Torritix_AcctMSA__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.AcctMSA, global::MailboxProtobuf.AcctMSA.Builder> internal__static_Torritix_AcctMSA__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_Torritix_UserPreference__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.UserPreference, global::MailboxProtobuf.UserPreference.Builder> internal__static_Torritix_UserPreference__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_Torritix_MiscFlags__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.MiscFlags, global::MailboxProtobuf.MiscFlags.Builder> internal__static_Torritix_MiscFlags__FieldAccessorTable;
    /// <summary>
    /// TimeZoneInformation's table covers a single field, SerializedData.
    /// </summary>
    internal static pbd::MessageDescriptor internal__static_Torritix_TimeZoneInformation__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.TimeZoneInformation, global::MailboxProtobuf.TimeZoneInformation.Builder> internal__static_Torritix_TimeZoneInformation__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_Torritix_WindowsVersion__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.WindowsVersion, global::MailboxProtobuf.WindowsVersion.Builder> internal__static_Torritix_WindowsVersion__FieldAccessorTable;
    /// <summary>
    /// MainOSProfile's accessor names include WinVersion and TimeZone, so its table resolves five
    /// properties in total.
    /// </summary>
    internal static pbd::MessageDescriptor internal__static_Torritix_MainOSProfile__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.MainOSProfile, global::MailboxProtobuf.MainOSProfile.Builder> internal__static_Torritix_MainOSProfile__FieldAccessorTable;
    /// <summary>
    /// Mailbox's pair is filled last, from index 14, and its accessor list names the other message
    /// kinds as its fields, such as MainOSProfile, NetConfig, MiscFlags and UserPreferences.
    /// </summary>
    internal static pbd::MessageDescriptor internal__static_Torritix_Mailbox__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.Mailbox, global::MailboxProtobuf.Mailbox.Builder> internal__static_Torritix_Mailbox__FieldAccessorTable;
    #endregion
    #region Descriptor
    /// <summary>
    /// This is the backing field for Descriptor, and the first statement of the assigner sets it to
    /// the built root.
    /// </summary>
    private static pbd::FileDescriptor descriptor;
    #endregion
    #region Extensions
    /// <summary>
    /// The body is empty, so the registry passed in gains no entries here; the assigner calls this
    /// method before adding the C# options extensions.
    /// </summary>
    public static void RegisterAllExtensions(pb::ExtensionRegistry registry) {
    }
    #endregion
    /// <summary>
    /// Reading this from outside the class forces the static constructor to run first, so the
    /// caller gets the finished descriptor rather than null.
    /// </summary>
    public static pbd::FileDescriptor Descriptor {
      // Inside the assigner this getter is read only after the descriptor field has been set,
      // which is why that assignment must stay first.
      get { return descriptor; }
    }
    /// <summary>
    /// The runtime runs the static constructor at most once per application domain. If parsing or
    /// building any accessor table throws, later uses of this type throw
    /// TypeInitializationException.
    /// </summary>
    static MailboxProtobufWrapper() {
      // The decoded bytes are a serialized file descriptor and must stay byte-exact. Any change to
      // field numbers, types or message order would put them out of step with the index list and
      // accessor names below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          "ChptYWlsYm94UHJvdG8vbWFpbGJveC5wcm90bxIERGVsbBokZ29vZ2xlL3By" +
          "b3RvYnVmL2NzaGFycF9vcHRpb25zLnByb3RvInoKEUlQVjRDb25maWd1cmF0" +
          "aW9uEhUKDXNob3VsZFVzZURIQ1AYASACKAgSCgoCSVAYAiABKA0SDAoEbWFz" +
          "axgDIAEoDRIPCgdnYXRld2F5GAQgASgNEhIKCm1hY0FkZHJlc3MYBSABKAQS" +
          "DwoDRE5TGAYgAygNQgIQASI8CgZJUHY2SVASCwoDczEyGAEgAigNEgsKA3Mz" +
          "NBgCIAIoDRILCgNzNTYYAyACKA0SCwoDczc4GAQgAigNIpoBChFJUFY2Q29u" +
          "ZmlndXJhdGlvbhIVCg1zaG91bGRVc2VESENQGAEgAigIEhgKAklQGAIgASgL" +
          "MgwuRGVsbC5JUHY2SVASGgoSc3VibmV0UHJlZml4TGVuZ3RoGAMgASgNEh0K" +
          "B2dhdGV3YXkYBCABKAsyDC5EZWxsLklQdjZJUBIZCgNETlMYBSADKAsyDC5E" +
          "ZWxsLklQdjZJUCKAAQoLV2lmaU5ldHdvcmsSDAoEU1NJRBgBIAIoCRIQCghw" +
          "YXNzd29yZBgCIAEoDBIQCgh1c2VyTmFtZRgDIAEoCRIZCgthdXRvQ29ubmVj" +
          "dBgEIAEoCDoEdHJ1ZRIkCghTZWN1cml0eRgFIAEoDjISLkRlbGwuV2lmaVNl" +
          "Y3VyaXR5Im4KC1Byb3h5Q29uZmlnEhMKC3Byb3h5U2VydmVyGAEgAigJEg8K" +
          "B3BvcnROdW0YAiACKAUSFwoIYXV0aEZsYWcYAyABKAg6BWZhbHNlEhAKCHVz" +
          "ZXJOYW1lGAQgASgJEg4KBnBhc3N3ZBgFIAEoCSLfAQoNTmV0d29ya0NvbmZp" +
          "ZxIqCgl3aXJlZElQdjQYASADKAsyFy5EZWxsLklQVjRDb25maWd1cmF0aW9u" +
          "EioKCXdpcmVkSVB2NhgCIAMoCzIXLkRlbGwuSVBWNkNvbmZpZ3VyYXRpb24S" +
          "JQoKd2lyZWRQcm94eRgDIAEoCzIRLkRlbGwuUHJveHlDb25maWcSKQoOV0lG" +
          "SUNvbm5lY3Rpb24YBCADKAsyES5EZWxsLldpZmlOZXR3b3JrEiQKCXdpZmlQ" +
          "cm94eRgFIAEoCzIRLkRlbGwuUHJveHlDb25maWciqQEKFFNvc1JlcGFpclNl" +
          "c3Npb25JbmZvEhcKD3JlcGFpcnNlc3Npb25pZBgBIAEoDRIXCg9yZXBhaXJ0" +
          "aW1lc3RhbXAYAiABKAMSFgoOcmVwYWlyYXR0ZW1wdHMYAyABKA0SKwoMcmVw" +
          "YWlyc3RhdHVzGAQgASgOMhUuRGVsbC5Tb3NSZXBhaXJTdGF0dXMSGgoSbGFz" +
          "dHBhc3NlZHJlcGFpcmlkGAUgASgNIiEKCUFjY3RMb2NhbBIUCgxjcmVkSGFz" +
          "aENvZGUYASACKAkiJAoHQWNjdE1TQRINCgVlbWFpbBgBIAIoCRIKCgJJRBgC" +
          "IAEoCSKXAgoOVXNlclByZWZlcmVuY2USCwoDU0lEGAEgAigJEhUKDWxvY2Fs" +
          "VXNlck5hbWUYAiACKAkSHAoEcm9sZRgDIAIoDjIOLkRlbGwuVXNlclJvbGUS" +
          "IAoIYWNjdFR5cGUYBCACKA4yDi5EZWxsLkFjY3RUeXBlEhYKCGtleWJvYXJk" +
          "GAUgASgFOgQxMDMzEiIKCWFjY3RMb2NhbBgGIAEoCzIPLkRlbGwuQWNjdExv" +
          "Y2FsEh4KB2FjY3RNU0EYByABKAsyDS5EZWxsLkFjY3RNU0ESEwoLZGlzcGxh" +
          "eU5hbWUYCCABKAkSFgoIbGFuZ3VhZ2UYCSABKAU6BDEwMzMSGAoQbGFzdFNP" +
          "U0xvZ2luVGltZRgKIAEoBCJfCglNaXNjRmxhZ3MSFwoPaXNSYWlkQWN0aXZh" +
          "dGVkGAEgASgIEiEKGWlzU29mdEJhc2VkRW5jcnlwdGlvblVzZWQYAiABKAgS" +
          "FgoOREJhclN0YXR1c0NvZGUYAyABKA0iLQoTVGltZVpvbmVJbmZvcm1hdGlv" +
          "bhIWCg5zZXJpYWxpemVkRGF0YRgBIAIoCSLcAQoOV2luZG93c1ZlcnNpb24S" +
          "EwoLcHJvZHVjdE5hbWUYASACKAkSFgoOY3VycmVudFZlcnNpb24YAiACKAkS" +
          "GgoSY3VycmVudEJ1aWxkTnVtYmVyGAMgAigJEhEKCWVkaXRpb25JRBgEIAEo" +
          "CRIQCghwYXRoTmFtZRgFIAEoCRISCgpzeXN0ZW1Sb290GAYgASgJEhsKE2N1" +
          "cnJlbnRNYWpvclZlcnNpb24YByABKAkSGwoTY3VycmVudE1pbm9yVmVyc2lv" +
          "bhgIIAEoCRIOCgZvc05hbWUYCSABKAkitgEKDU1haW5PU1Byb2ZpbGUSKAoK" +
          "d2luVmVyc2lvbhgBIAIoCzIULkRlbGwuV2luZG93c1ZlcnNpb24SKwoIdGlt" +
          "ZVpvbmUYAiACKAsyGS5EZWxsLlRpbWVab25lSW5mb3JtYXRpb24SFAoGbG9j" +
          "YWxlGAMgASgFOgQxMDMzEhAKCGhvc3ROYW1lGAQgASgJEiYKF2lzV2luUkVE" +
          "aXNhYmxlZEJ5UmVwYWlyGAUgASgIOgVmYWxzZSLQBAoHTWFpbGJveBIqCg1t" +
          "YWluT1NQcm9maWxlGAEgAigLMhMuRGVsbC5NYWluT1NQcm9maWxlEiYKCW5l" +
          "dENvbmZpZxgCIAIoCzITLkRlbGwuTmV0d29ya0NvbmZpZxIbChNjaGF0Q29u" +
          "dGludWl0eVRva2VuGAMgASgMEkAKC2NoYXRTcGVjVVJMGAQgASgJOitodHRw" +
          "czovL3N1cHBvcnQuZGVsbC5jb20vc3VwcG9ydGFzc2lzdC9jaGF0EkcKDHdl" +
          "YnBvcnRhbFVSTBgFIAEoCToxaHR0cHM6Ly9zdXBwb3J0LmRlbGwuY29tL3N1" +
          "cHBvcnRhc3Npc3Qvd2ViY29uc29sZRIdChVNeUFjY291bnRSZWZyZXNoVG9r" +
          "ZW4YBiABKAwSFQoNRERWQWx0ZXJDb2RlcxgHIAMoCRIaCg5TT1NSZWFzb25D" +
          "b2RlcxgIIAMoDUICEAESGwoTdXNlckFjdGl2aXR5TG9nUGF0aBgJIAEoCRIb" +
          "ChNoYXNVc2VyQWNjZXB0ZWRFVUxBGAogASgIEhgKEGhlYXJ0YmVhdE1zZ0hh" +
          "c2gYCyABKAkSFgoORGlhZ3NMb2dOdW1iZXIYDCABKAkSIgoJbWlzY0ZsYWdz" +
          "GA0gASgLMg8uRGVsbC5NaXNjRmxhZ3MSLQoPdXNlclByZWZlcmVuY2VzGA4g" +
          "AygLMhQuRGVsbC5Vc2VyUHJlZmVyZW5jZRI4ChRzb3NSZXBhaXJTZXNzaW9u" +
          "SW5mbxgPIAEoCzIaLkRlbGwuU29zUmVwYWlyU2Vzc2lvbkluZm8qOgoMV2lm" +
          "aVNlY3VyaXR5EggKBE5vbmUQARIHCgNXRVAQAhIKCgZXUEFQU0sQAxILCgdX" +
          "UEEyUFNLEAQqVwoPU29zUmVwYWlyU3RhdHVzEg4KCk5vdHN0YXJ0ZWQQARIK" +
          "CgZQYXNzZWQQAhIKCgZGYWlsZWQQAxIOCgpJbnByb2dyZXNzEAQSDAoIQ2Fu" +
          "Y2VsZWQQBSoqCghVc2VyUm9sZRIJCgVBZG1pbhAAEggKBFVzZXIQARIJCgVH" +
          "dWVzdBACKisKCEFjY3RUeXBlEgsKB1Vua25vd24QABIJCgVMb2NhbBABEgcK" +
          "A01TQRACQizCPikKD01haWxib3hQcm90b2J1ZhIWTWFpbGJveFByb3RvYnVm" +
          "V3JhcHBlcg==");
      // InternalBuildGeneratedFileFrom calls this delegate once the root FileDescriptor has been
      // built, and uses the registry it returns for the rest of descriptor setup.
      pbd::FileDescriptor.InternalDescriptorAssigner assigner = delegate(pbd::FileDescriptor root) {
        // This assignment comes first because every later line reads the Descriptor property,
        // which returns this field; moving it later would make those reads see null.
        descriptor = root;
        // Indexes 0 to 14 follow the order in which the message types appear in the embedded
        // descriptor, so inserting a message type there would shift every later index by one.
        internal__static_Torritix_IPV4Configuration__Descriptor = Descriptor.MessageTypes[0];
        // The table holds one name per field, in field order, and resolves each name as a property
        // by reflection. Here there are six names, from ShouldUseDHCP to DNS, so a missing or
        // misspelled entry breaks construction during type initialization.
        internal__static_Torritix_IPV4Configuration__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.IPV4Configuration, global::MailboxProtobuf.IPV4Configuration.Builder>(internal__static_Torritix_IPV4Configuration__Descriptor,
                new string[] { "ShouldUseDHCP", "IP", "Mask", "Gateway", "MacAddress", "DNS", });
        // IPv6IP has four fields, S12, S34, S56 and S78, giving a table of four accessors at field
        // indexes 0 to 3.
        internal__static_Torritix_IPv6IP__Descriptor = Descriptor.MessageTypes[1];
        internal__static_Torritix_IPv6IP__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.IPv6IP, global::MailboxProtobuf.IPv6IP.Builder>(internal__static_Torritix_IPv6IP__Descriptor,
                new string[] { "S12", "S34", "S56", "S78", });
        // IPV6Configuration has its own index, 2, distinct from IPV4Configuration at index 0, even
        // though both share the names ShouldUseDHCP, IP, Gateway and DNS.
        internal__static_Torritix_IPV6Configuration__Descriptor = Descriptor.MessageTypes[2];
        internal__static_Torritix_IPV6Configuration__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.IPV6Configuration, global::MailboxProtobuf.IPV6Configuration.Builder>(internal__static_Torritix_IPV6Configuration__Descriptor,
                new string[] { "ShouldUseDHCP", "IP", "SubnetPrefixLength", "Gateway", "DNS", });
        // The five WifiNetwork names map in order to field indexes 0 to 4, so Security is the
        // fifth field and sits at index 4.
        internal__static_Torritix_WifiNetwork__Descriptor = Descriptor.MessageTypes[3];
        internal__static_Torritix_WifiNetwork__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.WifiNetwork, global::MailboxProtobuf.WifiNetwork.Builder>(internal__static_Torritix_WifiNetwork__Descriptor,
                new string[] { "SSID", "Password", "UserName", "AutoConnect", "Security", });
        // ProxyConfig sits at index 4 and lists five names from ProxyServer to Passwd.
        internal__static_Torritix_ProxyConfig__Descriptor = Descriptor.MessageTypes[4];
        internal__static_Torritix_ProxyConfig__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.ProxyConfig, global::MailboxProtobuf.ProxyConfig.Builder>(internal__static_Torritix_ProxyConfig__Descriptor,
                new string[] { "ProxyServer", "PortNum", "AuthFlag", "UserName", "Passwd", });
        // NetworkConfig is at index 5; its accessor names WiredProxy and WifiProxy refer to two
        // separate fields.
        internal__static_Torritix_NetworkConfig__Descriptor = Descriptor.MessageTypes[5];
        internal__static_Torritix_NetworkConfig__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.NetworkConfig, global::MailboxProtobuf.NetworkConfig.Builder>(internal__static_Torritix_NetworkConfig__Descriptor,
                new string[] { "WiredIPv4", "WiredIPv6", "WiredProxy", "WIFIConnection", "WifiProxy", });
        // The names keep the lower-case spelling after the first letter, such as Repairsessionid,
        // and each must match its generated property exactly for reflection to find it.
        internal__static_Torritix_SosRepairSessionInfo__Descriptor = Descriptor.MessageTypes[6];
        internal__static_Torritix_SosRepairSessionInfo__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.SosRepairSessionInfo, global::MailboxProtobuf.SosRepairSessionInfo.Builder>(internal__static_Torritix_SosRepairSessionInfo__Descriptor,
                new string[] { "Repairsessionid", "Repairtimestamp", "Repairattempts", "Repairstatus", "Lastpassedrepairid", });
        // AcctLocal has one entry, CredHashCode, so its table holds a single accessor at field
        // index 0.
        internal__static_Torritix_AcctLocal__Descriptor = Descriptor.MessageTypes[7];
        internal__static_Torritix_AcctLocal__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.AcctLocal, global::MailboxProtobuf.AcctLocal.Builder>(internal__static_Torritix_AcctLocal__Descriptor,
                new string[] { "CredHashCode", });
        // AcctMSA is at index 8 and has two accessor names, Email and ID.
        internal__static_Torritix_AcctMSA__Descriptor = Descriptor.MessageTypes[8];
        internal__static_Torritix_AcctMSA__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.AcctMSA, global::MailboxProtobuf.AcctMSA.Builder>(internal__static_Torritix_AcctMSA__Descriptor,
                new string[] { "Email", "ID", });
        // UserPreference lists ten names, so its table builds ten accessors, with SID at field
        // index 0 and LastSOSLoginTime at index 9.
        internal__static_Torritix_UserPreference__Descriptor = Descriptor.MessageTypes[9];
        internal__static_Torritix_UserPreference__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.UserPreference, global::MailboxProtobuf.UserPreference.Builder>(internal__static_Torritix_UserPreference__Descriptor,
                new string[] { "SID", "LocalUserName", "Role", "AcctType", "Keyboard", "AcctLocal", "AcctMSA", "DisplayName", "Language", "LastSOSLoginTime", });
        // MiscFlags is at index 10, and its three names map to field indexes 0 to 2.
        internal__static_Torritix_MiscFlags__Descriptor = Descriptor.MessageTypes[10];
        internal__static_Torritix_MiscFlags__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.MiscFlags, global::MailboxProtobuf.MiscFlags.Builder>(internal__static_Torritix_MiscFlags__Descriptor,
                new string[] { "IsRaidActivated", "IsSoftBasedEncryptionUsed", "DBarStatusCode", });
        // TimeZoneInformation is at index 11 and, like AcctLocal, has a one-name table.
        internal__static_Torritix_TimeZoneInformation__Descriptor = Descriptor.MessageTypes[11];
        internal__static_Torritix_TimeZoneInformation__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.TimeZoneInformation, global::MailboxProtobuf.TimeZoneInformation.Builder>(internal__static_Torritix_TimeZoneInformation__Descriptor,
                new string[] { "SerializedData", });
        // WindowsVersion has nine names, the longest list apart from UserPreference and Mailbox,
        // with ProductName first and OsName ninth.
        internal__static_Torritix_WindowsVersion__Descriptor = Descriptor.MessageTypes[12];
        internal__static_Torritix_WindowsVersion__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.WindowsVersion, global::MailboxProtobuf.WindowsVersion.Builder>(internal__static_Torritix_WindowsVersion__Descriptor,
                new string[] { "ProductName", "CurrentVersion", "CurrentBuildNumber", "EditionID", "PathName", "SystemRoot", "CurrentMajorVersion", "CurrentMinorVersion", "OsName", });
        // MainOSProfile is at index 13, just before Mailbox, and its five names end with
        // IsWinREDisabledByRepair.
        internal__static_Torritix_MainOSProfile__Descriptor = Descriptor.MessageTypes[13];
        internal__static_Torritix_MainOSProfile__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.MainOSProfile, global::MailboxProtobuf.MainOSProfile.Builder>(internal__static_Torritix_MainOSProfile__Descriptor,
                new string[] { "WinVersion", "TimeZone", "Locale", "HostName", "IsWinREDisabledByRepair", });
        // Mailbox is the fifteenth message type, at index 14, and its table resolves fifteen field
        // properties, from MainOSProfile through SosRepairSessionInfo.
        internal__static_Torritix_Mailbox__Descriptor = Descriptor.MessageTypes[14];
        internal__static_Torritix_Mailbox__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::MailboxProtobuf.Mailbox, global::MailboxProtobuf.Mailbox.Builder>(internal__static_Torritix_Mailbox__Descriptor,
                new string[] { "MainOSProfile", "NetConfig", "ChatContinuityToken", "ChatSpecURL", "WebportalURL", "MyAccountRefreshToken", "DDVAlterCodes", "SOSReasonCodes", "UserActivityLogPath", "HasUserAcceptedEULA", "HeartbeatMsgHash", "DiagsLogNumber", "MiscFlags", "UserPreferences", "SosRepairSessionInfo", });
        // The registry is created after all tables are assigned, so an exception in any table
        // constructor leaves it unbuilt.
        pb::ExtensionRegistry registry = pb::ExtensionRegistry.CreateInstance();
        // This call adds nothing, because this file's own extension hook is empty.
        RegisterAllExtensions(registry);
        // Registering the C# options extensions lets the library read those options from the
        // descriptor as typed values instead of unknown fields.
        global::Google.ProtocolBuffers.DescriptorProtos.CSharpOptions.RegisterAllExtensions(registry);
        return registry;
      };
      // The dependency array must hold the descriptor of each file this schema imports. Reading
      // CSharpOptions.Descriptor here runs that class's initialization before this descriptor is
      // built.
      pbd::FileDescriptor.InternalBuildGeneratedFileFrom(descriptorData,
          new pbd::FileDescriptor[] {
          global::Google.ProtocolBuffers.DescriptorProtos.CSharpOptions.Descriptor, 
          }, assigner);
    }
  }
  #endregion
}

#endregion Designer generated code
