/*
 * Stores the mailbox bytes in device flash, with every read, write, size query and reset going
 * through the DiagDriverBridge singleton. It overrides the Storage hooks. GetBytes hands back
 * whatever the bridge reads, SaveTo checks the capacity the bridge reports before dumping, and
 * Reset wipes the flash mailbox. The FlashStorageDestination passed to the constructor is stored
 * and logged but not consulted by any of these methods.
 */
using System;
using System.Linq;
using utilities;

namespace Mailbox
{
    /// <summary>
    /// Represents the way to fetch Mailbox from "Flash" and dump Mailbox back to "Flash".
    /// </summary>
    class FlashStorage : Storage
    {
        private FlashStorageDestination _dest;

        public FlashStorage(FlashStorageDestination dest)
        {
            Utils.Log.Info("FlashStorage. constructor(). dest:" + dest);
            _dest = dest;
        }

        /// <summary>
        /// Read the data-carrier bytes from Flash through DiagDriverBridge
        /// </summary>
        protected override byte[] GetBytes()
        {
            Utils.Log.Info($"{nameof(FlashStorage)}.{nameof(GetBytes)}().");
            // There is no null or length check here, so a null from the bridge goes straight to
            // the caller, and the log line uses ?. so it prints an empty count.
            var bytes = DiagDriverBridge.Instance.ReadMailboxFromFlash();
            Utils.Log.Info($"{nameof(FlashStorage)}.{nameof(GetBytes)}() returned. bytes.Count():{bytes?.Count()}");
            return bytes;
        }

        /// <summary>
        /// Save the mailbox data-carrier bytes to the Flash.
        /// </summary>
        protected override Results SaveTo(byte[] bytes)
        {
            Utils.Log.Info($" {nameof(FlashStorage)}.{nameof(SaveTo)}(). enter bytes len:"
                    + (bytes == null ? "null" : bytes.Length.ToString()));
            var retVal = Results.Failure;

            if (bytes == null)
            {
                Utils.Log.Error($" {nameof(FlashStorage)}.{nameof(SaveTo)}(). input bytes is null!");
                retVal = Results.BadParameter;
            }
            else
            {
                var driverBridge = DiagDriverBridge.Instance;

                // The limit is asked from the driver on every save rather than taken from a
                // constant; if that query itself fails, the save reports Failure without writing
                // anything.
                var returnBool = driverBridge.GetMailboxSize(out var maxSize);
                if (!returnBool)
                {
                    retVal = Results.Failure;
                }
                else if (bytes.Length > maxSize)
                {
                    // A length equal to the limit is still written: with a reported limit of 4096,
                    // 4096 bytes are dumped and 4097 bytes give Overflow.
                    Utils.Log.Warning($"{nameof(FlashStorage)}.{nameof(SaveTo)}() size overflowed! Data:" +
                        $"{bytes.Length}, Limit:{maxSize}");
                    retVal = Results.Overflow;
                }
                else  
                {
                    returnBool = driverBridge.DumpMailboxToFlash(bytes);
                    retVal = returnBool ? Results.Success : Results.Failure;
                    Utils.Log.Info($"{nameof(FlashStorage)}.{nameof(SaveTo)}() dump result " + returnBool);
                }
            }
            return retVal;
        }

        // Device-specific realization of resetting mailbox content. 
        public override Results Reset(bool forceReset = false)
        {
            Utils.Log.Info($"{nameof (FlashStorage)}.{nameof(Reset)}(): {nameof(forceReset)}={forceReset.ToString()}");
            Results retVal;
            // A forced reset skips the check entirely. Otherwise the current flash content is read
            // and passed to the base CanWrite. Only an InvalidSecureNoException blocks the reset;
            // any other exception is logged and the reset still goes ahead.
            var canReset = forceReset;
            if (!canReset)
            {
                canReset = true;
                var bytes = GetBytes();
                try
                {
                    CanWrite(bytes);
                }
                catch (InvalidSecureNoException e)
                {
                    Utils.Log.Error($"{nameof(FlashStorage)} SecureNo check failed. Exception:{e}");
                    canReset = false;
                }
                catch (Exception e)
                {
                    Utils.Log.Error($"Unknown. Exception:{e}");
                }
            }

            if (canReset)
            {
                var isSuccessful = DiagDriverBridge.Instance.ResetFlashMailbox();
                retVal = isSuccessful ? Results.Success : Results.Failure;
                Utils.Log.Info($"{nameof(FlashStorage)}.{nameof(Reset)}() {nameof(DiagDriverBridge.Instance.ResetFlashMailbox)}: {nameof(isSuccessful)}={isSuccessful}");
            }
            else
            {
                // A failed secure-number check maps to AccessDenied, which keeps it distinct from
                // Failure, the result used when the driver reset itself fails.
                retVal = Results.AccessDenied;
            }

            return retVal;
        }
    }
}
