/*
 * Builds a status event that carries one integer count. The count is stored both in the parameter
 * collection, which is seeded with a Track code, and as a key parameter, and the collection is
 * then serialized into additionalData1.
 */
using System.Collections.Specialized;
using System.Reflection;
using DawsClient;
using utilities;

namespace Excal.Telemetry
{
    public class ADAcountEvent : ExcalEvent
    {
        /// <summary>
        /// Created per instance before the constructor body runs, so each event starts with only
        /// its Track entry.
        /// </summary>
        protected NameValueCollection Params = new NameValueCollection
                        {
                            {
                                "Track",
                                BuildTrackCode(Type.SYS_INFO,Assembly.GetEntryAssembly().GetName())
                            }
                        };
        public ADAcountEvent(int count)
        {
            Utils.Log.Debug(string.Format("ADAcountNumber: {0}", count));
            Event_Name = LogEvent.EventName.ADAccount;
            Event_Category = LogEvent.EventCategory.Status;
            eventTypeName = EventType.AgentStatus.ToString();
            var event_info = string.Empty;
            Params.Set("ADAccountNumber", count.ToString());
            KeyParameters.Add(new KeyPair("ADAccountNumber", count.ToString(), null));
            event_info = BuildAdditionalData(Params, false, false);
            // An empty build result leaves additionalData1 at whatever value it already had.
            if (!string.IsNullOrEmpty(event_info)) additionalData1 = event_info;
        }
    }
}
