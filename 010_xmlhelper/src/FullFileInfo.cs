/*
 * Describes files and actions for backend updates. FullFileInfo holds a file's target path, MD5,
 * URL, container and flags. LocalFileInfo extends it and compares itself with a BackendFileInfo, a
 * wrapper around a server-side FullFileInfo, by normalized path and MD5. DeleteNodeInfo is a fixed
 * record of one delete or registry entry, as written and read by SOSAction.
 */
using System;
using System.Linq;
using System.Text;
using utilities;

namespace xmlhelper
{
    public class FullFileInfo 
    {
        public string TargetPath { get; private set; }
        public string MD5 { get; private set; }
        public string URL { get; set; }
        public string Container { get; set; }
        public bool DriverInject { get; set; }
        public bool PlatformSupport { get; set; }
        public string OsVersion { get; set;}

        /// <summary>
        /// Prepends prevPath with no separator added, so the caller supplies it: "C:\sos" plus
        /// "\a\b.dll" gives "C:\sos\a\b.dll". It is the only way to change TargetPath after
        /// construction.
        /// </summary>
        public void AddPrevPath(string prevPath)
        {
            TargetPath = prevPath + TargetPath;
        }

        public FullFileInfo(string targetPath, string md5, string url, string strContainer, bool driverInject = false, bool platformSupport = true, string strVer = "any")
        {
            TargetPath = targetPath;
            MD5 = md5;
            URL = url;
            Container = strContainer;
            DriverInject = driverInject;
            PlatformSupport = platformSupport;
            // A null version is stored as an empty string, not as the default "any".
            OsVersion = (strVer != null) ? strVer : string.Empty;
        }
        /// <summary>
        /// Copies every property value through the main constructor; an empty OsVersion stays
        /// empty.
        /// </summary>
        public FullFileInfo(FullFileInfo fullInfo)
            : this(fullInfo.TargetPath, fullInfo.MD5, fullInfo.URL, fullInfo.Container, fullInfo.DriverInject, fullInfo.PlatformSupport, fullInfo.OsVersion)
        {
        }
        /// <summary>
        /// Leaves out PlatformSupport and OsVersion, and the driverInject label has no colon, so
        /// the text ends like ", container:\windows, driverInjectFalse".
        /// </summary>
        public override string ToString()
        {
            var strBuilder = new StringBuilder();
            strBuilder.Append("TargetPath:")
                      .Append(TargetPath)
                      .Append(", MD5:")
                      .Append(MD5)
                      .Append(", URL:")
                      .Append(URL)
                      .Append(", container:")
                      .Append(Container)
                      .Append(", driverInject")
                      .Append(DriverInject);
            return strBuilder.ToString();
        }

    }

    public class DeleteNodeInfo
    {
        public PartitionType Partition { get; private set; }
        public bool IsRegisterKey { get; private set; }
        public string TargetPath { get; private set; }
        public string NewData { get; private set; }
        public string Container { get; private set; }
        public bool IsMirror { get; private set; }
        //If this file is for new release which contains registry info or new delete node.
        public bool IfNewRelease {get; private set; }
        /// <summary>
        /// Every property is set only here. SOSAction.Parse does not pass ifNewRelease, so nodes
        /// read back from actions.xml have it false.
        /// </summary>
        public DeleteNodeInfo(PartitionType part, bool reg, string path, string data, string container = null, bool isMirror = false, bool ifNewRelease = false)
        {
            Partition = part;
            IsRegisterKey = reg;
            TargetPath = path;
            NewData = data;
            Container = container;
            IsMirror = isMirror;
            IfNewRelease = ifNewRelease;
        }
    }
    
    public class BackendFileInfo
    {
        public FullFileInfo FileInfo { get; private set; }
        /// <summary>
        /// Holds the given instance itself, not a copy, so later changes to it, such as
        /// AddPrevPath, show through FileInfo.
        /// </summary>
        public BackendFileInfo(FullFileInfo fullInfo)
        {
            Utils.Log.FatalIf(fullInfo.URL != null, "URL in ServerFileInfo must be valid!");
            FileInfo = fullInfo;
        }
    }

    public class LocalFileInfo: FullFileInfo
    {
        /// <summary>
        /// Copies fullInfo through the base copy constructor, so later changes to fullInfo do not
        /// reach this object.
        /// </summary>
        public LocalFileInfo(FullFileInfo fullInfo)
            : base(fullInfo)
        {
            Utils.Log.FatalIf(fullInfo.URL == null, "URL in LocalFileInfo must be invalid!");
        }

        /// <summary>
        /// Both paths get a leading backslash before Utils.UnifyFileFullName, so one written with
        /// and one without it go through the same normalization; the results are then compared with
        /// case-sensitive ordinal Equals.
        /// </summary>
        public bool hasSameFileName(BackendFileInfo backendFile)
        {
            Utils.Log.FatalIf(URL == null && backendFile.FileInfo.URL != null, "this must be local file, parameter must be server file!");
            string thisFile = Utils.UnifyFileFullName("\\" + this.TargetPath);
            string otherFile = Utils.UnifyFileFullName("\\" + backendFile.FileInfo.TargetPath);
            
            return thisFile.Equals(otherFile);
        }

        /// <summary>
        /// True only when the names match as in hasSameFileName and the MD5 strings also match
        /// through InnerUtils.isStringEqualIgoreCase.
        /// </summary>
        public bool isSameFile(BackendFileInfo serverFile)
        {
            Utils.Log.FatalIf(URL == null && serverFile.FileInfo.URL != null, "this must be local file, parameter must be server file!");
            return hasSameFileName(serverFile) && InnerUtils.isStringEqualIgoreCase(this.MD5, serverFile.FileInfo.MD5);
        }

    }
}
