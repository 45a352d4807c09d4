/*
 * Carries the replaced preferences and their replacement for a Changed event; Old may be null when
 * nothing was loaded before.
 */
using System;

namespace WelreNex.MikroKasa.Model
{
    public sealed class PreferencesChangedEventArgs : EventArgs
    {
        public PreferencesChangedEventArgs(Preferences oldPreferences, Preferences newPreferences)
        {
            Old = oldPreferences;
            New = newPreferences;
        }

        public Preferences Old { get; }

        public Preferences New { get; }
    }
}
