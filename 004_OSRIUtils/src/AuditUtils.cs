/*
 * Prepares an OS partition for an audit-mode first boot. It copies an unattend file from the USB
 * disk into Windows\panther, unpacks the audit control app, the afterimage archive and the audit
 * installer from zips, and hands the app installers to OSRIAppInstallationWrapper. The zips come
 * from the system drive for USB-stick setups, or from the drive found by volume label for
 * local-download setups. SetupAuditMode runs the whole sequence and logs any failure once.
 * ExtractMSIZipFile separately unpacks app zips and re-keys entries in a shared description
 * dictionary.
 */
using Ionic.Zip;
using System;
using System.IO;
using utilities;
using System.Linq;

namespace OSRIUtils
{
    public class AuditUtils
    {
        private const string UNATTEND_FILE_NAME = @"unattend.xml";
        private const string UNATTEND_SRC_PATH = @"osri\config";
        /// <summary>
        /// Destination folder on the OS partition for the unattend file; the kiosk app folder is
        /// also placed under it.
        /// </summary>
        private const string UNATTEND_DST_PATH = @"Windows\panther";
        private const string APPS_PATH = @"torritix\apps";

        /// <summary>
        /// Zip paths are relative to the source drive chosen from the CloudOSRIType.
        /// </summary>
        private const string KIOSK_APP_SRC_PATH = @"apps\bin\osri\audit_control.zip";
        private const string KIOSK_APP_DST_PATH = @"Windows\panther\audit_control";

        private const string AFTERIMAGE_SRC_PATH = @"apps\bin\osri\afterimage.zip";
        private const string AFTERIMAGE_FOLDER = "afterimage";

        /// <summary>
        /// Prepare bkm audit environment for target OS
        /// </summary>
        /// <param name="osPar">OS partition</param>
        /// <param name="uDiskPar">usb disk partition</param>
        public static bool SetupAuditMode(string osPar, string uDiskPar, CloudOSRIType type, string lang = null)
        {
            string errorMessage = string.Empty;
            bool ret = false;
            try
            {
                // Both letters are required; a missing one only sets the message, which is logged
                // at the end because ret stays false.
                if (string.IsNullOrWhiteSpace(osPar) || string.IsNullOrWhiteSpace(uDiskPar))
                {
                    errorMessage = "SetupAuditMode error: OS partition letter or USB disk letter can not null.";
                }
                else
                {
                    string unattendFile = Path.Combine(uDiskPar, UNATTEND_SRC_PATH, UNATTEND_FILE_NAME);
                    if (!File.Exists(unattendFile))
                    {
                        errorMessage = string.Format("Can not find unattend file in USB:{0}", unattendFile);
                    }
                    else
                    {
                        // The kiosk app and afterimage steps run before the installer step, and
                        // their results are not checked, so a missing zip there only adds a log
                        // line and setup continues.
                        SetupAuditCtrlKioskApp(osPar, unattendFile, type);
                        ExtractAfterImage(osPar, type);
                        string unattendFolder = Path.Combine(osPar, UNATTEND_DST_PATH);
                        if (!Directory.Exists(unattendFolder))
                        {
                            Directory.CreateDirectory(unattendFolder);
                        }
                        string dstUnattendFile = Path.Combine(unattendFolder, UNATTEND_FILE_NAME);

                        // extract audit installer
                        if (ExtractAuditInstaller(osPar, out errorMessage, type))
                        {
                            // prepare audit installation
                            File.Copy(unattendFile, dstUnattendFile, true);
                            // Reached only after the installer zip was unpacked and the unattend
                            // file was copied over any existing one; the wrapper then prepares the
                            // app installers from the USB disk's osri\apps folder against the
                            // copied file.
                            OSRIAppInstallationWrapper appInstallerWrapper = new OSRIAppInstallationWrapper();
                            string appsInstallerPath = Path.Combine(uDiskPar, @"osri\apps");
                            // Only this step sets ret to true; its errorMessage replaces any
                            // earlier one and is the message logged when it fails.
                            if (appInstallerWrapper.PrepareAuditInstallation(appsInstallerPath, osPar, dstUnattendFile, out errorMessage))
                            {
                                Utils.Log.Info(String.Format("CloudOSRIWrapper.SetupAuditMode success: {0}", dstUnattendFile));
                                ret = true;
                            }
                            // Language settings are applied to the copied unattend file whenever a
                            // language is given, even when PrepareAuditInstallation returned
                            // false.
                            if (!string.IsNullOrEmpty(lang))
                                appInstallerWrapper.PrepareLaguageOOBE(lang, dstUnattendFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from these steps, including the file copy or the folder creation,
                // becomes the single logged message, with its stack trace.
                errorMessage = String.Format("CloudOSRIWrapper.SetupAuditMode ocurr exception: \r\n{0}\r\n{1}", ex.Message, ex.StackTrace);
            }
            // Each failure path is logged once, here; success is logged where ret is set.
            if (!ret)
            {
                Utils.Log.Error(errorMessage);
            }
            return ret;
        }

        /// <summary>
        /// Unpacks the kiosk app zip into Windows\panther\audit_control on the OS partition,
        /// returning false with a log line when an input is empty, the zip is missing or extraction
        /// throws; unattendFile is only checked for being empty.
        /// </summary>
        private static bool SetupAuditCtrlKioskApp(string osPar, string unattendFile, CloudOSRIType type)
        {
            if (string.IsNullOrWhiteSpace(osPar) || string.IsNullOrWhiteSpace(unattendFile))
            {
                Utils.Log.Error("SetupKiosApp error: OS partition letter or unattend xml file path can not null.");
                return false;
            }

            // extract kiosk app to partition

            string kioskAppZip = string.Empty;
            // USB_STICK takes zips from the system drive, and both local-download types take them
            // from the drive found by volume label; any other type leaves the prefix empty, so the
            // zip path stays relative and is resolved against the current directory.
            if (type == CloudOSRIType.USB_STICK)
            {
                kioskAppZip = Utils.GetSystemDrive();
            }
            else if (type == CloudOSRIType.LOCAL_DOWNLOAD ||
                     type == CloudOSRIType.LOCAL_DOWNLOADED)
            {
                kioskAppZip = SymlnkBroker.GetDriveCaptionByLabel("DELLSUPPORT");
            }
            kioskAppZip = Path.Combine(kioskAppZip, KIOSK_APP_SRC_PATH);
            if (!File.Exists(kioskAppZip))
            {
                Utils.Log.Error(string.Format("SetupKiosApp error: Kiosk app({0}) not exist.", kioskAppZip));
                return false;
            }
            try
            {
                string dstKioskAppZipPath = Path.Combine(osPar, KIOSK_APP_DST_PATH);
                if (!Directory.Exists(dstKioskAppZipPath))
                {
                    Directory.CreateDirectory(dstKioskAppZipPath);
                }
                using (ZipFile zip = Ionic.Zip.ZipFile.Read(kioskAppZip))
                {
                    // OverwriteSilently replaces files left by an earlier run instead of failing
                    // on them.
                    zip.ExtractAll(dstKioskAppZipPath, ExtractExistingFileAction.OverwriteSilently);
                }

                UpdateUnattendWithKioskAppPath(dstKioskAppZipPath);
            }
            catch (Exception ex)
            {
                Utils.Log.Error(String.Format("AuditUtils.SetupKiosApp occur exception: \r\n{0}\r\n{1}", ex.Message, ex.StackTrace));
                return false;
            }

            return true;
        }

        private static void UpdateUnattendWithKioskAppPath(string kioskAppPath)
        {
        }

        /// <summary>
        /// Extract audit installer to OS partition.
        /// </summary>
        /// <param name="osPar"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private static bool ExtractAuditInstaller(string osPar, out string errorMessage, CloudOSRIType type)
        {
            errorMessage = string.Empty;


            if (string.IsNullOrWhiteSpace(osPar))
            {
                errorMessage = "System was unable to extract audit installer: OS partition letter or unattend xml file path can not null.";
                return false;
            }

            // extract audit installer to partition

            string auditInstallerZip = string.Empty;
            // The source drive is chosen by the same rule as for the kiosk app.
            if (type == CloudOSRIType.USB_STICK)
            {
                auditInstallerZip = Utils.GetSystemDrive();
            }
            else if (type == CloudOSRIType.LOCAL_DOWNLOAD ||
                     type == CloudOSRIType.LOCAL_DOWNLOADED)
            {
                auditInstallerZip = SymlnkBroker.GetDriveCaptionByLabel("DELLSUPPORT");
            }
            auditInstallerZip = Path.Combine(auditInstallerZip, @"apps\bin\osri\AuditInstaller.zip");
            // When the zip is not on the chosen source drive, the same relative path on the OS
            // partition is tried before giving up.
            if (!File.Exists(auditInstallerZip))
            {
                auditInstallerZip = Path.Combine(osPar, @"apps\bin\osri\AuditInstaller.zip");
                if (!File.Exists(auditInstallerZip))
                {
                    errorMessage = "System was unable to extract audit installer: zip doesn't exist.";
                    return false;
                }
            }

            try
            {
                // The installer goes under torritix\audit on the OS partition, the same relative
                // folder that AuditInstallerAdadpter uses for its status file on the system drive.
                string dstAuditInstallerPath = Path.Combine(osPar, @"torritix\audit\AuditInstaller");
                // An existing folder is reused; otherwise CreateDirQuietly must succeed, and a
                // false result from it ends the extraction with a message.
                if (!Directory.Exists(dstAuditInstallerPath) &&
                    !FileUtils.CreateDirQuietly(dstAuditInstallerPath, false))
                {
                    errorMessage = "System was unable to create audit installer directory.";
                    return false;
                }

                using (ZipFile zip = Ionic.Zip.ZipFile.Read(auditInstallerZip))
                {
                    zip.ExtractAll(dstAuditInstallerPath, ExtractExistingFileAction.OverwriteSilently);
                }
            }
            catch(Exception ex)
            {
                errorMessage = string.Format("Error occurs while extracting audit installer. Exception: \r\n{0}\r\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the installer step, this one has no fallback to the OS partition; an empty osPar
        /// or a missing zip only logs a warning and returns false.
        /// </summary>
        private static bool ExtractAfterImage(string osPar, CloudOSRIType type)
        {
            if (string.IsNullOrWhiteSpace(osPar))
            {
                Utils.Log.Warning("AuditUtils ExtractAfterImage, osPar is empty!");
                return false;
            }

            string afterImageZip = string.Empty;
            if (type == CloudOSRIType.USB_STICK)
            {
                afterImageZip = Utils.GetSystemDrive();
            }
            else if (type == CloudOSRIType.LOCAL_DOWNLOAD ||
                     type == CloudOSRIType.LOCAL_DOWNLOADED)
            {
                afterImageZip = SymlnkBroker.GetDriveCaptionByLabel("DELLSUPPORT");
            }

            afterImageZip = Path.Combine(afterImageZip, AFTERIMAGE_SRC_PATH);
            if (!File.Exists(afterImageZip))
            {
                Utils.Log.Warning(String.Format("AuditUtils ExtractAfterImage, [{0}] zip file doesn't exist!", afterImageZip));
                return false;
            }

            try
            {
                // For example, osPar C:\ gives C:\torritix\apps\afterimage.
                string afterImagePath = Path.Combine(osPar, APPS_PATH, AFTERIMAGE_FOLDER);
                if (!Directory.Exists(afterImagePath))
                {
                    Directory.CreateDirectory(afterImagePath);
                }

                using (ZipFile zip = Ionic.Zip.ZipFile.Read(afterImageZip))
                {
                    zip.ExtractAll(afterImagePath, ExtractExistingFileAction.OverwriteSilently);
                }

                Utils.Log.Info("AuditUtils ExtractAfterImage, extract zip file success!");
                return true;
            }
            catch (Exception ex)
            {
                Utils.Log.Error("AuditUtils ExtractAfterImage, exception is " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Unpacks every .zip directly in sourcePath into that same folder. The first .msi found
        /// in that zip then takes over the description entry keyed by the zip's name. Example:
        /// A.zip holding B.msi moves the entry for "A" to the key "B".
        /// </summary>
        public static bool ExtractMSIZipFile(string sourcePath)
        {
            try
            {
                if (!Directory.Exists(sourcePath))
                {
                    Utils.Log.Warning("AuditUtils Extract SupportAssist, directory is not exist!");
                    return false;
                }
                // GetFiles lists only the top level and runs before any extraction, so zips
                // unpacked out of another zip are not unpacked in this call.
                string[] files = Directory.GetFiles(sourcePath);
                if (files != null)
                {
                    foreach (string file in files)
                    {
                        // The extension test is case-insensitive through ToLower, so A.ZIP also
                        // counts.
                        if (Path.GetExtension(file).ToLower() == ".zip")
                        {
                            using (ZipFile zip = Ionic.Zip.ZipFile.Read(file))
                            {
                                string zipFileName = Path.GetFileNameWithoutExtension(file);
                                // Contents go beside the zip and overwrite existing files, so when
                                // two zips hold a file of the same name, the copy from the zip
                                // processed last remains.
                                zip.ExtractAll(sourcePath, ExtractExistingFileAction.OverwriteSilently);
                                // This scans only the entries of the current zip, so the .msi
                                // found belongs to this zip.
                                var portalArray = zip.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName).ToArray();
                                foreach (var item in portalArray)
                                {
                                    if (Path.GetExtension(item).ToLower() == ".msi")
                                    {
                                        // Only the first .msi of each zip is considered; if the
                                        // zip's name has no description entry, the scan stops
                                        // there and changes nothing.
                                        if (!AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Keys.Contains(zipFileName))
                                            break;
                                        // GetFileNameWithoutExtension drops any folder part of the
                                        // entry name, so sub/B.msi gives the key B. The dictionary
                                        // is a shared static, so a later call finds no "A" key and
                                        // leaves the moved entry alone.
                                        var desc = AuditInstallerConsts.APPS_INSTALLER_Description_Dicts[zipFileName];
                                        AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Remove(zipFileName);
                                        // If the new key already exists, its entry is replaced.
                                        AuditInstallerConsts.APPS_INSTALLER_Description_Dicts[Path.GetFileNameWithoutExtension(item)] = desc;
                                        break;
                                    }
                                }
                            }
                            // Logged once for each zip, after its entries have been handled.
                            Utils.Log.Info("AuditUtils Extract SupportAssist, extract zip file success!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the loop and returns false; zips already unpacked and keys
                // already moved stay as they are.
                Utils.Log.Error("AuditUtils Extract SupportAssist, exception is " + ex.ToString());
                return false;
            }
            return true;
        }
    }
}
