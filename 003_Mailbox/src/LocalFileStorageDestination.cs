namespace Mailbox
{
    /// <summary>
    /// MailboxProvider maps this type to LocalFileStorage. FullFilePath is used for every read,
    /// write and delete.
    /// </summary>
    class LocalFileStorageDestination : IStorageDestination
    {
        /// <summary>
        /// Full file path name for mailbox in local file 
        /// </summary>
        public string FullFilePath { get; set; }
    }
}
