/*
 * Event data carrying one SystemStatus value, set at construction and read through the status
 * property.
 */
using System;

namespace utilities
{
    public partial class SystemChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Numbered from 1, so default(SystemStatus), which is 0, matches no named member.
        /// </summary>
        public enum SystemStatus
        {
            Shutdown = 1,
            Reboot = 2,
            Reboot2WinRecovery = 3,
        };

        SystemStatus _st;

        public SystemChangedEventArgs(SystemStatus status)
        {
            _st = status;
        }

        public SystemStatus status
        {
            get
            {
                return _st;
            }
        }
    };
}
