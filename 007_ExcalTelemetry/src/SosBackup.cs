/*
 * Builds a single action event for a backup run, recording its outcome, whether advanced settings
 * were opened and which target media was chosen.
 */
using System.Collections.Specialized;
using System.Net.NetworkInformation;
using System.Reflection;
using DawsClient;
using DorviNor;
using utilities;

namespace Excal.Telemetry
{
    public class SosBackup : ExcalEvent
    {
        public enum Status
        {
            Pass,
            Fail,
            Canceled,
            Disabled,
        }
        /// <summary>
        /// None is a member of TargetMedia, so a run without media is reported as the string "None"
        /// rather than omitted.
        /// </summary>
        public enum TargetMedia
        {
            SDCARD,
            USBSTORAGE,
            None,
        }

        /// <summary>
        /// Track comes from BuildTrackCode2 with SOS_APP and AppEvent.Type.BACKUP_APP; the three
        /// values are sent as their names or as "True"/"False" and serialized with both flags true.
        /// </summary>
        public SosBackup(Status status, bool advancedSettingLaunched, TargetMedia media)
        {
            Utils.Log.Debug(string.Format("eventinfo: {0},{1},{2}", status.ToString(), advancedSettingLaunched, media.ToString()));
            Event_Name = LogEvent.EventName.ActionCommonName;
            Event_Category = LogEvent.EventCategory.Action;
            eventTypeName = EventType.CommonAction.ToString();
            additionalData1 = BuildAdditionalData(new NameValueCollection
                        {
                            {
                                "Track",
                                BuildTrackCode2(
                                    Type.SOS_APP.ToString(),
                                    AppEvent.Type.BACKUP_APP.ToString(),
                                    Assembly.GetEntryAssembly().GetName())
                            },
                            {"Status", status.ToString()},
                            {"AdvancedSettingLaunched", advancedSettingLaunched.ToString()},
                            {"TargetMedia", media.ToString()}}, true, true);
        }
    }
}
