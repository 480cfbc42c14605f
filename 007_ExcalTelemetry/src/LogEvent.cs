/*
 * Base type for a loggable event, holding its name, category and key parameters, with virtual
 * BuildXmlFromEvent and Send hooks. Name and category default to Invalid until a subclass or
 * caller sets them, and the base Send does nothing but report RESPONSE_RECEIVED.
 */
using System.Collections.Generic;
using System.Xml;
using utilities;

namespace Excal.Telemetry
{
    public class LogEvent
    {
        /// <summary>
        /// Every member has an explicit value from 0 to 28, so reordering members does not change
        /// their numbers.
        /// </summary>
        public enum EventName
        {
            ActionCommonName = 0,
            AgentFunction = 1,
            SosStatus = 2,
            WindowsVs = 3,
            AgentVs = 4,
            DUVs = 5,
            BiosVs = 6,
            AccountInfo = 7,
            PartitionStatus = 8,
            Network = 9,
            Diagslog = 10,
            ePSA = 11,
            ManifestFailUpdate = 12,
            DDRE_RESTORE = 13,
            VOC_APP = 14,
            DIAG_APP = 15,
            OSREPAIR_APP = 16,
            SYS_INFO = 17,
            UPDATER_TOO_MANY_ATTEMPTS = 18,
            ADAccount = 19,
            SOSVs = 20,
            POSTOSRI_EXIT               = 21,
            POSTOSRI_CIRRUS             = 22,
            POSTOSRI_PRISARIX         = 23,
            POSTOSRI_RESTORE            = 24,
            POSTOSRI_WU                 = 25,
            OS_DOWN_LOAD_INFO           = 26,
            COSRI_APP_EXIT              = 27,
            Invalid = 28
        }
        public enum EventCategory
        {
            Action = 0,
            Status = 1,
            Invalid = 2
        }
        /// <summary>
        /// Outcome of a send, grouped by the HTTP response codes noted beside each member.
        /// </summary>
        public enum Result
        {
            RESPONSE_RECEIVED = 0,         /* response_code : 200 */
            RESPONSE_NOT_RECEIVED = 1,     /* response_code : 0 */
            REQ_OR_ENV_ISSUE = 2,          /* response_code : 400~499 */
            EXCEPTION_ON_BACKEND = 3       /* response_code : 500~599 */
        }

        public LogEvent.EventName Event_Name = LogEvent.EventName.Invalid;
        public LogEvent.EventCategory Event_Category = LogEvent.EventCategory.Invalid;
        public List<KeyPair> KeyParameters = new List<KeyPair>();
        /// <summary>
        /// Empty in the base class; the document passed by reference is left as it is unless a
        /// subclass adds to it.
        /// </summary>
        public virtual void BuildXmlFromEvent(ref XmlDocument doc)
        {
        }
        /// <summary>
        /// Base Send delivers nothing and reports success, so a subclass that really sends must
        /// override it.
        /// </summary>
        public virtual LogEvent.Result Send()
        {
            return Result.RESPONSE_RECEIVED;
        }
    }
}
