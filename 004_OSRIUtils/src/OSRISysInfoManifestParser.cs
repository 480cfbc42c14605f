/*
 * Locates systeminfo.xml under OSRI\Config on a removable disk and deserializes it into
 * OSRISysInfo. There are two ways to find the file. The static method uses the first bootable USB
 * or SD volume found by OSRIUtilities. GetOSRISystemInfo instead uses the source drive reported by
 * PartitionInfoMng, and returns null when that drive is empty or the file is absent.
 */
using System.IO;
using System.Xml.Serialization;
using utilities;

namespace OSRIUtils
{
    public class OSRISysInfoManifestParser : Singleton<OSRISysInfoManifestParser>
    {
        private const string SYSTEM_INFO_XML_FILE_NAME = "systeminfo.xml";
        private const string SYSTEM_INFO_PATH_IN_USB = @"OSRI\Config\systeminfo.xml";

        /// <summary>
        /// Returns an empty string, not null, when no volume carries EFI\Boot\bootx64.efi.
        /// Otherwise it returns a path such as "E:\OSRI\Config\systeminfo.xml".
        /// </summary>
        public static string GetOSRISysInfoPathFromPluggedInDisk()
        {
            string bootableDriveName = string.Empty;
            if (OSRIUtilities.GetBootableDriveName(out bootableDriveName))
            {
                return Path.Combine(bootableDriveName, SYSTEM_INFO_PATH_IN_USB);
            }

            return string.Empty;
        }

        /// <summary>
        /// A null result means either that there is no source drive or that the file is missing;
        /// only the log tells the two cases apart.
        /// </summary>
        public OSRISysInfo GetOSRISystemInfo()
        {
            var path = string.Empty;
            if (!GetSysInfoPath(out path))
            {
                return null;
            }

            if (File.Exists(path))
            {
                return ManifestUtil.Deserialize<OSRISysInfo>(path);
            }
            else
            {
                Utils.Log.Error("SystemInfoXMLFile not exists");
                return null;
            }
        }

        /// <summary>
        /// An empty or null source drive is logged as a non-external boot and returns false with an
        /// empty path. This method does not check whether the file exists.
        /// </summary>
        private bool GetSysInfoPath(out string sysinfoPath)
        {
            var partitionWrapper = new OSRIPartitionWrapper();
            string sourceDrive = DorviNorWinRE.PartitionInfoMng.GetSourceDrive();
            if (string.IsNullOrEmpty(sourceDrive))
            {
                Utils.Log.Info("Boot mode is not ExternalSOS");
                sysinfoPath = string.Empty;
                return false;
            }
            sysinfoPath = Path.Combine(sourceDrive, SYSTEM_INFO_PATH_IN_USB);
            Utils.Log.Debug("SystemInfoXMLFile: " + sysinfoPath);
            return true;
        }
    }

    /// <summary>
    /// Every field, including CreationTime, is kept as the raw element text without further
    /// parsing.
    /// </summary>
    [XmlRoot(ElementName = "systeminfo")]
    public class OSRISysInfo
    {
        [XmlElement(ElementName = "BiosID")]
        public string BiosID { get; set; }
        [XmlElement(ElementName = "ServiceTag")]
        public string ServiceTag { get; set; }
        [XmlElement(ElementName = "Make")]
        public string Make { get; set; }
        [XmlElement(ElementName = "Model")]
        public string Model { get; set; }
        [XmlElement(ElementName = "ImageUrl")]
        public string ImageUrl { get; set; }
        [XmlElement(ElementName = "CreationTime")]
        public string CreationTime { get; set; }
    }
}
