using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

namespace utilities
{
    /// <summary>
    /// Builds an XML manifest of files, recording for each a target_path relative to a mount prefix
    /// and the file's MD5. Nodes are added under the localfiles root, which is the document's last
    /// child.
    /// </summary>
    public class ManifestDumper
    {
        protected string tag_root = "localfiles";
        protected string tag_filenode = "filenode";
        protected string tag_targetpath = "target_path";
        protected string tag_md5 = "md5";
        protected string tag_info = "info";
        protected string tag_base_installer_path = "base_installer_path";
        private XmlDocument _dumper = new XmlDocument();

        public ManifestDumper()
        {
            _dumper.AppendChild(_dumper.CreateXmlDeclaration("1.0", "utf-8", null));
            _dumper.AppendChild(_dumper.CreateElement(tag_root));
        }

        /// <summary>
        /// Each key is a directory relative to strMountdir, and each value names files in it. A "*"
        /// entry means the whole tree under that directory is added. Missing directories or files
        /// are skipped silently.
        /// </summary>
        public void gen_filenode_by_Files( string strMountdir,  Dictionary<string, List<string>> ScanFiles)
        {
            if (ScanFiles.Count == 0)
            {
                Utils.Log.Error("generate manifest fail because file count is zero");
                return;
            }
            foreach (KeyValuePair<string, List<string>> eachdir in ScanFiles)
            {
                Utils.Log.Debug("Mountdir :" + strMountdir + "relative dir:" + eachdir.Key);
                try
                {
                    string s_full_path = Path.Combine(strMountdir, Utils.UnifyFileFullName(eachdir.Key));
                    if (!Directory.Exists(s_full_path) || eachdir.Value.Count == 0)
                    {
                        continue;
                    }
                    if (eachdir.Value.Exists(e => string.Equals("*", e)))
                    {
                        gen_filenode_by_path(s_full_path, strMountdir);
                    }
                    else
                    {
                        foreach (string str in eachdir.Value)
                        {
                            string s1;
                            s1 = Path.Combine(s_full_path, str);
                            if (File.Exists(s1))
                            {
                                XmlNode fn = _dumper.LastChild.AppendChild(_dumper.CreateElement(tag_filenode));
                                XmlNode tp = _dumper.CreateElement(tag_targetpath);
                                // Every occurrence of the mount path is removed, not only the
                                // leading one, so a path containing it twice loses both. For
                                // example, C:\m with C:\m\a\x.dll gives \a\x.dll.
                                tp.InnerText = s1.Replace(strMountdir, String.Empty);
                                fn.AppendChild(tp);
                                tp = _dumper.CreateElement(tag_md5);
                                tp.InnerText = Utils.GenerateMD5FromFile(s1);
                                fn.AppendChild(tp);
                            }
                        
                        }
                    }

                
                }
                catch (Exception ee)
                {
                    Utils.Log.Error("gen manifest xml:" + ee.Message);
                }
            }
        }
        /// <summary>
        /// Recurses depth-first and skips system files and directories. ignore_path matches either
        /// the full path or the path with pref removed, case-insensitively. Errors on single
        /// entries are swallowed, so unreadable files just go missing from the manifest.
        /// </summary>
        public void gen_filenode_by_path(string path, string pref = null, List<string> ignore_path = null)
        {
            DirectoryInfo dir_info = new DirectoryInfo(path);
            FileInfo[] files = dir_info.GetFiles();
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo fi = files[i];
                try
                {
                    if (fi.Attributes.HasFlag(FileAttributes.System))
                    {
                        continue;
                    }
                    if (ignore_path != null)
                    {
                        if (ignore_path.Find(s => s.ToLower().Equals(fi.FullName.ToLower())) != null ||
                            pref != null && ignore_path.Find(s => s.ToLower().Equals(fi.FullName.Replace(pref, string.Empty).ToLower())) != null)
                        {
                            continue;
                        }
                    }
                    XmlNode fn = _dumper.LastChild.AppendChild(_dumper.CreateElement(tag_filenode));
                    XmlNode tp = _dumper.CreateElement(tag_targetpath);
                    if (pref != null && pref != string.Empty)
                    {
                        tp.InnerText = fi.FullName.Replace(pref, string.Empty);
                    }
                    else
                    {
                        tp.InnerText = fi.FullName;
                    }
                    fn.AppendChild(tp);
                    tp = _dumper.CreateElement(tag_md5);
                    tp.InnerText = Utils.GenerateMD5FromFile(fi.FullName);
                    fn.AppendChild(tp);
                }
                catch (Exception)
                {
                }
            }

            DirectoryInfo[] dirList = dir_info.GetDirectories();
            for (int j = 0; j < dirList.Length; j++)
            {
                DirectoryInfo di = dirList[j];
                try
                {
                    if (di.Attributes.HasFlag(FileAttributes.System))
                    {
                        continue;
                    }
                    if (ignore_path != null)
                    {
                        if (ignore_path.Find(s => s.ToLower().Equals(di.FullName.ToLower())) != null ||
                             pref != null && ignore_path.Find(s => s.ToLower().Equals(di.FullName.Replace(pref, string.Empty).ToLower())) != null)
                        {
                            continue;
                        }
                    }
                    gen_filenode_by_path(di.FullName, pref, ignore_path);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// A null or empty path writes nothing. Any existing file is deleted first, and the target
        /// directory is created.
        /// </summary>
        public void dump(string path)
        {
            if (path == null || path == string.Empty)
            {
                return;
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _dumper.Save(path);
        }

        public static void dump_dellsupport(string src)
        {
            string dest_new = DorviNor.MainOSContents.GetPartLocalManPath("DELLSUPPORT");
            ManifestDumper dataset = new ManifestDumper();
            if (Directory.Exists(src))
            {
                // These entries are relative to src because src is also the prefix removed before
                // matching. For example, src\Logs is skipped as \Logs.
                List<string> ignore_path = new List<string>() { @"\Logs", @"\telemetry\events.xml", @"\sources",@"\data" };
                dataset.gen_filenode_by_path(src, src, ignore_path);
            }
            dataset.dump(dest_new);
        }

        public static void dump_esp(string src)
        {
            string dest_new = DorviNor.MainOSContents.GetPartLocalManPath("ESP");
            // The prefix is the partition root, not espsrc, so target paths keep \EFI\Torritix and
            // match the ignore entry.
            string espsrc = Path.Combine(src, @"EFI\Torritix");
            ManifestDumper dataset = new ManifestDumper();

            if (Directory.Exists(espsrc))
            {
                List<string> ignore_path = new List<string>() { @"\EFI\Torritix\Logs" };
                dataset.gen_filenode_by_path(espsrc, src, ignore_path);
            }
            dataset.dump(dest_new);
        }
    }
}
