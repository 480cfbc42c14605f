/*
 * Provides folder statistics and cleanup helpers, plus DirNode, an in-memory tree of a directory's
 * files and subdirectories. The FileSysUtils methods enumerate the disk on each call and turn
 * access or path errors into logged zero, null or empty results. A DirNode scans its whole subtree
 * once, in its constructor, by recursing through GetDirectories. Later lookups and totals walk
 * only that snapshot and never see later changes on disk. Reparse points are skipped for both
 * files and folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace utilities {
    public class FileSysUtils {

        /// <summary>
        /// file size optimize code
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static long CalculateFolderSize(string folder) {
            // Directory.GetFiles builds the full recursive list before the loop, so an access
            // error anywhere below the folder returns 0 rather than a partial sum. A missing
            // folder also gives 0, and errors other than UnauthorizedAccessException propagate.
            long folderSize = 0;
            try {
                if (!Directory.Exists(folder)) {
                    return folderSize;
                }
                string[] Files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                foreach (string file in Files) {
                    FileInfo fi = new FileInfo(file);
                    folderSize += fi.Length;
                }
            } catch (UnauthorizedAccessException ex) {
                MBLog.Logger.Fatal("CalculateFolderSize failed with {0}", ex.Message);
            }
            return folderSize;
        }

        /// <summary>
        /// Counts all files in the folder and its subfolders.
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static long CalculateFolderFiles(string folder) {
            // Counts files recursively. The result is 0 for a missing folder, or when access is
            // denied anywhere in the tree.
            long folderSize = 0;
            try {
                if (!Directory.Exists(folder)) {
                    return folderSize;
                }
                string[] Files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                return Files.Length;
            } catch (UnauthorizedAccessException ex) {
                MBLog.Logger.Fatal("CalculateFolderSize failed with {0}", ex.Message);
            }
            return folderSize;
        }
        public static List<FileInfo> ScanFolderFiles(string folder)
        {
            // Callers must tell two outcomes apart: null means the folder does not exist, while an
            // access error gives an empty list.
            List<FileInfo> FilesInfo = new List<FileInfo>();
            try
            {
                if (!Directory.Exists(folder))
                {
                    return null;
                }
                string[] Files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                foreach (string file in Files)
                {
                    FileInfo fi = new FileInfo(file);
                    FilesInfo.Add(fi);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                MBLog.Logger.Fatal("CalculateFolderSize failed with {0}", ex.Message);
            }
            return FilesInfo;
        }

        /// <summary>
        /// description:try to remove directory via given fullpath
        /// </summary>
        /// <param name="directoryFullPath"></param>
        public static void TryToDeleteDirectory(string directoryFullPath) {
            // Directory.Delete without recursion removes only an empty directory. A non-empty one
            // throws, and that exception is caught and logged, so the directory stays in place.
            if (System.IO.Directory.Exists(directoryFullPath)) {
                try {
                    System.IO.Directory.Delete(directoryFullPath);
                } catch (System.Exception ex) {
                    MBLog.Logger.Error("Directory deleting failed with {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Get valid full path else return empty string.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetValidFullPath(string path)
        {
            // Path.GetFullPath resolves relative paths against the current directory. Null or
            // malformed input is logged and yields an empty string.
            string fullPath = string.Empty;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                utilities.Utils.Log.Error("GetValidFullPath failed with exception: " + ex.Message.ToString());
            }
            return fullPath;
        }
    }
    #region Subsetting utils

    //Subsetting backup
    //Builds a tree of the folders and files below a root path

    public class FileNode
    {
        /// <summary>
        /// Key is the path string as it was enumerated, Path is the FileInfo.FullName of the same
        /// file, and Size is its length in bytes.
        /// </summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public string Path { get; set; }
    }

    public class DirNode
    {
        public string Root { get; set; }
        public List<DirNode> subDirectories;
        public List<FileNode> subFiles;
        public DirNode(string root)
        {
            // Trailing separators are removed so that Root compares cleanly in lookups. A bare
            // drive such as C: would mean the current directory on that drive, so a separator is
            // added back for scanning: root C:\ gives Root C: and scanPath C:\.
            Root = root.TrimEnd(Path.DirectorySeparatorChar);
            string scanPath = Root.EndsWith(Path.VolumeSeparatorChar.ToString()) ? Root + Path.DirectorySeparatorChar : Root;
            subDirectories = new List<DirNode>();
            subFiles = new List<FileNode>();
            // Scanning happens here and is recursive: each subdirectory's DirNode scans its own
            // subtree before this constructor returns.
            subFiles.AddRange(GetFiles(scanPath));
            subDirectories.AddRange(GetDirectories(scanPath));
        }
        /// <summary>
        ///  /找到子目录
        /// </summary>
        /// <param name="subdirpath"></param>
        /// <returns></returns>
        public DirNode WalksubDirTree(string subdirpath)
        {
            // Descends by case-insensitive prefix. A child matches when subdirpath equals its Root
            // or continues it after a separator, so C:\database\x does not match a child C:\data.
            // Null means no node in the tree has that path.
            if (subdirpath.Equals(Root, StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }

            foreach (var subdir in subDirectories)
            {
                if (subdirpath.Equals(subdir.Root, StringComparison.OrdinalIgnoreCase)
                    || subdirpath.StartsWith(subdir.Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return subdir.WalksubDirTree(subdirpath);
                }
            }
            return null;
        }

        public DirNode FindDir(string dirpath)
        {
            // The Contains check is a case-sensitive substring test, made before the
            // case-insensitive walk.
            dirpath = dirpath.TrimEnd(Path.DirectorySeparatorChar);
            if (!dirpath.Contains(this.Root))
                return null;

            return this.WalksubDirTree(dirpath);
        }
        public FileNode FindFile(string filepath)
        {
            // The parent directory is the text before the last separator, e.g. C:\a\b.txt gives
            // C:\a. The filepath must contain a separator, or Substring throws.
            string filedir = filepath.Substring(0, filepath.LastIndexOf(Path.DirectorySeparatorChar));
            DirNode resultDir = FindDir(filedir);
            if (resultDir != null)
            {
                foreach (var resultFile in resultDir.subFiles)
                {
                    if (resultFile.Path.Equals(filepath, StringComparison.OrdinalIgnoreCase))
                    {
                        return resultFile;
                    }
                }
            }
            return null;
        }

        public long GetAllFileSize()
        {
            // Sums the file sizes of this node and, recursively, of every descendant. Skipped
            // reparse points and files that could not be read are not counted.
            var allFileSize = 0L;
            foreach (var subfile in subFiles)
            {
                allFileSize += subfile.Size;
            }
            foreach (var subdir in subDirectories)
            {
                allFileSize += subdir.GetAllFileSize();
            }
            return allFileSize;
        }

        //For RM_C-CHM208-267
        public List<String> GetAllFiles()
        {
            // Returns full paths: this node's files first, then each subdirectory's files, depth
            // first.
            var filesList = new List<String>();
            foreach (var subfile in subFiles)
            {
                filesList.Add(subfile.Path);
            }
            foreach (var subdir in subDirectories)
            {
                filesList.AddRange(subdir.GetAllFiles());
            }
            return filesList;
        }

        /// <summary>
        /// 获取文件路径
        /// </summary>
        /// <param name="path"></param>
        /// <param name="includeSubdirectories"></param>
        /// <returns></returns>
        private List<FileNode> GetFiles(string path, bool includeSubdirectories = false)
        {
            List<FileNode> fileList = new List<FileNode>();   //采用Dictionary会出错，复制的时候，遍历会报错
            try
            {
                // DriveInfo takes the drive of the path, and a drive that is not ready yields an
                // empty list. Only the top level is read, because the constructor never passes
                // includeSubdirectories.
                DriveInfo drive = new DriveInfo(path);
                if (!drive.IsReady)
                    return fileList;

                string[] files = (includeSubdirectories)
                               ? Directory.GetFiles(path, "*.*", SearchOption.AllDirectories)
                               : Directory.GetFiles(path);

                foreach (string file in files)
                {
                    try
                    {
                        //exclude symlink
                        FileInfo fileInfo = new FileInfo(file);
                        // Reparse-point files, such as symbolic links, are left out.
                        if (!fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        {
                            FileNode fileNode = new FileNode
                            {
                                Key = file,
                                Name = file.Substring(file.LastIndexOf(Path.DirectorySeparatorChar) + 1),
                                Path = fileInfo.FullName,
                                Size = fileInfo.Length
                            };
                            fileList.Add(fileNode);
                        }
                    }
                    catch (PathTooLongException)
                    {
                        //System.PathTooLongException: The specified path, file name, or
                        //both are too long. The fully qualified file name must be less than 260 characters,
                        //and the directory name must be less than 248 characters
                        //ignore the excpetion , since it is normal when file path is too long and cannnot be accessed by File stream, so ignore it directly.
                        continue;
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure ends the scan of this directory, keeping the files collected
                // so far.
                Utils.Log.Fatal(string.Format("GetFiles {0} caused exception {1}", path, e.ToString()));
            }

            return fileList;
        }

        private List<DirNode> GetDirectories(string path)
        {
            List<DirNode> dirList = new List<DirNode>();
            try
            {
                DriveInfo drive = new DriveInfo(path);
                if (!drive.IsReady)
                    return dirList;
                // Each non-reparse subdirectory becomes a DirNode that scans itself at once.
                // Skipping reparse points keeps junctions from pulling in other trees or looping
                // back.
                foreach (string folder in Directory.GetDirectories(path))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(folder);
                    //exclude symlink
                    if (!dirInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        DirNode dirNode = new DirNode(dirInfo.FullName);
                        dirList.Add(dirNode);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure while listing subdirectories leaves this node with the children built
                // so far.
                Utils.Log.Fatal(string.Format("GetDirectories {0} caused exception {1}", path, e.ToString()));
            }
            return dirList;
        }
    }
    #endregion
}
