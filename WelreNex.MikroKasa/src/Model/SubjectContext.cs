using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Živá infrastruktura jednoho subjektu: nastavení a seznam tržeb vedený nad jeho složkou.
    /// </summary>
    public sealed class SubjectContext
    {
        /// <summary>
        /// All four arguments are required, and a null throws ArgumentNullException.
        /// </summary>
        public SubjectContext( string id, string directory, IPreferencesStore preferencesStore, IReceiptJournal journal )
        {
            Id = id ?? throw new System.ArgumentNullException( nameof( id ) );
            Directory = directory ?? throw new System.ArgumentNullException( nameof( directory ) );
            PreferencesStore = preferencesStore ?? throw new System.ArgumentNullException( nameof( preferencesStore ) );
            Journal = journal ?? throw new System.ArgumentNullException( nameof( journal ) );
        }

        /// <summary>
        /// The Id is also the name of the subject's folder under the subjects root.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Složka subjektu, v ní leží mikroKASA.preference a uctenky.db.
        /// </summary>
        public string Directory { get; }

        public IPreferencesStore PreferencesStore { get; }

        public IReceiptJournal Journal { get; }

        /// <summary>
        /// Název subjektu na vyžádání, protože ten je v nastavení.
        /// Name is read from the current preferences on every access, so a rename shows without
        /// rebuilding the context.
        /// </summary>
        public string Name => PreferencesStore.Current.SubjectName;
    }
}
