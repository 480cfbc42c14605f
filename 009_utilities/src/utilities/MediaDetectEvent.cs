/*
 * Media kinds, USB or SD; MEDIAUSB is 0, the default value.
 */
namespace utilities
{
    public enum MediaDetectEvent
    {
        MEDIAUSB,
        MEDIASD
    }
}
