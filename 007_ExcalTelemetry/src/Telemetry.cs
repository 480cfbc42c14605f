/*
 * Process-wide telemetry front end. GetInstance returns one lazily created Telemetry, and Init or
 * DisableTelemetry must run before the members that pass timer, send, batch and last-status calls
 * straight to the EventManager. Events are queued into that manager through GenerateEvent, and the
 * base class calls Send after a network change. SaveEventToHistory works apart from the manager
 * and appends an event to an XML history file. Dispose clears the singleton, the manager and the
 * init flag, so the next GetInstance and Init start over.
 */
using DawsClient;
using System;
using System.Collections;
using System.IO;
using utilities;

namespace Excal.Telemetry
{
    public class Telemetry : EventService
    {

        private Telemetry(){}
        private static Telemetry instance = null;
        private static object syncLock = new Object();
        /// <summary>
        /// Static, so once Init or DisableTelemetry sets it, every later Init returns at once until
        /// Dispose resets it.
        /// </summary>
        private static bool init = false;

        public EventManager Agenteventmanger = null;

        public string  EpsaVersion = "unknown";
        
        public void Init(String eventPath = null, String eventBackupPath = null, String laststatus = null, String _driveRootESP = null)
        {
            if (init)
            {
                Utils.Log.Info(String.Format("Telemetry had initialized DS:{0},eventbackup {1},ESP:{2},Last_Status:{3}, return", eventPath, eventBackupPath, _driveRootESP, laststatus));
                return;
            }
            Utils.Log.Info(String.Format("Telemetry initialized DS:{0},eventbackup {1},ESP:{2},Last_Status:{3}, return", eventPath, eventBackupPath, _driveRootESP, laststatus));
            Agenteventmanger = new EventManager();

            // The manager is configured with the paths and then loaded, in that order; EpsaVersion
            // keeps "unknown" only until ReadESPAversion returns.
            Agenteventmanger.Init(eventPath, eventBackupPath, laststatus);
            
            Agenteventmanger.Load();
            EpsaVersion = DiagsLogReader.ReadESPAversion(_driveRootESP);
            init = true;
        }

        public void DisableTelemetry(String eventPath = null, String eventBackupPath = null, String laststatus = null, String _driveRootESP = null)
        {
            Utils.Log.Info("DisableTelemetry : eventPath: " + eventPath + ", eventBackupPath: " + eventBackupPath);
            if (Agenteventmanger == null)
            {
                Agenteventmanger = new EventManager();
            }
            Agenteventmanger.Clear(eventPath, eventBackupPath);
            // Setting init here makes later Init calls return early, so telemetry stays disabled
            // until Dispose.
            init = true;
        }

        public static Telemetry GetInstance()
        {
            if (null == instance)
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from creating two instances.
                lock (syncLock)
                {
                    if (null == instance)
                    {
                        instance = new Telemetry();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// This and the forwarders below use Agenteventmanger without a null check, so Init or
        /// DisableTelemetry must have run; only GenerateEvent checks, and it just logs when the
        /// manager is null.
        /// </summary>
        public override void batchSend(String file)
        {
            Agenteventmanger.batchSend(file);
        }

        public override void appendLastStatus(String file)
        {
            Agenteventmanger.appendLastStatus(file);
        }

        public override void StopTimer()
        {
            Agenteventmanger.StopTimer();
        }

        public override void StartTimer()
        {
            Agenteventmanger.StartTimer();
        }

        /// <summary>
        /// Reached from the base class timer handler after a network change; it sends everything
        /// the manager holds.
        /// </summary>
        public override void Send()
        {
            Agenteventmanger.SendAll();
        }

        public override void GenerateEvent(LogEvent logevents)
        {
            if (Agenteventmanger == null)
            {
                Utils.Log.Debug("GenerateEvent:EventManager is null");
            }
            else
                Agenteventmanger.Add(logevents);
        }

        public void SaveEventToHistory(ExcalEvent lev)
        {
            // The path is built before the null check on the event, in the local telemetry folder.
            string OSRepairHistoryFile = Path.Combine(DorviNor.TelemetryPathInfo.LocalTelemetryFolderInMainOS, "OS_repair_history.xml");

            if (lev == null)
            {
                Utils.Log.Fatal("RepaireEvent of RepaireEvent.SaveEventToHistory is null");
                return;
            }


            string rootnodename = "OSRepairHistory";
            System.Xml.XmlDocument doc = XMLHelper.LoadXMLFile(OSRepairHistoryFile, rootnodename);

            //Save
            if (doc != null)
            {
                Hashtable ht = new Hashtable();                
                ht.Add("Time", lev.eventDatetime);
                // Each saved event adds one Event node under the OSRepairHistory root, built from
                // additionalData1 and a Time entry taken from eventDatetime, and the whole
                // document is written back.
                XMLHelper.CreateNode(doc, doc.SelectSingleNode(rootnodename),"Event", lev.additionalData1, ht);
                XMLHelper.SaveXMLFile(doc, OSRepairHistoryFile);
            }

            Utils.Log.Debug(String.Format("RepaireEvent.SaveEventToHistory: {0}", lev.ToString()));
        }

        public int getSendTimes()
        { 
            return Agenteventmanger.getSendTimes();
        }
        
        public override void Dispose(bool disposing)
        {
            //check instance be static to make sure just have one instance in one process
            instance = null;
            // Clearing the static instance and init lets the next GetInstance build a fresh
            // Telemetry that Init must configure again; base.Dispose then unsubscribes and lowers
            // the shared instance count.
            Agenteventmanger = null;
            init = false;
            base.Dispose(disposing);
        }
    }
}
