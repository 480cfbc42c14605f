/*
 * Provides helpers for the removable boot disk. One finds the first USB or SD volume that holds a
 * UEFI boot loader. The other empties the osri\apps and osri\drivers folders on the NTFS volume of
 * the same stick. Both rely on Drive_Utilities or OSRIPartitionWrapper for disk discovery, and
 * they only log failures, never throw them.
 */
using System;
using System.IO;
using System.Management;
using utilities;

namespace OSRIUtils
{
    public class OSRIUtilities
    {
        /// <summary>
        /// Volumes are checked in the order findAllVolumes returns them, and the first USB or SD
        /// volume holding EFI\Boot\bootx64.efi wins. For a logicalDrive of "E:" the out value is
        /// "E:\". With no match the method returns false and the out value stays an empty string.
        /// </summary>
        public static bool GetBootableDriveName(out string argBootableDriveName)
        {
            bool returnRes = false;
            argBootableDriveName = String.Empty;    //init
            foreach (Volume volume in Drive_Utilities.findAllVolumes())
            {
                if (Drive_Utilities.IsUSBDriver(volume) || Drive_Utilities.IsSDDriver(volume))
                {
                    string driveLetter = volume.logicalDrive;
                    if (!String.IsNullOrEmpty(driveLetter) && File.Exists(driveLetter + @"\EFI\Boot\bootx64.efi"))
                    {
                        argBootableDriveName = driveLetter + @"\";
                        returnRes = true;
                        break;
                    }
                }
            }

            return returnRes;
        }       

        public static void CleanAppsAndDriversFromUSB()
        {
            string sourceDrive = DorviNorWinRE.PartitionInfoMng.GetSourceDrive();
            if (!string.IsNullOrEmpty(sourceDrive))
            {
                Utils.Log.Info(string.Format("Start looking for NTFS partition in USB by the bootable drive {0}.", sourceDrive));
                var partitionHelper = new OSRIPartitionWrapper();
                int diskNumber;
                // The source drive identifies the stick; the apps and drivers folders live on a
                // separate NTFS volume of that disk, whose root this call returns.
                var usbAppsVolume = partitionHelper.GetNTFSVolumeLetterInUSB(sourceDrive, out diskNumber);
                if (string.IsNullOrEmpty(usbAppsVolume))
                {
                    Utils.Log.Error(string.Format("System was unable to find bootable USB NTFS volume name when doing the clean-up of apps and drivers folder."));
                    return;
                }

                var appsFolder = Path.Combine(usbAppsVolume, "osri","apps");
                var driversFolder = Path.Combine(usbAppsVolume, "osri", "drivers");
                
                // A failed delete is only logged: the drivers folder is still attempted and the
                // completion message is still written.
                if (!FileUtils.DeleteDirQuietly(appsFolder))
                {
                    Utils.Log.Error(string.Format("System was unable to delete existing apps directory from bootable USB NTFS volume."));
                }

                if (!FileUtils.DeleteDirQuietly(driversFolder))
                {
                    Utils.Log.Error(string.Format("System was unable to delete existing driver directory from bootable USB NTFS volume."));
                }

                Utils.Log.Info(string.Format("System has finished the clean-up of apps and driver folder from bootable USB NTFS volume {0}.", usbAppsVolume));
            }
            else
            {
                Utils.Log.Error(string.Format("System was unable to find bootable USB volume name when doing the clean-up of apps and drivers folder."));
            }
        }
    }
}
