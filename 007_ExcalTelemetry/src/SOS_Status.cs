/*
 * Defines more telemetry events plus a helper that encrypts or decrypts the feedback comment
 * inside an already serialized string. Each constructor sets the name, category and type, fills a
 * collection headed by a Track code from BuildTrackCode or BuildTrackCode2, and stores
 * BuildAdditionalData's output in additionalData1. VOC_APP writes its comment under the
 * FeedbackComment tag. PackFeedBackComment later finds that tag in strings beginning with the
 * SOS_APP.VOC_APP prefix and transforms only the text after it with the shared MBoxCipher
 * instance. DIAG_APPEvent folds a result list into passed, failed and error-code strings.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text;
using DawsClient;
using DorviNor;
using utilities;
using Mailbox;

namespace Excal.Telemetry
{
    /// <summary>
    /// Action event whose only payload beyond Track is the Content name, stored under
    /// EventSendinfo.
    /// </summary>
    public class EventNotfication : ExcalEvent
    {
        public enum Content
        {
            MAIN_OS_TELEMETRY_OVERFLOW,
            UNKNOWN,
        }
        protected NameValueCollection Params = new NameValueCollection
                        {
                            {
                                "Track", BuildTrackCode(Type.AGENT_SERVICE,Assembly.GetEntryAssembly().GetName())
                            }
                        };
        /// <summary>
        /// Only MAIN_OS_TELEMETRY_OVERFLOW sets the second BuildAdditionalData flag to true;
        /// UNKNOWN sends it false, and the third flag is always true.
        /// </summary>
        public EventNotfication(Content ct)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0}", ct.ToString()));
            Event_Name = LogEvent.EventName.ActionCommonName;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.AgentStatus.ToString();
            var event_info = string.Empty;
            Params.Set("EventSendinfo", ct.ToString());
            var isIndexed = false;
            if (ct == Content.MAIN_OS_TELEMETRY_OVERFLOW)
            {
                isIndexed = true;
            }

            event_info = BuildAdditionalData(Params, isIndexed, true);
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }

    public class EventUpdateFailed : ExcalEvent
    {
        protected NameValueCollection Params = new NameValueCollection
                        {
                            {
                                "Track", BuildTrackCode(Type.UPDATER_MISSING_MANIFEST, Assembly.GetEntryAssembly().GetName())
                            }
                        };

        /// <summary>
        /// Sends the platform ID and DU version read from SystemInfo along with the caller's URL
        /// and plugin version; no key parameters are added.
        /// </summary>
        public EventUpdateFailed(string url, string pluginversion)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0},{1}", pluginversion, url));
            Event_Name = LogEvent.EventName.ManifestFailUpdate;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.ManifestRelevant.ToString();
            var event_info = string.Empty;
            Params.Set("BIOS_ID", SystemInfo.GetPlatformID());
            Params.Set("Manifest_URL", url);
            Params.Set("DU_version", SystemInfo.GetDUVersion());
            Params.Set("Plugin_version", pluginversion);
            event_info = BuildAdditionalData(Params, false, false);
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }

    /// <summary>
    /// Status event carrying five caller-supplied strings unchanged.
    /// </summary>
    public class DDRERestoreFailed : ExcalEvent
    {
        protected NameValueCollection Params = new NameValueCollection { { "Track", BuildTrackCode(Type.DDRE_RESTORE, Assembly.GetEntryAssembly().GetName()) } };

        /// <summary>
        /// Each of the five strings goes both into Params and into KeyParameters under the same
        /// name, with null as the third KeyPair value.
        /// </summary>
        public DDRERestoreFailed(string Status, string DATE, string Version, string Engine, string ErrorCode)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0},{1},{2},{3},{4}", Status, DATE, Version, Engine, ErrorCode));
            Event_Name = LogEvent.EventName.DDRE_RESTORE;
            Event_Category = LogEvent.EventCategory.Status;
            eventTypeName = EventType.ManifestRelevant.ToString();
            var event_info = string.Empty;
            Params.Set("Status", Status);
            Params.Set("DATE", DATE);
            Params.Set("Version", Version);
            Params.Set("Engine", Engine);
            Params.Set("ErrorCode", ErrorCode);
            KeyParameters.Add(new KeyPair("Status", Status, null));
            KeyParameters.Add(new KeyPair("DATE", DATE, null));
            KeyParameters.Add(new KeyPair("Version", Version, null));
            KeyParameters.Add(new KeyPair("Engine", Engine, null));
            KeyParameters.Add(new KeyPair("ErrorCode", ErrorCode, null));
            event_info = BuildAdditionalData(Params, false, false);
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }

    public class OSRepaireResultEvent : ExcalEvent
    {
        protected NameValueCollection Params = new NameValueCollection { { "Track", BuildTrackCode(Type.OS_REPAIR, Assembly.GetEntryAssembly().GetName()) } };
        /// <summary>
        /// Both flags are true here, and the six fields follow the Track entry in a fixed order.
        /// </summary>
        public OSRepaireResultEvent(string SessionID, string Attempt, Status Status, string TestPassed,
            string TestFailed, string FailureCode)
        {
            Utils.Log.Debug(string.Format("SOS_APP.OSREPAIR_APP eventinfo:{0},{1},{2},{3},{4},{5},",
                SessionID, Attempt, Status.ToString(), TestPassed, TestFailed, FailureCode));
            Event_Name = LogEvent.EventName.ActionCommonName;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.ManifestRelevant.ToString();
            // The Track entry here is built by BuildTrackCode2 from the SOS_APP and OSREPAIR_APP
            // names and the entry assembly name.
            additionalData1 = BuildAdditionalData(new NameValueCollection
                        {
                            {
                                "Track",
                                BuildTrackCode2(
                                    Type.SOS_APP.ToString(),
                                    LogEvent.EventName.OSREPAIR_APP.ToString(),
                                    Assembly.GetEntryAssembly().GetName())

                            },
                            {"SessionID", SessionID},
                            {"Attempt", Attempt},
                            {"Status", Status.ToString()},
                            {"TestPassed", TestPassed},
                            {"TestFailed", TestFailed},
                            {"FailureCode", FailureCode}
                        }, true, true);
        }
    }

    public class OSRepaireEvent : ExcalEvent
    {
        /// <summary>
        /// log to program data folder
        /// </summary>
        static readonly string repairHistoryFilePath =  System.IO.Path.Combine(TelemetryPathInfo.LocalTelemetryFolderInMainOS, "OS_repair_history.xml");
        public enum Status { Passed, Failed }
        public enum RepairResult { COMPLETE, UNCOMPLETE }
        /// <summary>
        /// Reports status, locale and country under a Track built from SOS_APP and
        /// AppEvent.Type.OSREPAIR_COMPLETE, serialized with both flags false.
        /// </summary>
        public OSRepaireEvent(Status status, RepairResult result, string locale, string country)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0},{1},{2}", status.ToString(), locale, country));
            Event_Name = LogEvent.EventName.ActionCommonName;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.ManifestRelevant.ToString();
            additionalData1 = BuildAdditionalData(new NameValueCollection
                        {
                            {
                                "Track",
                                BuildTrackCode2(
                                    Type.SOS_APP.ToString(),
                                    AppEvent.Type.OSREPAIR_COMPLETE.ToString(),
                                    Assembly.GetEntryAssembly().GetName())
                            },
                            {"Status", status.ToString()},
                            {"Locale", locale},
                            {"Country", country},
                        }, false, false);
        }
    }

    public class VOC_APP : ExcalEvent
    {
        /// <summary>
        /// Satisfy and Likely are sent as plain integer strings with no range check; Boot_Media,
        /// App_Session and the comment fields are added only under the conditions below.
        /// </summary>
        public VOC_APP(string pageName, int satisfy, int likely, string cmtType, string comment, bool IsPublished) 
        {
            Utils.Log.Debug("VOC_APP event");
            Event_Name = LogEvent.EventName.ActionCommonName;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.ManifestRelevant.ToString();
            //no need index data
            NameValueCollection eventInfo = new NameValueCollection
                        {
                            {
                                "Track",
                                BuildTrackCode2(
                                    Type.SOS_APP.ToString(),
                                    LogEvent.EventName.VOC_APP.ToString(),
                                    Assembly.GetEntryAssembly().GetName())
                            },
                            {"PageName", pageName },
                            {"Satisfy", satisfy.ToString() },
                            {"Likely", likely.ToString() },
                            {"IsPublished", IsPublished.ToString() }
                        };
            // The comparison is exact and case-sensitive, so only the string "UnKnown" drops the
            // boot media and app session entries; "Unknown" or null keeps them.
            if (!"UnKnown".Equals(pageName))
            {
                eventInfo.Add(Boot_Media, BootMedia);
                eventInfo.Add(App_Session, AppSession);
            }
            // A comment is recorded only together with a comment type; a comment whose type is
            // empty is dropped.
            if (!string.IsNullOrEmpty(cmtType))
            {
                eventInfo.Add("CommentType", cmtType);

                if (!string.IsNullOrEmpty(comment))
                {
                    // Written under _commentTag so PackFeedBackComment can locate it. That method
                    // treats everything from this tag to the string's end, less one PARAM_DELIM,
                    // as the comment, so it relies on this being the final field.
                    eventInfo.Add(_commentTag, comment);
                }
            }
            // The Track entry built above uses SOS_APP and VOC_APP, the same names _feedBackTrack
            // joins for _prefix.
            additionalData1 = BuildAdditionalData(eventInfo, false, false);
        }

        /// <summary>
        /// Evaluates to "SOS_APP.VOC_APP", the two enum names joined by a dot.
        /// </summary>
        private static string _feedBackTrack = string.Format("{0}.{1}", Type.SOS_APP.ToString(), LogEvent.EventName.VOC_APP.ToString());
        /// <summary>
        /// Prefix that marks a serialized VOC_APP string: the Track member, "=", then that track.
        /// </summary>
        private static string _prefix = string.Format("{0}={1}", Track, _feedBackTrack);
        private const string _commentTag = "FeedbackComment";

        /// <summary>
        /// FeedbackComment=XXX as encrypted text and other fields still plain text
        /// </summary>
        public static string PackFeedBackComment(string data1, bool isEncrypt)
        {
            string retData = null;
            //feedback only has 1 parameter for encrypts
            string commentFullTagName = _commentTag + "=";
            // A null input is returned as null; any string that does not start with _prefix, lacks
            // the tag, or has nothing after it is returned unchanged.
            if (data1 == null) return data1;
            if (data1.StartsWith(_prefix))
            {
                
                var startIndex = data1.IndexOf(commentFullTagName);
                // IndexOf returns -1 when the tag is missing; the > 0 test also excludes a match
                // at the very start.
                if (startIndex > 0)
                {
                    var valueStart = startIndex + commentFullTagName.Length;
                    // Worked example: for a 50-character input whose comment starts at index 40
                    // and a one-character delimiter, valueLen is 50 - 40 - 1 = 9, so the last
                    // character is held back as the delimiter.
                    var valueLen = data1.Length - valueStart - PARAM_DELIM.Length;
                    if (valueLen > 0)
                    {
                        // plainText keeps everything up to and including the tag, so the prefix
                        // and the other fields pass through untouched.
                        var plainText = data1.Substring(0, valueStart);
                        var cmt = data1.Substring(valueStart, valueLen);
                        // The comment passes through Encoding.Default in both directions, so the
                        // bytes depend on the runtime's default encoding.
                        var bytes = Encoding.Default.GetBytes(cmt);
                        byte[] encByte;
                        if (isEncrypt)
                        {
                            // The shared instance from MBoxCipher.GetInstance serves both
                            // directions; isEncrypt picks EncryptData or DecryptData.
                            encByte = MBoxCipher.GetInstance().EncryptData(bytes);
                        }
                        else
                        {
                            encByte = MBoxCipher.GetInstance().DecryptData(bytes);
                        }
                        // Reassembles the untouched leading part, the cipher output and one
                        // PARAM_DELIM, restoring the trailing delimiter cut off above.
                        retData = plainText + Encoding.Default.GetString(encByte) + PARAM_DELIM;
                        return retData;
                    }
                }

            }
            return data1;
        }

    }

    public class DIAG_APPEvent : ExcalEvent
    {
        /// <summary>
        /// DiagStatus is reported as its name; the per-module detail comes only from DiagResult.
        /// </summary>
        public DIAG_APPEvent(Status DiagStatus, List<DiagResult> DiagResult)
        {
            //Construct data group
            Event_Name = LogEvent.EventName.DIAG_APP;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.ManifestRelevant.ToString();
            // Three separate builders keep passed names, failed names and failure codes apart
            // until serialization.
            var builderpassed = new StringBuilder();
            var builderfailed = new StringBuilder();
            var builderErrorCode = new StringBuilder();
            // A null or empty list is only logged, and the three strings are then sent empty.
            if (DiagResult == null || DiagResult.Count == 0)
            {
                Utils.Log.Info("DiagResults  is  null or number is zero!");
            }
            else
            {
                foreach (var item in DiagResult)
                {
                    // Results with a status other than Fail or Pass are skipped. Failed module
                    // names and error codes are appended in step, each followed by ';', so the nth
                    // name matches the nth code; passed names are separated by ','.
                    switch (item.ResultStatus)
                    {
                        case DiagResultStatus.Fail:
                            builderfailed.Append(item.ModuleName);
                            builderErrorCode.Append(item.ErrorCode);
                            builderfailed.Append(';');
                            builderErrorCode.Append(';');
                            break;
                        case DiagResultStatus.Pass:
                            builderpassed.Append(item.ModuleName);
                            builderpassed.Append(',');
                            break;
                    }
                }
            }
            // For example, results A Pass, B Fail with code 5 and C Fail with code 7 give
            // TestPassed "A,", TestFailed "B;C;" and FailureCode "5;7;", each keeping its trailing
            // separator.
            additionalData1 = BuildAdditionalData(new NameValueCollection
                        {
                            {
                                "Track",
                                BuildTrackCode2(
                                    Type.SOS_APP.ToString(),
                                    LogEvent.EventName.DIAG_APP.ToString(),
                                    Assembly.GetEntryAssembly().GetName())

                            },
                            {"Status", DiagStatus.ToString()},
                            {"TestPassed", builderpassed.ToString()},
                            {"TestFailed", builderfailed.ToString()},
                            {"FailureCode", builderErrorCode.ToString()}
                        }, true, true);
        }
    }

    public class SysInfoevent : ExcalEvent
    {
        /// <summary>
        /// Wraps disk encryption, PBR, static IP, credential and Winre state into one SYS_INFO
        /// action event; the booleans become "True" or "False".
        /// </summary>
        public SysInfoevent(string diskEncrypt, string encryptType, bool pbrState, string pbrDate, string ipStatus, bool isCredLoaded, bool IsWinreEnabled)
        {
            Utils.Log.Debug(string.Format(
                "SysInfoevent: Encrypt({0},{1}), pbr:({2},{3}), static IP: {4}, Cred:{5}, IsWinreEnabled:{6}",
                diskEncrypt, encryptType, pbrState, pbrDate, ipStatus, isCredLoaded, IsWinreEnabled));
            //Construct data group
            Event_Name = LogEvent.EventName.SYS_INFO;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.ManifestRelevant.ToString();
            additionalData1 = BuildAdditionalData(new NameValueCollection
            {
                {
                    "Track",
                    BuildTrackCode(
                        Type.SYS_INFO,Assembly.GetEntryAssembly().GetName())
                },
                {"DiskEncryption", diskEncrypt},
                {"EncryptionType", encryptType},
                {"PBRState", pbrState.ToString()},
                {"PBRDate",pbrDate },
                {"StaticIP", ipStatus },
                {"CredStatus",isCredLoaded.ToString() },
                {"Iswinreenabled", IsWinreEnabled.ToString() }
            }, false, false);
        }
    }

    public class EventUpaterAttemptsTooMany : ExcalEvent
    {
        /// <summary>
        /// Track here is built from the literal strings UPDATE and TOO_MANY_ATTEMPTS rather than
        /// from a Type member.
        /// </summary>
        protected NameValueCollection Params = new NameValueCollection
                        {
                            {
                                "Track", BuildTrackCode2("UPDATE", "TOO_MANY_ATTEMPTS", Assembly.GetEntryAssembly().GetName())
                            }
                        };

        public EventUpaterAttemptsTooMany(string build, string fileCount, string fileList, string erroCode)
        {
            Utils.Log.Debug(string.Format("UPDATE.TOO_MANY_ATTEMPTS: {0},{1},{2},{3}", build, fileCount, fileList, erroCode));
            Event_Name = LogEvent.EventName.UPDATER_TOO_MANY_ATTEMPTS;
            Event_Category = LogEvent.EventCategory.Status;
            eventTypeName = EventType.ManifestRelevant.ToString();
            var event_info = string.Empty;
            Params.Set("BuildNumber", build);
            Params.Set("DownloadCount", fileCount);
            Params.Set("DownloadList", fileList);
            Params.Set("ErrCode", erroCode);
            event_info = BuildAdditionalData(Params, false, false);
            // Only the build number becomes a key parameter, and it is added after the string is
            // serialized, so it plays no part in additionalData1.
            KeyParameters.Add(new KeyPair("BuildNumber", build, null));
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }
}
