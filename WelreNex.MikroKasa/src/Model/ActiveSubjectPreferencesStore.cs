/*
 * Forwards preference reads, writes and change notifications to the store of whichever subject is
 * currently active. When the subject manager reports a switch, it re-wires itself to the new
 * subject's store. The constructor subscribes to the switch event first and then attaches to the
 * current context's store, which may be missing; until a store is attached, Current, Replace and
 * Save throw InvalidOperationException. A switch raises Changed once with the old and new
 * preferences, so listeners see the swap as an ordinary preference change.
 */
using System;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Úložiště nastavení směrované na <see cref="ISubjectManager.ActiveContext"/> — UI tak nemusí
    /// sledovat přepínání subjektů; vlastnost <c>Current</c> a událost <c>Changed</c> se po přepnutí
    /// aktivního subjektu přesměrují na úložiště nového.
    /// </summary>
    public sealed class ActiveSubjectPreferencesStore : IPreferencesStore
    {
        private readonly ISubjectManager m_subjectManager;
        private IPreferencesStore? m_activeStore;

        public ActiveSubjectPreferencesStore(ISubjectManager subjectManager)
        {
            m_subjectManager = subjectManager ?? throw new ArgumentNullException(nameof(subjectManager));

            m_subjectManager.ActiveSubjectChanged += OnActiveSubjectChanged;
            Attach(m_subjectManager.ActiveContext?.PreferencesStore);
        }

        /// <inheritdoc />
        public Preferences Current => ActiveStore.Current;

        /// <inheritdoc />
        public event EventHandler<PreferencesChangedEventArgs>? Changed;

        /// <inheritdoc />
        public void Replace(Preferences newPreferences)
        {
            ActiveStore.Replace(newPreferences);
        }

        /// <inheritdoc />
        public void Save()
        {
            ActiveStore.Save();
        }

        private IPreferencesStore ActiveStore =>
            m_activeStore ?? throw new InvalidOperationException("Není aktivní žádný subjekt.");

        private void OnActiveSubjectChanged(object? sender, ActiveSubjectChangedEventArgs e)
        {
            // The old preferences must be read before Attach replaces the field. The value is null
            // if no store was attached before the switch.
            Preferences? oldPreferences = m_activeStore?.Current;

            Attach(e.New.PreferencesStore);

            Changed?.Invoke(this, new PreferencesChangedEventArgs(oldPreferences, e.New.PreferencesStore.Current));
        }

        private void Attach(IPreferencesStore? store)
        {
            // Unsubscribing from the previous store stops its later changes from being forwarded
            // as if they came from the new subject.
            if (m_activeStore != null)
            {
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
    }
}
