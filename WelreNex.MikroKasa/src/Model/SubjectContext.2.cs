/*
 * Groups one subject's identifier, data directory, preferences store and receipt journal, and the
 * constructor rejects null for each. Name is read from the current preferences on every access, so
 * it follows later preference changes.
 */
using System;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
    public sealed class SubjectContext
    {
        public SubjectContext(string id, string directory, IPreferencesStore preferencesStore, IReceiptJournal journal)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Directory = directory ?? throw new ArgumentNullException(nameof(directory));
            PreferencesStore = preferencesStore ?? throw new ArgumentNullException(nameof(preferencesStore));
            Journal = journal ?? throw new ArgumentNullException(nameof(journal));
        }

        public string Id { get; }
        public string Directory { get; }
        public IPreferencesStore PreferencesStore { get; }
        public IReceiptJournal Journal { get; }
        public string Name => PreferencesStore.Current.SubjectName;
    }
}
