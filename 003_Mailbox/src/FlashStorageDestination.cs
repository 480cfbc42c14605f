namespace Mailbox
{
    /// <summary>
    /// Use the Flash as Mailbox storage
    /// </summary>
    class FlashStorageDestination : IStorageDestination
    {
    }
}
