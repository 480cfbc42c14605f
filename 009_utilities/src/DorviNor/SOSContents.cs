namespace DorviNor
{
    /// <summary>
    /// Names and paths of the support OS.
    /// </summary>
    public static class SOSContents
    {
        /// <summary>Local account that the support OS creates and logs on with.</summary>
        public const string SOSLocalUserName = "SOSUser";

        /// <summary>Result of the last image restore, relative to the support partition root.</summary>
        public const string DDRERestoreFailedLog = @"Logs\DDRE_RESULT.INI";
    }
}
