/*
 * Integer drive-kind codes 0 to 6 as constants in a struct, so they compare directly with plain
 * int results without a cast.
 */
namespace utilities
{
    public struct DriveTypeValues
    {
        public const int DRIVE_UNKNOWN          = 0;
        public const int DRIVE_NO_ROOT_DIR      = 1;
        public const int DRIVE_REMOVABLE        = 2;
        public const int DRIVE_FIXED            = 3;
        public const int DRIVE_REMOTE           = 4;
        public const int DRIVE_CDROM            = 5;
        public const int DRIVE_RAMDISK          = 6;
    }
}
