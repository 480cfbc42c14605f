/*
 * Stages installer files on the target OS partition and writes the answer-file entries that run
 * them during the auditUser pass. The constructor fixes the drive letter the main OS is expected
 * to get, based on the partitions on lower-numbered disks. PrepareAuditInstallation copies
 * installers into apps, DUP and SA folders. BuildAppInstallerList then turns those folders into
 * ordered RunSynchronous commands ending with sysprep rebooting to OOBE, and stores them at a
 * fixed XPath. Apart from the launcher, the patch and sysprep, each command runs
 * AuditInstaller.exe, with paths rewritten onto the main OS drive. PrepareLaguageOOBE separately
 * writes locale settings into the oobeSystem pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using utilities;
using Microsoft.WMI.Storage;

namespace OSRIUtils
{
    using UnattendUtils;
    using UnattendUtils.Components;

    public class OSRIAppInstallationWrapper
    {
        /// <summary>
        /// Drive root such as "D:\" that the main OS is expected to get. Every command path written
        /// to the answer file is rooted here, not at the drive the files are staged on.
        /// </summary>
        private string m_mainOSDriveName;

        /// <summary>
        /// Reads the static target disk number at construction, so it must be set beforehand. A
        /// failure to work out the letter throws, so every created instance has m_mainOSDriveName
        /// filled.
        /// </summary>
        public OSRIAppInstallationWrapper()
        {
            string strError = string.Empty;

            // get os main drive path
            if (!DetermineMainOSDriveName(OSRIPartitionWrapper.s_targetDiskNumber, out m_mainOSDriveName, out strError))
            {
                throw new Exception(strError);
            }
        }

        /// <summary>
        /// Stages installers into three folders on argOSDriveName, then writes the command list
        /// into the answer file at argUnattendXMLSource. Copy failures are only logged. The return
        /// value and argErrorMessage come from BuildAppInstallerList, which overwrites any message
        /// the copy steps left.
        /// </summary>
        public bool PrepareAuditInstallation(string argInstallerSourceDir, string argOSDriveName, string argUnattendXMLSource, out string argErrorMessage)
        {
            argErrorMessage = string.Empty;
            // Receives HelperTool.msi and the main-OS exe/msi installers. BuildAppInstallerList
            // later turns each top-level file here into a command.
            string strApplicationTargetDir = Path.Combine(argOSDriveName, OSRIUtils.AuditInstallerConsts.INSTALLER_DIR);
            int intExploreredInstaller;

            // Copy app installer - HelperTool
            var helperToolMsiPath = Path.Combine(Utils.GetSystemDrive(),
                                        OSRIUtils.AuditInstallerConsts.AUDIT_INSTALLER_PATH.Replace("AuditInstaller.zip", @"HelperTool.msi"));
            var helperToMsiName = Path.GetFileName(helperToolMsiPath);
            var msiTargetPath = Path.Combine(strApplicationTargetDir,  helperToMsiName);
            if (!FileUtils.CopyFileQuietly(helperToolMsiPath, msiTargetPath))
            {
                Utils.Log.Warning(string.Format("Failed to copy installer app {0} to folder {1}.", helperToMsiName, strApplicationTargetDir));
            }

            //copy zip files in mainOs dir
            string mainOSInstallerDir = Path.Combine(Utils.GetSystemDrive(),
                AuditInstallerConsts.MAINOS_APPS_INSTALLER_DIR);

            // Copies exe and msi files found at any depth under the main-OS folder flat into the
            // apps folder. A missing source folder is not a failure; it just yields zero
            // installers.
            if (!CopyInstallerApps(mainOSInstallerDir, strApplicationTargetDir, new string[] { AuditInstallerConsts.EXE_SUFFIX, AuditInstallerConsts.MSI_SUFFIX }, out argErrorMessage, out intExploreredInstaller))
            {
                Utils.Log.Warning("Copy main os app installers failed.");
            }
            else if (intExploreredInstaller == 0)
            {
                Utils.Log.Warning("There was no any main os app installers found in folder " + mainOSInstallerDir);
            }

            // copy dup installer
            string strDupInstallationTargetDir = Path.Combine(argOSDriveName, AuditInstallerConsts.DUP_INSTALLER_DIR);
            // The same source folder feeds both the DUP and SA folders, split by extension:
            // exe/msi files go to DUP here and zip files go to SA below.
            if (!CopyInstallerApps(argInstallerSourceDir, strDupInstallationTargetDir, new string[] { AuditInstallerConsts.EXE_SUFFIX, AuditInstallerConsts.MSI_SUFFIX }, out argErrorMessage, out intExploreredInstaller))
            {
                Utils.Log.Warning("Copy exe/msi app installers failed.");
            }
            else if (intExploreredInstaller == 0)
            {
                Utils.Log.Warning("No exe/msi app installers found in folder : " + argInstallerSourceDir);
            }

            // copy sa zip installer
            string strSAInstallationTargetDir = Path.Combine(argOSDriveName, AuditInstallerConsts.SA_INSTALLER_DIR);
            if (!CopyInstallerApps(argInstallerSourceDir, strSAInstallationTargetDir, new string[] { AuditInstallerConsts.ZIP_SUFFIX }, out argErrorMessage, out intExploreredInstaller))
            {
                Utils.Log.Warning("Copy zip app installers failed.");
            }
            else if (intExploreredInstaller != 0)
            {
                // Extraction runs only when at least one zip was copied.
                // getSARunSynchronousCommand and BuildSAPatchInstallerPath later search this
                // folder recursively for msi and msp files.
                AuditUtils.ExtractMSIZipFile(strSAInstallationTargetDir);
            }
            else
            {
                Utils.Log.Warning("No SA zip installers found in folder : " + argInstallerSourceDir);
            }


            return BuildAppInstallerList(argOSDriveName, strApplicationTargetDir, strDupInstallationTargetDir, strSAInstallationTargetDir, argUnattendXMLSource, out argErrorMessage);
        }

        /// <summary>
        /// Turns the staged folders into one ordered list of RunSynchronous commands and writes it
        /// at the auditUser XPath. installerIndex gives each command's Order and advances even when
        /// an optional command is skipped, so Order can have gaps. internalIndex is the separate
        /// app number passed to AuditInstaller.exe. Example with no AfterImage.exe, two apps files,
        /// one DUP file, and an SA msi and msp: Order 1 launcher, 3–4 apps, 5 DUP, 6 SA, 7 patch, 8
        /// clean-up, 9 time log, 10 sysprep, with Order 2 unused. The internal numbers are 1, 2, 3,
        /// then 4 for SA. Any exception gives false with its message.
        /// </summary>
        private bool BuildAppInstallerList(string argOSPartitionDriveName, string argIntallerDir, string argDUPIntallertDir, string argSAIntallertDir, string argUnattendXmlTargetPath, out string argErrorMessage)
        {
            bool bResult = false;
            argErrorMessage = string.Empty;

            try
            {
                var di = new DirectoryInfo(argIntallerDir);

                // add auditor installer
                string strFirstInstallerPath = Path.Combine(m_mainOSDriveName, OSRIUtils.AuditInstallerConsts.FIRST_APP_DIR);
                strFirstInstallerPath = Path.Combine(strFirstInstallerPath, OSRIUtils.AuditInstallerConsts.FIRST_APP_NAME);
                FileInfo fileAuditor = new FileInfo(strFirstInstallerPath);

                uint installerIndex = 1;
                string xPathRunSynchronous = OSRIUtils.AuditInstallerConsts.RUN_SYNCHRONOUS_XPATH;
                List<RunSynchronousCommand> runsynccmds = new List<RunSynchronousCommand>();

                string[] files = Directory.GetFiles(argIntallerDir);

                RunSynchronousCommand fisrtAppInstaller = new RunSynchronousCommand()
                {
                    Action = "add",
                    Description = GetInstallerDescription(fileAuditor),
                    Order = installerIndex++,
                    Path = strFirstInstallerPath,
                    WillReboot = WillReboot.Never
                };
                runsynccmds.Add(fisrtAppInstaller);

                // add afterimage install
                RunSynchronousCommand afterImageAppInstaller = this.getRunSynchronousCommand(argIntallerDir, AuditInstallerConsts.AFTERIMAGE_APP_NAME, installerIndex++);
                if (afterImageAppInstaller != null)
                    runsynccmds.Add(afterImageAppInstaller);

                // add other installers
                uint internalIndex = 1;
                // Both calls share internalIndex and installerIndex by reference, so DUP numbering
                // continues where the apps folder ended. The true flag gives DUP exe files the
                // factory-install switches.
                BuildOtherAppInstallerList(argIntallerDir, ref internalIndex, ref installerIndex, ref runsynccmds, false);

                // add dup installer
                BuildOtherAppInstallerList(argDUPIntallertDir, ref internalIndex, ref installerIndex, ref runsynccmds, true);

                //add sa installer
                RunSynchronousCommand saInstaller = this.getSARunSynchronousCommand(argSAIntallertDir, installerIndex++, internalIndex++);
                if (saInstaller != null)
                   runsynccmds.Add(saInstaller);

                // add sa patch installer
                string strSAPatchInstallerPath = BuildSAPatchInstallerPath(argSAIntallertDir);
                RunSynchronousCommand patchInstaller = new RunSynchronousCommand()
                {
                    Action = "add",
                    Description = "Support Assist Patch",
                    Order = installerIndex++,
                    Path = strSAPatchInstallerPath,
                    WillReboot = WillReboot.Never
                };
                if (!string.IsNullOrEmpty(strSAPatchInstallerPath))
                    runsynccmds.Add(patchInstaller);

                // clear installation directory
                string strClearUpPath = BuildInstallerDirClearnUpPath();
                RunSynchronousCommand cleanUp = new RunSynchronousCommand()
                {
                    Action = "add",
                    Description = "Clear Installation Folder",
                    Order = installerIndex++,
                    Path = strClearUpPath,
                    WillReboot = WillReboot.Never
                };
                runsynccmds.Add(cleanUp);

                //log system time
                string strSystemTime = BuildInstallerLogSysTimePath();
                RunSynchronousCommand sysTime = new RunSynchronousCommand()
                {
                    Action = "add",
                    Description = "Log System Time",
                    Order = installerIndex++,
                    Path = strSystemTime,
                    WillReboot = WillReboot.Never
                };
                runsynccmds.Add(sysTime);

                // reboot system to go to oobe
                RunSynchronousCommand reboot = new RunSynchronousCommand()
                {
                    Action = "add",
                    Description = "OOBE",
                    Order = installerIndex++,
                };
                string strSysPreparePath = Path.Combine(m_mainOSDriveName, @"windows\system32\sysprep\sysprep.exe");
                strSysPreparePath = strSysPreparePath + @" /reboot /oobe";
                reboot.Path = strSysPreparePath;
                reboot.WillReboot = WillReboot.Now;
                runsynccmds.Add(reboot);

                var runSync = new RunSynchronous()
                {
                    RunSynchronousCommands = runsynccmds
                };

                // When the answer file exists it is initialised and the node at the XPath updated;
                // otherwise Create is called with that node. bResult comes from whichever call
                // ran.
                using (var xDoc = new XDocOperation<RunSynchronous>(argUnattendXmlTargetPath))
                {
                    if (xDoc.IsExist())
                    {
                        xDoc.Init();
                        bResult = xDoc.Update(xPathRunSynchronous, true, runSync);
                    }
                    else
                    {
                        bResult = xDoc.Create(xPathRunSynchronous, runSync);
                    }
                }
            }
            catch (Exception ex)
            {
                argErrorMessage = ex.Message;
            }
            return bResult;
        }

        /// <summary>
        /// Writes one language string as system locale, UI language and user locale into the
        /// oobeSystem International-Core component. A null or empty language leaves the file
        /// untouched and counts as success. Exceptions are logged and give false.
        /// </summary>
        public bool PrepareLaguageOOBE(string language, string argUnattendXMLSource)
        {
            if (string.IsNullOrEmpty(language))
                return true;
            Utils.Log.Info("PrepareLaguageOOBE: " + language);
            bool result = false;
            string xPathLocaleSettings = OSRIUtils.AuditInstallerConsts.RUN_OOBE_SETTING_INTERNATIONAL_CORE_XPATH;
            try
            {

                var localeSet = new UnattendUtils.Components.InternationalCoreComponent();
                localeSet.SystemLocale = language;
                localeSet.UILanguage = language;
                localeSet.UserLocale = language;
                using (var xDoc = new XDocOperation<UnattendUtils.Components.InternationalCoreComponent>(argUnattendXMLSource))
                {
                    if (xDoc.IsExist())
                    {
                        xDoc.Init();
                        result = xDoc.Update(xPathLocaleSettings, true, localeSet);
                    }
                    else
                    {
                        result = xDoc.Create(xPathLocaleSettings, localeSet);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("PrepareLaguageOOBE error" + ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Builds a command line that runs AuditInstaller.exe with 0, the app number, and then the
        /// real install command on the main OS drive. Example with main drive C:\ and index 3:
        /// E:\x\Foo.msi gives "C:\…\AuditInstaller.exe 0 3 msiexec.exe /i C:\x\Foo.msi /QN /Le
        /// C:\…\logs\Foo.msi.log". E:\x\Bar.exe gives "… 0 3 C:\x\Bar.exe /quiet /s /norestart
        /// /install", or ends in "/factoryinstall /s" when isDup is set.
        /// </summary>
        private string BuildInstallerPathInUnattendXml(FileInfo argInstallerFile, uint argInstallerIndex, bool isDup = false)
        {
            string strMainOSDrive = m_mainOSDriveName;
            string strAuditInstallerPath = Path.Combine(strMainOSDrive, AuditInstallerConsts.AUDIT_INSTALLER_SUB_FOLDER);
            strAuditInstallerPath = Path.Combine(strAuditInstallerPath, AuditInstallerConsts.AUDIT_INSTALLER_PROCESS_NAME);

            StringBuilder strbParam = new StringBuilder();

            strbParam.Append(strAuditInstallerPath);
            strbParam.Append(" ");
            strbParam.Append("0");
            strbParam.Append(" ");

            strbParam.Append(argInstallerIndex);
            // Root.Name of a full path is its drive root, such as "E:\". Replace swaps every
            // occurrence of it in the path for the main OS root.
            string strInstallerPath = argInstallerFile.FullName.Replace(argInstallerFile.Directory.Root.Name, strMainOSDrive);
            // The extension is lowercased, so .MSI also goes through msiexec. Every other
            // extension is run directly as an executable.
            if (argInstallerFile.Extension.ToLower() == AuditInstallerConsts.MSI_SUFFIX)
            {
                string strInstallerLogPath = BuildInstallerLogPath(strMainOSDrive, argInstallerFile.Name);
                strbParam.Append(" ");
                strbParam.Append(AuditInstallerConsts.MSIEXEC_NAME);
                strbParam.Append(" ");
                strbParam.Append(string.Format(AuditInstallerConsts.MSIEXEC_PARAMETERS, strInstallerPath, strInstallerLogPath));
            }
            else
            {
                strbParam.Append(" ");
                strbParam.Append(strInstallerPath);

                if (isDup)
                {
                    strbParam.Append(AuditInstallerConsts.DUP_EXE_INSTALLER_PARAM);
                }
                else
                {
                    strbParam.Append(AuditInstallerConsts.EXE_INSTALLER_PARAM);
                }
            }

            return strbParam.ToString();
        }

        /// <summary>
        /// Returns the AuditInstaller.exe path on the main OS drive followed by the single argument
        /// 1, used for the command described as clearing the installation folder.
        /// </summary>
        private string BuildInstallerDirClearnUpPath()
        {
 
            StringBuilder strbParam = new StringBuilder();
            string strMainOSDrive = m_mainOSDriveName;
            string strAuditInstallerPath = Path.Combine(strMainOSDrive, AuditInstallerConsts.AUDIT_INSTALLER_SUB_FOLDER);
            strAuditInstallerPath = Path.Combine(strAuditInstallerPath, AuditInstallerConsts.AUDIT_INSTALLER_PROCESS_NAME);

            strbParam.Append(strAuditInstallerPath);
            strbParam.Append(" ");
            strbParam.Append("1");

            return strbParam.ToString();
        }

        /// <summary>
        /// Same launcher path with the argument 2, used for the command described as logging system
        /// time.
        /// </summary>
        private string BuildInstallerLogSysTimePath()
        {

            StringBuilder strbParam = new StringBuilder();
            string strMainOSDrive = m_mainOSDriveName;
            string strAuditInstallerPath = Path.Combine(strMainOSDrive, AuditInstallerConsts.AUDIT_INSTALLER_SUB_FOLDER);
            strAuditInstallerPath = Path.Combine(strAuditInstallerPath, AuditInstallerConsts.AUDIT_INSTALLER_PROCESS_NAME);

            strbParam.Append(strAuditInstallerPath);
            strbParam.Append(" ");
            strbParam.Append("2");

            return strbParam.ToString();
        }

        /// <summary>
        /// Appends .log to the whole file name, so Foo.msi logs to Foo.msi.log inside the logs
        /// folder on the given drive.
        /// </summary>
        private string BuildInstallerLogPath(string argMainOSDriveName, string argInstallerName)
        {
            string strInstallationLogDir = Path.Combine(argMainOSDriveName, AuditInstallerConsts.INSTALLATION_LOG_PATH);

            return Path.Combine(strInstallationLogDir, argInstallerName) + ".log";

        }

        /// <summary>
        /// Derives a display title from the file name in three steps. First it takes the text
        /// before the last dot, keeping the name whole when there is no dot or the dot is first, as
        /// in ".cfg". Then it substitutes the mapped title if that text is a key of
        /// APPS_INSTALLER_Description_Dicts; Keys.Contains goes through the dictionary's
        /// case-insensitive comparer. Finally it cuts the result to 75 characters plus "..." when
        /// longer. Example: "a.b.msi" gives "a.b".
        /// </summary>
        private string GetInstallerDescription(FileInfo argInstallerFile)
        {
            string appFileName = string.Empty;
            int index = argInstallerFile.Name.LastIndexOf('.');
            if (index > 0)
            {
                appFileName = argInstallerFile.Name.Substring(0, index);
            }
            else
            {
                appFileName = argInstallerFile.Name;
            }

            string strAppTitle = appFileName;
            if (AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Keys.Contains(appFileName))
            {
                strAppTitle = AuditInstallerConsts.APPS_INSTALLER_Description_Dicts[appFileName];
            }

            if (strAppTitle.Length > AuditInstallerConsts.MAX_APP_TITLE_LENGTH)
            {
                return strAppTitle.Substring(0, AuditInstallerConsts.MAX_APP_TITLE_LENGTH) + AuditInstallerConsts.ELLIPSIS;
            }
            else
            {
                return strAppTitle;
            }

        }

        /// <summary>
        /// Copies each file at any depth under sourcePath whose lowercased extension is in
        /// extensions into destinatePath, without keeping subfolders, and counts the copies. A
        /// missing source folder or an empty extension list returns true with zero. The first
        /// failed copy, here or in a subfolder, stops the walk and returns false with errorMessage
        /// set. installers then holds only what this level had counted.
        /// </summary>
        private bool CopyInstallerApps(string sourcePath, string destinatePath, string[] extensions, out string errorMessage, out int installers)
        {
            errorMessage = string.Empty;
            installers = 0;
            if (!Directory.Exists(sourcePath) || extensions.Length == 0)
            {
                return true;
            }

            string[] files = Directory.GetFiles(sourcePath);

            if (files != null)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo fi = new FileInfo(files[i]);
                    foreach (string ext in extensions)
                    {
                        // Extensions must be passed in lowercase, since only the file side is
                        // lowercased.
                        if (ext == fi.Extension.ToLower())
                        {
                            string targetFullFileName = Path.Combine(destinatePath, fi.Name);
                            if (FileUtils.CopyFileQuietly(fi.FullName, targetFullFileName))
                            {
                                Utils.Log.Info(string.Format("Installer {0} was copied to {1}.", fi.Name, destinatePath));
                                installers++;
                                continue;
                            }
                            else
                            {
                                errorMessage = string.Format("Failed to copy installer app {0} to folder {1}.", fi.Name, destinatePath);
                                return false;
                            }
                        }
                    }
                }
            }

            string[] dirs = Directory.GetDirectories(sourcePath);
            for (int i = 0; i < dirs.Length; i++)
            {
                int exploreredInstaller = 0;
                // Counts from a subfolder are added only when that subfolder's whole copy
                // succeeded.
                bool bResult = CopyInstallerApps(dirs[i], destinatePath, extensions, out errorMessage, out exploreredInstaller);

                if (bResult)
                {
                    installers += exploreredInstaller;
                    continue;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Predicts the main OS drive letter by counting partitions on disks numbered below the
        /// target. It starts at 67, which the cast below turns into 'C'. Each active partition with
        /// no GPT type, and each partition of the chosen GPT type, moves the letter on by one.
        /// Partitions on the target disk and higher disks do not count. Example: target disk 1 with
        /// one chosen-type partition on disk 0 gives "D:\". Any exception returns false with its
        /// message, which the constructor then throws.
        /// </summary>
        private bool DetermineMainOSDriveName(int intTargetDiskNumber, out string argMainOSDriveName, out string argErrorMessage)
        {
            bool bResult = false;
            argErrorMessage = string.Empty;
            argMainOSDriveName = string.Empty;

            int intNextDriveLetterPosition = 67;
            // Wrapped in braces and uppercased to match the uppercased GptType strings compared
            // below.
            string strChosenDiskGptType = '{' + "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7".ToUpper() + '}';

            try
            {
                MSFT_PARTITION[] aryPartitions = MSFT_PARTITION.GetInstances();
                foreach (MSFT_PARTITION partition in aryPartitions)
                {
                    if (string.IsNullOrEmpty(partition.GptType))
                    {
                        if (partition.IsActive && partition.DiskNumber < intTargetDiskNumber)
                        {
                            intNextDriveLetterPosition++;
                        }
                    }
                    else if (partition.DiskNumber < intTargetDiskNumber && partition.GptType.ToUpper() == strChosenDiskGptType)
                    {
                        intNextDriveLetterPosition++;
                    }
                }

                argMainOSDriveName = new string((char)intNextDriveLetterPosition, 1) + ":\\";
                Utils.Log.Info(string.Format("The drive name of main OS volume was determined as {0}.", argMainOSDriveName));

                bResult = true;
            }
            catch (Exception ex)
            {
                argErrorMessage = ex.Message;
            }

            return bResult;
        }

        /// <summary>
        /// Adds one command per top-level file of argIntallerDir, whatever its extension, unless an
        /// existing command's Path contains that file's description. Each added file takes intIndex
        /// as its AuditInstaller.exe number and intAppIndex as its Order. Both counters advance
        /// only for added files and are passed by reference, so the caller's counters move with
        /// them. A missing folder adds nothing.
        /// </summary>
        private void BuildOtherAppInstallerList(string argIntallerDir, ref uint intIndex, ref uint intAppIndex, ref List<RunSynchronousCommand> runsynccmds, bool isDup = false)
        {
            if (Directory.Exists(argIntallerDir))
            {
                string[] files = Directory.GetFiles(argIntallerDir);
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo objFile = new FileInfo(files[i]);
                    if (!runsynccmds.Exists(p => p.Path.Contains(this.GetInstallerDescription(objFile))))
                    {
                        string strInstallerPath = BuildInstallerPathInUnattendXml(objFile, intIndex, isDup);
                        intIndex++;

                        RunSynchronousCommand install = new RunSynchronousCommand()
                        {
                            Action = "add",
                            Description = this.GetInstallerDescription(objFile),
                            Order = intAppIndex,
                            Path = strInstallerPath,
                            WillReboot = WillReboot.Never
                        };
                        runsynccmds.Add(install);

                        intAppIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an msiexec /p command for the first .msp found at any depth under
        /// argIntallerDir, with its path moved onto the main OS drive and its log placed in the
        /// logs folder. Returns an empty string when the folder is missing or holds no .msp.
        /// </summary>
        private string BuildSAPatchInstallerPath(string argIntallerDir)
        {
            string strMainOSDrive = m_mainOSDriveName;
            if (!Directory.Exists(argIntallerDir))
                return string.Empty;
            string[] files = Directory.GetFiles(argIntallerDir, "*", SearchOption.AllDirectories);
            foreach (string fileItem in files)
            {
                FileInfo file = new FileInfo(fileItem);
                if (AuditInstallerConsts.MSP_SUFFIX == file.Extension.ToLower())
                {
                    StringBuilder strbParam = new StringBuilder();
                    string strInstallerLogPath = BuildInstallerLogPath(strMainOSDrive, file.Name);
                    string strInstallerPath = file.FullName.Replace(file.Directory.Root.Name, strMainOSDrive);
                    strbParam.Append(AuditInstallerConsts.MSIEXEC_NAME);
                    strbParam.Append(" ");
                    strbParam.Append(string.Format(AuditInstallerConsts.MSPEXEC_PARAMETERS, strInstallerPath, strInstallerLogPath));
                    return strbParam.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Finds appName at any depth under installDir and builds a command for the first match,
        /// with the given Order and AuditInstaller.exe number 0. Returns null after logging when
        /// nothing matches or the search throws, as it does for a missing folder.
        /// </summary>
        private RunSynchronousCommand getRunSynchronousCommand(string installDir, string appName, uint index)
        {
            try
            {
                string[] files = Directory.GetFiles(installDir, appName, System.IO.SearchOption.AllDirectories);
                if (files == null || files.Length == 0)
                {
                    Utils.Log.Warning(string.Format("OSRIAppInstallationWrapper getRunSynchronousCommand, [{0}] file doesn't exist in folder of [{1}]!", appName, installDir));
                    return null;
                }
                FileInfo fileInfo = new FileInfo(files[0]);

                RunSynchronousCommand app = new RunSynchronousCommand()
                {
                    Action = "add",
                    Description = this.GetInstallerDescription(fileInfo),
                    Order = index,
                    Path = BuildInstallerPathInUnattendXml(fileInfo, 0, false),
                    WillReboot = WillReboot.Never
                };

                return app;
            }
            catch (Exception ex)
            {
                Utils.Log.Error("OSRIAppInstallationWrapper getRunSynchronousCommand error, message is " + ex.Message);
            } 

            return null;
        }

        /// <summary>
        /// Builds a command for the first .msi found at any depth under installDir, taking appIndex
        /// as its Order and internalIndex as its AuditInstaller.exe number. Returns null when the
        /// folder is missing or empty, holds no .msi, or the search throws.
        /// </summary>
        private RunSynchronousCommand getSARunSynchronousCommand(string installDir, uint appIndex, uint internalIndex)
        {
            try
            {
                string[] files = Directory.GetFiles(installDir, "*", SearchOption.AllDirectories);
                if (files == null || files.Length == 0)
                {
                    Utils.Log.Warning(string.Format("OSRIAppInstallationWrapper getRunSynchronousCommand, [{0}] file doesn't exist in folder of [{1}]!", "SupportAssist.msi", installDir));
                    return null;
                }

                foreach (string fileItem in files)
                {
                    FileInfo file = new FileInfo(fileItem);
                    if (AuditInstallerConsts.MSI_SUFFIX == file.Extension.ToLower())
                    {
                        RunSynchronousCommand app = new RunSynchronousCommand()
                        {
                            Action = "add",
                            Description = this.GetInstallerDescription(file),
                            Order = appIndex,
                            Path = BuildInstallerPathInUnattendXml(file, internalIndex, false),
                            WillReboot = WillReboot.Never
                        };

                        return app;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("OSRIAppInstallationWrapper getRunSynchronousCommand error, message is " + ex.Message);
            }

            return null;
        }
    }
}
