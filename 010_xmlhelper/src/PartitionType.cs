namespace xmlhelper
{
    // IMPORTANT: ScriptFormatter need enumeration "PartitionType", NOT extendable by 20160406
    public enum PartitionType
    {
        TorritixSupport = 1,
        ESP = 2,
        Windows = 3,
        SOSWIM = 4,
        WINREWIM = 5,
        Unknown = 6,
        MainOS = 7,
    }
}
