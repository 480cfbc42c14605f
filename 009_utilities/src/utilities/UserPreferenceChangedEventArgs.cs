/*
 * Event data that carries a UserPreferenceCategory, with a handler delegate that takes only the
 * args.
 */
using System;
using Microsoft.Win32;

namespace utilities
{
    public class UserPreferenceChangedEventArgs : EventArgs
    {
        public UserPreferenceCategory Category;
    }

    public delegate void UserPreferenceChangedEventHandler(UserPreferenceChangedEventArgs e);
}
