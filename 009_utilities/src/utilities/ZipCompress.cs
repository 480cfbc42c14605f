using System;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace utilities {
    /// <summary>
    /// a simple class to zip the file name, support the following feature
    /// 1) zip single file
    /// 2) zip whole folder
    /// 3) zip partial folder
    /// Intead of using 3rdparty tool for windows command-line (7za.exe, tar.exe, cab.exe, etc), this class utilize
    /// the open-source lib provide on http://dotnetzip.codeplex.com/releases/view/108149
    /// </summary>
    public class ZipCompress {
        /// <summary>
        /// zip single file and save the compressed file in the path passed in.
        /// </summary>
        /// <param name="zipName">complete zip name</param>
        /// <param name="filePath">the file which will be compressed</param>
        /// <returns>
        /// zero: OK
        /// not zero: errors occured when zip process
        /// </returns>
        /// 
        public int ZipSingleFile(string zipName, string filePath)
        {
            // Passing null means no folder prefix, so the file is stored under "./" inside the
            // archive.
            return ZipSingleFile(zipName, filePath, null);
        }

        /// <summary>
        /// zip single file and save the compressed file in the path passed in.
        /// </summary>
        /// <param name="zipName">complete zip name</param>
        /// <param name="filePath">the file which will be compressed</param>
        /// <param name="prefixDir">directory prefix added to be compressed file path.</param>
        /// <returns>
        /// zero: OK
        /// not zero: errors occured when zip process
        /// </returns>
        /// 
        public int ZipSingleFile(string zipName, string filePath, string prefixDir) {
            if (!File.Exists(filePath))
            {
                MBLog.Logger.Info(logPrefix + "Can't fould file " + filePath);
                return (-1);
            }
            MBLog.Logger.Debug("Zip file path: " + filePath); 
            //
            if (prefixDir != null)
            {
                // Trimming and then appending one backslash leaves exactly one separator, e.g.
                // "logs\\" or "logs" both become "logs\".
                dirPrefix = prefixDir.TrimEnd(new char[] { '\\' }) + "\\";
            }
            //
            int nIndex = filePath.LastIndexOf('\\');           
            // With no backslash in the path, LastIndexOf returns -1 and the whole path is taken as
            // the name.
            string extName = filePath.Substring(nIndex + 1);
            //
            FileStream outFileStream = null;
            try
            {
                // Opens zipName if it already exists, so the file is added to the entries already
                // there instead of replacing the archive.
                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(zipName))
                {
                    // A value of -1 turns off parallel deflate, so each entry is compressed on one
                    // thread.
                    zip.ParallelDeflateThreshold = -1;
                    zip.UseZip64WhenSaving  = Ionic.Zip.Zip64Option.AsNecessary;
                    zip.AlternateEncoding = Encoding.UTF8;
                    // Entry names are always written in UTF-8, so non-ASCII file names keep their
                    // characters.
                    zip.AlternateEncodingUsage = Ionic.Zip.ZipOption.Always;
                    // 1073741824 bytes is 1 GiB; output larger than that is written as a split
                    // archive made of several segment files.
                    zip.MaxOutputSegmentSize = 1073741824;
                    if (prefixDir != null)
                    {
                        zip.AddFile(filePath, dirPrefix);
                    }else
                    {
                        zip.AddFile(filePath, "./");
                    }
                    // write the zip file
                    zip.Save();
                }
            }
            catch (System.Exception ex)
            {
                MBLog.Logger.Info(logPrefix + ex.Message); 
                //
                // Check if the issue is out of space issue.
                // (0x27) == ERROR_HANDLE_DISK_FULL(39), (0x70) == ERROR_DISK_FULL(112)
                if (((ex.HResult & 0xFFFF) == DISK_FULL) || ((ex.HResult & 0xFFFF) == NOENOUGHT_DISK_SPACE))
                {
                    return (-2); //low disk space
                }

                // Any other failure hands the raw HResult back, so callers must treat every
                // nonzero value as an error, not only -1 and -2.
                return ex.HResult;
            }
            finally
            {
                // close
                if (outFileStream != null)
                {
                    try
                    {
                        outFileStream.Close();
                    }
                    catch (Exception closeError)
                    {
                        MBLog.Logger.Info(logPrefix + closeError.Message);
                    }
                }
            }

            return 0;//OK
        }
        /// <summary>
        /// Parent folder of the zipped root, ending in a backslash; it is removed from each full
        /// path so entry names begin with the root folder's own name.
        /// </summary>
        private string rootPrefix;
        /// <summary>
        /// Set by ZipFolder before it calls ZipDirectory and used inside that recursion; it is not
        /// valid outside those calls.
        /// </summary>
        private ZipArchive logArchive;
        /// <summary>
        /// Shared by every call on this instance, so one ZipCompress must not zip two things at the
        /// same time.
        /// </summary>
        private string dirPrefix;       //relative directory path to root path 

        /// <summary>
        /// to level directory end in zip file
        /// </summary>
        /// <param name="zipName"></param>
        /// <param name="rootPath"></param>
        /// <returns></returns>
        private int ZipDirectory(string zipName, string rootPath)
        {
            //Zip high-level directory first
            string[] dirs = Directory.GetDirectories(rootPath);
            // Subfolders are handled first, recursing depth-first before this folder's own files
            // are added.
            foreach (string dir in dirs) {
                int subResult = ZipDirectory(zipName, dir);
                if (subResult != 0) {
                    if (File.Exists(zipName)){
                        // A failing subfolder stops the run and its error code is passed up to
                        // the caller.
                        return subResult;
                    }
                    MBLog.Logger.Info("Failed to write zip file");
                    return (-1);
                }
            }
           string[] files = Directory.GetFiles(rootPath);
           try {
                foreach (string file in files) {
                    // Example: rootPrefix "C:\data\" and file "C:\data\logs\a.txt" give the entry
                    // "logs\a.txt", with dirPrefix added in front.
                    string relativePath = dirPrefix + file.Replace(rootPrefix, string.Empty);
                    logArchive.CreateEntryFromFile(file, relativePath);
                }

                //After zip the files current folder, if the folder is empty...Maybe we need to create an empty one to the archive
                if (dirs.Length == files.Length && files.Length==0)
                {
                    // The trailing backslash makes the archive record this entry as a directory
                    // instead of an empty file.
                    string dirPath = dirPrefix + rootPath.Replace(rootPrefix, string.Empty)+"\\";
                    this.logArchive.CreateEntry(dirPath);
                }
            }
             catch( Exception ex)
             {
                 MBLog.Logger.Info(logPrefix + ex.Message); 
                 //
                 // Check if the issue is out of space issue.
                 // (0x27) == ERROR_HANDLE_DISK_FULL(39), (0x70) == ERROR_DISK_FULL(112)
                 if (((ex.HResult & 0xFFFF) == DISK_FULL) || ((ex.HResult & 0xFFFF) == NOENOUGHT_DISK_SPACE))
                 {
                     return (-2); //low disk space
                 }

                 return ex.HResult;
             }

            return 0;//OK
        }

        //
        // ERROR_HANDLE_DISK_FULL, 
        //http://msdn.microsoft.com/library/default.asp?url=/library/en-us/debug/base/system_error_codes__0-499_.asp
        private const int DISK_FULL = 39;
        /// <summary>
        /// Win32 ERROR_DISK_FULL; DISK_FULL above is ERROR_HANDLE_DISK_FULL.
        /// </summary>
        private const int NOENOUGHT_DISK_SPACE = 112; //(HRESULT)(0x80070070) -- NOENOUGHT_DISK_SPACE

        private string logPrefix = "Zip Msg: ";
        /// <summary>
        /// zip folder only with directory structure, exclude the parent directory
        /// </summary>
        /// <param name="zipName"></param>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        /// 
        public int ZipFolder(string zipName, string folderPath) {
            if (!Directory.Exists(folderPath))
            {
                MBLog.Logger.Info(logPrefix + " can't found dirctory " + folderPath);
                return (-1);
            }
            
            //not append, just create new file
            if (!File.Exists(zipName))
            {
                try
                {
                    // The last argument, true, puts folderPath's own name at the top of every
                    // entry, the same layout the append path gets from rootPrefix.
                    ZipFile.CreateFromDirectory(folderPath, zipName, CompressionLevel.Optimal, true);
                }
                catch (Exception createZipFile)
                {
                    MBLog.Logger.Info(logPrefix + createZipFile.Message); 
                    //
                    // Check if the issue is out of space issue.
                    // (0x27) == ERROR_HANDLE_DISK_FULL(39), (0x70) == ERROR_DISK_FULL(112)
                    if (((createZipFile.HResult & 0xFFFF) == DISK_FULL) || ((createZipFile.HResult & 0xFFFF) == NOENOUGHT_DISK_SPACE))
                    {
                        return (-2); //low disk space
                    }

                    return createZipFile.HResult;
                }
                return 0;//OK
            }
            rootPrefix = folderPath.TrimEnd(new char[] { '\\' });
            int nIndex = rootPrefix.LastIndexOf('\\');
            // Keeps everything up to and including the last backslash, e.g. "C:\data\logs\"
            // becomes "C:\data\".
            rootPrefix = rootPrefix.Substring(0, nIndex + 1);
            dirPrefix = string.Empty;
            FileStream fileStream = null;
            int retVal = 0;
            try
            {
                fileStream = new FileStream(zipName, FileMode.OpenOrCreate);
                // Update mode needs a stream that can be read and written, so the archive is
                // opened through a FileStream with OpenOrCreate.
                logArchive = new ZipArchive(fileStream, ZipArchiveMode.Update);
                retVal = ZipDirectory(zipName, folderPath);
                // The central directory is written when the archive is disposed; if ZipDirectory
                // throws, this call is skipped.
                logArchive.Dispose();
            }
            catch (System.Exception ex)
            {
                MBLog.Logger.Info(logPrefix + ex.Message);
                //
                // Check if the issue is out of space issue.
                // (0x27) == ERROR_HANDLE_DISK_FULL(39), (0x70) == ERROR_DISK_FULL(112)
                if (((ex.HResult & 0xFFFF) == DISK_FULL) || ((ex.HResult & 0xFFFF) == NOENOUGHT_DISK_SPACE))
                {
                    return (-2); //low disk space
                }

                return ex.HResult;
            }
            finally
            {
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                    }
                    catch (Exception closeError)
                    {
                        MBLog.Logger.Info(logPrefix + closeError.Message);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// zip folder only with directory structure, exclude the parent directory
        /// </summary>
        /// <param name="zipName"></param>
        /// <param name="folderPath"></param>
        /// <param name="prefixDir">directory prefix added to file</param>
        /// <returns></returns>
        /// 
        public int ZipFolder(string zipName, string folderPath, string prefixDir)
        {
            if (!Directory.Exists(folderPath))
            {
                MBLog.Logger.Info(logPrefix + " can't found dirctory " + folderPath);
                return (-1);
            }

            rootPrefix = folderPath.TrimEnd(new char[] { '\\' });
            int nIndex = rootPrefix.LastIndexOf('\\');
            rootPrefix = rootPrefix.Substring(0, nIndex + 1);
            // Unlike the two-argument overload, this overload always appends to the archive in
            // place, even when zipName does not exist yet.
            if (prefixDir != null) { 
                this.dirPrefix = prefixDir.TrimEnd(new char[] { '\\' }) + "\\";
            }
            else{
                this.dirPrefix = string.Empty;
            }
            FileStream fileStream = null;
            int retVal = 0;
            try
            {
                fileStream = new FileStream(zipName, FileMode.OpenOrCreate);
                logArchive = new ZipArchive(fileStream, ZipArchiveMode.Update);
                retVal = ZipDirectory(zipName, folderPath);
                logArchive.Dispose();
            }
            catch (System.Exception ex)
            {
                MBLog.Logger.Info(logPrefix + ex.Message); 
                //
                // Check if the issue is out of space issue.
                // (0x27) == ERROR_HANDLE_DISK_FULL(39), (0x70) == ERROR_DISK_FULL(112)
                if (((ex.HResult & 0xFFFF) == DISK_FULL) || ((ex.HResult & 0xFFFF) == NOENOUGHT_DISK_SPACE))
                {
                    return (-2); //low disk space
                }

                retVal = ex.HResult;
                return retVal;
            }
            finally
            {
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                    }
                    catch (Exception closeError)
                    {
                        MBLog.Logger.Info(logPrefix + closeError.Message);
                    }
                }
            }
            return retVal;
        }

    }
}
