/*
 * Factory that picks the concrete Storage from the runtime type of the destination, and the
 * IPersistableMailbox implementation from a MailboxType. Each method recognises two inputs.
 * Anything else is logged at fatal level and yields null, so callers must handle a null result.
 */
using utilities;

namespace Mailbox
{
    internal class MailboxProvider
    {
        public static Storage CreateMailboxStorage(IStorageDestination destination)
        {
            Storage ret;

            // A null destination fails both is checks and ends in the fallback branch.
            if (destination is FlashStorageDestination)
            {
                ret = new FlashStorage(destination as FlashStorageDestination);
            }
            else if (destination is LocalFileStorageDestination)
            {
                ret = new LocalFileStorage(destination as LocalFileStorageDestination);
            }
            else
            {
                Utils.Log.Fatal($"StorageDestination can only be {typeof(FlashStorageDestination).Name} or "
                        + $"{typeof(LocalFileStorageDestination).Name}! Instead of {destination}");
                ret = null;
            }

            return ret;
        }

        public static IPersistableMailbox CreatePersistableMailbox(MailboxType type)
        {
            IPersistableMailbox ret;
            // The header's json format maps to JsonPersistableMailbox and gpb to
            // GProtoBufferPersistableMailbox through MailboxType.
            if (type == MailboxType.Json)
            {
                ret = new JsonPersistableMailbox();
            }
            else if (type == MailboxType.ProtoBuffer)
            {
                ret = new GProtoBufferPersistableMailbox();
            }
            else
            {
                Utils.Log.Fatal($"MailboxType can only be {nameof(MailboxType.Json)}({MailboxType.Json} or "
                        + $"{nameof(MailboxType.ProtoBuffer)}({MailboxType.ProtoBuffer})! Instead of {type}");
                ret = null;
            }

            return ret;
        }
    }
}
