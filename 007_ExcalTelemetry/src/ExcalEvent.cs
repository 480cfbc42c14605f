/*
 * Models telemetry events: each event keeps its schema fields as strings in a NameValueCollection,
 * which feeds both the cached XML and the DawsClient request. BuildXmlFromEvent and
 * BuildReqFromXmlNode move events to and from Event elements, and BuildDawsClientEvent converts
 * the strings into a typed Event for Send. Static helpers build the Track code and the
 * key=value$;; string kept in additionalData1. The subclasses each set category, type name and
 * additionalData1 for one kind of event. Invoker name and version, boot media, app session and the
 * API and secret keys are static, so they are shared by all events.
 */
using DawsClient;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Xml;
using utilities;

namespace Excal.Telemetry
{
    /// <summary>
    /// The constructor stamps the current local time, this assembly's version and the configured
    /// app name, so every subclass starts with those fields set.
    /// </summary>
    public class ExcalEvent : LogEvent
    {
        public class AppEvent
        {
            public enum Type
            {
                RECOVERY_APP,
                BACKUP_APP,
                AGENT_APP,
                OSREPAIR_COMPLETE
            }
        }

        public enum BootMediaEnum
        {
            usbsos = 0,
            cloudsos,
            localsos
        }

        // Daws Portal
        public enum Status
        {
            Pass,
            Fail,
            Warning,
            Cancel
        }

        // All of the predefined Event Types
        public enum Type
        {
            SOS_BOOT,
            SOS_APP,
            SOS_EXIT,
            SOS_NETWORK,
            SOS_STATUS,
            MAINOS_APP,
            AGENT_SERVICE,
            SYS_INFO,
            UPDATER_MISSING_MANIFEST,
            DDRE_RESTORE,
            OS_REPAIR,
            DIAGNOSTICACTION,
            REPAIRACTION,
            POSTOSRI_EXIT,
            POSTOSRI_CIRRUS,
            POSTOSRI_PRISARIX,
            POSTOSRI_RESTORE,
            POSTOSRI_WU,
            OS_DOWNLOAD_INFO,
            COSRI_APP
        }

        // Next several lines are field names of th Request/Event section of the Excal Events
        public const string N_EVENTTYPENAME = "eventTypeName";
        public const string N_EVENTDATETIME = "eventDatetime";
        public const string N_APPVERSION = "appVersion";
        public const string N_URL = "url";
        public const string N_FILENAME = "filename";
        public const string N_FILEVERSION = "fileVersion";
        public const string N_FILESIZE = "fileSize";
        public const string N_EXITCODE = "exitCode";
        public const string N_ITEMNAME = "itemName";
        /// <summary>
        /// This N_ADDITIONALDATA1 will store seveal paramters of Event and the delimit string
        /// eg, Status=Pass$;;IsCloudBoot=No$;;IsManual=False$;;Track=SOS_BOOT:Telemetry-2.0.0.0$;;
        /// </summary>
        public const string N_ADDITIONALDATA1 = "additionalData1";
        public const string N_ADDITIONALDATA2 = "additionalData2";
        public const string N_EVENTTRACKINGCODE = "eventTrackingCode";
        /// <summary>
        /// Name of the first additionalData1 parameter, e.g. Track=SOS_BOOT:Telemetry-2.0.0.0.
        /// </summary>
        public const string Track = "Track";

        #region 
        /// <summary>
        /// Backing store for all schema fields. A key absent here reads as null in the getters and
        /// is left out of both the XML and the DawsClient event.
        /// </summary>
        protected NameValueCollection _UriParams = new NameValueCollection();
        public NameValueCollection UriParams { get { return _UriParams; } }
        private static string _name;
        private static string _version;
        /// <summary>
        /// Static, so all events share one API key and one secret. Setting either on any instance,
        /// including in each constructor, changes it for all.
        /// </summary>
        private static string _ApiKey = string.Empty;
        private static string _SecretKey = string.Empty;

        // Other variables
        protected Protocol.ActionType _ActionName = Protocol.ActionType.LogEvent;

        /// <summary>
        /// Whitelist of the keys BuildXmlFromEvent writes; any other key in _UriParams is not
        /// cached.
        /// </summary>
        protected List<string> needCachedNodes = new List<string>
            {
                N_EVENTTYPENAME,
                N_EVENTDATETIME,
                N_APPVERSION,
                N_URL,
                N_FILENAME,
                N_FILEVERSION,
                N_FILESIZE,
                N_EXITCODE,
                N_ITEMNAME,
                N_ADDITIONALDATA1,
                N_ADDITIONALDATA2,
                N_EVENTTRACKINGCODE
            };
        #endregion

        #region AddtionData1 properties
        public const string Boot_Media = "boot_media";
        public const string App_Session = "appsession";
        /// <summary>
        /// Appended after every key=value pair, the last one included.
        /// </summary>
        public static string PARAM_DELIM = "$;;";
        #endregion
        #region Request Fields
        // These serve as the only interface to the _UriParams
        // Getters and setters for each excal schema field
        // Each setter immediately sets the field in _UriParams
        // so the parameters stay current throughout any operation
        public Protocol.ActionType ActionName { get { return _ActionName; } }

        public string eventTypeName
        {
            get { return _UriParams.Get(N_EVENTTYPENAME); }
            set { _UriParams.Set(N_EVENTTYPENAME, value); }
        }

        public string eventDatetime
        {
            get { return _UriParams.Get(N_EVENTDATETIME); }
            set { _UriParams.Set(N_EVENTDATETIME, value); }
        }

        public string appVersion
        {
            get { return _UriParams.Get(N_APPVERSION); }
            set { _UriParams.Set(N_APPVERSION, value); }
        }

        /// <summary>
        /// Private setter: within this file only BuildReqFromXmlNode fills url and the other
        /// privately set fields.
        /// </summary>
        public string url
        {
            get { return _UriParams.Get(N_URL); }
            private set { _UriParams.Set(N_URL, value); }
        }

        public string filename
        {
            get { return _UriParams.Get(N_FILENAME); }
            private set { _UriParams.Set(N_FILENAME, value); }
        }

        public string fileVersion
        {
            get { return _UriParams.Get(N_FILEVERSION); }
            private set { _UriParams.Set(N_FILEVERSION, value); }
        }

        public string fileSize
        {
            get { return _UriParams.Get(N_FILESIZE); }
            private set { _UriParams.Set(N_FILESIZE, value); }
        }

        public string exitCode
        {
            get { return _UriParams.Get(N_EXITCODE); }
            private set { _UriParams.Set(N_EXITCODE, value); }
        }

        public string itemName
        {
            get { return _UriParams.Get(N_ITEMNAME); }
            set { _UriParams.Set(N_ITEMNAME, value); }
        }

        public string additionalData1
        {
            get { return _UriParams.Get(N_ADDITIONALDATA1); }
            set { _UriParams.Set(N_ADDITIONALDATA1, value); }
        }

        public string additionalData2
        {
            get { return _UriParams.Get(N_ADDITIONALDATA2); }
            private set { _UriParams.Set(N_ADDITIONALDATA2, value); }
        }

        public string eventTrackingCode
        {
            get { return _UriParams.Get(N_EVENTTRACKINGCODE); }
            private set { _UriParams.Set(N_EVENTTRACKINGCODE, value); }
        }

        /// <summary>
        /// Null is ignored and leaves the previous shared key in place; an empty string is
        /// accepted.
        /// </summary>
        public string ApiKey
        {
            get { return _ApiKey; }
            set { if (value != null) _ApiKey = value; }
        }

        public string SecretKey
        {
            get { return _SecretKey; }
            set { if (value != null) _SecretKey = value; }
        }
        #endregion

        public override void BuildXmlFromEvent(ref XmlDocument doc)
        {
            if (doc == null)
                doc = new XmlDocument();

            XmlElement rootNode = doc.CreateElement("Event");
            // NameValueCollection keeps insertion order, so child elements follow the order in
            // which fields were first set.
            foreach (var key in UriParams.Keys)
            {
                if (!needCachedNodes.Contains(key as string))
                    continue;
                if (UriParams.Get(key as string) != null)
                {
                    XmlElement childNode = doc.CreateElement(key as string);
                    // For VOC_APP events, additionalData1 goes through VOC_APP.PackFeedBackComment
                    // with true here; BuildReqFromXmlNode passes false when reading it.
                    if (string.Equals(N_ADDITIONALDATA1, key as string) && eventTypeName == EventType.VOC_APP.ToString())
                    {
                        childNode.InnerText = VOC_APP.PackFeedBackComment(UriParams.Get(key as string), true);
                    }
                    else
                    {
                        childNode.InnerText = UriParams.Get(key as string);
                    }

                    rootNode.AppendChild(childNode);
                }
            }
            // doc.LastChild must be the root element. A new document made here has no children, so
            // the event element becomes its root.
            if (doc.LastChild == null)
                doc.AppendChild(rootNode);
            else
                doc.LastChild.AppendChild(rootNode);
        }

        /// <summary>
        /// The new event first gets the constructor's defaults. Stored eventDatetime, appVersion
        /// and itemName elements overwrite them; if an element is missing, the current time, this
        /// assembly's version or the configured app name remains.
        /// </summary>
        public static ExcalEvent BuildReqFromXmlNode(XmlNode parent_node)
        {
            ExcalEvent e = new ExcalEvent();
            foreach (XmlNode node in parent_node.ChildNodes)
            {
                switch (node.Name)
                {
                    case N_EVENTTYPENAME: e.eventTypeName = node.InnerText; break;
                    case N_EVENTDATETIME: e.eventDatetime = node.InnerText; break;
                    case N_APPVERSION: e.appVersion = node.InnerText; break;
                    case N_URL: e.url = node.InnerText; break;
                    case N_FILENAME: e.filename = node.InnerText; break;
                    case N_FILEVERSION: e.fileVersion = node.InnerText; break;
                    case N_FILESIZE: e.fileSize = node.InnerText; break;
                    case N_EXITCODE: e.exitCode = node.InnerText; break;
                    case N_ITEMNAME: e.itemName = node.InnerText; break;
                    // Read back through PackFeedBackComment for every event type, not only
                    // VOC_APP.
                    case N_ADDITIONALDATA1:
                        {
                            e.additionalData1 = VOC_APP.PackFeedBackComment(node.InnerText, false);
                            break;
                        }
                    case N_ADDITIONALDATA2: e.additionalData2 = node.InnerText; break;
                    case N_EVENTTRACKINGCODE: e.eventTrackingCode = node.InnerText; break;

                    // Unknown elements are logged and dropped.
                    default:
                        Utils.Log.Debug(string.Format("Unknown node:{0}", node.Name));
                        break;
                }
            }

            return e;
        }

        /// <summary>
        /// Copies only non-null fields. Parsing can throw on an eventTypeName that is not an exact,
        /// case-sensitive EventType name, a date that does not parse under the invariant culture,
        /// or a non-numeric fileSize or exitCode. Send turns any such exception into
        /// REQ_OR_ENV_ISSUE.
        /// </summary>
        public Event BuildDawsClientEvent()
        {
            Utils.Log.Debug(string.Format("LogEvent.BuildDawsClientEvent()"));

            Event ev = new Event();
            if (ApiKey != null) ev.ApiKey = ApiKey;
            if (SecretKey != null) ev.SecretKey = SecretKey;

            bool isfeedback = false;
            if (eventTypeName != null)
            {
                // These four feedback types are all sent with EventType IE1_APP, so the specific
                // type is not carried in EventType.
                if(eventTypeName == EventType.IE1_APP.ToString() ||
                    eventTypeName == EventType.IE2_WHG_BIOS_LOG.ToString() ||
                    eventTypeName == EventType.IE3_DDPBA_LOG.ToString() ||
                    eventTypeName == EventType.VOC_APP.ToString() )
                {
                    isfeedback = true;
                }
                //change eventtypenamt to Internal_events
                if (isfeedback)
                {
                    ev.EventType = EventType.IE1_APP;
                }
                else
                {
                    ev.EventType = (EventType)Enum.Parse(typeof(EventType), eventTypeName, false);
                }
                
            }

            if (eventDatetime != null)
                ev.EventDateTime = DateTime.Parse(eventDatetime, System.Globalization.CultureInfo.InvariantCulture);

            if (appVersion != null)
                ev.AppVersion = appVersion;

            if (url != null)
                ev.Url = url;

            if (filename != null)
                ev.Filename = filename;

            if (fileVersion != null)
                ev.FileVersion = fileVersion;

            if (fileSize != null)
                ev.FileSize = Convert.ToInt64(fileSize);

            if (exitCode != null)
                ev.ExitCode = Convert.ToInt32(exitCode);

            if (itemName != null)
                ev.ItemName = itemName;

            if (additionalData1 != null)
                ev.AdditionalData1 = additionalData1;

            if (additionalData2 != null)
                ev.AdditionalData2 = additionalData2;

            if (eventTrackingCode != null)
                ev.EventTrackingCode = eventTrackingCode;

            Utils.Log.Debug(string.Format("LogEvent.BuildDawsClientEvent() Ok EventType: {0}", ev.EventType));
            return ev;
        }

        /// <summary>
        /// Static and null-ignoring, so once set they apply to all later track codes. The
        /// BuildTrackCode methods use them only when both are set.
        /// </summary>
        public static string InVokerName
        {
            get { return _name; }
            set { if (value != null) _name = value; }
        }
        public static string InVokerVersion
        {
            get { return _version; }
            set { if (value != null) _version = value; }
        }

        //configure the visit media in the additionalData 
        public static string BootMedia { get; set; }

        //configure the app session for each SOS boot session
        public static string AppSession { get; set; }

        public const string TRACKCODEFMT = "{0}:{1}-{2}";
        public const string TRACKCODEFMT2 = "{0}.{1}:{2}-{3}";
        public static string BuildTrackCode(Type subevent, AssemblyName invoker)
        {
            if (_version == null || _name == null)
            {
                return string.Format(TRACKCODEFMT, subevent, invoker.Name, invoker.Version);
            }

            return string.Format(TRACKCODEFMT, subevent, _name, _version);
        }

        /// <summary>
        /// Same as BuildTrackCode with a type.subtype prefix, e.g.
        /// SOS_APP.RECOVERY_APP:App-1.2.0.0.
        /// </summary>
        public static string BuildTrackCode2(string type, string subtype, AssemblyName invoker)
        {
            if (_version == null || _name == null)
            {
                return string.Format(TRACKCODEFMT2, type, subtype, invoker.Name, invoker.Version);
            }

            return string.Format(TRACKCODEFMT2, type, subtype, _name, _version);
        }

        static string BuildAdditionalData(string fmt, params object[] args)
        {
            return string.Format(fmt, args);
        }
        //if no BootMedia or appsession, use shouldExtendSOSBootSource == false to told this function no need to extend
        public static string BuildAdditionalData(NameValueCollection nvc, bool shouldExtendSOSBootSource = false, bool shouldExtendAppSession = false)
        {
            // Joins each non-blank entry as key=value plus PARAM_DELIM, so {Track=T, GoWRE=True}
            // gives Track=T$;;GoWRE=True$;; and blank values are dropped. Boot media and app
            // session are appended only when their flag is true, the static value is non-empty and
            // at least one entry was written. An all-blank collection therefore yields an empty
            // string.
            string result = string.Empty;
            foreach (var key in nvc.Keys)
            {
                if (!string.IsNullOrEmpty(nvc.Get(key as string)) && !string.IsNullOrWhiteSpace(nvc.Get(key as string)))
                    result += BuildAdditionalData("{0}={1}{2}", key, nvc.Get(key as string), PARAM_DELIM);
            }
            if (!string.IsNullOrEmpty(BootMedia) && !string.IsNullOrEmpty(result) && shouldExtendSOSBootSource)
            {
                result += BuildAdditionalData("{0}={1}{2}", Boot_Media, BootMedia, PARAM_DELIM);
            }
            if (!string.IsNullOrEmpty(AppSession) && !string.IsNullOrEmpty(result) && shouldExtendAppSession)
            {
                result += BuildAdditionalData("{0}={1}{2}", App_Session, AppSession, PARAM_DELIM);
            }
            return result;
        }
        /// <summary>
        /// Reads dlog.ToString() line by line and keeps key=value lines. Only the first two
        /// non-empty pieces around '=' count, so a=b=c gives a=b. A line like =x, or one without
        /// '=', is skipped, and a repeated key keeps its last value. Any exception, including a
        /// null dlog, is swallowed and returns whatever was collected.
        /// </summary>
        public static NameValueCollection BuildDiagsLogData(DiagsLog dlog)
        {
            string[] dlogData = null;
            NameValueCollection dlogDataNVC = new NameValueCollection();
            try
            {
                var dlogString = dlog.ToString();
                dlogData = dlogString.Split(
                    new string[] { Environment.NewLine },
                    StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in dlogData)
                {
                    string[] temp = line.Split(new string[] { "=" },
                        StringSplitOptions.RemoveEmptyEntries);

                    if (1 < temp.Count())
                        dlogDataNVC.Set(temp[0], temp[1]);
                }
            }
            catch (Exception) { }
            return dlogDataNVC;

        }
        public ExcalEvent()
        {
            _ActionName = Protocol.ActionType.LogEvent;
            ApiKey = Singleton<ConfigManager>.Instance.ApiKey;
            SecretKey = Singleton<ConfigManager>.Instance.SecKey;
            // Local time with millisecond precision in the invariant culture, which
            // BuildDawsClientEvent parses back the same way.
            eventDatetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            // Version of the assembly that holds ExcalEvent, not of the calling application; track
            // codes use the entry assembly instead.
            appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            itemName = Singleton<ConfigManager>.Instance.AppName;
        }

        /// <summary>
        /// A true reply from DawsLogger.LogEvent gives RESPONSE_RECEIVED and false gives
        /// EXCEPTION_ON_BACKEND. Any exception, including parse errors while building the request,
        /// gives REQ_OR_ENV_ISSUE.
        /// </summary>
        public override Result Send()
        {
            Utils.Log.Debug(string.Format("LogEvent.Send()"));
            try
            {
                if (DawsLogger.LogEvent(BuildDawsClientEvent()))
                    return Result.RESPONSE_RECEIVED;
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Exception: {0}", e));
                return Result.REQ_OR_ENV_ISSUE;
            }

            return Result.EXCEPTION_ON_BACKEND;
        }
    }

    /// <summary>
    /// A Status event reporting a component version. Its KeyParameters are what EventManager.Add
    /// compares with the last recorded status to drop unchanged heartbeats.
    /// </summary>
    public class MailboxHeartbeat : ExcalEvent
    {
        public enum Component
        {
            PrisaRix,
            BIOS,
            Windows,
            Agent,
            ePSA
        }

        protected NameValueCollection Params;

        public MailboxHeartbeat(Component comp = Component.Agent, string ver = "", string duVersion = "", string sosVersion = "")
        {
            // The SOS_APP track set here is replaced below by a MAINOS_APP track, because Set
            // overwrites the key.
            Params = new NameValueCollection()
            {
                { "Track", BuildTrackCode(Type.SOS_APP, Assembly.GetEntryAssembly().GetName()) }
            };
            eventTypeName = EventType.MAILBOX_HEARTBEAT.ToString();
            // AgentVs is the default and remains for Agent; each other component gets its own
            // name.
            Event_Name = EventName.AgentVs;
            Event_Category = EventCategory.Status;
            if (comp == Component.Windows)
            {
                Event_Name = EventName.WindowsVs;
            }
            else if (comp == Component.PrisaRix)
            {
                Event_Name = EventName.DUVs;
            }
            else if (comp == Component.BIOS)
            {
                Event_Name = EventName.BiosVs;
            }
            else if (comp == Component.ePSA)
            {
                Event_Name = EventName.ePSA;
            }

            Params.Set("Track", BuildTrackCode(Type.MAINOS_APP, Assembly.GetEntryAssembly().GetName()));
            Params.Set("DUVersion", duVersion);
            Params.Set("Component", comp.ToString());
            Params.Set("CompVer", ver);
            KeyParameters.Add(new KeyPair("Component", comp.ToString()));
            KeyParameters.Add(new KeyPair("CompVer", ver));
            // Both dates fall back to N/A when the lookup throws or returns an empty value.
            string NOTFOUND = "N/A";
            string manu_data = NOTFOUND;
            string power_data = NOTFOUND;
            try
            {
                utilities.SMbios_utils.GetManufacturingDate(out manu_data, out power_data);
            }
            catch (Exception){ }
            Params.Set("ManufactureDate", string.IsNullOrEmpty(manu_data)?NOTFOUND: manu_data);
            Params.Set("FirstPowerOnDate", string.IsNullOrEmpty(power_data) ? NOTFOUND : power_data);
            // sosVersion defaults to an empty string, so for Agent an SOS key pair is added even
            // when blank. BuildAdditionalData then leaves the blank SOS entry out of
            // additionalData1.
            if (comp == Component.Agent && sosVersion != null)
            {
                Params.Set("SOS", sosVersion);
                KeyParameters.Add(new KeyPair("SOS", sosVersion));
            }
            //no need to extend Boot_Media and App_Session
            additionalData1 = BuildAdditionalData(Params, false, false);
        }
    }

    public class SosBoot : ExcalEvent
    {
        public enum Entry
        {
            Automatic,
            WINRE,
            Manual,
            CloudSOS,
            ExternalSOS
        }

        /// <summary>
        /// Field initializers run before the constructor body, so Track is the first key and leads
        /// additionalData1.
        /// </summary>
        protected NameValueCollection Params = new NameValueCollection()
        {
            { "Track", BuildTrackCode(Type.SOS_BOOT, Assembly.GetEntryAssembly().GetName()) }
        };

        public SosBoot(DiagsLog dlog, bool isManual, Entry bootupEntry)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0},{1},{2}", dlog, isManual, bootupEntry.ToString()));
            Event_Name = EventName.ActionCommonName;
            Event_Category = EventCategory.Action;
            eventTypeName = EventType.SOS_BOOT.ToString();
            string data = string.Empty;

            Params.Set("IsManual", isManual.ToString());
            Params.Set("IsCloudBoot", (bootupEntry == Entry.CloudSOS) ? "Yes" : "No");
            Params.Set("boot_source", bootupEntry.ToString());

            // Add, unlike Set, appends. A diagnostics key matching one already set, such as
            // boot_source, ends up with both values joined by a comma.
            if (dlog != null)
                Params.Add(BuildDiagsLogData(dlog));

            // Both flags are true, so boot_media and appsession are appended whenever those static
            // values are set.
            data = BuildAdditionalData(Params, true, true);
            if (!string.IsNullOrEmpty(data))
                additionalData1 = data;
        }
    }

    public class SosExit : ExcalEvent
    {
        public SosExit(
            bool goWRE,
            int admCnt,
            int triedLoginCnt,
            string curPg
        )
        {
            Event_Name = EventName.ActionCommonName;
            Event_Category = EventCategory.Action;
            eventTypeName = EventType.SOS_EXIT.ToString();

            // curPg must be non-null, because ToString is called on it while the collection is
            // built.
            additionalData1 = BuildAdditionalData(
                new NameValueCollection()
                {
                        { "Track", BuildTrackCode(Type.SOS_EXIT, Assembly.GetEntryAssembly().GetName()) },
                        { "GoWRE", goWRE.ToString() },
                        { "AdminCnt", admCnt.ToString() },
                        { "TriedLoginCnt", triedLoginCnt.ToString() },
                        { "CurrentPage", curPg.ToString() }
                }, true, true
            );
        }
    }

    /// <summary>
    /// Records the app the user entered as entry_app after the SOS_APP track, followed by boot
    /// media and app session when set.
    /// </summary>
    public class AppEntry : ExcalEvent
    {
        protected NameValueCollection Params = new NameValueCollection()
        {
            { "Track", BuildTrackCode(Type.SOS_APP, Assembly.GetEntryAssembly().GetName()) }
        };
        public AppEntry(string app)
        {
            Utils.Log.Debug("User entry: " + app);
            Event_Name = EventName.ActionCommonName;
            Event_Category = EventCategory.Action;
            eventTypeName = EventType.SOS_APP.ToString();
            string data = string.Empty;

            Params.Set("entry_app", app);
            data = BuildAdditionalData(Params, true, true);
            if (!string.IsNullOrEmpty(data))
                additionalData1 = data;
        }
    }

    public class RecoveryApp : ExcalEvent
    {
        /// <summary>
        /// Inside this class this Status hides ExcalEvent.Status, and it has Canceled where that
        /// enum has Cancel.
        /// </summary>
        public enum Status
        {
            Pass,
            Fail,
            Canceled
        }

        public RecoveryApp(bool needBak, Status status, string restoreReason = "")
        {
            Event_Name = EventName.ActionCommonName;
            Event_Category = EventCategory.Action;
            eventTypeName = EventType.SOS_APP.ToString();

            // An empty restoreReason is left out of additionalData1, because BuildAdditionalData
            // skips blank values.
            additionalData1 = BuildAdditionalData(
                new NameValueCollection()
                {
                        { "Track", BuildTrackCode2(Type.SOS_APP.ToString(), AppEvent.Type.RECOVERY_APP.ToString(), Assembly.GetEntryAssembly().GetName()) },
                        { "NeedBak", needBak.ToString() },
                        { "Status", status.ToString() },
                        { "Restore_Reason", restoreReason},
                }, true, true
            );
        }
    }
}
