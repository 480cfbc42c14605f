/*
 * Decides whether the running OS build falls within a minimum and maximum version read from a
 * signed backend manifest. Either bound can be overridden by the caller's UpdateRequirement. The
 * out flag parseError separates a manifest that is missing, unreadable or has no usable range from
 * an OS that is simply out of range. Every failure path returns false.
 */
using System;
using System.IO;
using xmlhelper;
using MBLog;
using utilities;
using Excal;

namespace PrisaRix
{
    class ResolveOSVersion
    {
       /// <summary>
       /// Verify whether the client's os in in the range of required backend os
       /// </summary>
       /// <param name="updateRequirment">upload option params</param>
       /// <param name="backendManifestFilePath">local backend manifest file path</param>
       /// <param name="parseError">whether an error has occurred while parsing</param>
       /// <returns>If the return value is true, verification successful; otherwise</returns>
       public static bool VerifyBackendOSRange(UpdateRequirement updateRequirment, string backendManifestFilePath, out bool parseError)
       {
           bool isInRange = false;
           parseError = false;

           // Any failure to read the OS version returns false with parseError left false.
           var clientOsVer = SystemInfo.GetOsVer();
           if (string.IsNullOrEmpty(clientOsVer))
           {
               Logger.Error("VerifyBackendOSRange() get system's version failed.");
               return false;
           }

           Logger.Debug("VerifyBackendOSRange() get current system's version:" + clientOsVer);

           try
           {
               // The Version constructor throws on a non-numeric string; the catch below then
               // returns false.
               Version clientBuildVersion = new Version(clientOsVer);
               if (File.Exists(backendManifestFilePath))
               {
                   var rootNode = UpdateChecker.GetSignedManifestContentNode(backendManifestFilePath);
                   if (null != rootNode)
                   {
                       string MaxVersion;
                       string MinVersion;
                       // Whether the manifest yielded a range decides if checking goes on. Either
                       // override below sets it true, so an override lets the check proceed even
                       // when the manifest range could not be read.
                       isInRange = OsversionRange.GetVersionRange(rootNode, out MaxVersion, out MinVersion);

                       if (null != updateRequirment)
                       {
                           if (!string.IsNullOrEmpty(updateRequirment.OSMaxVersion))
                           {
                               Utils.Log.Debug(String.Format("Required Max OS version is overrode, oldValue={0}, newValue={1}", string.IsNullOrEmpty(MaxVersion) ? "Empty" : MaxVersion, updateRequirment.OSMaxVersion));
                               MaxVersion = updateRequirment.OSMaxVersion;
                               isInRange = true;
                           }
                           if (!string.IsNullOrEmpty(updateRequirment.OSMinVersion))
                           {
                               Utils.Log.Debug(String.Format("Required Min OS version is overrode, oldValue={0}, newValue={1}", string.IsNullOrEmpty(MinVersion) ? "Empty" : MinVersion, updateRequirment.OSMinVersion));
                               MinVersion = updateRequirment.OSMinVersion;
                               isInRange = true;
                           }
                       }

                       // A bound that is null or equals "any" in any letter case is skipped. Both
                       // bounds are inclusive, since a build equal to the bound passes.
                       if (isInRange)
                       {
                           Excal.SystemBuildInfo systemInfo = SystemBuildInfo.GetInstace();

                           Version versionMax;
                           // checking for Max version
                           if (null != MaxVersion && !String.Equals(MaxVersion, "any", StringComparison.OrdinalIgnoreCase))
                           {
                               Logger.Debug("maxValue " + MaxVersion);
                               Excal.SystemBuildInfo.GetInstace();
                               // GetBuildVersion turns the bound string into a Version. If it
                               // cannot, the OS counts as out of range, but parseError stays
                               // false.
                               versionMax = systemInfo.GetBuildVersion(MaxVersion);
                               if (null == versionMax)
                               {
                                   isInRange = false;
                               }
                               else if (versionMax.CompareTo(clientBuildVersion) < 0)
                               {
                                   isInRange = false;
                               }
                           }

                           Version versionMin;
                           // The minimum is checked only if the maximum check passed.
                           if (isInRange && null != MinVersion && !String.Equals(MinVersion, "any", StringComparison.OrdinalIgnoreCase))
                           {
                               Logger.Debug("minValue " + MinVersion);
                               versionMin = systemInfo.GetBuildVersion(MinVersion);
                               if (null == versionMin)
                               {
                                   isInRange = false;
                               }
                               else if (clientBuildVersion.CompareTo(versionMin) < 0)
                               {
                                   isInRange = false;
                               }
                           }
                       }
                       else
                       {
                           // No range was found in the manifest and no override was given, so this
                           // counts as a parse problem.
                           parseError = true;
                           isInRange = false;
                       }
                   }
                   else
                   {
                       Logger.Error("backendManifestFilePath load failed! " + backendManifestFilePath);
                       parseError = true;
                       isInRange = false;
                   }
               }
               else
               {
                   Logger.Fatal("backendManifestFilePath not exist! " + backendManifestFilePath);
                   parseError = true;
                   isInRange = false;
               }

           }  
           catch (Exception e)
           {
               // An exception returns false, and parseError keeps whatever value it already had.
               Logger.Error("VerifyBackendOSRange() error: " + e);
               isInRange = false;
           }
           return isInRange;
       }
        
    }
}
