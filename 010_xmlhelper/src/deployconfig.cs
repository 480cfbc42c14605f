/*
 * Writes and reads deploy_config.xml in a download folder. The file's root holds an sos element,
 * then the windows_installers list that InstallerInfoWrapper builds and parses. The sos element
 * carries three copy-time estimates and three base-folder paths. Build assembles this tree and
 * saves it; the return value reflects only the directory check and the save. Parse loads the file,
 * fills its out values from the sos element (with defaults for whatever is absent), then passes
 * the root to InstallerInfoWrapper.Parse. GetBaseFolder reads one base-folder child of the sos
 * element on Parse's behalf.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;
using utilities;
using xmlhelper.Win;

namespace xmlhelper
{
    /// <summary>
    /// DeployConfig.Build
    /// DeployConfig.Parse
    /// </summary>
    public class DeployConfig
    {
        private const string FileName = "deploy_config.xml";

        private const string NodeTag_root = "root";

        private const string NodeTag_sos = "sos";

        private const string NodeTag_sos_estimated_seconds = "estimated_seconds";
        private const string NodeTag_soswim_estimated_seconds = "soswim_estimated_seconds";
        private const string NodeTag_winrewim_estimated_seconds = "winrewim_estimated_seconds";

        private const string NodeTag_sos_base_folder = "sos_base_folder";
        private const string NodeTag_soswim_base_folder = "soswim_base_folder";
        private const string NodeTag_winrewim_basef_folder = "winrewim_base_folder";

        private const string NodeTag_windows_installers = "windows_installers";
        private const string NodeTag_windows_installer = "installer";
       

        public static bool Build(string downloadBasePath, string sosRelativeBaseFolderDownload, string soswimRelativeBaseFolder, string winrewimRelativeBaseFolderDownload, List<InstallerInfo> windowsInstallers,
            int SOSCopyEstimatedSeconds, int SOSWimCopyEstimatedSeconds, int WinreWimCopyEstimatedSeconds)
        {
            // This check only logs; the directory test below decides whether anything is written.
            Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(downloadBasePath) && new DirectoryInfo(downloadBasePath).Exists, null);
            bool isSuccessful = false;
            DirectoryInfo dir = new DirectoryInfo(downloadBasePath);
            if (dir != null && dir.Exists)
            {
                XElement installersNode;
                // The installer result is only logged here, because the save below sets
                // isSuccessful again. The return value therefore depends on the directory existing
                // and the save succeeding.
                isSuccessful = InstallerInfoWrapper.Build(windowsInstallers, out installersNode);
                Utils.Log.FatalIf(isSuccessful,null);

                // Under sos come the three estimates, then the three base folders; Parse looks
                // each one up by name, not by position.
                XElement rootNode = new XElement(NodeTag_root
                    //sos node
                    ,new XElement(NodeTag_sos,
                        new XElement(NodeTag_sos_estimated_seconds, SOSCopyEstimatedSeconds),
                        new XElement(NodeTag_soswim_estimated_seconds, SOSWimCopyEstimatedSeconds),
                        new XElement(NodeTag_winrewim_estimated_seconds, WinreWimCopyEstimatedSeconds),
                        new XElement(NodeTag_sos_base_folder, sosRelativeBaseFolderDownload),
                        new XElement(NodeTag_soswim_base_folder, soswimRelativeBaseFolder),
                        new XElement(NodeTag_winrewim_basef_folder, winrewimRelativeBaseFolderDownload)
                    )
                    , installersNode
                );

                XDocument xmlDoc = new XDocument();
                xmlDoc.Add(rootNode);


                // The file always lands directly under downloadBasePath as deploy_config.xml,
                // built the same way Parse builds its path.
                string strCfgFileFullName = Utils.UnifyFileFullName(downloadBasePath + "\\" + FileName);
                // Any exception from Save is logged and leaves isSuccessful false instead of
                // propagating.
                try
                {
                    xmlDoc.Save(strCfgFileFullName);
                    isSuccessful = true;
                }
                catch (Exception ex)
                {
                    Utils.Log.Fatal("doc.Save exception:" + ex);
                }
            }
            else
            {
                Utils.Log.Fatal("Coding miss");
            }

            Utils.Log.Info("DeployConfig.Build isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        public static bool Parse(string downloadBasePath, out string sos_base_folder, out string soswim_base_folder, out string winrewim_base_folder, out List<InstallerInfo> windowsInstallers, out int SOSCopyEstimatedSeconds, out int SOSwimCopyEstimatedSeconds, out int WinReCopyEstimatedSeconds)
        {
            Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(downloadBasePath) && new DirectoryInfo(downloadBasePath).Exists, null);

            bool isSuccessful = false;
            sos_base_folder = null;
            soswim_base_folder = null;
            winrewim_base_folder = null;
            windowsInstallers = null;
            // These defaults (8, 37 and 32 seconds) are returned whenever the file, the sos
            // element or a parsable estimate is missing.
            SOSCopyEstimatedSeconds = 8;
            SOSwimCopyEstimatedSeconds = 37;
            WinReCopyEstimatedSeconds = 32;


            string strCfgFileFullName = Utils.UnifyFileFullName(downloadBasePath + "\\" + FileName);

            // A missing file returns false, with all three folders and the installer list null.
            if (!File.Exists(strCfgFileFullName))
            {
                Utils.Log.Error("DeployConfig isn't found:" + strCfgFileFullName);
                return isSuccessful;
            }

            //Load the document
            XDocument xmlDoc = XDocument.Load(strCfgFileFullName);

            // The Load call above is not inside a try, so malformed XML throws out of Parse.
            XElement rootNode = xmlDoc.Root;
            XElement sosNode = rootNode.Element(NodeTag_sos);
            if (sosNode == null)
            {
                Utils.Log.Warning("DeployConfig SOS node doesn't exist");
            }
            else
            {
                // A missing estimate element makes .Value throw, and the catch handles it.
                // Estimates parsed before that point keep their values and later ones keep
                // defaults. Example: sos_estimated_seconds "10" with soswim_estimated_seconds
                // missing gives 10, 37 and 32.
                try
                {
                    int tmp;
                    if (int.TryParse(sosNode.Element(NodeTag_sos_estimated_seconds).Value, out tmp))
                    {
                        SOSCopyEstimatedSeconds = tmp;
                    }
                    if (int.TryParse(sosNode.Element(NodeTag_soswim_estimated_seconds).Value, out tmp))
                    {
                        SOSwimCopyEstimatedSeconds = tmp;
                    }
                    if (int.TryParse(sosNode.Element(NodeTag_winrewim_estimated_seconds).Value, out tmp))
                    {
                        WinReCopyEstimatedSeconds = tmp;
                    }

                }
                catch (Exception)
                {
                    Utils.Log.Warning("DeployConfig NodeTag_sos_estimated_seconds node doesn't exist");
                }
                // The | in |= does not short-circuit, so all three base folders are always read.
                // The result is true if any one of them exists.
                isSuccessful = GetBaseFolder(ref sosNode, NodeTag_sos_base_folder, out sos_base_folder);
                isSuccessful |= GetBaseFolder(ref sosNode, NodeTag_soswim_base_folder, out soswim_base_folder);
                isSuccessful |= GetBaseFolder(ref sosNode, NodeTag_winrewim_basef_folder, out winrewim_base_folder);
            }


            //windows installers
            bool isWinInstallerSuccessful =
                 InstallerInfoWrapper.Parse(rootNode, out windowsInstallers);
           // The overall result is true when at least one base folder or the windows_installers
           // element was found; a missing sos element only logs a warning.
           isSuccessful |= isWinInstallerSuccessful;
            
            Utils.Log.Info("DeployConfig.Parse isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        /// <summary>
        /// Returns the child's text even when it is empty or whitespace, which is only logged. It
        /// returns false and null only when the child element is absent.
        /// </summary>
        private static bool GetBaseFolder(ref XElement sosNode, string strNodeAttributeName,out string strBaseFolder)
        {
            bool isSuccessful = false;
            strBaseFolder = null;
            XElement baseFolderNode = sosNode.Element(strNodeAttributeName);

            if (baseFolderNode != null)
            {
                Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(baseFolderNode.Value), "BaseFolderNode.Value is empty!");
                strBaseFolder = baseFolderNode.Value;
                isSuccessful = true;
            }
            else
            {
                Utils.Log.Error("DeployConfig SOS base folder doesn't exit in XML!");
            }
            return isSuccessful;
        }
    }
}
