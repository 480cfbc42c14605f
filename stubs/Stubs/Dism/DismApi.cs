// Stand-in for the outside Microsoft.Dism managed DISM API. Windows image servicing (dismapi.dll)
// does not exist here: Initialize and Shutdown succeed, every servicing call throws DismException
// as the real API does when DISM cannot serve the request.
using System;
using System.Collections.Generic;

namespace Microsoft.Dism
{
    public class DismProgress
    {
        public DismProgress(int current, int total) { Current = current; Total = total; }
        public int Current { get; private set; }
        public int Total { get; private set; }
    }

    public delegate void DismProgressCallback(DismProgress progress);

    public sealed class DismSession : IDisposable
    {
        internal DismSession() { }
        /// <summary>
        /// Disposing does nothing in this stub; in the managed DISM API, disposing a session closes
        /// its native session handle.
        /// </summary>
        public void Dispose() { }
    }

    public class DismException : Exception
    {
        public DismException(string message) : base(message) { }
    }

    public enum DismLogLevel { LogErrors, LogErrorsWarnings, LogErrorsWarningsInfo }

    public class DismImageInfo
    {
        public int ImageIndex { get; set; }
        public Version ProductVersion { get; set; }
    }

    public class DismImageInfoCollection : List<DismImageInfo> { }

    public static class DismApi
    {
        static DismException Unavailable(string what) { return new DismException(what + ": DISM is not available on this machine"); }

        public static void Initialize(DismLogLevel level) { }
        public static void Shutdown() { }
        public static void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly, DismProgressCallback progressCallback, object userData) { throw Unavailable("MountImage " + imageFilePath); }
        public static void UnmountImage(string mountPath, bool commitChanges, DismProgressCallback progressCallback, object userData) { throw Unavailable("UnmountImage " + mountPath); }
        public static DismImageInfoCollection GetImageInfo(string imageFilePath) { throw Unavailable("GetImageInfo " + imageFilePath); }
        public static DismSession OpenOfflineSession(string imagePath) { throw Unavailable("OpenOfflineSession " + imagePath); }
        /// <summary>
        /// Closing a session does nothing in this stub, unlike the managed DISM API, which closes
        /// the session's native handle.
        /// </summary>
        public static void CloseSession(DismSession session) { }
        public static void AddDriversEx(DismSession session, string driverDirectory, bool forceUnsigned, bool recursive) { throw Unavailable("AddDriversEx " + driverDirectory); }
        public static void SetProductKey(DismSession session, string productKey) { throw Unavailable("SetProductKey"); }
    }
}
