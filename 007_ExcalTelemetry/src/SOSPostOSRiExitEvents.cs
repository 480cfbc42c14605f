/*
 * Defines three action events that share one pattern: each logs its inputs and sets name, category
 * and type. Each then builds a fresh collection that starts with a Track code from its own Type
 * member, adds the session ID and one or more flags, and serializes it into additionalData1.
 * PostOSRIExit carries four click or launch flags, while PostOSRICirrus and PostOSRIWU each carry
 * a single Launched flag.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using DawsClient;
using utilities;

namespace Excal.Telemetry
{
    public class PostOSRIExit : ExcalEvent
    {
        /// <summary>
        /// The four booleans are independent, so any combination is reported exactly as given.
        /// </summary>
        public PostOSRIExit(string sessionID, bool downloadCenterClicked, bool winPortalClicked, bool supportAssistLaunched, bool autoLaunchedUnchecked)
        {
            Utils.Log.Debug(String.Format("POSTOSRI_EXIT event: SessionID={0}, DownloadCenterClicked={1}, Win10PortalClicked={2}, SupportAssistLaunched={3}, AutoLaunchedUnchecked={4}",
                sessionID, downloadCenterClicked, winPortalClicked, supportAssistLaunched, autoLaunchedUnchecked));
            //Construct data group
            Event_Name = LogEvent.EventName.POSTOSRI_EXIT;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.ManifestRelevant.ToString();
            // Flags become the literals "True" and "False", the same text bool.ToString gives in
            // the other events.
            var eventInfo = new NameValueCollection
                        {
                            { "Track", BuildTrackCode(Type.POSTOSRI_EXIT,Assembly.GetEntryAssembly().GetName()) },
                            {"SessionID", sessionID},
                            {"DownloadCenterClicked",downloadCenterClicked? "True":"False"},
                            {"Win10PortalClicked", winPortalClicked? "True":"False"},
                            {"SupportAssistLaunched",supportAssistLaunched? "True":"False"},
                            {"AutoLaunchedUnchecked",autoLaunchedUnchecked? "True":"False"}
                        };
            // Assigned without an emptiness check, so an empty build result still replaces any
            // earlier value.
            additionalData1 = BuildAdditionalData(eventInfo, false, false);
        }
    }

    public class PostOSRICirrus : ExcalEvent
    {
        public PostOSRICirrus(string sessionID, bool launched)
        {
            Utils.Log.Debug(String.Format("POSTOSRI_CIRRUS event: Session={0}, Launched={1}", sessionID, launched ? "True" : "False"));
            //Construct data group
            Event_Name = LogEvent.EventName.POSTOSRI_CIRRUS;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.ManifestRelevant.ToString();
            // Unlike the Exit event, only the session and one Launched flag are sent; the Track
            // code comes from Type.POSTOSRI_CIRRUS.
            var eventInfo = new NameValueCollection
                        {
                            { "Track", BuildTrackCode(Type.POSTOSRI_CIRRUS,Assembly.GetEntryAssembly().GetName()) },
                            {"SessionID", sessionID},
                            {"Launched", launched? "True":"False"}
                        };
            additionalData1 = BuildAdditionalData(eventInfo, false, false);
        }
    }

    public class PostOSRIWU : ExcalEvent
    {
        public PostOSRIWU(string sessionID, bool launched)
        {
            Utils.Log.Debug(String.Format("POSTOSRI_WU event: Session={0}, Launched={1}", sessionID, launched ? "True" : "False"));
            //Construct data group
            Event_Name = LogEvent.EventName.POSTOSRI_WU;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.ManifestRelevant.ToString();
            // Same shape as PostOSRICirrus; only the event name and the Type passed to
            // BuildTrackCode differ.
            var eventInfo = new NameValueCollection
                        {
                            { "Track", BuildTrackCode(Type.POSTOSRI_WU,Assembly.GetEntryAssembly().GetName()) },
                            {"SessionID", sessionID},
                            {"Launched", launched? "True":"False"}
                        };
            additionalData1 = BuildAdditionalData(eventInfo, false, false);
        }
    }
}
