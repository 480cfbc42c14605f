/*
 * Copies readme.html from apps\docs on the mounted diagnostics partition to the caller's path,
 * overwriting any existing file, and returns whether the copy happened; the partition root is
 * joined by plain concatenation, so it must end with a separator.
 */
using System.IO;
using MBLog;
using DorviNorWinRE;
 

namespace utilities
{
    public class CopyReadme
    {
        public static bool CopyReadmeFile(string destFileName)
        {
          
                string sourceFileName = PartitionInfoMng.GetMountedDriveRoot(PartitionType.Diagnostics) +  "apps\\docs\\readme.html";
                Logger.Info("readme File Name: " + sourceFileName);
                if (!File.Exists(sourceFileName))
                {
                    Logger.Warn(sourceFileName + " done not Exists!");
                    return false;
                }

                if (destFileName == null)
                {
                    Logger.Fatal("dest File is NULL!");
                    return false;
                }

                // Only IOException is caught here, so failures such as denied access or a
                // malformed destination path reach the caller.
                try
                {
                    File.Copy(sourceFileName, destFileName,true);
                    return true;
                }
                catch (IOException ex)
                {
                    MBLog.Logger.Error(ex.GetBaseException().Message);
                    return false;
                }


           
        }
    }
}
