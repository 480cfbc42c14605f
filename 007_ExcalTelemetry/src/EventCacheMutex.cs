/*
 * Declares EventCacheMutex with no members of its own; everything it has comes from the Singleton
 * base.
 */
namespace Excal.Telemetry
{
    public class EventCacheMutex : utilities.Singleton<EventCacheMutex>
    {
    }
}
