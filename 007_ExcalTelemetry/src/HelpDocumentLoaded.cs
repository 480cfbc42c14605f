/*
 * Builds an action event recording which page was loaded and in which language; both values go
 * into the Track-seeded collection, which is serialized with both flags set to true.
 */
using System.Collections.Specialized;
using System.Reflection;
using DawsClient;
using utilities;

namespace Excal.Telemetry
{
    public class HelpDocumentLoaded : ExcalEvent
    {
        protected NameValueCollection Params = new NameValueCollection
                        {
                            {
                                "Track", BuildTrackCode(Type.SOS_APP,Assembly.GetEntryAssembly().GetName())
                            }
                        };
        public HelpDocumentLoaded(string pageName, string languageName)
        {
            Utils.Log.Debug(string.Format("HelpDocumentLoad: {0}", pageName));
            Event_Name = LogEvent.EventName.ActionCommonName;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.AgentStatus.ToString();
            var event_info = string.Empty;
            // Set overwrites rather than appends, so each key holds exactly one value.
            Params.Set("Language", languageName);
            Params.Set("PageName", pageName);
            event_info = BuildAdditionalData(Params, true, true);
            // Only a non-empty result replaces additionalData1.
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }
}
