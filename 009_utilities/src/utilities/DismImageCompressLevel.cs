using System.Linq;

namespace utilities
{
    // decides compression level after the image has been captured
    // this is different from the Default Compression Level settings
    public enum DismImageCompressLevel
    {
        /// <summary>
        /// Order gives the numbers fast=0, max=1, none=2, recovery=3; adding in the middle shifts
        /// them.
        /// </summary>
        fast,       //the fast algorithm, 
        max,      //Maximum compression, 
        none,       //No compression, 
        recovery,//Recovery compression,
    }
}
