// Stand-in for the outside managed Windows imaging API Microsoft.Wim (wimgapi.dll). Windows imaging does not
// exist here: CreateFile throws Win32Exception as wimgapi does when it can't serve the request, so nothing
// is applied; the types the callers name are here.
using System;
using System.ComponentModel;

namespace Microsoft.Wim
{
    public enum WimMessageResult { Success, Abort }

    public enum WimMessageType { Progress }

    public class WimMessageProgress
    {
        public int PercentComplete { get; set; }
    }

    public delegate WimMessageResult WimMessageCallback(WimMessageType messageType, object message, object userData);

    public enum WimFileAccess { Read }

    public enum WimCreationDisposition { OpenExisting }

    public enum WimCreateFileOptions { None }

    public enum WimCompressionType { None }

    public enum WimApplyImageOptions { None }

    public sealed class WimHandle : IDisposable
    {
        WimHandle() { }
        public void Dispose() { }
    }

    public static class WimgApi
    {
        public static WimHandle CreateFile(string path, WimFileAccess desiredAccess, WimCreationDisposition creationDisposition, WimCreateFileOptions options, WimCompressionType compressionType)
        {
            throw new Win32Exception(2, "Windows imaging (wimgapi) is not available on this machine: " + path);
        }

        public static void SetTemporaryPath(WimHandle wimHandle, string path) { }
        public static void SetReferenceFile(WimHandle wimHandle, string path) { }
        public static void RegisterMessageCallback(WimHandle wimHandle, WimMessageCallback messageCallback) { }
        public static void UnregisterMessageCallback(WimHandle wimHandle, WimMessageCallback messageCallback) { }
        public static WimHandle LoadImage(WimHandle wimHandle, int index) { return null; }
        public static void ApplyImage(WimHandle imageHandle, string path, WimApplyImageOptions options) { }
    }
}
