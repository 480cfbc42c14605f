/*
 * Treats List<LogEvent> as a first-in, first-out queue; Head and RemoveHead are harmless on an
 * empty list.
 */
using System.Collections.Generic;

namespace Excal.Telemetry
{
    public class EventQueue : List<LogEvent>
    {
        public LogEvent Head() { if (0 < Count) return this[0]; else return null; }

        public void RemoveHead() { if (0 < Count) RemoveAt(0); }
    }
}
