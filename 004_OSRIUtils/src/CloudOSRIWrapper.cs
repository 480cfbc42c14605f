/*
 * Drives an offline restore of Windows onto a local disk, taking its files from a USB stick or
 * from a local image partition, and reports progress through one callback supplied by the caller.
 * A caller runs PreCloudOSRI first, which picks the source type and resets state. The caller may
 * then set the image path and the product key, and finally calls one of two restore methods.
 * CloudOSRI resolves partitions through the partition wrapper and takes its files from the USB
 * stick. LocalCloudOSRI finds existing partitions by label and reformats them. Both apply the WIM,
 * add zipped drivers, apply a product key, build boot configuration, set up audit mode, build
 * WinRE and copy a status image, and they share m_par, m_type and m_callback, so each step reads
 * fields that earlier steps filled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DorviNor;
using Ionic.Zip;
using Microsoft.Dism;
using Microsoft.WMI.Storage;
using Microsoft.Wim;
using utilities;
using DorviNorWinRE;


namespace OSRIUtils
{
    public class CloudOSRIWrapper
    {
        #region 变量
        // 准备完成标识
        bool m_isReady = false;
        /// <summary>
        /// Shared parameter object. SetOSImagePath and the restore methods fill it, and GetOSImage,
        /// ApplyOSImage and the copy helpers read it. WinreBuilder receives this same object.
        /// </summary>
        CloudOSRIPar m_par = new CloudOSRIPar();
        /// <summary>
        /// Base64 text of the product key. ExtractProductKeyFromBase64 decodes it only when the key
        /// is applied, and PreCloudOSRI clears it.
        /// </summary>
        string m_productKeyBase64 = string.Empty;
        /// <summary>
        /// Progress sink that each public entry point replaces. Every helper checks it for null
        /// before reporting, so passing null only turns progress off.
        /// </summary>
        ProgressWithDescriptionCallback m_callback = null;
        /// <summary>
        /// Source kind chosen in PreCloudOSRI. It decides whether the USB drive fields or
        /// csImageDrive feed GetOSImage, the status image copy and the support content copy. It is
        /// UNKNOWN until then, which makes those lookups return empty or null.
        /// </summary>
        CloudOSRIType m_type = CloudOSRIType.UNKNOWN;
        /// <summary>
        /// Culture name. When it is not empty, ApplyOSImage passes it to SetSetupUI, and CloudOSRI
        /// also passes it to audit mode setup.
        /// </summary>
        string m_sysCultureName = string.Empty;

        public CloudOSRIType Type
        {
            get { return m_type; }
        }
        /// <summary>
        /// Name of the file that CopyFileFromUSBToLocal copies from the OSRI folder on the source
        /// into the OSRI folder under ProgramData on the OS partition.
        /// </summary>
        const string SYSTEM_IMAGE_FILE_NAME = "system_image.png";
        const string OSRI_PATH = "OSRI\\";
        /// <summary>
        /// Volume labels that LocalCloudOSRI looks up and that FormatVolume matches, ignoring case.
        /// </summary>
        const string LABEL_OS = "OS";
        const string LABEL_WRE = "WINRETOOLS";
        const string FS_NTFS = "NTFS";
        #endregion

        #region Public 方法
        /// <summary>
        /// Only a non-null tuple changes the path and the index. Call this after PreCloudOSRI,
        /// which resets the index to 1. If the path does not exist when the restore runs, the
        /// result of GetOSImage's search replaces it.
        /// </summary>
        public void SetOSImagePath(Tuple<string, int> imageInfo)
        {
            if (imageInfo != null)
            {
                m_par.csImageFile = imageInfo.Item1;
                m_par.csImageIndex = imageInfo.Item2;
            }
        }

        /// <summary>
        /// Read by ApplyOSImage and by audit setup in CloudOSRI; LocalCloudOSRI does not pass it to
        /// audit setup.
        /// </summary>
        public void SetSystemCultureName(string name)
        {
            Utils.Log.Debug("SetSystemCultureName: " + name);
            this.m_sysCultureName = name;
        }

        /// <summary>
        /// Set this after PreCloudOSRI, which clears it. An empty or undecodable value means no key
        /// is applied.
        /// </summary>
        public string ProductKeyBase64
        {
            get { return m_productKeyBase64; }
            set { m_productKeyBase64 = value; }
        }
        /// <summary>
        /// 错误捕获
        /// </summary>
        /// <returns></returns>
        public bool PreCloudOSRI(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            // Resets per-run state. The source type is detected again, any product key is dropped
            // and the WIM index goes back to 1, so a key or index set before this call is lost,
            // while the image path is kept. It returns true and leaves errMsgTag untouched. Both
            // restore methods refuse to run until m_isReady is set here.
            m_isReady = false;
            m_callback = callback;
            m_type = OSRITypeChecker.GetCloudOSRIType();
            m_productKeyBase64 = string.Empty;
            m_par.csImageIndex = 1;

            m_isReady = true;

            return true;
        }

        //get product key
        private string ExtractProductKeyFromBase64()
        {
            // Decodes the Base64 text as UTF-8; for example, QUJD gives ABC. Empty input, or input
            // that is not valid Base64 (the catch below takes any exception), yields an empty
            // string, which callers treat as no key.
            string productKeyPlane = string.Empty;
            if (!string.IsNullOrEmpty(m_productKeyBase64))
            {
                try
                {
                    // The byte array representation of the encoded string.
                    byte[] inputAsByteArray = Convert.FromBase64String(m_productKeyBase64);

                    // The plain text version of the string encoded in a byte array.
                    productKeyPlane = Encoding.UTF8.GetString(inputAsByteArray);
                }
                catch (Exception)
                {
                    Utils.Log.Error("Fail to Extract Product Key from Base64 Encode");
                }
            }
            return productKeyPlane;
        }

        public bool CheckUSBStick(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            m_callback = callback;
            try
            {
                // Makes sure the source USB disk has an NTFS data volume. GetNTFSVolumeLetterInUSB
                // writes the disk number to usbStickNumber; if it stays at -1, the disk was not
                // identified.
                int usbStickNumber = -1;
                OSRIPartitionWrapper objOSRIPartition = new OSRIPartitionWrapper();
                string strUsbDriveLetter = DorviNorWinRE.PartitionInfoMng.GetSourceDrive();
                Utils.Log.Info("strUsbDriveLetter:" + strUsbDriveLetter);

                m_par.csUSBDrive = objOSRIPartition.GetNTFSVolumeLetterInUSB(strUsbDriveLetter, out usbStickNumber);
                if (m_callback != null)
                    m_callback(CloudOSRIMsgTag.CheckUSBStick, 20);
                // Partitioning runs only when no NTFS volume was found and the disk is known. If
                // either condition fails, the method still returns true, with csUSBDrive left
                // empty.
                if (string.IsNullOrEmpty(m_par.csUSBDrive) && usbStickNumber >= 0)
                {
                    Utils.Log.Info("No NTFS partition, try to create a NTFS partition");
                    ulong ullUnallocatedSize = 0;
                    var objUsbStick = objOSRIPartition.getUnallocatedSize(usbStickNumber, out ullUnallocatedSize);
                    // Free space on the disk becomes a new NTFS partition directly. With no free
                    // space, the partition behind the boot drive letter is shrunk to make room.
                    // Any code other than No_Error returns false; progress goes 20, then 50, then
                    // 100.
                    if (ullUnallocatedSize > 0)
                    {
                        if (m_callback != null)
                            m_callback(CloudOSRIMsgTag.CheckUSBStick, 50);
                        var err = objOSRIPartition.CreateNTFSPartiton(objUsbStick);
                        if (USB_FAIL_NTFS.No_Error != err)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (m_callback != null)
                            m_callback(CloudOSRIMsgTag.CheckUSBStick, 50);
                        var err = objOSRIPartition.ShrinkAndCreatePartition(strUsbDriveLetter, objUsbStick);
                        if (USB_FAIL_NTFS.No_Error != err)
                        {
                            return false;
                        }
                    }
                }
                if (m_callback != null)
                    m_callback(CloudOSRIMsgTag.CheckUSBStick, 100);
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from the partition helpers, is logged with its
                // stack and turned into false.
                Utils.Log.Error($"CheckUSBStick error: {e.Message}\r\n{e.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// OS Cloud OSRI    
        /// </summary>
        public bool CloudOSRI(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            m_callback = callback;
            // The USB restore. Before PreCloudOSRI has run, it stops here and reports
            // ImageRestoreFailed.
            if (!m_isReady)
            {
                Utils.Log.Error("Cloud OSRI RestoreImage: preparation check is not done by PreCheck.");
                errMsgTag = CloudOSRIMsgTag.ImageRestoreFailed;
                return false;
            }
            string MainOSPartition = string.Empty;
            string EspPartition = string.Empty;
            string WinrePartition = string.Empty;
            string DSPartition = string.Empty;

            try
            {
                OSRIPartitionWrapper objOSRIPartition = new OSRIPartitionWrapper();
                // Subscribed before any indexer read, so OnRecreating events raised during the
                // reads below reach the callback as FormatDisk progress.
                objOSRIPartition.OnRecreating += new OSRIPartitioningEventHandler(this.ObjOSRIPartitionWrapper_OnRecreating);

                // Each indexer read returns the drive path for one partition role. An exception
                // stops at the first read that fails, so the roles after it stay empty.
                MainOSPartition = objOSRIPartition[PartitionType.MainOS];
                EspPartition = objOSRIPartition[PartitionType.ESP];
                WinrePartition = objOSRIPartition[PartitionType.WRE];
                DSPartition = objOSRIPartition[PartitionType.SUPPORT];
            }
            catch (OSRIApplySchemaException e)
            {
                // Each exception type maps to its own error tag, and none of these catches
                // returns. The run goes on if MainOSPartition was resolved before the failure and
                // stops at the check below otherwise.
                errMsgTag = CloudOSRIMsgTag.PartitionNoDisk;
                Utils.Log.Error(e.Message);
            }
            catch (OSRIBlankSchemaException e)
            {
                errMsgTag = CloudOSRIMsgTag.PartitionSchemaError;
                Utils.Log.Error(e.Message);
            }
            catch (Exception e)
            {
                errMsgTag = CloudOSRIMsgTag.PartitionRecreatingError;
                Utils.Log.Error("Partition recreation failed. Error: " + (e.Message));
            }
            // An empty MainOS letter with no exception returns false and leaves errMsgTag
            // unchanged.
            if (string.IsNullOrEmpty(MainOSPartition))
            {
                return false;
            }

            // The USB data volume and boot drive are looked up again here, so they are current
            // even if CheckUSBStick was skipped or created a new volume. csUSBDrive has to be set
            // before GetOSImage, which searches it for USB sources.
            int usbStickNumber = -1;
            OSRIPartitionWrapper objOSRIPartition2 = new OSRIPartitionWrapper();
            string strUsbDriveLetter = DorviNorWinRE.PartitionInfoMng.GetSourceDrive();
            m_par.csUSBDrive = objOSRIPartition2.GetNTFSVolumeLetterInUSB(strUsbDriveLetter, out usbStickNumber);
            m_par.csUSBBootDrive = strUsbDriveLetter;

            // If no path was set, or the set path no longer exists, the image falls back to what
            // GetOSImage finds under osri\os on the source. An empty result is still passed to
            // ApplyOSImage.
            if (string.IsNullOrEmpty(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }
            else
            {
                if (!System.IO.File.Exists(m_par.csImageFile))
                {
                    m_par.csImageFile = GetOSImage();
                }
            }

            m_par.csOsPartition = MainOSPartition;
            m_par.csEspPartition = EspPartition;
            m_par.csWinrePartition = WinrePartition;
            m_par.csDsPartition = DSPartition;

            // Every later step works on the files the apply wrote. If the apply fails, the method
            // reports only ImageRestoreFailed.
            if (ApplyOSImage())
            {
                //drivers
                InjetDrivers(m_par.csOsPartition, m_par.csUSBDrive);

                //Product key
                var productKey = ExtractProductKeyFromBase64();

                // A missing or undecodable key is only logged. A key that DISM fails to apply is
                // also only logged, and the restore goes on.
                if (string.IsNullOrEmpty(productKey))
                {
                    Utils.Log.Info("There's no Product Key available.");
                }
                else
                {
                    if (DismUtils.Instance.ApplyProductKey(m_par.csOsPartition.ToString(), productKey))
                    {
                        Utils.Log.Info("Apply Product Key successfully!");
                    }
                    else
                    {
                        Utils.Log.Error("Apply Product Key failed!");
                    }
                }
                // 执行 bcd.exe
                bool result = Singleton<BCDGenerator>.Instance.GenerateBCD(m_par.csOsPartition, m_par.csEspPartition);
                Utils.Log.Info($"GenerateBCD: osDrive{m_par.csOsPartition} ESPDrive{m_par.csEspPartition} result={result}");
                // Boot configuration has to succeed. Unlike the driver and key steps, a failure
                // here ends the restore with false and leaves errMsgTag unchanged.
                if (!result)
                {
                    Utils.Log.Error("Generate BCD failed!");
                    return false;
                }

                //add SOS boot entry
                result = SetupSOSBCD(m_par.csEspPartition,m_par.csUSBBootDrive);
                // SetupSOSBCD copies the USB EFI tree to the ESP and the USB EFI\Boot folder into
                // the SOS folder there. A false result ends the run.
                if (!result)
                {
                    Utils.Log.Error("Copy SOS bootLoader failed!");
                    return false;
                }
                string sosEntryPath;
                // The SOS entry goes into a BCD store inside the SOS folder that was just filled
                // on the ESP. Its result is only logged, and the restore continues either way.
                string bcdPath = Path.Combine(m_par.csEspPartition, $@"EFI\Torritix\SOS\BCD");
                result = Singleton<BCDGenerator>.Instance.CreateSOSEntry("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", bcdPath, m_par.csOsPartition, m_par.csEspPartition, out sosEntryPath);
                Utils.Log.Info($"CreateSOSEntry: sosGuid{"{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}"} sosEntryPath{bcdPath} osPartion={m_par.csOsPartition} result={result}");
                //AuditMode
                AuditUtils.SetupAuditMode(m_par.csOsPartition, m_par.csUSBDrive, this.m_type, m_sysCultureName);


                //WinRE.wim
                WinreBuilder winreBuilder = new WinreBuilder(this.m_par, m_type);
                // The builder gets m_par itself, so it sees the partition and drive fields set
                // above.
                winreBuilder.Build();

                // Copies the status image from the source. A missing file or an error is only
                // logged, so this step never fails the restore.
                CopyFileFromUSBToLocal();

                // Support content is the last step that can fail the run. It needs csDsPartition,
                // which CloudOSRI sets and LocalCloudOSRI does not.
                if (!CreateLocalTorritixSupportContent())
                {
                    Utils.Log.Error("Create local Torritix Support Partition failed!");
                    return false;
                }

                //copy font
                string targetFontPath = Path.Combine(m_par.csEspPartition, @"EFI\Microsoft\Boot\Fonts\wgl4_boot.ttf");
                // The boot font comes from the USB boot drive, and any copy already on the ESP is
                // deleted first. If the USB has no font, nothing happens; the delete and copy
                // results are only logged.
                string copyFontPath = Path.Combine(m_par.csUSBBootDrive, @"EFI\Microsoft\Boot\Fonts\wgl4_boot.ttf");
                if (System.IO.File.Exists(copyFontPath))
                {
                    if (System.IO.File.Exists(targetFontPath))
                    {
                        result = FileUtils.DeleteFileQuietly(targetFontPath);
                        Utils.Log.Info($"delete wgl4_boot font from {targetFontPath}, result={result}");
                    }
                    result = FileUtils.CopyFile(copyFontPath, targetFontPath, true, true);
                    Utils.Log.Info($"copy wgl4_boot font from {copyFontPath} to {targetFontPath}");
                }
            }
            else
            {
                errMsgTag = CloudOSRIMsgTag.ImageRestoreFailed;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Cloud OSRI.    
        /// </summary>
        public bool LocalCloudOSRI(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            m_callback = callback;
            if (!m_isReady)
            {
                Utils.Log.Error("Cloud OSRI RestoreImage: preparation check is not done by PreCheck.");
                errMsgTag = CloudOSRIMsgTag.ImageRestoreFailed;
                return false;
            }

            // Restores from an Image partition on the local disk. Partitions are not recreated
            // here: they are found by letter and by volume label, and if any of the four is
            // missing the method returns false without setting errMsgTag.
            string osPartition = OSUtilities.GetMainOSPartitionLetter();
            string winrePartition = SymlnkBroker.GetDriveCaptionByLabel(LABEL_WRE);
            string imagePartition = SymlnkBroker.GetDriveCaptionByLabel("Image");
            string espPartition = SymlnkBroker.GetDriveCaptionByLabel("ESP");

            if (string.IsNullOrEmpty(osPartition))
            {
                Utils.Log.Error("There's no OS partition");
                return false;
            }
            if (string.IsNullOrEmpty(winrePartition))
            {
                Utils.Log.Error("There's no WINRETOOLS partition");
                return false;
            }
            if (string.IsNullOrEmpty(imagePartition))
            {
                Utils.Log.Error("There's no Image partition");
                return false;
            }
            if (string.IsNullOrEmpty(espPartition))
            {
                Utils.Log.Error("There's no ESP partition");
                return false;
            }

            // csImageDrive has to be set before GetOSImage, which searches its osri\os folder for
            // local sources.
            m_par.csImageDrive = imagePartition;
            //check if the image exists
            if (string.IsNullOrEmpty(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }
            else
            {
                if (!System.IO.File.Exists(m_par.csImageFile))
                {
                    m_par.csImageFile = GetOSImage();
                }
            }

            m_par.csOsPartition = osPartition;
            m_par.csWinrePartition = winrePartition;
            m_par.csEspPartition = espPartition;

            // FormatVolume finds volumes by label, not by the letters resolved above. If a label
            // matches no volume, the run fails with ImageRestoreFailed.
            if (!FormatVolume(LABEL_OS, FS_NTFS))
            {
                Utils.Log.Error("Format OS partition failed");
                errMsgTag = CloudOSRIMsgTag.ImageRestoreFailed;
                return false;
            }
            if(!FormatVolume(LABEL_WRE, FS_NTFS))
            {
                Utils.Log.Error("Format WINRETOOLS partition failed");
                errMsgTag = CloudOSRIMsgTag.ImageRestoreFailed;
                return false;
            }

            if (ApplyOSImage())
            {

                //drivers
                InjetDrivers(m_par.csOsPartition, m_par.csImageDrive);

                //Product key
                var productKey = ExtractProductKeyFromBase64();

                if (string.IsNullOrEmpty(productKey))
                {
                    Utils.Log.Info("There's no Product Key available.");
                }
                else
                {
                    if (DismUtils.Instance.ApplyProductKey(m_par.csOsPartition.ToString(), productKey))
                    {
                        Utils.Log.Info("Apply Product Key successfully!");
                    }
                    else
                    {
                        Utils.Log.Error("Apply Product Key failed!");
                    }
                }
                // 执行 bcd.exe
                bool result = Singleton<BCDGenerator>.Instance.GenerateBCD(m_par.csOsPartition, m_par.csEspPartition);
                Utils.Log.Info ($"GenerateBCD: osDrive{m_par.csOsPartition} ESPDrive{m_par.csEspPartition} result={result}");
                // A BCD failure returns false without setting an error tag.
                if (!result)
                {
                    return false;
                }

                //add SOS boot entry
                string sosEntryPath;
                // Unlike CloudOSRI, no EFI files are copied to the ESP first, so the entry goes
                // into whatever SOS BCD store the ESP already holds. Its result is only logged.
                string bcdPath = Path.Combine(m_par.csEspPartition, $@"EFI\Torritix\SOS\BCD");
                result = Singleton<BCDGenerator>.Instance.CreateSOSEntry("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", bcdPath, m_par.csOsPartition, m_par.csEspPartition, out sosEntryPath);
                Utils.Log.Info($"CreateSOSEntry: sosGuid{"{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}"} sosEntryPath{bcdPath} osPartion={m_par.csOsPartition} result={result}");
                //AuditMode
                AuditUtils.SetupAuditMode(m_par.csOsPartition, m_par.csImageDrive, this.m_type);

                //WinRE.wim
                WinreBuilder winreBuilder = new WinreBuilder(this.m_par, m_type);
                // Audit setup above gets no culture name, and this path leaves out the SOS file
                // copy, the support content and the boot font steps that CloudOSRI runs.
                winreBuilder.Build();

                //create OSRI directory in OS drive
                CopyFileFromUSBToLocal();
            }
            else
            {
                errMsgTag = CloudOSRIMsgTag.ImageRestoreFailed;
                return false;

            }
            return true;
        }
        #endregion

        #region Private 方法

        /// <summary>
        /// Quick-formats the first volume whose label matches (ignoring case), using 4096-byte
        /// allocation units and the given file system, and keeps the volume's own label text. A
        /// nonzero return code leads to one retry with ForceFormat set, and the result is true only
        /// when a call returns 0. If no volume matches, it returns false without formatting
        /// anything.
        /// </summary>
        private bool FormatVolume(string label, string fileSystem)
        {
            Utils.Log.Info("Enter FormatVolume");
            bool isFormat = false;
            MSFT_Volume volume = null;
            foreach (var tmp in MSFT_Volume.GetInstances())
            {
                if(String.Equals(tmp.FileSystemLabel, label, StringComparison.OrdinalIgnoreCase))
                {
                    Utils.Log.Info($"Found the Volume:{tmp.FileSystemLabel}");
                    volume = tmp;
                    break;
                }
            }
            if (volume == null)
            {
                Utils.Log.Error($"The target Volume with the lable:{label} is not found");
                return isFormat;
            }
            UInt32 AllocationUnitSize = 4096;

            string FileSystem = fileSystem;
            string FileSystemLabel = volume.FileSystemLabel;
            bool ForceFormat = false;
            bool OptimizeForLargeFiles = false;
            bool Full = false;
            bool Confirm = false;                        
            bool DisableDeleteNotification = false;
            bool EnableLargeFRS = false;
            bool ShortNameSupportFlag = false;
            bool GPTFlag = false;
            // Out-parameters that the WMI provider fills with job and method objects; only the
            // return code is checked afterwards.
            System.Management.ManagementBaseObject method = null;
            System.Management.ManagementPath jobPath = new System.Management.ManagementPath();
            System.Management.ManagementBaseObject job = null;
            UInt32 ret = volume.Format(AllocationUnitSize,
                                       ForceFormat,
                                       OptimizeForLargeFiles,
                                       FileSystem,
                                       FileSystemLabel,
                                       Full,
                                       DisableDeleteNotification,
                                       EnableLargeFRS,
                                       ShortNameSupportFlag,
                                       GPTFlag,
                                       Confirm,
                                       EnableLargeFRS,
                                       ref jobPath,
                                       ref job,
                                       ref method);

            if (ret == 0)
            {
                isFormat = true;
                Utils.Log.Info("System has successfully formatted the volume.");
            }
            else
            {
                Utils.Log.Info("Failed to format. Error Code = " + ret);
                Utils.Log.Info("Format the volume with force parameter and format it again.");
                // The retry changes only ForceFormat. For example, a nonzero first return followed
                // by 0 yields true.
                ForceFormat = true;
                 ret = volume.Format(AllocationUnitSize,
                                       ForceFormat,
                                       OptimizeForLargeFiles,
                                       FileSystem,
                                       FileSystemLabel,
                                       Full,
                                       DisableDeleteNotification,
                                       EnableLargeFRS,
                                       ShortNameSupportFlag,
                                       GPTFlag,
                                       Confirm,
                                       EnableLargeFRS,
                                       ref jobPath,
                                       ref job,
                                       ref method);

                if ( ret == 0 )
                {
                    isFormat = true;
                    Utils.Log.Info("System has successfully formatted the volume with force parameter.");
                }
                else
                {
                    Utils.Log.Info("System was unable to format this volume. Error Code = " + ret);
                }
            }
            return isFormat;
        }

        /// <summary>
        /// Fills the support partition from the source. It copies sources, takes the apps folder
        /// out of sources\sos.wim through a temporary DISM mount, then copies logs. Progress goes
        /// out under CreateLocalSOS: 0 at the start, 0–33 while mounting and 33 onward while
        /// unmounting.
        /// </summary>
        private bool CreateLocalTorritixSupportContent()
        {
            string sourceDrive = string.Empty;
            // The source drive follows the type: the USB boot drive for a stick, the image drive
            // for either local type. Any other type leaves it empty.
            if (m_type == CloudOSRIType.USB_STICK)
            {
                sourceDrive = m_par.csUSBBootDrive;
            }
            else if (m_type == CloudOSRIType.LOCAL_DOWNLOADED || m_type == CloudOSRIType.LOCAL_DOWNLOAD)
            {
                sourceDrive = m_par.csImageDrive;
            }
                

            Utils.Log.Debug("Enter CreateLocalTorritixSupportContent");
            if(m_callback != null)
            {
                m_callback(CloudOSRIMsgTag.CreateLocalSOS, 0);
            }
            try
            {
                // With no support partition letter, the copy is skipped and the method still
                // returns true after logging the problem.
                if (!String.IsNullOrEmpty(m_par.csDsPartition))
                {
                    string srcTmpFolder = Path.Combine(sourceDrive, @"sources");
                    string dstTmpFolder = Path.Combine(m_par.csDsPartition, @"sources");
                    //copy sos.wim
                    if (!FileUtils.CopyDirectory(srcTmpFolder, dstTmpFolder))
                    {
                        Utils.Log.Error("Copy source folder to local failed");
                        return false;
                    }
                    //update settings in apps
                    string mountTmpFolder = Path.Combine(m_par.csOsPartition + DorviNor.MainOSContents.ExcaliburDataFolder.Substring(3), "WimTemp");
                    // The mount folder sits on the OS partition. Substring(3) drops the first
                    // three characters of the data folder path, a drive root such as C:\, so the
                    // path can be placed on the OS partition; for example, D:\ with C:\Data\App
                    // gives D:\Data\App\WimTemp. An empty result counts as failure.
                    mountTmpFolder = FileUtils.CreateTempDirectory(mountTmpFolder, "");
                    Utils.Log.Debug("Mount temp path:" + mountTmpFolder);
                    if (String.IsNullOrEmpty(mountTmpFolder))
                    {
                        Utils.Log.Error("Create mount temp folder failed");
                        return false;
                    }

                    // sos.wim is mounted from the copy just placed on the support partition, not
                    // from the source drive.
                    string sosPath = Path.Combine(m_par.csDsPartition, @"sources\sos.wim");

                    var onDismMountSosWimProgress = new DismProgressCallback(MountSosWimProgressCallBackHandler);
                    var onDismAfterUnmountSosWimProgress = new DismProgressCallback(UnmountSosWimProgressCallBackHandler);

                    
                    //mount
                    if (!DismUtils.Instance.MountImage(sosPath, mountTmpFolder, false, 1, onDismMountSosWimProgress, null))
                    {
                        Utils.Log.Error($"Failed to mount sos wim file:{sosPath}");
                        FileUtils.DeleteDirQuietly(mountTmpFolder);
                        return false;
                    }

                    // Copy errors are recorded in this flag instead of returning at once, so the
                    // image is still unmounted and the mount folder removed before the method
                    // fails.
                    bool bCopyAppsFailed = false;
                    //delete BiosConfig setting file
                    FileUtils.DeleteFileQuietly(Path.Combine(mountTmpFolder,@"apps\bin", "sys_settings_sos.xml"));



                    //copyapps folder
                    srcTmpFolder = Path.Combine(mountTmpFolder, @"apps");
                    // apps is copied out of the mounted image to the support partition and then
                    // deleted from the mount. If the copy fails, the delete is skipped.
                    dstTmpFolder = Path.Combine(m_par.csDsPartition, @"apps");

                    if (!FileUtils.CopyDirectory(srcTmpFolder, dstTmpFolder))
                    {
                        Utils.Log.Error("Copy apps folder to local failed");
                        bCopyAppsFailed = true;
                    }
                    else if (!FileUtils.DeleteDirQuietly(srcTmpFolder))
                    {
                        Utils.Log.Error("delete source apps folder failed");
                        bCopyAppsFailed = true;
                    }

                    // Unmount runs whether or not the apps copy worked, and an unmount failure
                    // also fails the method.
                    if (!DismUtils.Instance.UnmountImage(mountTmpFolder, true, onDismAfterUnmountSosWimProgress, null))
                    {
                        Utils.Log.Error($"Failed to unmount path:{mountTmpFolder}");
                        bCopyAppsFailed = true;
                    }
                   

                    FileUtils.DeleteDirQuietly(mountTmpFolder);

                    if (bCopyAppsFailed)
                    {
                        return false;
                    }


                    //copylogs folder
                    srcTmpFolder = Path.Combine(sourceDrive, @"logs");
                    dstTmpFolder = Path.Combine(m_par.csDsPartition, @"logs");


                    // Logs are copied from the source drive last. A failure here returns false
                    // after the apps content is already in place.
                    if (!FileUtils.CopyDirectory(srcTmpFolder, dstTmpFolder))
                    {
                        Utils.Log.Error("Copy logs folder to local failed");
                        return false;
                    }
                }
                else
                {
                    Utils.Log.Error("Can't find TorritixSupport Partition for copying SOS contents");
                }
            }
            catch (Exception err)
            {
                Utils.Log.Error("Create Local TorritixSupport Content Failed: " + err.Message);
                return false;
            }
            Utils.Log.Debug("Leave CreateLocalTorritixSupportContent");
            return true;
        }


        /// <summary>
        /// Maps mount progress into 0–33 of the CreateLocalSOS range. For example, Current 60
        /// reports 20, because 60 × 0.33 = 19.8 and Convert.ToInt32 rounds it.
        /// </summary>
        private void MountSosWimProgressCallBackHandler(DismProgress progress)
        {
            if (m_callback != null)
                m_callback(CloudOSRIMsgTag.CreateLocalSOS, Convert.ToInt32(progress.Current * 0.33));
        }

        /// <summary>
        /// Unmount progress continues from 33. For example, Current 50 gives 33 + 33 = 66, and
        /// Current 100 gives 99.
        /// </summary>
        private void UnmountSosWimProgressCallBackHandler(DismProgress progress)
        {
            if (m_callback != null)
                m_callback(CloudOSRIMsgTag.CreateLocalSOS, 33 + Convert.ToInt32(progress.Current * 0.66));
        }

        /// <summary>
        /// 移动文件到OS分区的ProgramData目录.
        /// </summary>
        private void CopyFileFromUSBToLocal()
        {
            // If the type is neither USB nor local, SystemImageSourceDirectory is null, so
            // Path.Combine throws ArgumentNullException and the catch below logs it.
            try
            {
                // 1.copy系统影像文件.
                string srcSourceDir = Path.Combine(SystemImageSourceDirectory, SYSTEM_IMAGE_FILE_NAME);
                // A missing status image is only logged, and the method returns. Otherwise the
                // target folder under the OS partition is created if absent and the file is
                // copied.
                if (!System.IO.File.Exists(srcSourceDir))
                {
                    MBLog.Logger.Error("Can not find image file in USB: " + srcSourceDir);
                    return;
                }

                string dstTargetDir = Path.Combine(m_par.csOsPartition, ProgramDataOSRIDirectory);
                if (!System.IO.Directory.Exists(dstTargetDir))
                {
                    System.IO.Directory.CreateDirectory(dstTargetDir);
                }
                string targetFilePath = Path.Combine(dstTargetDir, SYSTEM_IMAGE_FILE_NAME);
                FileUtils.CopyFile(srcSourceDir, targetFilePath, true, true);
            }
            catch (Exception ex)
            {
                MBLog.Logger.Error("CloudOSRIWrapper copy system image exception: " + ex.Message);
            }

        }

        /// <summary>
        /// The OSRI folder at the root of the source drive for the current type; null for any other
        /// type.
        /// </summary>
        private string SystemImageSourceDirectory
        {
            get
            {
                if (m_type == CloudOSRIType.USB_STICK)
                {
                    return Path.Combine(m_par.csUSBBootDrive, OSRI_PATH);
                }
                else if (m_type == CloudOSRIType.LOCAL_DOWNLOADED || m_type == CloudOSRIType.LOCAL_DOWNLOAD)
                {
                    return Path.Combine(m_par.csImageDrive, OSRI_PATH);
                }
                return null;
            }
        }

        /// <summary>
        /// A relative path under ProgramData; CopyFileFromUSBToLocal combines it with the OS
        /// partition root.
        /// </summary>
        private string ProgramDataOSRIDirectory
        {
            get
            {
                return Path.Combine(@"ProgramData\Torritix\SARemediation", OSRI_PATH);
            }
        }

        /// <summary>
        /// Forwards partition recreation percentages as FormatDisk progress.
        /// </summary>
        private void ObjOSRIPartitionWrapper_OnRecreating(object sender, OSRIPartitioningEventArgs e)
        {
            if (m_callback != null)
                m_callback(CloudOSRIMsgTag.FormatDisk, e.Percentage);
        }
        
        /// <summary>
        /// Applies index csImageIndex of csImageFile to the OS partition through WimgUtils and
        /// forwards progress through ApplyImageMessageCallback. The language step runs in the same
        /// try after the apply. An exception from the apply is logged and leaves the result false.
        /// </summary>
        public bool ApplyOSImage()
        {
            bool result = false;
            Utils.Log.Info($"CloudOSRIWrapper.ApplyOSImage entry, os image: {m_par.csImageFile}, apply to: {m_par.csOsPartition}, wim index: {m_par.csImageIndex}.");
            try
            {
                result = WimgUtils.ApplyImage(m_par.csImageFile,
                    m_par.csOsPartition,
                    ApplyImageMessageCallback,
                    m_par.csImageIndex);
                if (!string.IsNullOrEmpty(m_sysCultureName))
                {
                    SetSetupUI(m_par.csOsPartition, m_sysCultureName);
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error($"CloudOSRIWrapper.ApplyOSImage ocurr exception: \r\n{ex.Message}\r\n{ex.StackTrace}");
            }
            Utils.Log.Info($"CloudOSRIWrapper.ApplyOSImage exit:{result}");
            return result;
        }

        /// <summary>
        /// apply os image回调. 
        /// </summary>
        /// <param name="messageType"></param>
        /// <param name="message"></param>
        /// <param name="userData"></param>
        /// <returns></returns>
        private WimMessageResult ApplyImageMessageCallback(WimMessageType messageType, object message, object userData)
        {
            // Only progress messages are forwarded, as PercentComplete under ApplyImage. Returning
            // Success for every message lets the apply continue.
            if (messageType == WimMessageType.Progress)
            {
                WimMessageProgress progress = (WimMessageProgress)message;
                if (m_callback != null)
                    m_callback(CloudOSRIMsgTag.ApplyImage, progress.PercentComplete);
            }

            return WimMessageResult.Success;
        }

        /// <summary>
        /// 适配安装界面语言
        /// </summary>
        /// <param name="diveLetter"></param>
        /// <param name="lanuage"></param>
        public void SetSetupUI(string diveLetter, string lanuage = "en-US")
        {
            // An empty language skips the step. The en-US default applies only when the argument
            // is left out.
            if (string.IsNullOrEmpty(lanuage))
            {
                return;
            }
            // Both arguments go into a cmd.exe /C command line, so the language may hold only
            // letters, digits and '-', and the drive only letters, digits, ':' and '\'. For
            // example, en-US and D:\ pass, while a space or '&' rejects the call. A null drive
            // counts as empty and passes.
            if (lanuage.Any(c => !char.IsLetterOrDigit(c) && c != '-')
                || (diveLetter ?? string.Empty).Any(c => !char.IsLetterOrDigit(c) && c != ':' && c != '\\'))
            {
                Utils.Log.Error("SetSetupUI: invalid drive or language argument");
                return;
            }
            try
            {
                Utils.Log.Info("SetSetupUI: " + diveLetter + ", language: " + lanuage);
                string cmdFilePath = FileUtils.TranslatePathToSysDir("cmd.exe");
                // For those example inputs this builds /C <system dir>\Dism.exe /Image:D:\
                // /Set-SKUIntlDefaults:en-US. An exception from the launch is caught and logged.
                StringBuilder sb = new StringBuilder("/C ");
                sb.Append(FileUtils.TranslatePathToSysDir("Dism.exe"));
                sb.AppendFormat(" /Image:{0} ", diveLetter);
                sb.AppendFormat("/Set-SKUIntlDefaults:{0} ", lanuage);
                ProcessHelper.LaunchApp(cmdFilePath, sb.ToString(), 0);
            }
            catch (Exception ex)
            {
                Utils.Log.Error("SetSetupUI description: " + ex.Message);
            }
        }

        /// <summary>
        /// Searches osri\os on the source drive for the type, including subfolders. A .wim file
        /// wins if there is any, and the first one returned is used; otherwise the search falls
        /// back to a split .swm set. An empty drive, an unknown type, a missing folder or no match
        /// gives an empty string.
        /// </summary>
        private string GetOSImage()
        {
            string strImagePath = string.Empty;
            if (m_type == CloudOSRIType.USB_STICK)                //from usb Drive
            {
                if (string.IsNullOrEmpty(m_par.csUSBDrive))
                {
                    return string.Empty;
                }
                strImagePath = m_par.csUSBDrive;
            }
            else if (m_type == CloudOSRIType.LOCAL_DOWNLOAD || m_type == CloudOSRIType.LOCAL_DOWNLOADED)
            {
                if (string.IsNullOrEmpty(m_par.csImageDrive))
                {
                    return string.Empty;
                }
                strImagePath = m_par.csImageDrive;
            }
            else
            {
                return string.Empty;
            }

            string strSearchFolder = Path.Combine(strImagePath, @"osri\os");
            if (!System.IO.Directory.Exists(strSearchFolder))
            {
                return string.Empty;
            }
            string[] iamgeFilePath = System.IO.Directory.GetFiles(strSearchFolder, "*.wim", System.IO.SearchOption.AllDirectories);
            if (null != iamgeFilePath && iamgeFilePath.Length > 0)
            {
                return iamgeFilePath.FirstOrDefault();
            }
            else
            {
                iamgeFilePath = System.IO.Directory.GetFiles(strSearchFolder, "*.swm", System.IO.SearchOption.AllDirectories);
                if (null != iamgeFilePath && iamgeFilePath.Length > 0)
                {
                    // Of a split set, the part chosen is the one with no digit just before .swm.
                    // install.swm passes ('l' at Length-5), while install2.swm is skipped ('2').
                    // If every name has a digit there, FirstOrDefault returns null.
                    return iamgeFilePath.FirstOrDefault(s => !char.IsDigit(s.Substring(s.Length - 5, 1), 0));
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Drivers are unzipped from osri\drivers on the source into torritix\drivers on the OS
        /// partition, then added offline through DISM. Errors are logged and never passed to the
        /// caller.
        /// </summary>
        private void InjetDrivers(string osPar, string uDiskPar)
        {
            if (string.IsNullOrWhiteSpace(osPar) || string.IsNullOrWhiteSpace(uDiskPar))
            {
                Utils.Log.Error("Injet drivers error: OS parition or USB disk partition no exist!");
                return;
            }

            try
            {
                string srcDrvPath = Path.Combine(uDiskPar, @"osri\drivers");
                string dstDrvPath = Path.Combine(osPar, @"torritix\drivers");
                if (!Directory.Exists(dstDrvPath))
                    Directory.CreateDirectory(dstDrvPath);

                if (m_callback != null)
                    m_callback(CloudOSRIMsgTag.InjectDrivers, 5);

                //解压文件
                ExtractAllDrivers(srcDrvPath, dstDrvPath);
                if (m_callback != null)
                    m_callback(CloudOSRIMsgTag.InjectDrivers, 50);
                // The DISM session opens on the offline OS partition. If it does not open, the
                // drivers stay extracted but are not added, and no error is raised. Progress is 5
                // before extraction, up to 45 during it, 50 after it and 100 at the end.
                DismSession dismSessionWin = DismUtils.Instance.OpenSessionForWimImage(osPar);
                if (null != dismSessionWin)
                {
                    //安装驱动
                    DismUtils.Instance.AddDriver(dismSessionWin, dstDrvPath, true, true);
                    DismUtils.Instance.CloseSessionForWimImage(dismSessionWin);
                }

                if (m_callback != null)
                    m_callback(CloudOSRIMsgTag.InjectDrivers, 100);
            }
            catch (Exception e)
            {
                Utils.Log.Error($"Inject drivers error: {e.Message}\r\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Each zip found under the source, including subfolders, is extracted into a folder named
        /// after it, silently overwriting existing files. A bad zip is logged and skipped. After
        /// each success, progress is index/count × 40 + 5; for example, 2 of 4 zips gives 25.
        /// Skipped zips do not raise index, so the final value can stay below 45. A missing source
        /// folder makes GetFiles throw into InjetDrivers' catch.
        /// </summary>
        private void ExtractAllDrivers(string srcDrvPath, string dstDrvPath)
        {
            int index = 0;
            string[] allDrivers = Directory.GetFiles(srcDrvPath, "*.zip", SearchOption.AllDirectories);
            foreach (string driver in allDrivers)
            {
                try
                {
                    string drvName = Path.GetFileNameWithoutExtension(driver);
                    String unzipPath = Path.Combine(dstDrvPath, drvName);
                    using (ZipFile zip1 = ZipFile.Read(driver))
                    {
                        zip1.ExtractAll(unzipPath, ExtractExistingFileAction.OverwriteSilently);
                    }
                    index++;
                    int percent = (int)(index * 1.0 / allDrivers.Count() * 40 + 5);
                    if (m_callback != null)
                        m_callback(CloudOSRIMsgTag.InjectDrivers, percent);
                }
                catch (Exception e)
                {
                    Utils.Log.Error($"Extract driver({driver}) error: {e.Message}");
                }
            }
        }

        /// <summary>
        /// copy EFI files from USB to ESP
        /// </summary>
        /// <returns></returns>
        public bool SetupSOSBCD(string efiDiskLetterPar, string uDiskLetterPar)
        {
            // Copies the whole USB EFI folder to the ESP, then USB EFI\Boot into the SOS folder on
            // the ESP. It then copies the ESP's own Microsoft bootmgfw.efi into that SOS folder;
            // this step reads from the ESP after step 1 has copied the USB tree onto it. The
            // result is false for a missing directory or an exception, and true once all three
            // steps run without throwing.
            bool ret = false;
            try
            {
                if (!Directory.Exists(efiDiskLetterPar) || !Directory.Exists(uDiskLetterPar))
                {
                    Utils.Log.Warning($"Invalid ESP or USB key path information, efiDiskLetterPar={efiDiskLetterPar},uDiskLetterPar={uDiskLetterPar}");
                    return false;
                }

                //1.copy whole boot loader directory
                string dstBootLoaderRoot = Path.Combine(efiDiskLetterPar, $@"EFI\");
                string srcBootLoaderRoot = Path.Combine(uDiskLetterPar, $@"EFI\");
                ret = FileUtils.CopyDirectory(srcBootLoaderRoot, dstBootLoaderRoot);
                Utils.Log.Info($"copy boot loader from {srcBootLoaderRoot} to {dstBootLoaderRoot}");

                //2.copy torritix subfolder
                string dstTorritixRoot = Path.Combine(efiDiskLetterPar, $@"EFI\Torritix\SOS\");
                string srcTorritixRoot = Path.Combine(uDiskLetterPar, $@"EFI\Boot\");                
                ret = FileUtils.CopyDirectory(srcTorritixRoot, dstTorritixRoot);
                Utils.Log.Info($"copy torritix boot loader from {srcTorritixRoot} to {dstTorritixRoot}");

                //3.copy bootmgfw.efi
                dstBootLoaderRoot = Path.Combine(efiDiskLetterPar, $@"EFI\Torritix\SOS\bootmgfw.efi");
                srcBootLoaderRoot = Path.Combine(efiDiskLetterPar, $@"EFI\Microsoft\boot\bootmgfw.efi");
                ret = FileUtils.CopyFile(srcBootLoaderRoot, dstBootLoaderRoot,true,true);
                Utils.Log.Info($"copy system bootmgr.efi from {srcBootLoaderRoot} to {dstBootLoaderRoot}");

                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;
                Utils.Log.Error($"SetupSOSBCD fail,msg=" + ex.Message + ",stack=" + ex.StackTrace);
            }

            Utils.Log.Info("SetupSOSBCD result=" + ret.ToString());
            return ret;
        }

        #endregion

        #region 单例
        /// <summary>
        /// 构造函数
        /// </summary>
        public CloudOSRIWrapper()
        {

        }

        /// <summary>
        /// Progress signature: a step tag plus a percentage for that step. Each step starts its own
        /// scale again.
        /// </summary>
        public delegate void ProgressWithDescriptionCallback(CloudOSRIMsgTag msgTag, int value);

        private static object syncObj = new object();

        private static volatile CloudOSRIWrapper instance;

        /// <summary>
        /// Created on first use with double-checked locking on syncObj; volatile keeps the
        /// published reference visible to other threads. The constructor is public, so separate
        /// instances, each with its own state, can also be created.
        /// </summary>
        public static CloudOSRIWrapper Instance
        {
            get
            {
                if (null == instance)
                {
                    lock (syncObj)
                    {
                        if (null == instance)
                        {
                            instance = new CloudOSRIWrapper();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion
    }
}
