/*
 * Paths to Windows system DLLs under Windows\System32, with no drive letter or leading separator,
 * so Path.Combine with a volume root gives a full path; visible only inside this assembly.
 */
namespace utilities
{
    internal struct OSReiticalFilePaths
    {
        public const string KERNEL32 = @"Windows\System32\kernel32.dll";
        public const string ADVAPI32 = @"Windows\System32\advapi32.dll";
        public const string KERNEL_BASE = @"Windows\System32\KernelBase.dll";
        public const string NTDLL = @"Windows\System32\ntdll.dll";
        public const string API_SET_SCHEMA = @"Windows\System32\ApiSetSchema.dll";
        public const string APP_HELP = @"Windows\System32\apphelp.dll";
        
    }
}
