using System;
using Microsoft.Dism;

namespace utilities
{
    /// <summary>
    /// Image servicing through the DISM API: mount and unmount WIM images, read their version,
    /// add drivers and set the product key of an applied image. Failures are logged and reported
    /// as false or null.
    /// </summary>
    public class DismUtils : Singleton<DismUtils>
    {
        private static readonly object _dismLock = new object();

        private static bool Run(string what, Action action)
        {
            lock (_dismLock)
            {
                try
                {
                    DismApi.Initialize(DismLogLevel.LogErrors);
                    try
                    {
                        action();
                    }
                    finally
                    {
                        DismApi.Shutdown();
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Utils.Log.Error("DismUtils." + what + " failed: " + e.Message);
                    return false;
                }
            }
        }

        public bool MountImage(string wim, string mountPath, bool readOnly, int index, DismProgressCallback theProgressCallback = null, object userData = null)
        {
            Utils.Log.Info("MountImage " + wim + " -> " + mountPath);
            return Run("MountImage", () =>
            {
                System.IO.Directory.CreateDirectory(mountPath);
                DismApi.MountImage(wim, mountPath, index, readOnly, theProgressCallback, userData);
            });
        }

        public bool UnmountImage(string mountPath, bool commit, DismProgressCallback theProgressCallback = null, object userData = null)
        {
            Utils.Log.Info("UnmountImage " + mountPath + " commit:" + commit);
            return Run("UnmountImage", () => DismApi.UnmountImage(mountPath, commit, theProgressCallback, userData));
        }

        /// <summary>Product version of the first image in the WIM; null when it is not a readable image.</summary>
        public string GetWimVersion(string wim)
        {
            string version = null;
            Run("GetWimVersion", () =>
            {
                DismImageInfoCollection infos = DismApi.GetImageInfo(wim);
                if (infos.Count > 0 && infos[0].ProductVersion != null)
                {
                    version = infos[0].ProductVersion.ToString();
                }
            });
            return version;
        }

        public bool ApplyProductKey(string osRoot, string productKey)
        {
            return Run("ApplyProductKey", () =>
            {
                using (DismSession session = DismApi.OpenOfflineSession(osRoot))
                {
                    DismApi.SetProductKey(session, productKey);
                }
            });
        }

        /// <summary>Opens a servicing session on an applied image; null on failure. Close it with CloseSessionForWimImage.</summary>
        public DismSession OpenSessionForWimImage(string osRoot)
        {
            DismSession session = null;
            lock (_dismLock)
            {
                try
                {
                    DismApi.Initialize(DismLogLevel.LogErrors);
                    session = DismApi.OpenOfflineSession(osRoot);
                }
                catch (Exception e)
                {
                    Utils.Log.Error("DismUtils.OpenSessionForWimImage failed: " + e.Message);
                    DismApi.Shutdown();
                }
            }
            return session;
        }

        public bool AddDriver(DismSession session, string driverPath, bool forceUnsigned, bool recurse)
        {
            if (session == null)
            {
                return false;
            }
            try
            {
                DismApi.AddDriversEx(session, driverPath, forceUnsigned, recurse);
                return true;
            }
            catch (Exception e)
            {
                Utils.Log.Error("DismUtils.AddDriver failed: " + e.Message);
                return false;
            }
        }

        public void CloseSessionForWimImage(DismSession session)
        {
            if (session == null)
            {
                return;
            }
            lock (_dismLock)
            {
                DismApi.CloseSession(session);
                DismApi.Shutdown();
            }
        }
    }
}
