// Stand-in for the outside Torritix.Excalibur.NativeWrapper.CommonNativeAPI (native helpers of the
// recovery environment). There is no audio endpoint or WinRE logon service here.
namespace Torritix.Excalibur.NativeWrapper
{
    public static class CommonNativeAPI
    {
        /// <summary>Reports whether an audio stream is playing; no audio device exists here, so nothing plays.</summary>
        public static bool IsAudioPlaying(ref bool isPlaying)
        {
            isPlaying = false;
            return true;
        }

        /// <summary>Starts a process under another account in WinRE; there is no WinRE logon here, so it fails.</summary>
        public static bool CreateProcessAsUserInWinRE(string userName, string password, string commandLine)
        {
            return false;
        }
    }
}
