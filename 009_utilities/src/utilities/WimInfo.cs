/*
 * Holds two settable strings, Signature and Url, with no checks.
 */
namespace utilities
{
    public class WimInfo
    {
        public string Signature { get; set; }
        public string Url { get; set; }
    }
}
