/*
 * Installs a customized recovery environment after an image restore. Build first copies winre.wim
 * from the restored OS partition and boot.sdi from the image source into the recovery partition.
 * It then mounts the copied image in a temporary folder on the OS partition, copies in the
 * contents of winre_util.zip, and unmounts. Next it reads the default OS identifier from the BCD
 * store on the ESP with bcdedit and registers the image with reagentc. Steps up to the unmount
 * stop on the first failure, returning false after unmounting and deleting the temporary folder.
 */
using DorviNor;
using Ionic.Zip;
using Microsoft.Dism;
using System;
using System.Diagnostics;
using System.IO;
using utilities;

namespace OSRIUtils
{
    class WinreBuilder
    {
        private CloudOSRIPar _partitions;
        private CloudOSRIType _type;

        public WinreBuilder(CloudOSRIPar par, CloudOSRIType type)
        {
            _partitions = par;
            _type = type;
        }

        public bool Build()
        {
            string imageDrive = string.Empty;
            // Which drive supplies boot.sdi depends on the type: csUSBDrive for USB_STICK and
            // csImageDrive for the two download types. Any other type, including LOCAL_LEGACY,
            // leaves it empty, and the check below then returns false.
            if (_type == CloudOSRIType.USB_STICK)
            {
                imageDrive = _partitions.csUSBDrive;
            }
            else if (_type == CloudOSRIType.LOCAL_DOWNLOADED || _type == CloudOSRIType.LOCAL_DOWNLOAD)
            {
                imageDrive = _partitions.csImageDrive;
            }
            
            if ((string.IsNullOrEmpty(_partitions.csOsPartition)) ||
                (string.IsNullOrEmpty(imageDrive)) ||
                (string.IsNullOrEmpty(_partitions.csEspPartition)) ||
                (string.IsNullOrEmpty(_partitions.csWinrePartition)))
            {
                return false;
            }
            
            string mountedPath = null;
            string tempAppsPath = null;
            try
            {
                // verify winre tools
                string winreZipFile = Path.Combine(Utils.GetSystemDrive(), @"apps\bin\osri\winre\winre_util.zip");
                if (!File.Exists(winreZipFile))
                {
                    Utils.Log.Error("Could not find winre_util.zip");
                    return false;
                }

                // copy winre image:
                string winreWimFileName = "winre.wim";
                string winreOrgWimPath = Path.Combine(_partitions.csOsPartition, @"Windows\System32\Recovery", winreWimFileName);
                string winreReImagePath = @"recovery\windowsre";
                // Points at recovery\windowsre on the recovery partition, the same folder that
                // reagentc /setreimage receives later.
                string winreNewWimPath = Path.Combine(_partitions.csWinrePartition, winreReImagePath, winreWimFileName);
                if (!FileUtils.CopyFileQuietly(winreOrgWimPath, winreNewWimPath))
                {
                    Utils.Log.Error("Copy winre.wim file failed.");
                    return false;
                }
                string sdiFileName = "boot.sdi";
                string boot_sdi = Path.Combine(imageDrive,  @"sources", sdiFileName);
                string dest_boot_sdi = Path.Combine(_partitions.csWinrePartition, winreReImagePath, sdiFileName);
                // The recovery image cannot boot without boot.sdi.
                if (!FileUtils.CopyFileQuietly(boot_sdi, dest_boot_sdi))
                {
                    Utils.Log.Error("Copy boot.sdi file failed.");
                    return false;
                }

                // Create mount folder 
                string winreAppsPath = Path.Combine(_partitions.csOsPartition, 
                    MainOSContents.ExcaliburDataFolder.Substring(3), 
                    "osri"+ DateTime.Now.ToString("yyyyMMddhhmmss"));
                // Substring(3) drops a drive root such as "C:\" from the data folder constant, so
                // "C:\Data" becomes "Data". The work folder therefore lands on the OS partition
                // under a name made of "osri" plus a timestamp.
                string winreMountPath = Path.Combine(winreAppsPath, "winre");
                if (!FileUtils.CreateDirQuietly(winreMountPath))
                {
                    Utils.Log.Error("Failed to create winre mount folder.");
                    return false;
                }

                // Mount Image
                if (!DismUtils.Instance.MountImage(winreNewWimPath, winreMountPath, false, 1, theProgressCallback: null))
                {
                    FileUtils.DeleteDirQuietly(winreAppsPath);
                    return false;
                }
                // Setting these two values right after the mount lets the catch block unmount
                // without saving and delete the work folder if a later step throws.
                mountedPath = winreMountPath;
                tempAppsPath = winreAppsPath;

                string winreZipExtractPath = Path.Combine(winreAppsPath, "winre_util");
                // The extract folder sits beside the mount folder inside the work folder, so a
                // single delete of winreAppsPath removes both.
                if (!FileUtils.CreateDirQuietly(winreZipExtractPath, false))
                {
                    Utils.Log.Error("Failed to create folder for winre util.");
                    DismUtils.Instance.UnmountImage(winreMountPath, false, theProgressCallback: null);
                    FileUtils.DeleteDirQuietly(winreAppsPath);
                    return false;
                }

                // extract winre util
                using (ZipFile zipFile = ZipFile.Read(winreZipFile))
                {
                    zipFile.ExtractAll(winreZipExtractPath, ExtractExistingFileAction.OverwriteSilently);
                }

                // copy winre stuffs
                if (!FileUtils.CopyDirectory(winreZipExtractPath, winreMountPath))
                {
                    Utils.Log.Error("Failed to copy winre stuffs.");
                    DismUtils.Instance.UnmountImage(winreMountPath, false, theProgressCallback: null);
                    FileUtils.DeleteDirQuietly(winreAppsPath);
                    return false;
                }

                // unmount
                if (!DismUtils.Instance.UnmountImage(winreMountPath, true, theProgressCallback: null))
                {
                    FileUtils.DeleteDirQuietly(winreAppsPath);
                    return false;
                }                
                // Cleared after a successful unmount so that an exception in the commands below
                // does not try to unmount again. tempAppsPath stays set so the catch still deletes
                // the work folder.
                mountedPath = null;

                // bcdedit stuffs
                string winreTool = Path.Combine(new string[]{_partitions.csOsPartition + @"Windows\System32\reagentc.exe"});
                // Lists the {default} entry of the BCD store on the ESP in verbose mode, which
                // prints its identifier as a full GUID instead of an alias.
                string argString = @"-store " + Path.Combine(_partitions.csEspPartition, @"EFI\Microsoft\Boot\BCD -enum {default} -v");
                string cmdOutput = string.Empty;
                ProcessHelper.ExecuteCMD(@"bcdedit.exe", argString, out cmdOutput);
                Utils.Log.Debug("Main os bcd enty: " + cmdOutput);
                // Takes the first '{' after the word "identifier" and the 38 characters starting
                // there: 36 for the GUID plus the two braces. If "identifier" is absent, IndexOf
                // receives -1 and throws, and the catch returns false.
                string mainOSGuid = cmdOutput.Substring(cmdOutput.IndexOf('{', cmdOutput.IndexOf("identifier")), 38);
                Utils.Log.Info("Main os guid: " + mainOSGuid);

                // setreimage
                argString = @"/setreimage /path " + Path.Combine(_partitions.csWinrePartition, @"recovery\WindowsRE") +
                    " /target " + Path.Combine(_partitions.csOsPartition, @"Windows");
                // reagentc /setreimage records the recovery folder for the Windows directory on
                // the OS partition. /setbootshelllink and /enable then use the same target and the
                // GUID found above.
                ProcessHelper.LaunchApp(winreTool, argString);

                // bootshelllink
                argString = @"/setbootshelllink /configfile " + Path.Combine(winreZipExtractPath, @"bootmenu\bootmenu.xml") +
                    " /target " + Path.Combine(_partitions.csOsPartition, @"Windows");
                // This call reads bootmenu.xml from the work folder, so the folder can only be
                // deleted after the reagentc calls have run.
                ProcessHelper.LaunchApp(winreTool, argString);

                // enable
                argString = @"/enable /osguid " + mainOSGuid;
                ProcessHelper.LaunchApp(winreTool, argString);

                // clear tempary files under main partition
                FileUtils.DeleteDirQuietly(winreAppsPath);
            }
            catch (Exception ex)
            {
                // The cleanup relies on the tracked paths, so only what was actually mounted or
                // created gets undone.
                Utils.Log.Info("Build winre exception: " + ex);
                if (mountedPath != null)
                {
                    DismUtils.Instance.UnmountImage(mountedPath, false, theProgressCallback: null);
                }
                if (tempAppsPath != null)
                {
                    FileUtils.DeleteDirQuietly(tempAppsPath);
                }
                return false;
            }
            return true;
        }
    }
}
