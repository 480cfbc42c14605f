/*
 * Event data that carries one ChangeEvents value in a public field, plus a handler delegate that
 * takes only the args and no sender.
 */
using System;

namespace utilities
{
    public partial class SystemChangedEventArgs : EventArgs
    {
        public enum ChangeEvents
        {
            RebootRequired,
            RebootNotRequired,
            ComponentInstalled,
            ComponentUnInstalled,
            ComponentFailed
        };

       

        public ChangeEvents Event;
    }

    public delegate void SystemChangedEventHandler(SystemChangedEventArgs e);
}
