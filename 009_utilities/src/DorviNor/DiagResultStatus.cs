/*
 * Pass or fail outcome; Pass is value 0 and so the default.
 */
namespace DorviNor
{
    public enum DiagResultStatus
    {
        Pass,
        Fail
    }
}
