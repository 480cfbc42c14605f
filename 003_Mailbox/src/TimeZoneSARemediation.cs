using System;
using utilities;

namespace Mailbox
{
    /// <summary>
    /// The time zone as the mailbox stores it: the text of TimeZoneInfo.ToSerializedString.
    /// </summary>
    internal static class TimeZoneSARemediation
    {
        /// <summary>
        /// Empty for no time zone.
        /// </summary>
        public static string GenSerializedString(TimeZoneInfo timeZone)
        {
            return timeZone == null ? string.Empty : timeZone.ToSerializedString();
        }

        /// <summary>
        /// Null for empty text. A zone whose rules the runtime cannot rebuild from the text is looked up
        /// by its id, the text before the first ';'; null when that fails too.
        /// </summary>
        public static TimeZoneInfo FromSerializedString(string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
            {
                return null;
            }
            try
            {
                return TimeZoneInfo.FromSerializedString(serialized);
            }
            catch (Exception ex)
            {
                Utils.Log.Warning("TimeZoneInfo.FromSerializedString failed, looking the zone up by id: " + ex.Message);
            }
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(serialized.Split(';')[0]);
            }
            catch (Exception ex)
            {
                Utils.Log.Error("Time zone not found: " + ex.Message);
                return null;
            }
        }
    }
}
