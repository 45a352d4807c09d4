using System;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Argumenty události vyvolané při změně aktuálních nastavení aplikace.
    /// </summary>
    public sealed class PreferencesChangedEventArgs: EventArgs
    {
        /// <summary>
        /// Inicializuje novou instanci třídy <see cref="PreferencesChangedEventArgs"/>.
        /// </summary>
        public PreferencesChangedEventArgs(Preferences oldPreferences, Preferences newPreferences)
        {
            // Old may be null when no settings had been loaded before the replacement.
            Old = oldPreferences;
            New = newPreferences;
        }

        /// <summary>
        /// Získá nastavení, která byla nahrazena.
        /// </summary>
        public Preferences Old { get; }

        /// <summary>
        /// Získá nastavení, která jsou aktuálně používána.
        /// </summary>
        public Preferences New { get; }
    }

}
