/*
 * Writes and reads an XML file of installer results under a base directory; each subclass fixes
 * the file name through the constructor. Build turns a retry string and a list of
 * InstallResultInfo into a result root. That root holds an optional RetryUpdate element and an
 * installers element with one installer child per entry, each ending with a program element made
 * by Common.ProgramNodeConfig. Parse loads the same layout back and calls ParseInstallerNode for
 * each installer child. Clean deletes the file. The element names below are shared by Build and
 * ParseInstallerNode, so renaming one means changing both the writing and the reading side.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using utilities;

namespace xmlhelper.Result
{
    public abstract class GeneralInstallResultWrapper
    {
        // used by deploy/install task
        const string NodeTag_root = "result";

        // NOTE: field RetryUpdate can be empty sometimes
        const string NodeTag_installers = "installers";
        const string NodeTag_installers_installer = "installer";
        const string NodeTag_RetryUpdate = "RetryUpdate";

        // used by GUI
        const string NodeTag_log_log_full_path = "log_full_path";
        /// <summary>
        /// Same text as NodeTag_returncode; Build and ParseInstallerNode use only
        /// NodeTag_returncode.
        /// </summary>
        const string NodeTag_log_log_returncode = "returncode";


        const string NodeTag_returncode  = "returncode";

        const string NodeTag_need_restart     = "need_restart";
        const string NodeTag_fail_reason      = "fail_reason";
        const string NodeTag_warning_message = "warning_message";

        /// <summary>
        /// File name joined to the base path in Clean, Build and Parse; set once by the subclass
        /// constructor.
        /// </summary>
        readonly string _fileName;

        public GeneralInstallResultWrapper(string fileName)
        {
            _fileName = fileName;
        }

        public void Clean(string basePath)
        {
            // A null basePath makes Clean do nothing, a missing file is skipped, and any error
            // from File.Delete is swallowed, so Clean never reports a failure.
            if (null != basePath) // null == default path
            {
                String strFullName = Utils.UnifyFileFullName(basePath + "\\" + _fileName);
                if (File.Exists(strFullName))
                {
                    try
                    {
                        File.Delete(strFullName);
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        // NOTE: resultList option
        public bool Build(string basePath, string strRetryUpdate, List<InstallResultInfo> resultList)
        {
            Utils.Log.FatalIf(!String.IsNullOrWhiteSpace(basePath) && new DirectoryInfo(basePath).Exists);
            String strFullName = Utils.UnifyFileFullName(basePath + "\\" + _fileName);

            // The document is built only when Utils.CreateFileDirectory returns true for the
            // file's path; otherwise the method logs and returns false.
            bool isSuccessful = Utils.CreateFileDirectory(strFullName);
            if (isSuccessful)
            {
                XElement resultsElm = new XElement(NodeTag_root);

                // RetryUpdate is written only for a non-empty string, so a file built with an
                // empty or null string gives null for it in Parse.
                if (!String.IsNullOrEmpty(strRetryUpdate))
                {
                    var retryElm = new XElement(NodeTag_RetryUpdate);
                    retryElm.Value = strRetryUpdate;

                    resultsElm.Add(retryElm);
                }

                // create installers node
                var installersTopElm = new XElement(NodeTag_installers);
                // A null or empty list still writes an empty installers element, which Parse reads
                // back as success with an empty list.
                if ((null != resultList) && 0 < resultList.Count)
                {
                    foreach (InstallResultInfo result in resultList)
                    {
                        // Each installer gets returncode, need_restart, fail_reason,
                        // warning_message and log_full_path, then the program element;
                        // ParseInstallerNode finds children by name, so their order is not needed
                        // for reading.
                        Utils.Log.FatalIf(Common.ProgramNodeConfig.Build(result.ProgInfo, out XElement prog));

                        // XElement writes the enum by its name, such as SUCCESS, and the bool as
                        // true or false; a null Fail_reason, Warning_message or LogFullPath
                        // becomes an empty element and is read back as an empty string, not null.
                        XElement installer = new XElement(
                                    NodeTag_installers_installer,
                                       new XElement(NodeTag_returncode, result.ResultCode),
                                       new XElement(NodeTag_need_restart, result.ShouldRestartSystem),
                                       new XElement(NodeTag_fail_reason, result.Fail_reason),
                                       new XElement(NodeTag_warning_message, result.Warning_message),
                                       new XElement(NodeTag_log_log_full_path, result.LogFullPath)

                           ,   prog // nodeType == ProgramNodeConfig.NodeTag_PROGRAM
                                  );

                        installersTopElm.Add(installer);
                    }
                }
                resultsElm.Add(installersTopElm);

                XDocument doc = new XDocument(resultsElm);
                try
                {
                    // XDocument.Save creates or overwrites the file; an exception is logged and
                    // makes the result false.
                    doc.Save(strFullName);
                    isSuccessful = true;
                }
                catch (Exception exp)
                {
                    Utils.Log.Fatal("doc.Save exception:" + exp);
                    isSuccessful = false;
                }
            }
            else
            {
                Utils.Log.Fatal("Coding miss");
            }

            Utils.Log.Info("GeneralInstallResultWrapper.Build isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        // parse one Installer to get result info
        public static bool ParseInstallerNode(XElement installerNode, out InstallResultInfo resultInfo)
        {
            // These values are only placeholders: each step below runs only if the previous one
            // succeeded, and resultInfo is null whenever any step fails.
            InstallResultCode resultCode = InstallResultCode.FAIL_UNKNOWN;
            bool shouldRestartSystem = false;
            string fail_reason = null;
            string warning_message = null;

            ProgramInfo pi = null;
            String logFullPath = null;

            // parse one installer node to get result info
            XElement node = installerNode.Element(NodeTag_returncode);
            // returncode is required; Enum.TryParse here is case-sensitive and takes a name or a
            // number, and a number outside the enum, such as 99, still parses and is kept as that
            // value.
            bool isSuccessful   = null != node && Enum.TryParse(node.Value, out resultCode);
            if (isSuccessful)
            {
                node = installerNode.Element(NodeTag_need_restart);
                // need_restart is required and must parse as a boolean, with case ignored, for
                // example True or false.
                isSuccessful = null != node && Boolean.TryParse(node.Value, out shouldRestartSystem);
            }

            // The program element is read by Common.ProgramNodeConfig, the counterpart of the call
            // Build uses to write it.
            if (isSuccessful)
            {
                // parse all "prog" nodes
                isSuccessful = Common.ProgramNodeConfig.ParseByParentElement(installerNode, out pi);
            }

            // The three text elements are optional, and a missing one gives null.
            if(isSuccessful)
            {
                node = installerNode.Element(NodeTag_fail_reason);
                fail_reason = node != null ? node.Value : null;

                node = installerNode.Element(NodeTag_warning_message);
                warning_message = node != null ? node.Value : null;

                node = installerNode.Element(NodeTag_log_log_full_path);
                logFullPath = node != null ? node.Value : null;
            }
 
            if (isSuccessful)
            {
                resultInfo = new InstallResultInfo(resultCode, shouldRestartSystem, pi, logFullPath, fail_reason, warning_message);
            }
            else
            {
                resultInfo = null;
            }

            Utils.Log.Info("GeneralInstallResultWrapper.ParseInstallerNode isSuccessful:" + isSuccessful);

            return isSuccessful;
        }


        /// <summary>
        /// 子安装器执行结果封装
        /// </summary>
        /// <param name="strRetryUpdate">空 / retry / reboot</param>
        /// <returns>解析成功返回真</returns>
        public bool Parse(string basePath, out string strRetryUpdate, out List<InstallResultInfo> resultList)
        {
            // Returns false when the file is missing, has no installers element, or any installer
            // fails to parse; both out values start as null so they are set on every path.
            bool isSuccessful = false;

            Utils.Log.FatalIf(Directory.Exists(basePath));
            String strFullName = Utils.UnifyFileFullName(basePath + "\\" + _fileName);

            resultList = null;
            strRetryUpdate = null;

            if (!new FileInfo(strFullName).Exists)
            {
                Utils.Log.Error("file (" + strFullName + ") doesn't exist");
            }
            else
            {
                // XDocument.Load throws on malformed XML, and this method does not catch it, so
                // the exception reaches the caller.
                XDocument doc = XDocument.Load(strFullName);
                if (null == doc || null == doc.Root)
                {
                    Utils.Log.Fatal("Load file failed");
                }
                else
                {
                    XElement resultsElm = doc.Root; // field

                    // parse RetryUpdate firstly
                    XElement retryUpdateElm = resultsElm.Element(NodeTag_RetryUpdate);
                    if (null != retryUpdateElm)
                    {
                        strRetryUpdate = retryUpdateElm.Value;
                    }

                    // parse resultList
                    XElement installersTopElm = resultsElm.Element(NodeTag_installers);
                    if (null == installersTopElm)
                    {
                        Utils.Log.Fatal("installersNode can't be found");
                    }
                    else
                    {
                        IEnumerable <XElement> installers = installersTopElm.Elements(NodeTag_installers_installer);

                        resultList = new List<InstallResultInfo>();
                        // Success is set before the loop, so an installers element with no
                        // installer children gives true with an empty list.
                        isSuccessful = true;

                        //
                        // parse program node
                        //
                        if (null != installers)
                        {
                            List<XElement> installerList = installers.ToList();
                            if (null != installerList && 0 < installerList.Count)
                            {
                                InstallResultInfo result;
                                foreach (XElement installerNode in installerList)
                                {
                                    // Parsing stops at the first installer that fails and returns
                                    // false, but resultList stays non-null and keeps the entries
                                    // read before it.
                                    if (ParseInstallerNode(installerNode, out result))
                                    {
                                        resultList.Add(result);
                                    }
                                    else
                                    {
                                        isSuccessful = false;
                                        break;
                                    }
                                }
                            }

                        }
                    }
                }
            }  // exist

            Utils.Log.Info("GeneralInstallResultWrapper.Parse isSuccessful:" + isSuccessful);
            return isSuccessful;
        }  
    }
}
