/*
 * Starts Windows processes in three ways: a plain launch that returns the new process id, a launch
 * that waits with an optional timeout and optional output logging, and a launch that captures all
 * standard output. For a caller running as the local system account,
 * CreateUIProcessFromLocalSystem runs a program as the user of the active console session. It
 * resolves the session, its user name and its token, builds that user's environment block, loads
 * the profile, calls CreateProcessAsUser and then waits for the child's exit code. When nobody is
 * logged on it can fall back to SimpleProcessStart. GetActiveUserToken does a similar lookup but
 * picks the first active session from ListSessions and returns that session's user token. Every
 * method is static, and the class holds no state beyond its constants.
 */
using Torritix.Excalibur.NativeWrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;
using DorviNor;
using Microsoft.Win32;

namespace utilities
{
    public class ProcessHelper
    {
        #region private members

        /// <summary>
        /// Win32 error that WTSQueryUserToken reports here when the session has no user token. Both
        /// token lookups treat it as "nobody logged in" rather than as an unexpected failure.
        /// </summary>
        private const int ERROR_NO_TOKEN = 1008;
        /// <summary>
        /// When WTSQuerySessionInformation fails with this code, the session is treated as having
        /// no usable user. CreateUIProcessFromLocalSystem may then fall back to a plain launch,
        /// while GetActiveUserToken gives up.
        /// </summary>
        private const int RPC_S_INVALID_BINDING = 1702;
        /// <summary>
        /// Compared with WindowsIdentity.GetCurrent().Name only to choose which exception message
        /// to throw. The doubled backslash is the C# escape for a single one.
        /// </summary>
        private const string NT_AUTHORITY_SYSTEM_NAME = "NT AUTHORITY\\SYSTEM";

        #endregion private members

        #region public group
        
        /// <summary>
        /// Adjust current process token privileges
        /// </summary>
        public static bool AdjustProcessTokenPrivileges(IntPtr in_ptrProcessHandle, string in_strTokenToEnable)
        {
            IntPtr ptrReturn = IntPtr.Zero;
            IntPtr ptrProcessToken = IntPtr.Zero;

            // The process handle must not be zero
            Utils.Log.FatalIf(in_ptrProcessHandle != IntPtr.Zero);

            // Open our oun process token
            if (!WinAPI.OpenProcessToken(in_ptrProcessHandle,
                                  WinAPI.TOKEN_ADJUST_PRIVILEGES | WinAPI.TOKEN_QUERY,
                                  ref ptrProcessToken))
            {
                // The token is opened with adjust and query rights, which are the rights
                // AdjustTokenPrivileges needs on it.
                return false;
            }

            // Locate the LUID for tokens privileges for our process
            WinAPI.LUID    oLUID = new WinAPI.LUID();
            // in_strTokenToEnable is a privilege name. LookupPrivilegeValue turns it into the LUID
            // that the TOKEN_PRIVILEGES entry below must carry.
            if (!WinAPI.LookupPrivilegeValue(string.Empty, in_strTokenToEnable, ref oLUID))
            {
                return false;
            }

            // Use the located LUID to adjust the tokens privillege
            WinAPI.TOKEN_PRIVILEGES  oTokenPrivileges;
            // The struct holds a single LUID/attributes pair, so the count must be 1.
            // SE_PRIVILEGE_ENABLED switches that privilege on rather than removing or disabling
            // it.
            oTokenPrivileges.m_nPrivilegeCount = 1;
            oTokenPrivileges.m_oLUID = oLUID;
            oTokenPrivileges.m_nAttributes = WinAPI.SE_PRIVILEGE_ENABLED;
            // false for DisableAllPrivileges means only the listed privilege changes. The zero
            // length and the two null pointers mean the previous state is not returned.
            if (!WinAPI.AdjustTokenPrivileges(ptrProcessToken,
                                       false,
                                       ref oTokenPrivileges,
                                       0,
                                       IntPtr.Zero,
                                       IntPtr.Zero))
            {
                return false;
            }

            // True means the Win32 call succeeded. Per Win32 semantics this also happens when the
            // token does not hold the privilege at all; last error is then ERROR_NOT_ALL_ASSIGNED.
            return true;
        }

        /// <summary>
        /// Start a process
        /// </summary>
        /// <param name="in_strTarget">Target process file path</param>
        /// <param name="in_strArguments">arguments of the target process</param>
        /// <returns>process id on success; -1 on failure</returns>
        public static int SimpleProcessStart(string in_strTarget, string in_strArguments)
        {
            // Logs the target on entry so that the fallback launches from
            // CreateUIProcessFromLocalSystem show up in the log.
            Utils.Log.Error("SimpleProcessStart() enter! in_strTarget:" + in_strTarget);

            var process  = new Process();

            Utils.Log.FatalIf(process != null);

            process.StartInfo.FileName = in_strTarget;
            process.StartInfo.Arguments = in_strArguments;

            // The method does not wait for the child. When CreateUIProcessFromLocalSystem falls
            // back to this method, it passes on this process id as its own return value.
            // Exceptions from Start, such as a missing file, propagate to the caller.
            if (process.Start())
            {
                return process.Id;
            }

            // Reached only when Start reports that no new process resource was started.
            return -1;
        }

        /// <summary>
        /// Launch an application and return result code
        /// </summary>
        /// <param name="programFilePath">full path and name of program to execute</param>
        /// <param name="arguments">command line args</param>
        /// <param name="workingDirectory">working directly </param>
        /// <param name="windowStyle">flags the type of window to use (hidden, normal, min, etc)</param>
        /// <param name="shouldCreateNoWindow">should window be created</param>
        /// <param name="shouldUseShellExecute">should shell execute properies be used</param>
        /// <returns>results of execution</returns>
        public static int LaunchApp(string programFilePath, string arguments,
                                    int waitTimeoutSeconds = 0, string verb = null, string workingDirectory = ".",
                                    ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden,
                                    bool shouldCreateNoWindow = true, bool shouldUseShellExecute = false,
                                    bool shouldRedirectStandardOutput = false)
        {
            int resultCode = 1;

            using (var process = new Process())
            {
                var startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = windowStyle;
                startInfo.CreateNoWindow = shouldCreateNoWindow;
                startInfo.UseShellExecute = shouldUseShellExecute;

                // A null or empty working directory becomes ".", which is resolved against the
                // caller's current directory.
                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    startInfo.WorkingDirectory = workingDirectory;
                }
                else
                {
                    startInfo.WorkingDirectory = ".";
                }
                
                startInfo.FileName = programFilePath;
                // The verb is set only when one is given. Verbs such as "runas" take effect only
                // when shouldUseShellExecute is true.
                if (!string.IsNullOrEmpty(verb))
                {
                    startInfo.Verb = verb;
                }

                if (!string.IsNullOrEmpty(arguments))
                {
                    startInfo.Arguments = arguments;
                }

                startInfo.RedirectStandardOutput = shouldRedirectStandardOutput;
                // The handler logs each output line. It fires only after BeginOutputReadLine,
                // which runs only when redirection was requested. The final callback delivers null
                // Data.
                process.OutputDataReceived += (sender, args) => Utils.Log.Info(args.Data);

                process.StartInfo = startInfo;
                // Exceptions from Start propagate, and the using block still disposes the Process.
                process.Start();
                if (startInfo.RedirectStandardOutput)
                {
                    process.BeginOutputReadLine();
                }

                // The timeout is given in seconds and converted to milliseconds: for example, 30
                // becomes 30000. Values above 2147483 overflow the int multiplication. Zero or a
                // negative value means wait with no limit.
                if (waitTimeoutSeconds > 0)
                {
                    process.WaitForExit(waitTimeoutSeconds * 1000);
                }
                else
                {
                    process.WaitForExit();
                }

                // Reached after a timeout while the child is still running. The second WaitForExit
                // lets the kill complete, because reading ExitCode on a process that has not
                // exited throws.
                if (!process.HasExited)
                {
                    // If we timed out make sure to kill the process...
                    process.Kill();
                    process.WaitForExit();
                }

                resultCode = process.ExitCode;
            }

            return resultCode;
        }

        /// <summary>
        /// Runs a program hidden with standard output redirected, blocks until it exits with no
        /// timeout, and returns its exit code. The whole output text is returned through ouput.
        /// </summary>
        public static int ExecuteCMD(string programFilePath, string arguments, out string ouput)
        {
            int resultCode = 1;
            ouput = string.Empty;
            using (var process = new Process())
            {
                var startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.FileName = programFilePath;
                startInfo.RedirectStandardOutput = true;
                startInfo.Verb = null;

                if (!string.IsNullOrEmpty(arguments))
                {
                    startInfo.Arguments = arguments;
                }

                process.StartInfo = startInfo;
                process.Start();
                // Output is read to the end before WaitForExit. Waiting first could deadlock once
                // the child fills the pipe buffer and blocks on its next write.
                ouput= process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (!process.HasExited)
                {
                    // If we timed out make sure to kill the process...
                    process.Kill();
                    process.WaitForExit();
                }

                resultCode = process.ExitCode;
            }

            return resultCode;
        }

        /// <summary>
        /// Call this function when current process if running under SYSTEM account
        /// </summary>
        public static int CreateUIProcessFromLocalSystem(string in_strTarget, string in_strArguments, 
                                                           bool createOnlyForActiveUser = false, bool shouldHidden = false)
        {
            var processInfo = default(WinAPI.PROCESS_INFORMATION);
            var processAttributes = new WinAPI.SECURITY_ATTRIBUTES() { bInheritHandle = false };
            var startupInfo = default(WinAPI.STARTUPINFO);
            var userProfileInfo = default(WinAPI.PROFILEINFO);
            IntPtr hUserTokenDup = new IntPtr(0);
            // Matches the 0xFFFFFFFF value that WTSGetActiveConsoleSessionId returns when no
            // session is attached to the console.
            uint uiActiveSessionID = UInt32.MaxValue;
            string strUserName = "";
            // Sentinel that stays in place, and is logged in finally, whenever the method fails
            // before GetExitCodeProcess runs.
            int nExitCode = -123000;

            IntPtr oPtrClientInfo = System.IntPtr.Zero;
            uint uiBytesReturned = 0;
            // For suppressing CodeCracker warnning - CC1035
            IntPtr pUserEnvBlock = IntPtr.Zero;

            // Every failure inside the try, including the exceptions thrown on purpose below, is
            // caught and rethrown as a new Exception that carries only the message text.
            try
            {
                // Get the active session id
                uiActiveSessionID = WinAPI.WTSGetActiveConsoleSessionId();
                // No session is attached to the physical console, so there is no user to launch
                // for.
                if (uiActiveSessionID == 0xffffffff)
                {
                    throw new Exception("ProcessUtilities->" + MethodInfo.GetCurrentMethod().Name +
                                        "->The call to WTSGetActiveConsoleSessionId failed,  GetLastError returns: " +
                                        Marshal.GetLastWin32Error());
                }

                // Server handle zero denotes the current server. The query returns the session's
                // user name in a buffer that must be freed with WTSFreeMemory.
                if (!WinAPI.WTSQuerySessionInformation(System.IntPtr.Zero,
                                                  (int)uiActiveSessionID,
                                                  WinAPI.WTS_INFO_CLASS.WTSUserName,
                                                  ref oPtrClientInfo,
                                                  ref uiBytesReturned))
                {
                    Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #2-1");
                    // With any other error the method throws. With RPC_S_INVALID_BINDING it either
                    // throws, when createOnlyForActiveUser is set, or launches the program in the
                    // caller's own context. In that case it returns the process id without
                    // waiting, and finally still runs with every handle zero.
                    if (Marshal.GetLastWin32Error() != RPC_S_INVALID_BINDING)
                    {
                        Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #2-2");
                        throw new Exception("ProcessUtilities->" + MethodInfo.GetCurrentMethod().Name +
                                       "->The call to WTSQuerySessionInformation failed,  GetLastError returns: " +
                                       Marshal.GetLastWin32Error());
                    }
                    else
                    {
                        if (createOnlyForActiveUser == true)
                        {
                            Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #2-3");
                            throw new Exception("Can't create user process since no one logged in! WTSQuerySessionInformation() failed");
                        }

                        nExitCode = ProcessHelper.SimpleProcessStart(in_strTarget, in_strArguments);
                        return nExitCode;
                    }
                }
                
                // The name is copied into a managed string before WTSFreeMemory releases the
                // buffer it points into.
                strUserName = Marshal.PtrToStringAnsi(oPtrClientInfo);
                WinAPI.WTSFreeMemory(oPtrClientInfo);

                // Get the user token for the user associated with the active session
                if (!WinAPI.WTSQueryUserToken(uiActiveSessionID, ref hUserTokenDup))
                {
                    Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #4-1");
                    // Saved once so that every message below reports the same error code.
                    int nGetLastWin32Error = Marshal.GetLastWin32Error();

                    // ERROR_NO_TOKEN is handled like the no-user case above. Any other error
                    // throws, and the message differs only by whether this process runs as the
                    // system account.
                    if (ERROR_NO_TOKEN != nGetLastWin32Error)
                    {
                        Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #4-2");
                        var accountIdentity = WindowsIdentity.GetCurrent();
                        if (accountIdentity.Name != NT_AUTHORITY_SYSTEM_NAME)
                        {
                            Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #4-3");
                            throw new Exception("ProcessUtilities->" + MethodInfo.GetCurrentMethod().Name +
                                            "->The call to WTSQueryUserToken failed and querying the process' account identity results in an identity which does not match 'NT AUTHORITY\\SYSTEM' but instead returns the name:" +
                                            accountIdentity.Name +
                                            "  GetLastError returns: " + nGetLastWin32Error);
                        }
                        else
                        {
                            Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #4-4");
                            throw new Exception("ProcessUtilities->" + MethodInfo.GetCurrentMethod().Name +
                                                "->The call to WTSQueryUserToken failed, GetLastError returns: " +
                                                nGetLastWin32Error);
                        }
                    }
                    else
                    {
                        Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #4-5");
                        //No user logged in, so creata process under system account.
                        if (createOnlyForActiveUser == true)
                        {
                            Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #4-6");
                            throw new Exception("Can't create user process since no one logged in! WTSQueryUserToken() failed");
                        }

                        nExitCode = ProcessHelper.SimpleProcessStart(in_strTarget, in_strArguments);
                        return nExitCode;
                    }
                }

                // Make sure to size the processAttributes structure
                processAttributes.Length = Marshal.SizeOf(processAttributes);

                Utils.Log.FatalIf(hUserTokenDup != IntPtr.Zero);
                // Create an environment block for the user
                if (!WinAPI.CreateEnvironmentBlock(ref pUserEnvBlock, hUserTokenDup, false))
                {
                    Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #5-1");
                    throw new Exception("ProcessUtilities->" + MethodInfo.GetCurrentMethod().Name +
                                    "->The call to CreateEnvironmentBlock failed, GetLastError returns: " +
                                    Marshal.GetLastWin32Error());
                }

                startupInfo.cb = Marshal.SizeOf(startupInfo);
                startupInfo.lpDesktop = string.Empty;

                // Example: with shouldHidden true the flags are CREATE_UNICODE_ENVIRONMENT |
                // CREATE_NO_WINDOW, so a console program gets no window.
                int PROCESS_CREATION_FLAGS = WinAPI.CREATE_UNICODE_ENVIRONMENT;
                if (shouldHidden)
                {
                    PROCESS_CREATION_FLAGS |= WinAPI.CREATE_NO_WINDOW;
                }

                // LoadUserProfile needs dwSize and the user name. On success it fills hProfile,
                // which finally later passes to UnloadUserProfile.
                userProfileInfo.dwSize = Marshal.SizeOf(userProfileInfo);
                userProfileInfo.lpUserName = strUserName;

                if (!WinAPI.LoadUserProfile(hUserTokenDup, ref userProfileInfo))
                {
                    Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #7");
                    throw new Exception("ProcessUtilities->" + MethodInfo.GetCurrentMethod().Name +
                            "->The call to LoadUserProfile failed, GetLastError returns: " +
                            Marshal.GetLastWin32Error());
                }

                // Now we have all the necessary info to create the target process

                if (!WinAPI.CreateProcessAsUser(
                    hUserTokenDup,                // client's access token
                    null,						              // file to execute
                    in_strTarget + " " + in_strArguments,	// command line
                    ref processAttributes,            // pointer to process SECURITY_ATTRIBUTES
                    ref processAttributes,            // pointer to thread SECURITY_ATTRIBUTES
                    false,                            // handles are not inheritable
                    PROCESS_CREATION_FLAGS,           // creation flags
                    pUserEnvBlock,					          // pointer to new environment block 
                    null,						              // name of current directory 
                    ref startupInfo,                  // pointer to STARTUPINFO structure to receive output
                    ref processInfo))                 // receives information about the process
                {
                    // Reached when CreateProcessAsUser fails. Because its application name is
                    // null, Windows takes the executable from the start of target + " " +
                    // arguments, so a target path containing spaces must already be quoted.
                    Utils.Log.TempLog("CreateUIProcessFromLocalSystem() #8-1");
                    throw new Exception("ProcessUtilities->" + MethodInfo.GetCurrentMethod().Name +
                                        "->The call to CreateProcessAsUser failed, GetLastError returns: " +
                                        Marshal.GetLastWin32Error());
                }

                // Blocks the calling thread for as long as the user's program runs, with no
                // timeout.
                WinAPI.WaitForSingleObject(processInfo.hProcess, WinAPI.INFINITE);
                // After the infinite wait the child has exited, so this reads its real exit code
                // into nExitCode.
                WinAPI.GetExitCodeProcess(processInfo.hProcess, ref nExitCode);
            }
            catch (Exception exc)
            {
                // Logs the full exception including its stack before wrapping it, because the
                // rethrown exception keeps only the message.
                Utils.Log.Error("ProcessUtilities.CreateUIProcessFromLocalSystem() exception:" + exc);
                throw new Exception("ProcessUtilities->" + MethodInfo.GetCurrentMethod().Name +
                                    "->An unhandled exception was caught spawning the process, the exception was: " +
                                    exc.Message);
            }
            finally
            {
                // Both handles from PROCESS_INFORMATION, the environment block, the loaded
                // profile and the user token are released on every path. Each stays zero when
                // its step never ran.
                if (processInfo.hProcess != System.IntPtr.Zero)
                {
                    WinAPI.CloseHandle(processInfo.hProcess);
                }

                if (processInfo.hThread != System.IntPtr.Zero)
                {
                    WinAPI.CloseHandle(processInfo.hThread);
                }

                if (pUserEnvBlock != System.IntPtr.Zero)
                {
                    WinAPI.DestroyEnvironmentBlock(pUserEnvBlock);
                }

                if (userProfileInfo.hProfile != System.IntPtr.Zero)
                {
                    // Unloading needs the token, so this must run before the token handle is
                    // closed below.
                    WinAPI.UnloadUserProfile(hUserTokenDup, userProfileInfo.hProfile);
                }

                if (hUserTokenDup != System.IntPtr.Zero)
                {
                    WinAPI.CloseHandle(hUserTokenDup);
                }

                // Logged on every path. nExitCode holds the real exit code, the process id from a
                // fallback launch, or the initial sentinel after a failure.
                Utils.Log.Info("CreateUIProcessFromLocalSystem() exitCode:" + nExitCode + ", Target:" + in_strTarget + ", Args:" + in_strArguments + ", ActiveOnly:" + createOnlyForActiveUser + ", hidden:" + shouldHidden);
            }

            return nExitCode;
        }

        // Get the user token of the active session
        public static IntPtr GetActiveUserToken(out int sessionID)
        {
            // Zero is returned on every failure. A non-zero result is a token handle that the
            // caller owns and must close with CloseHandle.
            IntPtr hUserTokenDup = System.IntPtr.Zero;
            sessionID = -1;
            IntPtr oPtrClientInfo = System.IntPtr.Zero;
            uint uiBytesReturned = 0;

            try
            {
                // Get the active session id
                foreach (TerminalSessionData data in ListSessions(Environment.MachineName))
                {
                    if (data.ConnectionState == WinAPI.WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        sessionID = data.SessionId;
                        break;
                    }
                }
                // sessionID is still -1 here only when no enumerated session is active.
                if (sessionID == -1)
                {
                    throw new Exception("The call to WTSGetActiveConsoleSessionId failed,  GetLastError returns: " +
                                        Marshal.GetLastWin32Error());
                }

                // Used only to check that the session has a user. The returned name buffer is
                // freed unread.
                if (!WinAPI.WTSQuerySessionInformation(System.IntPtr.Zero,
                                                  sessionID,
                                                  WinAPI.WTS_INFO_CLASS.WTSUserName,
                                                  ref oPtrClientInfo,
                                                  ref uiBytesReturned))
                {
                    if (Marshal.GetLastWin32Error() != RPC_S_INVALID_BINDING)
                    {
                        throw new Exception("The call to WTSQuerySessionInformation failed,  GetLastError returns: " + Marshal.GetLastWin32Error());
                    }
                    else
                    {
                        throw new Exception("Can't create user process since no one logged in! WTSQuerySessionInformation() failed");
                    }
                }

                WinAPI.WTSFreeMemory(oPtrClientInfo);

                // Get the user token for the user associated with the active session
                if (!WinAPI.WTSQueryUserToken((uint)sessionID, ref hUserTokenDup))
                {
                    int nGetLastWin32Error = Marshal.GetLastWin32Error();

                    // Both branches throw. The identity check changes only the message; here it
                    // uses IsSystem, whereas the other method compares the account name.
                    if (ERROR_NO_TOKEN != nGetLastWin32Error)
                    {
                        var accountIdentity = WindowsIdentity.GetCurrent();
                        if (!accountIdentity.IsSystem)
                        {
                            throw new Exception("The call to WTSQueryUserToken failed and querying the process' account identity results in an identity which does not match 'NT AUTHORITY\\SYSTEM' but instead returns the name:" +
                                            accountIdentity.Name +
                                            "  GetLastError returns: " + nGetLastWin32Error);
                        }
                        else
                        {
                            throw new Exception("The call to WTSQueryUserToken failed, GetLastError returns: " +
                                                nGetLastWin32Error);
                        }
                    }
                    else
                    {
                        throw new Exception("Can't create user process since no one logged in! WTSQueryUserToken() failed");
                    }
                }

                Utils.Log.FatalIf(hUserTokenDup != IntPtr.Zero);
            }
            catch (Exception exc)
            {
                // Failures are logged as warnings and swallowed. sessionID may already hold a
                // valid id even though the returned token is zero.
                Utils.Log.Warning("ProcessUtilities->" + MethodInfo.GetCurrentMethod().Name +
                                    "->Failed, the exception was: " +
                                    exc.Message);
            }

            return hUserTokenDup;
        }

        /// <summary>
        /// Returns one entry per session on the named server, or an empty list when enumeration
        /// fails.
        /// </summary>
        static List<TerminalSessionData> ListSessions(String machineName)
        {
            IntPtr server = IntPtr.Zero;
            List<TerminalSessionData> ret = new List<TerminalSessionData>();
            // The server handle is closed in finally whether or not enumeration succeeded.
            server = WinAPI.WTSOpenServer(machineName);

            try
            {
                IntPtr sessionInfoPtr = IntPtr.Zero;
                Int32 sessionCount = 0;
                // 0 is the reserved argument and 1 the version that WTSEnumerateSessions requires.
                // A non-zero return means success and fills the pointer and the count.
                Int32 retval = WinAPI.WTSEnumerateSessions(server, 0, 1, ref sessionInfoPtr, ref sessionCount);
                // Entries form a contiguous array. Entry i starts at sessionInfoPtr + i *
                // dataSize, and currentSession advances by dataSize per iteration.
                Int32 dataSize = Marshal.SizeOf(typeof(WinAPI.WTS_SESSION_INFO));
                IntPtr currentSession = sessionInfoPtr;


                if (retval != 0)
                {
                    for (int i = 0; i < sessionCount; i++)
                    {
                        WinAPI.WTS_SESSION_INFO si = (WinAPI.WTS_SESSION_INFO)Marshal.PtrToStructure(currentSession, typeof(WinAPI.WTS_SESSION_INFO));
                        currentSession += dataSize;
                        ret.Add(new TerminalSessionData(si.SessionID, si.State, si.pWinStationName));
                    }

                    // Freed only after every entry has been marshaled into a managed object.
                    WinAPI.WTSFreeMemory(sessionInfoPtr);
                }
            }
            finally
            {
                WinAPI.WTSCloseServer(server);
            }
            return ret;
        }

        #endregion public group
    }

    /// <summary>
    /// Holds one session's id, connection state and window station name. ToString joins them with
    /// spaces, for example "1 WTSActive Console".
    /// </summary>
    public class TerminalSessionData
    {
        public int SessionId;
        public WinAPI.WTS_CONNECTSTATE_CLASS ConnectionState;
        public string StationName;

        public TerminalSessionData(int sessionId, WinAPI.WTS_CONNECTSTATE_CLASS connState, string stationName)
        {
            SessionId = sessionId;
            ConnectionState = connState;
            StationName = stationName;
        }

        public override string ToString()
        {
            return String.Format("{0} {1} {2}", SessionId, ConnectionState, StationName);
        }
    }
}
