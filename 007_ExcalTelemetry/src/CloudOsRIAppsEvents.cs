/*
 * Builds four telemetry event types as ExcalEvent subclasses, each doing all its work in its
 * constructor. The constructor logs the inputs, sets Event_Name, sets Event_Category to Action and
 * sets eventTypeName to the CustomEvent name. It then packs the fields into a NameValueCollection
 * headed by a "Track" code and passes it to BuildAdditionalData, whose result becomes
 * additionalData1. Two of the events take their inputs from plain string-property carrier classes
 * declared here, CloudOSDownloadInfoData and CloudOSRIApplicationData, so a caller fills a carrier
 * first and passes it in. Those two constructors log an error and set no event fields when the
 * carrier is null.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using DawsClient;
using utilities;
using Excal.Telemetry;

namespace Excal.Telemetry
{
    public class PostOSRIPrisaRix : ExcalEvent
    {
        /// <summary>
        /// Launched is written as the fixed text "True" or "False", both in the log line and in the
        /// collection.
        /// </summary>
        public PostOSRIPrisaRix(string sessionID, bool launched)
        {
            Utils.Log.Debug(String.Format("POSTOSRI_PRISARIX event: Session={0}, Launched={1}",
                                          sessionID, launched ? "True" : "False"));
            Event_Name = EventName.POSTOSRI_PRISARIX;
            Event_Category = EventCategory.Action;
            eventTypeName = EventType.CustomEvent.ToString();
            // "Track" goes in first, built from this event's type and the entry assembly's name;
            // the other keys follow in the order written.
            NameValueCollection ind = new NameValueCollection
                    {
                        {"Track", BuildTrackCode(Type.POSTOSRI_PRISARIX, Assembly.GetEntryAssembly().GetName())},
                        {"SessionID", sessionID},
                        {"Launched", launched ? "True" : "False"}
                    };
            additionalData1 = BuildAdditionalData(ind);
        }
    }

    public class PostOSRIRestoreData : ExcalEvent
    {
        /// <summary>
        /// Counts and sizes arrive as numbers and are turned into strings below with the current
        /// culture, so a selectedSize of 1.5 becomes "1.5" or "1,5" depending on the machine's
        /// culture settings.
        /// </summary>
        public PostOSRIRestoreData(string sessionID, string status, int selectedFilesCount, double selectedSize,
           int restoredDataFileCount, double restoredDataSize, string selectionScope, int totalFailed,
           double totalTime, int zipCount)
        {
            // The verbatim string spans two source lines, so the logged message contains that line
            // break and the leading spaces.
            Utils.Log.Debug(string.Format(
                @"POSTOSRI_RESTORE event: Session={0}, Status={1}, SelectedFilesCount={2}, SelectedSize={3}, 
                    RestoredDataFileCount={4}, RestoredDataSize={5}, SelectionScope={6}, TotalFailed={7}, TotalTime={8}, ZipCount={9}",
                sessionID, status, selectedFilesCount, selectedSize, restoredDataFileCount, restoredDataSize,
                selectionScope, totalFailed, totalTime, zipCount));

            Event_Name = EventName.POSTOSRI_RESTORE;
            Event_Category = EventCategory.Action;
            eventTypeName = EventType.CustomEvent.ToString();
            NameValueCollection ind = new NameValueCollection
            {
                {"Track", BuildTrackCode(Type.POSTOSRI_RESTORE, Assembly.GetEntryAssembly().GetName())},
                {"SessionID",sessionID},
                {"Status",status},
                {"SelectedFilesCount",selectedFilesCount.ToString()},
                {"SelectedSize",selectedSize.ToString()},
                {"RestoredDataFileCount",restoredDataFileCount.ToString()},
                {"RestoredDataSize",restoredDataSize.ToString()},
                {"SelectionScope", selectionScope.ToString()},
                {"TotalFailed",totalFailed.ToString()},
                {"TotalTime",totalTime.ToString()},
                {"ZipCount",zipCount.ToString()}
            };
            additionalData1 = BuildAdditionalData(ind);
        }
    }

    /// <summary>
    /// OS Download Info 
    /// </summary>
    public class OSDownloadInfo : ExcalEvent
    {
        /// <summary>
        /// Field names sent with the event; the constant values, spaces included, are the keys that
        /// appear in additionalData1.
        /// </summary>
        private const string Download_Mode = "Download Mode";
        private const string OS_Code = "OS Code";
        private const string OS_Image_Size = "OS Image Size";
        private const string Backend_Server = "Backend Server";
        private const string Total_Download_Time = "Total Download Time";
        private const string Download_Speed = "Download Speed";
        private const string Chunking_Information = "Chunking Information";
        private const string Download_Result = "Download Result";
        private const string Error_Code = "Error Code";
        private const string Is_OS_Exist_Downloaded = "Is OS Exist Downloaded";

        public OSDownloadInfo(CloudOSDownloadInfoData osDownloadData)
        {
            // A null carrier does not throw: the constructor logs and returns, so the object
            // exists but this constructor assigns none of Event_Name, Event_Category,
            // eventTypeName or additionalData1.
            if(null == osDownloadData)
            {
                Utils.Log.Error("OSDownloadInfo parameter is null and would not generate current event!");
                return;
            }
            
            Utils.Log.Info(string.Format("OSDownloadInfo event oscode={0} download result={1}", osDownloadData.OSCode, osDownloadData.DownloadResult));
            Event_Name = EventName.OS_DOWN_LOAD_INFO;
            Event_Category = EventCategory.Action;
            eventTypeName = EventType.CustomEvent.ToString();
            // Each value is taken as the string the caller put in the carrier; nothing is parsed
            // or checked here, so sizes, times and speeds keep whatever units and formatting the
            // caller used.
            NameValueCollection ind = new NameValueCollection
            {{"Track", BuildTrackCode(Type.OS_DOWNLOAD_INFO, Assembly.GetEntryAssembly().GetName())},
                { Download_Mode, osDownloadData.OSDownloadMode},
                { OS_Code ,osDownloadData.OSCode},
                { OS_Image_Size, osDownloadData.OSImageSize},
                { Backend_Server, osDownloadData.BackendServer},
                { Total_Download_Time,osDownloadData.TotalDownloadTime},
                { Download_Speed ,osDownloadData.DownloadSpeed},
                { Chunking_Information ,osDownloadData.ChunkingInformation},
                { Download_Result ,osDownloadData.DownloadResult},
                { Error_Code, osDownloadData.ErrorCode},
                { Is_OS_Exist_Downloaded, osDownloadData.IsOSExistDownloaded},
            };
            additionalData1 = BuildAdditionalData(ind);
        }
    }

    /// <summary>
    /// Plain carrier for OSDownloadInfo; each property maps to one key in that event, and a
    /// property left unset goes in as a null value.
    /// </summary>
    public class CloudOSDownloadInfoData
    { 
        public string OSDownloadMode { get; set; }
        public string OSCode { get; set; }
        public string OSImageSize { get; set; }
        public string BackendServer { get; set; }
        public string TotalDownloadTime { get; set; }
        public string DownloadSpeed { get; set; }
        public string ChunkingInformation { get; set; }
        public string DownloadResult { get; set; }
        public string ErrorCode { get; set; }
        public string IsOSExistDownloaded { get; set; }
    }
    
    /// <summary>
    /// Post-recovery application exit event
    /// </summary>
    public class CloudOSRIApplicationExitEvent : ExcalEvent
    {
        /// <summary>
        /// Constant names and values differ: Download_Mode here holds the key "boot_media" and is
        /// paired with Boot_Media below, and only the lowercase values are sent.
        /// </summary>
        private const string Download_Mode = "boot_media";
        private const string Appsession = "appsession";
        private const string status = "status";
        private const string Failure_Reason = "failure_reason";
        private const string Suported_Backend = "suported_backend";
        private const string Backend_Version = "backend_version";
        private const string OS_Swb = "os_swb";
        private const string Selectedos = "selectedos";
        private const string Driver_Swb = "driver_swb";
        private const string App_Swb = "app_swb";
        private const string Key_Source = "key_source";
        private const string PlatId = "platid";
        private const string LangId = "langid";
        private const string Disk_Count = "disk_count";
        private const string Disk_Default = "disk_default";
        private const string Disk_Selected = "disk_selected";

        public CloudOSRIApplicationExitEvent(CloudOSRIApplicationData exitData)
        {
            // Uses if/else in place of an early return, with the same outcome as OSDownloadInfo:
            // on null, only the error is logged.
            if (null == exitData)
            {
                Utils.Log.Error("CloudOSRIApplicationExitData parameter is null and would not generate current event!");
            }
            else
            {
                // Only the first five fields are logged; the rest go only into the collection.
                Utils.Log.Debug(String.Format("CloudOSRIApplicationExit event: Download_Mode={0},Appsession={1}, status={2}, Failure_Reason={3}, Suported_Backend={4}",
                                              exitData.Boot_Media,
                                              exitData.Appsession,
                                              exitData.status,
                                              exitData.Failure_Reason,
                                              exitData.Suported_Backend));
                Event_Name = EventName.POSTOSRI_EXIT;
                Event_Category = EventCategory.Action;
                eventTypeName = EventType.CustomEvent.ToString();
                NameValueCollection ind = new NameValueCollection
            {
                {"Track", BuildTrackCode2(Type.SOS_APP.ToString(),Type.COSRI_APP.ToString(), Assembly.GetEntryAssembly().GetName())},
                { Download_Mode ,exitData.Boot_Media },
                { Appsession ,exitData.Appsession},
                { status,exitData.status},
                { Failure_Reason ,exitData.Failure_Reason},
                { Suported_Backend ,exitData.Suported_Backend},
                { Backend_Version,exitData.Backend_Version},
                { OS_Swb ,exitData.OS_Swb},
                { Selectedos,exitData.Selectedos},
                { Driver_Swb ,exitData.Driver_Swb},
                { App_Swb ,exitData.App_Swb},
                { Key_Source ,exitData.Key_Source},
                { PlatId ,exitData.PlatId},
                { LangId ,exitData.LangId},
                { Disk_Count ,exitData.Disk_Count},
                { Disk_Default ,exitData.Disk_Default},
                { Disk_Selected ,exitData.Disk_Selected}
            };
                additionalData1 = BuildAdditionalData(ind);
            }
        }
    }

    /// <summary>
    /// Carrier for CloudOSRIApplicationExitEvent; all sixteen properties are strings, Disk_Count
    /// included, so the caller formats numbers before assigning them.
    /// </summary>
    public class CloudOSRIApplicationData
    {
        public string Boot_Media { get; set; }
        public string Appsession { get; set; }
        public string status { get; set; }
        public string Failure_Reason { get; set; }
        public string Suported_Backend { get; set; }
        public string Backend_Version { get; set; }
        public string OS_Swb { get; set; }
        public string Selectedos { get; set; }
        public string Driver_Swb { get; set; }
        public string App_Swb { get; set; }
        public string Key_Source { get; set; }
        public string PlatId { get; set; }
        public string LangId { get; set; }
        public string Disk_Count { get; set; }
        public string Disk_Default { get; set; }
        public string Disk_Selected { get; set; }
    }
}
