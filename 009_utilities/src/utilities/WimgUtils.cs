using System;
using System.IO;
using Microsoft.Wim;

namespace utilities
{
    /// <summary>
    /// Applies an image of a .wim file, or of a split .swm set given by its first part, to a folder
    /// through the Windows imaging API, reporting its messages to the callback.
    /// </summary>
    public static class WimgUtils
    {
        public static bool ApplyImage(string image, string targetDir, WimMessageCallback callback, int index)
        {
            try
            {
                using (WimHandle wim = WimgApi.CreateFile(image, WimFileAccess.Read, WimCreationDisposition.OpenExisting, WimCreateFileOptions.None, WimCompressionType.None))
                {
                    WimgApi.SetTemporaryPath(wim, Path.GetTempPath());
                    if (string.Equals(Path.GetExtension(image), ".swm", StringComparison.OrdinalIgnoreCase))
                    {
                        WimgApi.SetReferenceFile(wim, Path.Combine(Path.GetDirectoryName(image), Path.GetFileNameWithoutExtension(image) + "*.swm"));
                    }
                    WimgApi.RegisterMessageCallback(wim, callback);
                    try
                    {
                        using (WimHandle imageHandle = WimgApi.LoadImage(wim, index))
                        {
                            WimgApi.ApplyImage(imageHandle, targetDir, WimApplyImageOptions.None);
                        }
                    }
                    finally
                    {
                        WimgApi.UnregisterMessageCallback(wim, callback);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Failed to apply image {0} index {1} to {2}: {3}", image, index, targetDir, e.Message));
                return false;
            }
        }
    }
}
