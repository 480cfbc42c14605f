/*
 * Wraps System.IO file and directory calls so that most of them catch exceptions, log them through
 * Utils.Log and report success as a bool or a fallback value instead of throwing. All members are
 * static and share no state. CopyDirectory walks a tree by calling CopyFile for each file, with
 * flushing and overwriting on, and by calling itself for each subdirectory. CreateTempDirectory
 * relies on CreateDirQuietly with forceClean, which calls DeleteDirQuietly recursively before
 * creating the folder again. The delete helpers count a path that is already absent as success.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace utilities
{
    public class FileUtils
    {
        // Copy the file (overwrite is allowed).
        public static bool CopyFileQuietly(string sourceFile, string targetFile)
        {
            // Null or empty paths fail here, before any file system call, so nothing is logged for
            // them.
            if (string.IsNullOrEmpty(targetFile) || string.IsNullOrEmpty(sourceFile))
            {
                return false;
            }

            var expStat = true;

            try
            {
                // A missing source returns false without a log entry; only exceptions from
                // creating the folder or copying reach the catch below.
                if (File.Exists(sourceFile))
                {
                    // For a bare file name such as "a.txt" this is "", which means the current
                    // directory, so nothing needs to be created.
                    var targetDir = Path.GetDirectoryName(targetFile);

                    if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                    {
                        // CreateDirectory also makes every missing parent, so a target such as
                        // "out\a\b\x.txt" gets all three folders at once.
                        Directory.CreateDirectory(targetDir);
                    }

                    // Overwrite is passed as true, so an existing target file is replaced.
                    File.Copy(sourceFile, targetFile, true);
                }
                else
                {
                    expStat = false;
                }
            }
            catch (Exception exp)
            {
                Utils.Log.Error(
                    $"Error occured while copying file {sourceFile} to {targetFile}. Error: { exp.ToString()}");

                expStat = false;
            }

            return expStat;
        }

        public static bool DeleteFileQuietly(string file)
        {
            var expStat = false;

            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                // Reached after the delete and also when the file does not exist, so an absent
                // file counts as success.
                expStat = true;
            }
            catch (Exception exp)
            {
                Utils.Log.Error(
                    $"Error occured while deleting file {file}. Error: { exp.ToString()}");

                expStat = false;
            }

            return expStat;
        }

        public static bool DeleteDirQuietly(string path, bool recursive = false)
        {
            var expStat = false;

            try
            {
                if (Directory.Exists(path))
                {
                    // With recursive false, a directory that still holds files or subdirectories
                    // throws; that is logged and returns false.
                    Directory.Delete(path, recursive);
                }

                expStat = true;
            }
            catch (Exception exp)
            {
                Utils.Log.Error(
                    $"Error occured while deleting path {path}. Error: { exp.ToString()}");

                expStat = false;
            }

            return expStat;
        }

        public static bool CreateDirQuietly(string path, bool forceClean = false)
        {
            var expStat = false;

            try
            {
                if (Directory.Exists(path))
                {
                    // Only with forceClean is an existing directory emptied, by deleting it with
                    // all its contents and then creating it again; without it the folder is left
                    // as is and true is returned.
                    if (forceClean)
                    {
                        FileUtils.DeleteDirQuietly(path, true);
                        Directory.CreateDirectory(path);
                    }
                }
                else
                {
                    // Missing parent folders are created as well.
                    Directory.CreateDirectory(path);
                }

                expStat = true;
            }
            catch (Exception exp)
            {
                Utils.Log.Error(
                    $"Error occured while creating path {path}. Error: { exp.ToString()}");

                expStat = false;
            }

            return expStat;
        }

        public static bool CreateDirQuietly(System.IO.DirectoryInfo dir, bool forceClean = false)
        {
            // Forwards the full path, so a DirectoryInfo built from a relative path was resolved
            // against the current directory when it was made.
            return CreateDirQuietly(dir.FullName, forceClean);
        }

        public static System.IO.FileAttributes SetFileAttributes(
            string path,
            System.IO.FileAttributes attrs)
        {
            // Returned when reading the current attributes throws, so a caller can't tell it apart
            // from a file that really has these three flags.
            var originAttrs = System.IO.FileAttributes.Hidden |
                System.IO.FileAttributes.System |
                System.IO.FileAttributes.IntegrityStream;
            try
            {
                // Read before the set, so the return value is what the file had before this call;
                // if only the set throws, the real previous attributes are still returned.
                originAttrs = System.IO.File.GetAttributes(path);
                System.IO.File.SetAttributes(path, attrs);
            }
            catch (Exception e)
            {
                Utils.Log.Error($"SetFileAttributes -> {e.Message}");
            }

            return originAttrs;
        }

        public static string GetFileSizeDisplayName(long argFileSize)
        {
            // Sizes are scaled by 1024 per unit and shown with at most two decimals in the current
            // culture's format; 1536 gives "1.5KB", and 1048576 gives "1MB" because "#.##" drops
            // trailing zeros.
            var formatter = "#.##";
            var steper = 1024;
            var lengthSizeName = argFileSize;
            var floatSizeName = 0f;

            // Negative sizes also land here, so -5 becomes "-5B".
            if (lengthSizeName < 1024) // less than 1KB
            {
                return lengthSizeName.ToString() + "B";
            }
            else if (((lengthSizeName / steper) < steper)) // KB
            {
                // The unit checks use integer division, so 1048575 bytes is 1023 whole KB and
                // stays in this branch, then prints as "1024KB" after rounding 1023.999.
                floatSizeName = (float)lengthSizeName / steper;
                return floatSizeName.ToString(formatter) + "KB";
            }
            else if (((lengthSizeName / steper / steper) < steper)) // MB
            {
                floatSizeName = (float)lengthSizeName / steper / steper;
                return floatSizeName.ToString(formatter) + "MB";
            }
            else if (((lengthSizeName / steper / steper / steper) < steper)) // GB
            {
                floatSizeName = (float)lengthSizeName / steper / steper / steper;
                return floatSizeName.ToString(formatter) + "GB";
            }
            else
            {
                // Every size from 1024 GB upward is shown in TB, so the TB figure itself can go
                // past 1024.
                floatSizeName = (float)lengthSizeName / steper / steper / steper / steper;
                return floatSizeName.ToString(formatter) + "TB";
            }
        }

        public static long GetFileLength(string filePath)
        {
            long fileLength = 0;

            // A missing file and an empty file both give 0, so the result alone can't tell them
            // apart.
            if (File.Exists(filePath))
            {
                var fileInfo = new System.IO.FileInfo(filePath);
                fileLength = fileInfo.Length;
            }

            return fileLength;
        }

        public static string TranslatePathToSysDir(string fileName)
        {
            if(String.IsNullOrEmpty(fileName))
            {
                return String.Empty;
            }
            else
            {
                 // Joined by plain concatenation with a backslash, so "drivers\x.sys" becomes the
                 // system folder followed by "\drivers\x.sys".
                 return System.Environment.SystemDirectory + "\\" + fileName;
            }
        }

        public static bool CopyFile(string sourceFile, string targetFile, bool shouldFlush = true, bool shouldOverwrite = true)
        {
            // Same empty-path rule as CopyFileQuietly, checked before any logging.
            if (string.IsNullOrEmpty(targetFile) || string.IsNullOrEmpty(sourceFile))
            {
                return false;
            }

            var result = true;
            try
            {
                if (File.Exists(sourceFile))
                {
                    // Copying goes ahead when overwriting is allowed or the target is absent; with
                    // shouldOverwrite false and an existing target it warns and returns false.
                    if (shouldOverwrite || !File.Exists(targetFile))
                    {
                        if (shouldFlush)
                        {
                            // The source is opened for reading before FileMode.Create truncates an
                            // existing target, so if opening the source fails the target is kept.
                            using (var source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
                            {
                                // FileMode.Create makes a new target or truncates an existing one,
                                // and unlike CopyFileQuietly no target folder is created, so a
                                // missing folder throws here and is logged.
                                using (var target = new FileStream(targetFile, FileMode.Create))
                                {
                                    source.CopyTo(target);
                                    // Flush(true) asks the system to write the data through to
                                    // disk before the streams close, which the File.Copy branch
                                    // below does not force.
                                    target.Flush(true);
                                    Utils.Log.Debug($"Copy File \"{sourceFile}\" to File \"{targetFile}\" with forced flushing.");
                                }
                            }
                        }
                        else
                        {
                            // Reached only when overwriting is allowed or the target was absent a
                            // moment ago, so passing shouldOverwrite keeps the same rule.
                            File.Copy(sourceFile, targetFile, shouldOverwrite);
                            Utils.Log.Debug($"Copy File \"{sourceFile}\" to File \"{targetFile}\" without forced flushing.");
                        }
                    }
                    else
                    {
                        Utils.Log.Warning($"File \"{targetFile}\" exists and overwritting is disabled.");
                        result = false;
                    }
                }
                else
                {
                    Utils.Log.Warning($"File \"{sourceFile}\" doesn't exist.");
                    result = false;
                }
            }
            catch (Exception exp)
            {
                Utils.Log.Error($"Error occurs when invoking CopyFile(): {exp}");

                result = false;
            }

            return result;
        }

        public static bool IsValidFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                Utils.Log.Warning("The file name can't be empty or writespace.");
                return false;
            }

            // Only characters are checked, so "a/b.txt" fails but any name made of allowed
            // characters passes, whatever its length.
            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Copy source directory to destination directory.
        /// If the dest directory doesn't exist, it will be created.
        /// This method supports the copy of child objects in nested directories.
        /// </summary>
        /// <param name="srcDirPath">Source directory path</param>
        /// <param name="destDirPath">Destination directory path</param>
        /// <returns>
        ///   <c>true</c> if it succeeds; otherwise, <c>false</c>.
        /// </returns>
        public static bool CopyDirectory(string srcDirPath, string destDirPath)
        {
            var result = false;

            try
            {
                if(string.IsNullOrWhiteSpace(srcDirPath) ||string.IsNullOrWhiteSpace(destDirPath))
                {
                    Utils.Log.Warning($"The sourceDirectoryName or destDirectoryName can't be empty or writespace.");
                    return false;
                }

                if (!Directory.Exists(destDirPath))
                {
                    // The destination is created before the source is listed, so a missing source
                    // still leaves an empty destination folder and then fails in the catch.
                    Directory.CreateDirectory(destDirPath);
                }

                var allCopied = true;

                //- Copy files in current directory.
                foreach (var srcFile in Directory.GetFiles(srcDirPath))
                {
                    // The result of each CopyFile is kept. A file that fails to copy is logged,
                    // the remaining files are still copied and the directory reports failure.
                    allCopied &= CopyFile(srcFile, Path.Combine(destDirPath, Path.GetFileName(srcFile)));
                }
                //- Recursively copy files.
                foreach (var srcSubDir in Directory.GetDirectories(srcDirPath))
                {
                    // The recursive result is kept too, so a failure anywhere in the tree makes
                    // the top call return false.
                    allCopied &= CopyDirectory(srcSubDir, Path.Combine(destDirPath, Path.GetFileName(srcSubDir)));
                }

                result = allCopied;
            }
            catch (Exception exp)
            {
                // Nested CopyDirectory and CopyFile calls catch their own exceptions, so only this
                // level's folder creation or listing errors end up here, logged as Fatal.
                Utils.Log.Fatal("CopyDirectory Exception:" + exp);

                result = false;
            }
            return result;
        }

        /// <summary>
        /// Create a temp directory in Parent folder. The temp folder name is randomly generated and pelase pass in the "prefix" if you need a specified prefix for the temp directory.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="prefix"></param>
        /// <returns>The generated temp directory full name. if something is wrong, it will return empty string.</returns>
        public static string CreateTempDirectory(string parent, string prefix = "")
        {
            try
            {
                // Only a null or empty parent is rejected; a parent that does not exist yet is
                // created together with the new folder.
                if (string.IsNullOrEmpty(parent))
                {
                    return string.Empty;
                }
                // The random part is the name of the file Path.GetTempFileName creates in the temp
                // folder, without its extension; with prefix "job_" and a temp file "tmpA1B2.tmp"
                // the result is parent\job_tmpA1B2.
                var tempDirName = Path.Combine(parent,
                    prefix + Path.GetFileNameWithoutExtension(Path.GetTempFileName()));
                // forceClean is passed, so a folder that already has this name is emptied rather
                // than reused with its old contents.
                if (!CreateDirQuietly(tempDirName, true))
                {
                    return string.Empty;
                }
                return tempDirName;
            }
            catch (Exception exp)
            {
                Utils.Log.Error("CreateTempDirectory Exception:" + exp);
                return string.Empty;
            }
        }

        /// <summary>
        /// Add a suffix before the extension of the file name.
        /// </summary>
        /// <param name="filename">file name </param>
        /// <param name="suffix">file name suffix</param>
        /// <returns>add suffix file name</returns>
        public static string AddSuffix(string filename, string suffix)
        {
            if (!string.IsNullOrEmpty(filename) && !string.IsNullOrEmpty(suffix))
            {
                // For a bare name such as "app.txt" the directory is "", and Combine then returns
                // just the new name.
                var directory = System.IO.Path.GetDirectoryName(filename);
                var nameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(filename);
                var extension = System.IO.Path.GetExtension(filename);
                // "logs\app.txt" with suffix "_old" gives "logs\app_old.txt"; only the last
                // extension is kept apart, so "a.tar.gz" gives "a.tar_old.gz".
                return System.IO.Path.Combine(directory, nameWithoutExtension + suffix + extension);
            }

            // Returned when either argument is null or empty, so an empty suffix yields "" rather
            // than the unchanged name.
            return string.Empty;
        }
    }
}
