/*
 * Holds the telemetry settings in two name/value collections, one for regular events and one for
 * feedback, which the constructor fills once through Init. Numeric settings are stored as strings
 * and parsed on every property read. The key, the secret and the application name are stored
 * Base64-encoded and decoded on every read. The properties read through Instance, the shared
 * object of the Singleton base, rather than through this object's own fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using utilities;

namespace Excal.Telemetry
{
    public class ConfigManager : utilities.Singleton<ConfigManager>
    {
        #region Parameters
        private object _mutex = new Object();
        /// <summary>
        /// This flag is static, so once any instance finishes Init, later Init calls on every
        /// instance return early.
        /// </summary>
        private static bool _initialized=false;
        private const char kvDelim = ':';
        protected const string API_KEY = "api.key";
        protected const string SEC_KEY = "sec.key";
        protected const string APP_NAME = "app.name";
        protected const string MAX_EVENT_NR = "max.event.nr";
        protected const string POST_INTERVAL = "post.interval";
        protected const string MAX_EVENT_POST = "max.event.post";

        protected NameValueCollection _configs = null;
        public NameValueCollection _feedbackconfigs = null;

        #endregion

        #region Public

        public NameValueCollection Config { get { return _configs; } }

        public NameValueCollection FeedbackConfig { get { return _feedbackconfigs; } }

        /// <summary>
        /// Convert.ToInt32 turns a missing key (null) into 0 and throws FormatException on text
        /// that is not a number. The stored "5000" reads as 5000.
        /// </summary>
        public int  MaxEventNr  { get { return Convert.ToInt32(Instance.Config[MAX_EVENT_NR]); }}

        /// <summary>
        /// Reads the feedback collection, so it returns 15 rather than the 5000 that MaxEventNr
        /// returns.
        /// </summary>
        public int FDMaxEventNr { get { return Convert.ToInt32(Instance.FeedbackConfig[MAX_EVENT_NR]); } }

        public int PostInterval { get { return Convert.ToInt32(Instance.Config[POST_INTERVAL]); } }

        public int MaxEventPost { get { return Convert.ToInt32(Instance.Config[MAX_EVENT_POST]); }}


        /// <summary>
        /// Decoding happens on each access. A missing key passes null to Convert.FromBase64String,
        /// which throws.
        /// </summary>
        public string ApiKey     { get { return Decode(Instance.Config[API_KEY]); } }

        public string SecKey     { get { return Decode(Instance.Config[SEC_KEY]); } }

        public string AppName    { get { return Decode(Instance.Config[APP_NAME]); } }
 
        #endregion

        #region Private
        protected bool Initialized { get { return _initialized; } set { lock (_mutex) { _initialized = value; } } }
  

        /// <summary>
        /// Converts Base64 to bytes and then reads them as UTF-8. Encode does the reverse, so
        /// Decode(Encode(s)) gives back s.
        /// </summary>
        protected string Decode(string text) { return Encoding.UTF8.GetString(Convert.FromBase64String(text)); }

        protected string Encode(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        #endregion

        #region Constructor
        /// <summary>
        /// Calling Init here means the collections are filled before the Singleton base hands the
        /// object out.
        /// </summary>
        public ConfigManager()
        {
            Init();
        }
        #endregion

        protected List<string> _allowed_item = new List<string> { API_KEY, SEC_KEY, MAX_EVENT_NR, POST_INTERVAL, MAX_EVENT_POST,APP_NAME};

        public void Init(string pathBase = null)
        {
            utilities.Utils.Log.Debug(string.Format("ConfigManager.Init(): Initialized={0}",Initialized));

            if (Initialized) return;

            // The collection below is chosen by two inputs together: the build flavour and this
            // backend switch.
            bool is_debug_backend = ExcalDebugSwitcher.GetDawsBackendType();

            if (Utils.IsReleaseBuild() && ! is_debug_backend)
            {
                _configs = new NameValueCollection {{API_KEY,"UEhCG6WWC3jSGGO="},
                                                   {SEC_KEY,"UEhCG6WWC3jSGGO="},
                                                   {APP_NAME,"RXhjYWxpYnVy"},
                                                   {POST_INTERVAL,"5"},
                                                   {MAX_EVENT_NR,"5000"},
                                                   {MAX_EVENT_POST,"50"}};
            }
            else
            {
                _configs = new NameValueCollection {{API_KEY,"UEhCG6WWC3jSGGO="},
                                                    {SEC_KEY,"UEhCG6WWC3jSGGO="},
                                                    {APP_NAME,"RXhjYWxpYnVy"},
                                                    {POST_INTERVAL,"5"},
                                                    {MAX_EVENT_NR,"5000"},
                                                    {MAX_EVENT_POST,"50"}};
            }

            //Init the feedback configuration

            _feedbackconfigs = new NameValueCollection { { APP_NAME, "" }, { POST_INTERVAL, "5" }, { MAX_EVENT_NR, "15" }, { MAX_EVENT_POST, "15" } };

            // The flag is set only after both collections are built, so an exception while
            // building them leaves it false and the next Init tries again.
            Initialized = true;

        }
    }
}
