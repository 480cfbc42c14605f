namespace Mailbox
{
    /// <summary>
    /// Outcome of a mailbox operation.
    /// </summary>
    public enum Results
    {
        Unknown,
        Success,
        Failure,
        BadParameter,
        Overflow,
        StringOverflow,
        Existed,
        AccessDenied,
    }

    /// <summary>
    /// Format of the stored mailbox, named in its header ("json" or "gpb").
    /// </summary>
    public enum MailboxType
    {
        Unknown,
        Json,
        ProtoBuffer,
    }

    /// <summary>
    /// Role of a user in the recovery OS. Valid roles lie between Invalid and MaxUserRole.
    /// </summary>
    public enum UserRole
    {
        Invalid = 0,
        Admin = 1,
        User = 2,
        Guest = 3,
        MaxUserRole = 4,
    }

    /// <summary>
    /// Kind of a Windows account. Valid kinds lie between Unkonwn and MaxAccountType.
    /// </summary>
    public enum AccountType
    {
        Unkonwn = 0,
        Local,
        MSA,
        MaxAccountType,
    }

    /// <summary>
    /// State of the last repair session in the recovery OS; a new session info holds Notstarted.
    /// </summary>
    public enum SosRepairStatus
    {
        Notstarted = 0,
        Passed,
        Failed,
        Inprogress,
        Canceled,
    }

    public enum WifiSecurity
    {
        None,
        WEP,
        WPAPSK,
        WPA2PSK,
    }
}
