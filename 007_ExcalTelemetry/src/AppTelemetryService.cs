/*
 * Exposes one shared wrapper around the Telemetry instance: callers get it from GetInstance, set
 * the file locations with SetEventFileName, then pass events to GenerateEvent and start delivery
 * with SendTelemetry. Each of these forwards to the wrapped object. The wrapper takes
 * Telemetry.GetInstance() in its constructor, so the reference exists before any other method
 * runs. Dispose, which the finalizer also calls, only drops that reference, and later calls would
 * then fail on null.
 */
using System;
using System.IO;

namespace Excal.Telemetry
{
    public class AppTelemetryService : IDisposable
    {
        /// <summary>
        /// Lock object for the first creation in GetInstance; it is static so all threads share one
        /// lock.
        /// </summary>
        private static object syncLock = new object();
        private static AppTelemetryService instance = null;
        private Telemetry telemetry = null;

        public AppTelemetryService()
        {
            telemetry = Telemetry.GetInstance();
        }

        public void SetEventFileName(string telemetryFolder, string eventFileName)
        {
            string eventFullName = null;
            string feedFullName = null;

            try
            {
                // The event file and the feed file share one path. For example, folder "C:\T" and
                // name "ev.xml" give "C:\T\ev.xml" for both, and "C:\T\Last_Posted.xml" for the
                // posted-status file.
                eventFullName = feedFullName = Path.Combine(telemetryFolder, eventFileName);
                // The directory is taken from the combined path, so a name with a subfolder, such
                // as "sub\ev.xml", also gets that subfolder created.
                if (!Directory.Exists(Path.GetDirectoryName(eventFullName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(eventFullName));
                }

                telemetry.Init(eventFullName, feedFullName, Path.Combine(telemetryFolder, "Last_Posted.xml"), null);
            }
            catch (Exception e)
            {
                // Errors from bad paths, directory creation or Init are logged and swallowed, so
                // the caller gets no signal that telemetry stayed uninitialized.
                utilities.Utils.Log.Error(string.Format("Couldn't initialize telemetry: {0}", e));
                return;
            }            
        }

        /// <summary>
        /// Wraps the call to Send between StartTimer and StopTimer on the same Telemetry object.
        /// </summary>
        public void SendTelemetry()
        {
            telemetry.StartTimer();
            telemetry.Send();
            telemetry.StopTimer();
        }

        public void GenerateEvent(LogEvent logevents)
        {
            telemetry.GenerateEvent(logevents);            
        }

        public static AppTelemetryService GetInstance()
        {
            if (instance == null)
            {
                lock (syncLock)
                {
                    // The second check inside the lock stops two threads that both passed the
                    // outer check from each creating an instance.
                    if (instance == null)
                    {
                        instance = new AppTelemetryService();
                    }
                }
            }
            return instance;
        }

        ~AppTelemetryService()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            if (telemetry != null)
            {
                telemetry = null;
            }
        }
    }
}
