/*
 * Keeps the mailbox in a plain file on disk, at the path held by the LocalFileStorageDestination,
 * so it can be read and written without the device. GetBytes reads the whole file and SaveTo
 * overwrites it, and both measure data against the same 12 KB cap. Reset deletes the file.
 * CanWrite is overridden to allow every write, so no secure-number check applies to this storage.
 */
using System;
using System.IO;
using System.Linq;
using utilities;

namespace Mailbox
{
    /// <summary>
    /// To fetch and dump Mailbox of target device from local file, helps always debuging convenient.
    /// </summary>
    class LocalFileStorage : Storage
    {
        /// <summary>
        /// 0b0011_0000_0000_0000 is 3 × 4096 = 12288 bytes.
        /// </summary>
        const int MaxLocalFileLength = 0b0011_0000_0000_0000; // 12 KB

        private LocalFileStorageDestination _dest;
        /// <summary>
        /// Only Reset takes this lock; GetBytes and SaveTo touch the file without it.
        /// </summary>
        private object _fileLock = new object();

        public LocalFileStorage(LocalFileStorageDestination dest)
        {
            Utils.Log.Info($"{nameof(LocalFileStorage)} constructor {nameof(dest)}:{dest}, FullFilePath:{dest.FullFilePath}");
            _dest = dest;
        }

        protected override byte[] GetBytes()
        {
            byte[] retVal;
            Utils.Log.Info($"{nameof(LocalFileStorage)}.{nameof(GetBytes)}() {nameof(_dest.FullFilePath)}:"
                    + $"{_dest.FullFilePath}, existed:{File.Exists(_dest.FullFilePath)}");
            // A missing file yields null rather than an empty array, the same result as a failed
            // read.
            if (!File.Exists(_dest.FullFilePath))
            {
                Utils.Log.Warning($"{nameof(LocalFileStorage)}.{nameof(GetBytes)}() File doesn't existed!");
                retVal = null;
            }
            else
            {
                try
                {
                    retVal = File.ReadAllBytes(_dest.FullFilePath);
                    // Oversized content is only logged, and the array read from the file is still
                    // returned.
                    if (retVal.Length > MaxLocalFileLength)
                    {
                        Utils.Log.Error($"{nameof(LocalFileStorage)}.{nameof(GetBytes)}() bytes.Length({retVal.Length}), "
                              + $"exceeds maximum({MaxLocalFileLength}) !");
                    }
                }
                catch (Exception e)
                {
                    Utils.Log.Error($"{nameof(LocalFileStorage)}.{nameof(GetBytes)}() File.ReadAllBytes unknown "
                                  + $"exception! File:{_dest.FullFilePath}, exception:{e}");
                    retVal = null;
                }
            }

            Utils.Log.Info($"{nameof (LocalFileStorage)}.{nameof(GetBytes)}() returned. bytes.Count():{retVal?.Count()}");
            return retVal;
        }

        protected override Results SaveTo(byte[] bytes)
        {
            // Unlike GetBytes and Reset, SaveTo checks for a null destination before dereferencing
            // it.
            if (_dest == null)
            {
                Utils.Log.Error($"{nameof(LocalFileStorage)}.{nameof (SaveTo)} failed since _dest is null.(null == _dest)={null == _dest}");
                return Results.Failure;
            }

            Results ret;
            if (bytes == null)
            {
                Utils.Log.Error($"{nameof(LocalFileStorage)}.{nameof(SaveTo)}(). input bytes is null!");
                ret = Results.BadParameter;
            }
            else if (bytes.Length > MaxLocalFileLength)
            {
                // Lengths up to and including 12288 are written; 12289 gives Overflow.
                Utils.Log.Warning($"{nameof(LocalFileStorage)}.{nameof(SaveTo)}() size overflowed! Data:"
                    + $"{bytes.Length}, Limit:{MaxLocalFileLength}");
                ret = Results.Overflow;
            }
            else
            {
                ret = Results.Failure;
                Utils.Log.Info($"{nameof(LocalFileStorage)}.{nameof(SaveTo)}(). {nameof(BinaryWriter)}. bytes len:" + (bytes == null ? "null" : bytes.Length.ToString()));
                // FileMode.Create truncates any existing file, so shorter content leaves no old
                // tail behind. Exceptions from opening or writing are not caught here and reach
                // the caller.
                using (var bw = new BinaryWriter(new FileStream(_dest.FullFilePath, FileMode.Create)))
                {
                    bw.Write(bytes);
                    Utils.Log.Info($"{nameof(LocalFileStorage)}.{nameof(SaveTo)}(). bw.Write succeeded.");
                    ret = Results.Success;
                }
            }
            return ret;
        }

        protected override bool CanWrite(byte[] bytes)
        {
            return true;  // Always it can.
        }

        public override Results Reset(bool forceReset = false)
        {
            Utils.Log.Info($"{nameof(LocalFileStorage)}.{nameof(Reset)}(): {nameof(forceReset)}={forceReset.ToString()}");
            // The result starts as Success, so a file that does not exist counts as already reset.
            // forceReset is only logged and does not change what happens.
            var retVal = Results.Success;
            lock (_fileLock)
            {
                if (File.Exists(_dest.FullFilePath))
                {
                    try
                    {
                        File.Delete(_dest.FullFilePath);
                    }
                    catch (Exception e)
                    {
                        retVal = Results.Failure;
                        Utils.Log.Error($"Failed when try to Reset mailbox data in local file:{_dest.FullFilePath}, "
                                      + $"{nameof(Exception)}:{e}");
                    }
                }
            }
            return retVal;
        }
    }
}
