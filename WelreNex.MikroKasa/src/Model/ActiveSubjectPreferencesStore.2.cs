/*
 * Presents the preferences of whichever subject is active as one IPreferencesStore. It listens to
 * the subject manager and reattaches to the new subject's own store on every switch. It raises
 * Changed both for the switch itself and for changes forwarded from the attached store. Current,
 * Replace and Save all go to the attached store and throw while none is attached.
 */
using System;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Nastavení aktuálně aktivního subjektu. Po přepnutí subjektu se přepojí na úložiště
    /// nového subjektu a ohlásí změnu.
    /// </summary>
    public sealed class ActiveSubjectPreferencesStore : IPreferencesStore
    {
        public ActiveSubjectPreferencesStore(ISubjectManager subjectManager)
        {
            m_subjectManager = subjectManager ?? throw new ArgumentNullException(nameof(subjectManager));
            m_subjectManager.ActiveSubjectChanged += OnActiveSubjectChanged;
            // ActiveContext may be null at start-up; then nothing is attached, and the members
            // throw until the first switch.
            Attach(m_subjectManager.ActiveContext?.PreferencesStore);
        }

        /// <summary>
        /// Nastavení aktivního subjektu.
        /// </summary>
        public Preferences Current => ActiveStore.Current;

        public event EventHandler<PreferencesChangedEventArgs>? Changed;

        public void Replace(Preferences newPreferences)
        {
            ActiveStore.Replace(newPreferences);
        }

        public void Save()
        {
            ActiveStore.Save();
        }

        /// <summary>
        /// Úložiště aktivního subjektu; není-li aktivní žádný subjekt, vyhodí výjimku.
        /// </summary>
        private IPreferencesStore ActiveStore => m_activeStore
            ?? throw new InvalidOperationException("Není aktivní žádný subjekt.");

        private void OnActiveSubjectChanged(object? sender, ActiveSubjectChangedEventArgs e)
        {
            // Captured before Attach so the event carries the previous subject's preferences; null
            // when nothing was attached.
            Preferences? oldPreferences = m_activeStore?.Current;
            Attach(e.New.PreferencesStore);
            Changed?.Invoke(this, new PreferencesChangedEventArgs(oldPreferences, e.New.PreferencesStore.Current));
        }

        private void Attach(IPreferencesStore? store)
        {
            if (m_activeStore != null)
            {
                // Unsubscribing from the old store stops its later changes from being forwarded
                // after a switch.
                m_activeStore.Changed -= OnActiveStoreChanged;
            }

            m_activeStore = store;
            if (m_activeStore != null)
            {
                m_activeStore.Changed += OnActiveStoreChanged;
            }
        }

        private void OnActiveStoreChanged(object? sender, PreferencesChangedEventArgs e)
        {
            Changed?.Invoke(this, e);
        }

        private readonly ISubjectManager m_subjectManager;
        private IPreferencesStore? m_activeStore;
    }
}
