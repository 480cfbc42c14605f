/*
 * Buffers telemetry events in memory and persists them to an XML file, keeping feedback events
 * (those whose additionalData1 mentions VOC_APP) in a second queue whose entries also form a
 * prefix of the main queue. Init picks the file path, merges the backup, allocates both queues and
 * starts the post timer. Add filters and queues an event, then calls Dump, which trims both queues
 * to their configured limits and writes every event out. Add and EventAdd return early while
 * _events is null, and Dump returns until Initialized is set, so Init has to come first. _mutex
 * guards queue changes, and a separate EventCacheMutex singleton guards the file save.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using utilities;

namespace Excal.Telemetry
{
    public class EventManager : EventManagerBase
    {
        /// <summary>
        /// Counts feedback events queued so far. It is static, so every EventManager instance
        /// shares it, and nothing in this class decrements it, so the cap test in Add compares
        /// against a running total rather than the current feedback queue size.
        /// </summary>
        private static int FeedBackEventNumber = 0;

        /// <summary>
        /// Copies the limits and the post interval from configuration once; later configuration
        /// changes do not reach an existing instance.
        /// </summary>
        public EventManager()
        {
            MaxEventCount = Singleton<ConfigManager>.Instance.MaxEventNr;
            FeedbackMaxEventCount = Singleton<ConfigManager>.Instance.FDMaxEventNr;
            PostInterval = Singleton<ConfigManager>.Instance.PostInterval;
            MaxEventPost = Singleton<ConfigManager>.Instance.MaxEventPost;
            Running = false;
            Initialized = false;
        }

        /// <summary>
        /// The two path fields are reassigned on every call. The merge, queue allocation, timer
        /// start and system-event registration happen only while Initialized is false, so a repeat
        /// call just repoints the paths.
        /// </summary>
        public void Init(string eventpath = null,
            string eventBackupPath = null, string last_event_path = null)
        {
            Utils.Log.Info(string.Format("EventManager.Init(): Initialized={0}", Initialized));

            EventPath = eventpath;
            EventPathBackup = eventBackupPath;

            if (!Initialized)
            {
                // If the primary file's directory exists, the backup file's events are merged into
                // EventPath, capped at MaxEventNr. Otherwise EventPath itself is switched to the
                // backup path.
                if (!string.IsNullOrWhiteSpace(eventpath) &&
                    Directory.Exists(Path.GetDirectoryName(EventPath)))
                {
                    //merge last two and save to EventPath with max number
                    utilities.XMLHelper.MergeEventFile(eventBackupPath, EventPath, Singleton<ConfigManager>.Instance.MaxEventNr);
                }
                else
                {
                    //Current save path doesn't exit use backup path instead
                    EventPath = eventBackupPath;
                }
                // Add asks this object whether a Status event's name and key parameters match the
                // last recorded ones, read from last_event_path.
                lastStautsCompare = new LastStatus(last_event_path);
                Utils.Log.Info(string.Format("EventManager.Init(): EventPath={0} last_event_path={1}", EventPath, last_event_path));
                // When a path was chosen, makes sure its directory exists, so a later Dump can
                // write there.
                string eventDir = string.IsNullOrWhiteSpace(EventPath) ? null : Path.GetDirectoryName(EventPath);
                if (!string.IsNullOrEmpty(eventDir))
                {
                    Directory.CreateDirectory(eventDir);
                }

                //初始化 event的内存空间
                _events = new EventQueue();
                _feedbackevents = new EventQueue();

                InitTimer(PostInterval);
                //register system call back even handler
                OSUtilities.RegisterSystemChangedEvent(OnSysChangedEvent);
                Running = true;
            }
            // Set outside the if, so it is true even when this call only changed paths.
            Initialized = true;
        }

        /// <summary>
        /// Drops both queues and the timer under _mutex and deletes the given files. Afterwards Add
        /// and EventAdd return early, and Dump finds no save path and returns. Initialized keeps
        /// its value, so a later Init only updates the paths.
        /// </summary>
        public void Clear(string eventpath = null, string eventBackupPath = null)
        {
            Utils.Log.Info(string.Format("EventManager.Clear(): ", Initialized));

            // Any I/O failure is logged and swallowed; fields nulled before the failing step stay
            // nulled.
            try
            {
                lock (_mutex)
                {
                    EventPath = null;
                    EventPathBackup = null;
                    _events = null;
                    _feedbackevents = null;
                    if (_post_timer != null) _post_timer.Dispose();
                    if (!string.IsNullOrWhiteSpace(eventpath) &&
                        File.Exists(eventpath))
                    {
                        File.Delete(eventpath);
                    }

                    if (!string.IsNullOrWhiteSpace(eventBackupPath) &&
                        File.Exists(eventBackupPath))
                    {
                        File.Delete(eventBackupPath);
                    }
                    Running = false;
                }
            }
            catch (System.Exception ex)
            {
                Utils.Log.Error("Reset event manger exception:" + ex);
            }
        }

        /// <summary>
        /// Returns the base class's OntimeEventCount, not the size of either queue.
        /// </summary>
        public int getSendTimes()
        {
            return OntimeEventCount;
        }

        /// <summary>
        /// Queues an event without the validation, status-duplicate check, feedback cap or Dump
        /// that Add applies. A feedback event goes only to the feedback queue, not into _events,
        /// and still raises the shared counter.
        /// </summary>
        public override void EventAdd(LogEvent lv)
        {
            lock (_mutex)
            {
                if (_events == null || lv == null)
                    return;

                ExcalEvent ev = lv as ExcalEvent;
                bool isfeedback = FeedbackEventCheck(ev);
                if (isfeedback)
                {
                    Utils.Log.Debug("Telemetry add feedback queue from feedback.xml");
                    _feedbackevents.Add((LogEvent)ev);
                    FeedBackEventNumber += 1;
                }
                else
                {
                    _events.Add((LogEvent)ev);
                }
            }
        }

        /// <summary>
        /// Rejects events whose name or category is Invalid. A Status event also needs key
        /// parameters and must differ from the last recorded status, while any other valid category
        /// passes. An accepted event is queued and the whole queue is then dumped.
        /// </summary>
        public override void Add(LogEvent lv)
        {
            lock (_mutex)
            {
                if (_events == null || lv == null)
                {
                    Utils.Log.Debug("events or ev  is null");
                    return;
                }

                bool toAdd = false;

                //check event madatory field validation
                if (lv.Event_Category == LogEvent.EventCategory.Invalid ||
                    lv.Event_Name == LogEvent.EventName.Invalid)
                {
                    Utils.Log.Fatal("Event Name or Category can not be invalid");
                }
                // it's to keep the least status event for long running event
                // long running event only record the initial status 
                // others' initialization status or take up to 5 mins don't allowed to report
                else if (lv.Event_Category == LogEvent.EventCategory.Status)
                {
                    if (lv.KeyParameters == null || lv.KeyParameters.Count < 1)
                    {
                        Utils.Log.Fatal("Event KeyParameters is invalid skip compare, not add");
                    }
                    else if (lastStautsCompare.IsSameAsLastStatus(lv.Event_Name.ToString(), lv.KeyParameters))
                    {
                        Utils.Log.Debug(string.Format("Event status {0} duplicated not add", lv.Event_Name));
                    }
                    else
                    {
                        toAdd = true;
                    }
                }
                else
                {
                    toAdd = true;
                }

                if (toAdd)
                {
                    Utils.Log.Debug(string.Format("Event Action {0} add", lv.Event_Name));

                    ExcalEvent ev = lv as ExcalEvent;
                    bool isfeedback = FeedbackEventCheck(ev);
                    if (isfeedback)
                    {
                        Utils.Log.Debug("Telemetry add feedback queue new feedback");
                        // Once the running count exceeds FeedbackMaxEventCount, new feedback goes
                        // only to the feedback queue, where Dump's trim and merge handle it.
                        if (FeedBackEventNumber > FeedbackMaxEventCount)
                        {
                            Utils.Log.Debug("Telemetry feedback is max and add to feedback queue");
                            _feedbackevents.Add((LogEvent)ev);
                        }
                        else
                        {
                            // Inserting at the current feedback count keeps feedback events as an
                            // ordered prefix of _events. With feedback [f1,f2] and _events
                            // [f1,f2,a,b], a new f3 lands at index 2, giving [f1,f2,f3,a,b].
                            _events.Insert(_feedbackevents.Count, lv);
                            _feedbackevents.Add((LogEvent)ev);
                            FeedBackEventNumber += 1;
                        }
                    }
                    else
                    {
                        _events.Add(lv);
                    }
                    // The main queue size, which includes the feedback prefix.
                    EventNumber = _events.Count;

                    Dump(DumpTypeEnum.Added);
                }
            }
        }

        /// <summary>
        /// Parses one stored Event element and stamps it with the configured keys. Those keys are
        /// static on ExcalEvent, so this sets them for every event.
        /// </summary>
        public override LogEvent buildEvent(XmlNode node)
        {
            ExcalEvent e = ExcalEvent.BuildReqFromXmlNode(node);
            e.ApiKey = Singleton<ConfigManager>.Instance.ApiKey;
            e.SecretKey = Singleton<ConfigManager>.Instance.SecKey;
            return e;
        }

        /// <summary>
        /// Only a release build with the debug switch off reports to the production backend; every
        /// other combination uses the test backend.
        /// </summary>
        public override void SetServerType()
        {
            bool useDebugSwitchBackend = ExcalDebugSwitcher.GetDawsBackendType();
            if (Utils.IsReleaseBuild() && !useDebugSwitchBackend)
            {
                DawsClient.DawsLogger.UseTestBackend = false;
                Utils.Log.Info(string.Format("telemetry send to product daws"));
            }
            else
            {
                DawsClient.DawsLogger.UseTestBackend = true;
            }
        }

        /// <summary>
        /// Sends the overflow notice immediately. On no response or a backend error it is inserted
        /// at the head of _events, ahead of every other queued event. A received response or a
        /// request/environment error is not requeued.
        /// </summary>
        protected override void SetOverFlowEvent()
        {
            EventNotfication ev = new EventNotfication(EventNotfication.Content.MAIN_OS_TELEMETRY_OVERFLOW);
            LogEvent.Result ret = ev.Send();
            if (ret == LogEvent.Result.RESPONSE_NOT_RECEIVED || ret == LogEvent.Result.EXCEPTION_ON_BACKEND)
            {
                Utils.Log.Info(string.Format("Event sent overflow Error:{0}", ret));
                _events.Insert(0, ev);
            }
            else if (ret == LogEvent.Result.RESPONSE_RECEIVED || ret == LogEvent.Result.REQ_OR_ENV_ISSUE)
            {
                Utils.Log.Info(string.Format("Event sent overflow ok:{0}", ret));
            }
        }

        /// <summary>
        /// A substring test: any additionalData1 containing the text VOC_APP anywhere counts as
        /// feedback.
        /// </summary>
        protected bool FeedbackEventCheck(ExcalEvent ev)
        {
            bool isfeedback = false;
            if (ev.additionalData1.Contains(LogEvent.EventName.VOC_APP.ToString()))
            {
                isfeedback = true;
            }
            return isfeedback;
        }

        /// <summary>
        /// Only the feedback queue is changed here; a non-feedback event is left untouched.
        /// </summary>
        protected override void RemoveEvent(LogEvent lv)
        {
            ExcalEvent ev = lv as ExcalEvent;
            bool isfeedback = false;
            isfeedback = FeedbackEventCheck(ev);
            if (isfeedback)
            {
                _feedbackevents.Remove(ev);
            }
        }

        /// <summary>
        /// Copies each feedback event to the front of _events in queue order. For example, feedback
        /// [f1,f2] with _events [a] gives [f1,f2,a].
        /// </summary>
        protected override void MergeFeedback()
        {
            int position = 0;
            foreach (LogEvent event1 in _feedbackevents)
            {
                _events.Insert(position, event1);
                ++position;
            }
        }

        /// <summary>
        /// Chooses a target file, decides whether to append to its contents or replace them, trims
        /// both queues, then writes every queued event as an Event element under the Telemetry
        /// root.
        /// </summary>
        public override void Dump(DumpTypeEnum dumpTypeEnum = DumpTypeEnum.Default)
        {
            string savePath = null;

            if (!Initialized)
            {
                Utils.Log.Info("EventManager not initialized");
                return;
            }

            if (_events == null)
            {
                Utils.Log.Info("EventManager Event null");
            }
            else if (Directory.Exists(Path.GetDirectoryName(EventPath)))
            {
                savePath = EventPath;
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(EventPathBackup));
                    savePath = EventPathBackup;
                }
                catch (System.Exception e)
                {
                    Utils.Log.Error(string.Format("EventManager create backup path EXCEPTION: {0}", e));
                }
            }

            if (savePath == null)
            {
                Utils.Log.Error(string.Format("EventManager save path is null"));
                return;
            }

            try
            {
                // Added and Posted dumps return until the base class sets Loaded; Default and
                // Dispose dumps go ahead regardless.
                if (DumpTypeEnum.Added == dumpTypeEnum || DumpTypeEnum.Posted == dumpTypeEnum)
                {
                    if (!Loaded)
                    {
                        Utils.Log.Warning(string.Format("EventManager.Dump():Local data is still wait to load and exit dump for{0}", dumpTypeEnum.ToString()));
                        return;
                    }
                }
                Utils.Log.Info(string.Format("EventManager.Dump():Save Path={0}, add event count {1}", savePath, _events.Count));
                int cnt = 0;
                // create new xml parser object
                XmlDocument xmlDoc = new XmlDocument();
                // The existing file is loaded and appended to only when Loaded is false, the file
                // exists and isValid() holds. With Loaded true, no file, or an invalid file, a
                // fresh document is built and the save replaces the file's contents.
                if (!(!Loaded && File.Exists(savePath)) || File.Exists(savePath) && !isValid())
                {
                    Utils.Log.Info(string.Format("EventManager.Dump():create new event, loaded {0}", Loaded));
                    // append xmldeclaration to xmldocument
                    xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes"));
                    // root
                    xmlDoc.AppendChild(xmlDoc.CreateElement("Telemetry"));
                }
                else
                {
                    //load file 
                    xmlDoc.Load(savePath);
                    // LastChild is the root element, so this is the number of events already in
                    // the file.
                    cnt = xmlDoc.LastChild.ChildNodes.Count;
                    Utils.Log.Info(string.Format("EventManager.Dump(): add to event, existing count {0}", cnt));
                }
                // Drops the oldest feedback events from both queues until at most
                // FeedbackMaxEventCount remain.
                while (_feedbackevents.Count > FeedbackMaxEventCount)
                {
                    LogEvent e = _feedbackevents.Head();
                    _events.Remove(e);
                    _feedbackevents.RemoveAt(0);
                }
                // Removes the oldest non-feedback event, the one just after the feedback prefix.
                // With MaxEventCount 3, one feedback event and [f1,a,b,c], a is removed, leaving
                // [f1,b,c].
                while (_events.Count > MaxEventCount)
                {
                    _events.RemoveAt(_feedbackevents.Count);
                }
                // Writes _events first, then any feedback event IndexOf cannot find there, such as
                // one queued only in the feedback queue by EventAdd or past the cap.
                EventQueue needAdd = new EventQueue();
                foreach (LogEvent e1 in _events)
                {
                    needAdd.Add(e1);
                }
                foreach (LogEvent ev in _feedbackevents)
                {
                    if (needAdd.IndexOf(ev) > -1)
                    {
                        Utils.Log.Debug("Telemetry add feedback queue from feedback.xml");
                    }
                    else
                    {
                        needAdd.Add(ev);
                        Utils.Log.Debug("Telemetry add to Telemety from feedback queue ");
                    }
                }

                //add element to xml
                foreach (LogEvent ev in needAdd)
                {
                    ev.BuildXmlFromEvent(ref xmlDoc);
                    cnt++;
                }

                Utils.Log.Info(string.Format("EventManager.Dump(): event all count {0}", cnt));

                // The save is serialized with other users of the EventCacheMutex singleton, not
                // with _mutex.
                lock (Singleton<EventCacheMutex>.Instance)
                {
                    // save xml
                    xmlDoc.Save(savePath);
                }
            }
            catch (System.Exception e)
            {
                Utils.Log.Error(string.Format("EventManager.Dump(): EXCEPTION: {0}", e));
            }
        }

        /// <summary>
        /// Runs on the finalizer thread without taking _mutex, stops the timer and forces a Dispose
        /// dump, which skips the Loaded wait.
        /// </summary>
        ~EventManager()
        {
            Utils.Log.Info(string.Format("EventManager dispose dump"));
            Running = false;
            if (_post_timer != null) _post_timer.Dispose();
            Dump(DumpTypeEnum.Dispose);
        }
    }
}
