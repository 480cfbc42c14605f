/*
 * Defines status and action events that each fill a name/value collection headed by a Track code,
 * serialize it with BuildAdditionalData into additionalData1, and often mirror chosen values into
 * KeyParameters. AgentApp reports either an install operation or a diagnostics log. SosNetwork
 * adds one entry per network interface accepted by Utils.isLegalIface, and the remaining classes
 * report service state, BIOS-related status, account counts and partition states. The collection
 * fields are per instance and seeded at construction, so each constructor only adds to a fresh
 * copy.
 */
using System.Collections.Specialized;
using System.Net.NetworkInformation;
using System.Reflection;
using DawsClient;
using DorviNor;
using utilities;

namespace Excal.Telemetry
{
    public class AgentApp : ExcalEvent
    {
        public enum Operation
        {
            Install,
            Uninstall,
        }

        /// <summary>
        /// Sends only the Track code and the operation name, with no key parameters.
        /// </summary>
        public AgentApp(Operation op)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0}", op.ToString()));
            Event_Name = LogEvent.EventName.ActionCommonName;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.CommonAction.ToString();
            // The collection is built inline and assigned directly, so an empty result still
            // overwrites additionalData1.
            additionalData1 = BuildAdditionalData(new NameValueCollection
                        {
                            {"Track", BuildTrackCode(Type.MAINOS_APP, Assembly.GetEntryAssembly().GetName())},
                            {"Operation", op.ToString()}
                        }, false, false);
        }

        /// <summary>
        /// Diagnostics-log variant: the log's own entries are merged after Track, and its string
        /// form becomes the single Diagslog key parameter.
        /// </summary>
        public AgentApp(DiagsLog dlog)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0}", dlog));
            Event_Name = LogEvent.EventName.Diagslog;
            Event_Category = LogEvent.EventCategory.Status;
            eventTypeName = EventType.Sys.ToString();
            var event_info1 = new NameValueCollection
                        {
                            {
                                "Track",
                                BuildTrackCode(
                                    Type.MAINOS_APP,
                                    Assembly.GetEntryAssembly().GetName())
                            }
                        };
            var event_info2 = string.Empty;
            // The one-argument Add copies every entry of the collection BuildDiagsLogData returns;
            // a key already present gets the new value appended rather than replaced.
            event_info1.Add(BuildDiagsLogData(dlog));
            KeyParameters.Add(new KeyPair("Diagslog", dlog.ToString(), null));
            event_info2 = BuildAdditionalData(event_info1, false, false);
            if (!string.IsNullOrEmpty(event_info2)) additionalData1 = event_info2;
        }
    }

    /// <summary>
    /// Network status event recording whether a wizard was used and whether a config attempt was
    /// made, plus a description of each accepted interface.
    /// </summary>
    public class SosNetwork : ExcalEvent
    {
        protected NameValueCollection Params = new NameValueCollection
                        {
                            {
                                "Track",
                                BuildTrackCode(Type.SOS_NETWORK, Assembly.GetEntryAssembly().GetName())
                            }
                        };
        /// <summary>
        /// Format for one field of a NIC description, e.g. ("Name", "eth0") becomes "Name:eth0;".
        /// </summary>
        protected string IFACEFMT = "{0}:{1};";
        public SosNetwork(bool useWizard, bool triedConfig)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0},{1}", useWizard, triedConfig));
            Event_Name = LogEvent.EventName.Network;
            Event_Category = LogEvent.EventCategory.Status;
            eventTypeName = EventType.AgentStatus.ToString();
            // Both booleans go into Params and KeyParameters as "True" or "False".
            Params.Set("UseWizard", useWizard.ToString());
            Params.Set("TryConfig", triedConfig.ToString());
            KeyParameters.Add(new KeyPair("UseWizard", useWizard.ToString(), null));
            KeyParameters.Add(new KeyPair("TryConfig", triedConfig.ToString(), null));
            // Each interface that passes Utils.isLegalIface gets its own key, "NIC-" plus its Id,
            // so several adapters appear side by side without overwriting each other.
            var allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var iface in allNetworkInterfaces)
            {
                // Interfaces rejected by Utils.isLegalIface are left out of both Params and
                // KeyParameters.
                if (Utils.isLegalIface(iface))
                {
                    Params.Set("NIC-" + iface.Id, CreateNICInfo(iface));
                    KeyParameters.Add(new KeyPair("NIC-" + iface.Id, CreateNICInfo(iface), null));
                }
            }
            additionalData1 = BuildAdditionalData(Params, false, true);
        }
        /// <summary>
        /// Concatenates eight Name:value; fields in a fixed order and wraps them in braces, e.g.
        /// "{Name:Wi-Fi;Type:Wireless80211;...;SupportIPv6:True;}"; Speed is the adapter speed in
        /// bits per second as NetworkInterface reports it.
        /// </summary>
        public string CreateNICInfo(NetworkInterface iface)
        {
            var result = string.Empty;
            // A null interface yields an empty string, without braces.
            if (iface == null) return result;
            result += string.Format(IFACEFMT, "Name", iface.Name);
            result += string.Format(IFACEFMT, "Type", iface.NetworkInterfaceType);
            result += string.Format(IFACEFMT, "Desc", iface.Description);
            result += string.Format(IFACEFMT, "Status", iface.OperationalStatus);
            result += string.Format(IFACEFMT, "Speed", iface.Speed);
            result += string.Format(IFACEFMT, "SupportsMulticast", iface.SupportsMulticast);
            result += string.Format(IFACEFMT, "SupportIPv4", iface.Supports(NetworkInterfaceComponent.IPv4));
            result += string.Format(IFACEFMT, "SupportIPv6", iface.Supports(NetworkInterfaceComponent.IPv6));
            result = "{" + result + "}";
            return result;
        }
    }

    /// <summary>
    /// Status event for the agent service; its Reason enum supplies the reported state name.
    /// </summary>
    public class AgentServiceDisable : ExcalEvent
    {
        public enum Reason
        {
            AGENT_SERVICE_ENABLE,
            AGENT_SERVICE_DISABLE,
            ERROR_UNKNOWN,
        }
        protected NameValueCollection Params = new NameValueCollection
                        {
                            {
                                "Track",
                                BuildTrackCode(Type.AGENT_SERVICE,
                                               Assembly.GetEntryAssembly().GetName())
                            }
                        };
        /// <summary>
        /// Records the BIOS version read at construction, the caller's version string and the
        /// reason name; only the reason becomes a key parameter.
        /// </summary>
        public AgentServiceDisable(Reason reason, string epsaversion)
        {
            Event_Name = LogEvent.EventName.AgentFunction;
            Event_Category = LogEvent.EventCategory.Status;
            eventTypeName = EventType.AgentStatus.ToString();
            var event_info = string.Empty;
            Params.Set("BIOSVER", SystemInfo.GetBiosVersion());
            Params.Set("EPSAVER", epsaversion);
            Params.Set("Reason", reason.ToString());
            // Unlike the other key parameters here, this one passes the AGENT_SERVICE_ENABLE name
            // as its third value instead of null.
            KeyParameters.Add(new KeyPair("Reason", reason.ToString(), Reason.AGENT_SERVICE_ENABLE.ToString()));
            event_info = BuildAdditionalData(Params, false, false);
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }

    /// <summary>
    /// Status event for SOS state; unlike AgentServiceDisable it also sends the boolean as
    /// sos_enable and makes both values key parameters.
    /// </summary>
    public class SosSatus : ExcalEvent
    {
        public enum Reason
        {
            SOS_ENABLED_IN_BIOS,
            SOS_DISABLED_IN_BIOS,
            ERROR_BIOS_API,
            ERROR_UNKNOWN,
        }
        protected NameValueCollection Params = new NameValueCollection
                        {
                            {
                                "Track", BuildTrackCode(Type.SOS_STATUS, Assembly.GetEntryAssembly().GetName())
                            }
                        };
        /// <summary>
        /// The boolean state and the Reason are reported independently, so a caller may pass, for
        /// example, false together with ERROR_BIOS_API.
        /// </summary>
        public SosSatus(bool sos_status, Reason reason, string epsaversion)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0}", reason.ToString()));
            Event_Name = LogEvent.EventName.SosStatus;
            Event_Category = LogEvent.EventCategory.Status;
            eventTypeName = EventType.AgentStatus.ToString();
            var event_info = string.Empty;
            Params.Set("sos_enable", sos_status.ToString());
            Params.Set("BIOSVER", SystemInfo.GetBiosVersion());
            Params.Set("EPSAVER", epsaversion);
            Params.Set("Reason", reason.ToString());
            KeyParameters.Add(new KeyPair("sos_enable", sos_status.ToString(), null));
            KeyParameters.Add(new KeyPair("Reason", reason.ToString(), null));
            // Serialized with the second flag false and the third true, the same pair SosNetwork
            // uses.
            event_info = BuildAdditionalData(Params, false, true);
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }

    public class AccountSummary : ExcalEvent
    {
        protected NameValueCollection Params = new NameValueCollection { { "Track", BuildTrackCode(Type.MAINOS_APP, Assembly.GetEntryAssembly().GetName()) } };
        /// <summary>
        /// Takes four admin counts and a local-account result; the OS friendly name and the
        /// installed UI culture name are read here, not passed in.
        /// </summary>
        public AccountSummary(int lac, int mac, int mbLac, int mbMac, bool localResult)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0},{1},{2},{3},{4}", lac, mac, mbLac, mbMac, localResult));
            Event_Name = LogEvent.EventName.AccountInfo;
            Event_Category = LogEvent.EventCategory.Status;
            eventTypeName = EventType.AgentStatus.ToString();
            var event_info = string.Empty;
            Params.Set("LocalAdmCount", lac.ToString());
            Params.Set("MSAAdmCount", mac.ToString());
            Params.Set("MBLocalAdmCount", mbLac.ToString());
            Params.Set("MBMSAAdmCount", mbMac.ToString());
            Params.Set("OSFriendlyName", SystemInfo.GetOSFriendlyName());
            // InstalledUICulture is the culture of the OS installation, so the value does not
            // follow the current user's language setting.
            Params.Set("SystemLocale", System.Globalization.CultureInfo.InstalledUICulture.Name);
            Params.Set("LocalAccountValid", localResult.ToString());
            // additionalData1 is built before KeyParameters is filled, so its content depends only
            // on Params.
            event_info = BuildAdditionalData(Params, false, false);
            KeyParameters.Add(new KeyPair("LocalAdmCount", lac.ToString(), null));
            KeyParameters.Add(new KeyPair("MSAAdmCount", mac.ToString(), null));
            KeyParameters.Add(new KeyPair("MBLocalAdmCount", mbLac.ToString(), null));
            KeyParameters.Add(new KeyPair("MBMSAAdmCount", mbMac.ToString(), null));
            KeyParameters.Add(new KeyPair("OSFriendlyName", SystemInfo.GetOSFriendlyName(), null));
            KeyParameters.Add(new KeyPair("SystemLocale", System.Globalization.CultureInfo.InstalledUICulture.Name, null));
            KeyParameters.Add(new KeyPair("LocalAccountValid", localResult.ToString(), null));
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }

    public class PartititonSummary : ExcalEvent
    {
        public enum Status
        {
            Good,
            Mountable,
            Missing,
        }
        protected NameValueCollection Params = new NameValueCollection { { "Track", BuildTrackCode(Type.MAINOS_APP, Assembly.GetEntryAssembly().GetName()) } };
        /// <summary>
        /// The SOS and WRE partition states share the Status enum, so each is one of Good,
        /// Mountable or Missing.
        /// </summary>
        public PartititonSummary(Status sos_status, Status wre_status, bool isBIOSCapable)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0},{1}", sos_status.ToString(), wre_status.ToString()));
            Event_Name = LogEvent.EventName.PartitionStatus;
            Event_Category = LogEvent.EventCategory.Status;
            eventTypeName = EventType.SOSStatus.ToString();
            var event_info = string.Empty;
            Params.Set("SosStatus", sos_status.ToString());
            Params.Set("WreStatus", wre_status.ToString());
            Params.Set("BIOScapable", isBIOSCapable.ToString());
            // As in AccountSummary, the serialized string is produced before the key parameters
            // are added.
            event_info = BuildAdditionalData(Params, false, false);
            KeyParameters.Add(new KeyPair("SosStatus", sos_status.ToString(), null));
            KeyParameters.Add(new KeyPair("WreStatus", wre_status.ToString(), null));
            KeyParameters.Add(new KeyPair("BIOScapable", isBIOSCapable.ToString(), null));
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }
}
