/*
 * Provides the shared machinery for a timer-driven event outbox. Events sit in an in-memory
 * EventQueue. Load restores them once from an XML file and batchSend from a batch file, Add
 * appends new ones at runtime, and SendAll posts them oldest first each time the timer fires.
 * Subclasses must create _events and lastStautsCompare and fill in the empty hooks, such as
 * buildEvent, Dump, SetServerType, RemoveEvent, MergeFeedback and SetOverFlowEvent. Posting needs
 * three things: InitTimer to attach the handler, StartTimer to enable the timer, and Running to be
 * true.
 */
using System;
using System.Linq;
using System.IO;
using utilities;
using System.Timers;
using System.Threading;

namespace Excal.Telemetry
{
    public class EventManagerBase
    {
        #region Parameters
        /// <summary>
        /// Guards the event queue, the settings setters and the last-status data. Add, SendAll,
        /// batchSend, Load, appendLastStatus and EventPathMove all lock it.
        /// </summary>
        protected object _mutex = new Object();
        protected object _mutexSend = new Object();

        private int _max_event_nr = 0;
        private int _feedback_max_event_nr = 0;
        private int _post_interval = 0;
        private int _max_event_post = 0;
        private string _event_path = string.Empty;

        private bool _initialized = false;
        private bool _loaded = false;
        private bool _running = false;

        /// <summary>
        /// Created here but stays inert until InitTimer sets its interval and attaches the handler.
        /// </summary>
        protected System.Timers.Timer _post_timer = new System.Timers.Timer();

        /// <summary>
        /// Holds the last recorded status parameters. appendLastStatus loads it, and Add uses it to
        /// drop repeated status events. It is not created in this class.
        /// </summary>
        protected LastStatus lastStautsCompare;

        protected string EventPath { get { return _event_path; } set { _event_path = value; } }

        protected bool Initialized { get { return _initialized; } set { lock (_mutex) { _initialized = value; } } }

        public bool Loaded { get { return _loaded; } set { _loaded = value; } }

        protected int MaxEventCount { get {return _max_event_nr;} set { lock (_mutex) { _max_event_nr = value; }}}

        protected int FeedbackMaxEventCount { get { return _feedback_max_event_nr; } set { lock (_mutex) { _feedback_max_event_nr = value; } } }

        /// <summary>
        /// The setter turns seconds into milliseconds, so setting 5 stores 5000, and the getter
        /// returns milliseconds.
        /// </summary>
        public int PostInterval { get { return _post_interval; } set { lock (_mutex) { _post_interval = value*1000; }}}

        public int MaxEventPost { get { return _max_event_post; } set { lock (_mutex) { _max_event_post = value; }}}

        public bool Running { get { return _running; } set { lock (_mutex) { _running = value; }}}

        /// <summary>
        /// Counts send attempts over the object's whole lifetime. It is private and never reset
        /// here, so the MaxEventPost cap applies across all SendAll calls together.
        /// </summary>
        private int EventsentNumber = 0;

        /// <summary>
        /// The queue count last recorded at a dump point. SendAll compares it with the live count
        /// to decide whether to dump again.
        /// </summary>
        protected int EventNumber = 0;

        /// <summary>
        /// When true, SendAll clears Running as soon as the queue is empty, which ends posting.
        /// </summary>
        public bool SendOnce = true;

        protected string _batchFile = null;

        protected string EventPathBackup = string.Empty;

        /// <summary>
        /// Files of this many bytes or fewer are treated as empty by isValid and Load.
        /// </summary>
        protected int _min_log_len = 128;

        /// <summary>
        /// The reason passed to Dump overrides: Add passes Added, SendAll passes Posted or
        /// SendException, and OnSysChangedEvent passes ShutDown. The base Dump ignores it.
        /// </summary>
        public enum DumpTypeEnum
        {
            Default,
            Added,
            Posted,
            Dispose,
            ShutDown,
            SendException,
        }




        #endregion


        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes; Load deletes any event file larger than this.
        /// </summary>
        protected const int Max_Event_File_Size = 10 * 1024 * 1024;//10M

        protected EventQueue _events = null;

        protected EventQueue _feedbackevents = null;

        /// <summary>
        /// Static, so one count is shared by every manager. It grows each time SendAll gets past
        /// its timer check.
        /// </summary>
        protected static int OntimeEventCount = 0;
        
        // default constructor
        protected EventManagerBase() { Loaded = false; Running = false; Initialized = false; }
   
        public virtual void Init(string baseFolderInSOS = null, string last_event_path=null) { }

        /// <summary>
        /// The interval is used as given, in milliseconds. Each call attaches another Elapsed
        /// handler, so calling this more than once makes every tick run SendAll once per handler.
        /// The timer is left disabled until StartTimer.
        /// </summary>
        protected void InitTimer(int TimeInterval)
        {
            _post_timer.Interval = TimeInterval;
            utilities.Utils.Log.Info(string.Format("Manager.InitTimer() : interval={0} seconds", _post_timer.Interval));
            _post_timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            _post_timer.AutoReset = true;
            _post_timer.Enabled = false;
        }

        /// <summary>
        /// Stopping a timer that is already stopped only logs, so repeated calls are harmless.
        /// </summary>
        public virtual void StopTimer()
        {
            if (_post_timer.Enabled == false)
            {
                utilities.Utils.Log.Debug(string.Format("_post_timer status is stop"));
                return;
            }
            
            utilities.Utils.Log.Debug(string.Format("_post_timer set to stop"));
            _post_timer.Stop();
            
        }

        public virtual void StartTimer()
        {
            if( _post_timer.Enabled )
            {
                utilities.Utils.Log.Debug(string.Format("_post_timer status is start"));
                return;
            }
            else
            {
                utilities.Utils.Log.Debug(string.Format("_post_timer start"));
                _post_timer.Start();
            }
            
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so SendAll runs off the
        /// caller's thread.
        /// </summary>
        private void OnTimedEvent(System.Object source, ElapsedEventArgs ea) { SendAll(); }

        /// <summary>
        /// Returns false when the file is 128 bytes or smaller, or when its first line is blank.
        /// </summary>
        protected bool isValid()
        {
            try
            {
                //check size
                if (_min_log_len >= new FileInfo(EventPath).Length) { return false; }

                //check if empty
                using (StreamReader sr = new StreamReader(EventPath))
                {
                    string tmp = sr.ReadLine();
                    if (string.IsNullOrEmpty(tmp) || string.IsNullOrWhiteSpace(tmp)) return false;
                }
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error(string.Format("Exception on checking validity:{0}", e.Message));
            }

            return true;
        }

        /// <summary>
        /// Each child of the document's last top-level node becomes an event through buildEvent.
        /// EventAdd skips null results and bypasses the validation, duplicate filter and dump that
        /// Add applies. Nothing is posted here; the events wait for SendAll.
        /// </summary>
        public virtual void batchSend(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(file);
                System.Xml.XmlNodeList nodeLst = doc.LastChild.ChildNodes;

                if (nodeLst == null) return;

                foreach (System.Xml.XmlNode node in nodeLst)
                {
                    EventAdd(buildEvent(node));
                }

                _batchFile = file;

                // Recording the count here means SendAll dumps only for changes made after this
                // batch was loaded.
                lock (_mutex) { EventNumber = _events.Count; }
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error(string.Format("Exception raises up: {0}", e));
            }
        }

        public virtual void Dump() { }

        public virtual void Dump(DumpTypeEnum dumpType = DumpTypeEnum.Default) { }

        /// <summary>
        /// Runs once. Every exit after the first check sets Loaded to true, so a missing, tiny,
        /// oversized or unreadable file is not tried again.
        /// </summary>
        public virtual void Load()
        {
            Utils.Log.Info(string.Format("EventManager.Load():Loaded={0}", Loaded));

            if (_events == null || Loaded) 
            { 
                Utils.Log.Info(string.Format("EventManager.Load() event ==null")); 
                return;
            }

            if ( !File.Exists(EventPath) )
            { 
                Loaded = true;
                Utils.Log.Error(string.Format("EventManager.Load() event not exist load={0}", Loaded));
                return;
            }

            // file content checking
            // short than 128 byte means not enough certificates info
            // empty this time

            FileInfo fileInfo = new FileInfo(EventPath);
            long Length = fileInfo.Length;

            // A file of 100 bytes, for example, is skipped but kept on disk.
            if (_min_log_len >= Length)
            {
                Loaded = true;
                Utils.Log.Error(string.Format("EventManager.Load() file size is small than min log length,filesize={0},load={1}", Length, Loaded));
                return;
            }

            // check for max size
            if (Max_Event_File_Size < Length)
            {
                // Unlike a file that is too small, an oversized file is deleted before being
                // marked loaded.
                fileInfo.Delete();
                Loaded = true;
                Utils.Log.Error(string.Format("EventManager.Load() file size is larger than max log length,filesize={0},load={1}", Length, Loaded));
                return;
            }

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(File.ReadAllText(EventPath));

                // empty or corrupted
                System.Xml.XmlNodeList nodeLst = doc.LastChild.ChildNodes;
                if (nodeLst == null)
                {
                    Loaded = true;
                    Utils.Log.Info(string.Format("EventManager.Load() event error content load={0}", Loaded));
                    return;
                }

                int cnt = 0;
                foreach (System.Xml.XmlNode node in nodeLst)
                {
                    EventAdd(buildEvent(node));
                    
                    // Each node is added before the check. With MaxEventCount at 5000, the loop
                    // breaks when cnt reaches 10001, so at most 10001 events load. With
                    // MaxEventCount at 0, one event loads.
                    if (++cnt > 2*MaxEventCount) // this is safe guard, used to prevent bad json or weird posting response.
                    {
                        Utils.Log.Info(string.Format("EventManager.Load(): Local file event count over flow, preload count {0}, loaded count {1}", nodeLst.Count, cnt));                
                        break;
                    }
                }

                // free memory
                doc.RemoveAll(); doc = null; nodeLst = null; GC.Collect();

                // merge feedback
                MergeFeedback();
                                               
                // The count is taken after MergeFeedback, so merged events are included and the
                // next SendAll does not see them as new.
                lock (_mutex) { EventNumber = _events.Count;}

                Loaded = true;

                Utils.Log.Info(string.Format("EventManager.Load()  Success:Loaded={0}", Loaded));
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("EventManager.Dump(): EXCEPTION: {0}", e));
                Loaded = true;
            }            
        }

        /// <summary>
        /// The base version returns null, and EventAdd ignores null, so nothing loads until a
        /// subclass overrides this.
        /// </summary>
        public virtual LogEvent buildEvent(System.Xml.XmlNode node) { return null; }

        /// <summary>
        /// Appends under the lock with no category or duplicate checks and no dump. Load and
        /// batchSend use it to rebuild the queue from files.
        /// </summary>
        public virtual void EventAdd(LogEvent ev)
        {
            if (_events == null || ev == null) return;
            lock (_mutex) { _events.Add(ev); }
        }


        /// <summary>
        /// Loads under _mutex so that Add never compares against half-loaded status data.
        /// </summary>
        public virtual void appendLastStatus(string file)
        {
            if (string.IsNullOrEmpty(file)) return;
            if(!File.Exists(file)) return;

            lock (_mutex)
            {
                lastStautsCompare.load(file);
            }
        }

        public virtual void SetServerType() { }

        /// <summary>
        /// Rejects events with an invalid name or category. A Status event needs key parameters and
        /// is dropped when it matches the last recorded status. Every other category is appended.
        /// Dump(Added) runs while _mutex is held, so overrides run under the lock; Monitor is
        /// reentrant, so they may take _mutex again.
        /// </summary>
        public virtual void Add(LogEvent ev)
        {

            utilities.Utils.Log.Debug(" virtual Add");
            if (_events == null || ev == null)
            { 
                utilities.Utils.Log.Debug("events or ev  is null");
                return;
            }
                       

            lock (_mutex)
            {
                #region status comparation
                bool bAdd = false;

                // data invalid
                if (ev.Event_Category == LogEvent.EventCategory.Invalid || ev.Event_Name == LogEvent.EventName.Invalid)
                {
                    utilities.Utils.Log.Fatal("Event Name or Category can not be invalid");
                    return;
                }
                // if this is status, need to compare to final, to filter out duplicates
                else if (ev.Event_Category == LogEvent.EventCategory.Status)
                {
                    // keyvalue empty.
                    if (ev.KeyParameters == null || ev.KeyParameters.Count < 1)
                    {
                        utilities.Utils.Log.Fatal("Event KeyParameters is invalid skip compare, not add");
                        return;
                    }
                    // status is not same add , otherwise, ignore it.              
                    else if (lastStautsCompare.IsSameAsLastStatus(ev.Event_Name.ToString(), ev.KeyParameters))
                    {
                        utilities.Utils.Log.Debug(string.Format("Event status {0} duplicated not add", ev.Event_Name.ToString()));
                    }
                    else
                    {
                        bAdd = true;                                            
                    }
                }
                else
                {
                    bAdd = true ;
                }

                // add
                if (bAdd )
                {
                    utilities.Utils.Log.Debug(string.Format("Event Action {0} add", ev.Event_Name.ToString()));

                    _events.Add(ev);
                    // Updating the count here keeps SendAll's change check limited to changes made
                    // by sending.
                    EventNumber = _events.Count;

                    Dump(DumpTypeEnum.Added);
                }

                #endregion
            }

            return;
        }

        /// <summary>
        /// Works only while the timer is enabled. It stops the timer first, so AutoReset ticks
        /// cannot start a second run while this one is posting. Only the final else branch restarts
        /// the timer.
        /// </summary>
        public virtual void SendAll()
        {
            if (_events == null) return;

            if (!_post_timer.Enabled)
            {
                utilities.Utils.Log.Info("EventManager.SendAll() _post_timer is Stop end this send ");
                return;
            }

            _post_timer.Stop();

            try
            {
                LogEvent le = null; LogEvent.Result status;

                //-- decide server type here
                SetServerType();

                OntimeEventCount++;

                // Example: with MaxEventPost at 50, once 50 attempts have been made in this
                // object's lifetime, the loop is no longer entered, even if the queue is full.
                while (SystemInfo.hasConnection() && Running && _events.Count > 0 && EventsentNumber < MaxEventPost)
                {
                    #region loop
                    // The counter rises before the send, so failed attempts also use up the cap.
                    EventsentNumber++;

                    utilities.Utils.Log.Debug("telemetry send number:" + EventsentNumber);
                    le = _events.Head();
                    status = le.Send();

                    // These results leave the head in the queue and end the loop. The timer may
                    // still restart below if the other conditions allow it.
                    if (LogEvent.Result.RESPONSE_NOT_RECEIVED == status || LogEvent.Result.EXCEPTION_ON_BACKEND == status)
                    {
                        utilities.Utils.Log.Info(string.Format("Event sent Error:{0}", status));
                        break;
                    }

                    // Any result not named in either check neither ends the loop nor removes the
                    // head, so the same event is retried on the next pass.
                    if (LogEvent.Result.RESPONSE_RECEIVED == status || LogEvent.Result.REQ_OR_ENV_ISSUE == status)
                    {
                        utilities.Utils.Log.Info(string.Format("Event sent ok:{0}", status));
                        // RemoveEvent gets the head before RemoveHead drops it, so the hook sees
                        // the event being removed.
                        lock (_mutex) { RemoveEvent(_events.Head()); _events.RemoveHead(); }
                    }

                    if (Running)
                    {
                        // Waits one second between sends. When OnSysChangedEvent clears Running,
                        // the loop ends after the current send.
                        Thread.Sleep(1000);
                    }

                    #endregion
                }

                // new  event dumpping to local file
                bool log_event_added = false;
                lock (_mutex)
                {
                    if (EventNumber != _events.Count)
                    {
                        log_event_added = true;
                        utilities.Utils.Log.Info(string.Format("Event number change from: {0} to {1}", EventNumber, _events.Count));
                        EventNumber = _events.Count;
                    }
                }

                // The dump runs outside the lock, after the count is brought up to date.
                if (log_event_added) { Dump(DumpTypeEnum.Posted); }

                // check if you should continue to the loop

                if (Running)
                {
                    /// 1 if we have sent all
                    if (_events.Count == 0 && SendOnce)
                    {
                        utilities.Utils.Log.Info(string.Format("Event Count is 0"));
                        utilities.Utils.Log.Debug("no event running set to false ");

                        Running = false;
                    }
                        /// 2. if we reach the limit
                    else if (!(EventsentNumber < MaxEventPost))
                    {
                        utilities.Utils.Log.Info(string.Format("Event number sent: {0}  Max: {1}, stop ", EventsentNumber, MaxEventPost));

                        // Reaching the cap stops posting and calls the overflow hook. The timer
                        // stays stopped, because only the else branch restarts it.
                        Running = false;

                        SetOverFlowEvent();
                    }
                    else 
                    {
                        // This is the only restart. If Running was false on reaching this block,
                        // the timer stays stopped for good.
                        _post_timer.Start();
                    }
                }                
            }
            catch(Exception e)
            {
                // After an exception, the queue is dumped and the timer is left stopped.
                Dump(DumpTypeEnum.SendException);
                utilities.Utils.Log.Error(string.Format("EventManager.SendAll(): {0}", e));
            }                                                                                     
        }

        protected virtual void SetOverFlowEvent() {}

        protected virtual void RemoveEvent(LogEvent le) { }

        protected virtual void MergeFeedback() { }

        /// <summary>
        /// EventPath takes the new value before the copy, so if the copy or delete throws, the
        /// object keeps using the new path. File.Copy overwrites any file already at that path, and
        /// the whole move runs under _mutex.
        /// </summary>
        public void EventPathMove(string path) 
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            
            try
            {
                utilities.Utils.Log.Debug("EventPathChange to " + path);
                lock (_mutex)
                {
                    string oldFile = EventPath;
                    EventPath = path;
                    string dir = Path.GetDirectoryName(path);
                    if (!Directory.Exists(dir) )
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.Copy(oldFile, path, true);
                    File.Delete(oldFile);
                }
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error($"EventPathChange() error: {e}");
            }
        
        }
        

        /// <summary>
        /// Clears Running so SendAll's loop stops, saves the queue with the ShutDown reason, and
        /// unregisters itself so it runs only once.
        /// </summary>
        protected void OnSysChangedEvent(SystemChangedEventArgs e)
        {
            Running = false;
            Dump(DumpTypeEnum.ShutDown);
            OSUtilities.UnRegisterSystemChangedEvent(this.OnSysChangedEvent);
        }
    }
}
