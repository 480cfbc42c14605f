/*
 * OS short-name constants; only the Windows 10 name is defined.
 */
namespace utilities
{
    public struct OSUniqueNames
    {
        public const string WINDOWS_10 = "Win10";
    }
}
