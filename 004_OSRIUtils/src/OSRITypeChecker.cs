/*
 * Classifies how the recovery run was started. It first compares the running executable's drive
 * root with the system drive, then probes for a partition labelled "Image" that holds a readable
 * install image. The checks run in a fixed order and the first one that matches decides the
 * result.
 */
using System;
using System.IO;
using System.Reflection;
using utilities;

namespace OSRIUtils
{
    public class OSRITypeChecker
    {
        public static CloudOSRIType GetCloudOSRIType()
        {
            // check drive type
            var retType = CloudOSRIType.UNKNOWN;
            var appDrive = Path.GetPathRoot(Assembly.GetEntryAssembly().Location);
            var sysRoot = Utils.GetSystemDrive();

            Utils.Log.Info(String.Format("The root is {0}, the sysRoot is {1}", appDrive, sysRoot));
            // The comparison ignores case, so "x:\" and "X:\" count as the same root and give
            // USB_STICK.
            if (String.Compare(appDrive, sysRoot, true) == 0)
            {
                retType = CloudOSRIType.USB_STICK;
                Utils.Log.Info(String.Format("Cloud OSRI Type: USB Stick!"));
            }
            else if (PartitionHelper.find_by_label("Image") != null)
            {
                // else local machine
                var imgParName = SymlnkBroker.GetDriveCaptionByLabel("Image");
                // The caption is concatenated rather than combined, so it must end with a
                // separator: "D:\" gives "D:\Image\install.wim".
                var wimFile = imgParName + "Image\\install.wim";
                var swmFile = imgParName + "Image\\install.swm";

                if (SymlnkBroker.find_img_by_files() != null)
                {
                    // The split .swm image is tried before the single .wim. If neither reports a
                    // version, retType stays UNKNOWN and nothing is logged.
                    if (!string.IsNullOrEmpty(DismUtils.Instance.GetWimVersion(swmFile)))
                    {
                        retType = CloudOSRIType.LOCAL_LEGACY;
                        Utils.Log.Info(String.Format("Cloud OSRI Type: Legacy with install.swm!"));
                    }
                    else if (!string.IsNullOrEmpty(DismUtils.Instance.GetWimVersion(wimFile)))
                    {
                        retType = CloudOSRIType.LOCAL_LEGACY;
                        Utils.Log.Info(String.Format("Cloud OSRI Type: Legacy with install.wim!"));
                    }
                }
                else
                {
                    retType = CloudOSRIType.LOCAL_DENIED;
                }
            }
            else
            {
                retType = CloudOSRIType.LOCAL_DENIED;
                // do nothing. failed to proceed any more
                Utils.Log.Info(String.Format("Cloud OSRI Type: Denied!"));
            }

            // return result
            return retType;
        }
    }
}
