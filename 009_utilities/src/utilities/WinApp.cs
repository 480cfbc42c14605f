/*
 * Pairs an application's display name with its install location, as GetWinAppsPaths returns them.
 */
using Microsoft.Win32;

namespace utilities
{
    public class WinApp
    {
        public string Name { get; set; }
        public string Location { get; set; }
    }
}
