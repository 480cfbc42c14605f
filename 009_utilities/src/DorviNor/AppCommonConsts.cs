/*
 * File extensions with their leading dot, all lowercase, kept as constants in a struct.
 */
namespace DorviNor
{
    public struct AppCommonConsts
    {
        public const string EXTENSION_EXE = ".exe";
        public const string EXTENSION_MSI = ".msi";
        public const string EXTENSION_ZIP = ".zip";
        public const string EXTENSION_MSP = ".msp";
    }
}
