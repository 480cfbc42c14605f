/*
 * Holds the partition type GUIDs, GPT attribute flags, volume labels and relative key file paths
 * used to recognise SOS, WinRE, ESP, image and cloud partitions. The key file lists are filled
 * once from these constants by the static constructor. All entries are relative to a partition
 * root with backslash separators and are read by PartitionHelper's partition checks.
 */
using MBLog;
using System;
using System.Collections.Generic;

namespace utilities
{
    public static class SOSProfile
    {
        /// <summary>
        /// check_sos_base returns UNKNOWN when neither the WINPE nor the UBUNTU file set is found.
        /// </summary>
        public enum SOSBASE { UBUNTU, WINPE, UNKNOWN };
        public static readonly Guid PARTITION_BASIC_DATA_GUID = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
        public static readonly Guid PARTITION_SYSTEM_GUID = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
        public static readonly Guid PARTITION_MSFT_RECOVERY_GUID = new Guid("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
        public static readonly Guid TORRITIX_SUPPORT_OEM_GUID = new Guid("79FF1BC4-300C-4CEA-9781-9C6F07B8F382");
        /// <summary>
        /// Alias: support partitions of the recovery kind share the Microsoft recovery type GUID
        /// and are told apart by their label.
        /// </summary>
        public static readonly Guid TORRITIX_SUPPORT_RECOVERY_GUID = PARTITION_MSFT_RECOVERY_GUID;
        public const ulong GPT_BASIC_DATA_ATTRIBUTE_NO_DRIVE_LETTER = 0x8000000000000000;
        public const ulong GPT_ATTRIBUTE_PLATFORM_REQUIRED = 0x01;
        /// <summary>
        /// Example: 0x01 | 0x8000000000000000 gives 0x8000000000000001.
        /// </summary>
        public const ulong FACTORY_GPT_ATTR = GPT_ATTRIBUTE_PLATFORM_REQUIRED | GPT_BASIC_DATA_ATTRIBUTE_NO_DRIVE_LETTER;

        /* Labels */
        public const string TORRITIX_SUPPORT_LABEL = "DELLSUPPORT";
        public const string ESP_LABEL = "ESP";
        public const string IMAGE_LABEL = "Image";
        public const string WINRE_LABEL = "WINRETOOLS";
        public const string WINRE2_LABEL = "Windows RE Tools";
        public const string MAINOS_LABEL = "MainOS";
        public const string SOSWIM_LABEL = TORRITIX_SUPPORT_LABEL;
        public const string WINREWIM_LABEL = "WINREWIM";
        public const string WINDOWS_LABEL = "OS";
        public const string BASIC_DATA_NAME = "Basic data partition";
        public const string ESP_NAME = "EFI system partition";
        public const string TORRITIX_SUPPORT_KEY_FILE_SOS = "sources" + "\\" + "sos.wim";
        public const string TORRITIX_SUPPORT_KEY_FILE_BOOT = "sources" + "\\" + "boot.sdi";
        public const string WRE_KEY_FILE_WINRE = "recovery" + "\\" + "windowsre" + "\\" + "winre.wim";
        public const string WRE_KEY_FILE_BOOT = "recovery" + "\\" + "windowsre" + "\\" + "boot.sdi";
        public const string IMG_KEY_FILE_DELLSUPPORT = "Image" + "\\" + TORRITIX_SUPPORT_LABEL + ".wim";
        public const string IMG_KEY_FILE_WINRE = "Image" + "\\" + "winre.wim";
        public const string IMG_KEY_FILE_OS = "Image" + "\\" + "install.wim";
        public const string IMG_KEY_FILE_SPLT_OS = "Image" + "\\" + "install.swm";
        public const string CLD_KEY_FILE_MANIFEST = "osri" + "\\" + "manifest" + "\\" + "osri_manifest-{0}.xml";

        /// <summary>
        /// Keyed by SOS base; check_sos_base and the support-partition checks read the WINPE and
        /// UBUNTU entries.
        /// </summary>
        public static Dictionary<SOSBASE, List<string>> dellsupport_crit_paths = new Dictionary<SOSBASE, List<string>>();
        public static List<string> esp_crit_paths = new List<string>();
        public static List<string> wre_crit_paths = new List<string>();
        public static List<string> img_crit_paths = new List<string>();
        public static List<string> img_altr_paths = new List<string>();
        public static List<string> cld_crit_paths = new List<string>();
        public static List<string> wre_wim_check_paths = new List<string>();
        public static List<string> dsp_wim_check_paths = new List<string>();

        /// <summary>
        /// Runs init before any member is first used; an exception there, for example from reading
        /// the platform ID, surfaces as a TypeInitializationException on every later access to the
        /// class.
        /// </summary>
        static SOSProfile()
        {
            init();
        }

        /// <summary>
        /// Dictionary entries are replaced on each call, but the lists are appended to, so calling
        /// init again adds duplicate entries to them.
        /// </summary>
        public static void init()
        {
            List<string> sos_ubuntu_paths = new List<string>();
            sos_ubuntu_paths.Add(@"boot\grub\grub.cfg");
            sos_ubuntu_paths.Add("vmlinuz");
            sos_ubuntu_paths.Add("MD5SUMS");
            dellsupport_crit_paths[SOSBASE.UBUNTU] = sos_ubuntu_paths;

            List<string> sos_winpe_paths = new List<string>();
            sos_winpe_paths.Add(TORRITIX_SUPPORT_KEY_FILE_SOS);
            sos_winpe_paths.Add(TORRITIX_SUPPORT_KEY_FILE_BOOT);
            dellsupport_crit_paths[SOSBASE.WINPE] = sos_winpe_paths;

            esp_crit_paths.Add(@"EFI\Boot\bootx64.efi");
            esp_crit_paths.Add(@"EFI\Microsoft\Boot\bootmgr.efi");
            esp_crit_paths.Add(@"EFI\Microsoft\Boot\BCD");

            wre_crit_paths.Add(WRE_KEY_FILE_WINRE);
            wre_crit_paths.Add(WRE_KEY_FILE_BOOT);

            img_crit_paths.Add(IMG_KEY_FILE_DELLSUPPORT);
            img_crit_paths.Add(IMG_KEY_FILE_WINRE);
            img_crit_paths.Add(IMG_KEY_FILE_SPLT_OS);

            // Differs from img_crit_paths only by listing the single install.wim instead of the
            // split install.swm.
            img_altr_paths.Add(IMG_KEY_FILE_DELLSUPPORT);
            img_altr_paths.Add(IMG_KEY_FILE_WINRE);
            img_altr_paths.Add(IMG_KEY_FILE_OS);

            // For a platform ID P this adds osri\manifest\osri_manifest-P.xml.
            cld_crit_paths.Add(String.Format(CLD_KEY_FILE_MANIFEST, SMbios_utils.getPlatformID()));

            wre_wim_check_paths.Add(WRE_KEY_FILE_BOOT);

            dsp_wim_check_paths.Add(TORRITIX_SUPPORT_KEY_FILE_BOOT);
        }
    }
}
