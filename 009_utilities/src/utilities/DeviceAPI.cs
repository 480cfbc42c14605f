/*
 * Declares kernel32's GetDriveType so callers can query drive types.
 */
using System.Management;
using System.Runtime.InteropServices;

namespace utilities
{
    public class DeviceAPI
    {
        [DllImport("kernel32")]
        public static extern int GetDriveType(string nDrive); 
    }
}
