namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Jednoduchý údaj o subjektu pro nabídky a dialogy.
    /// </summary>
    public sealed class SubjectInfo
    {
        /// <summary>
        /// A null name becomes empty, so sorting and display never see null.
        /// </summary>
        public SubjectInfo( string id, string name, string occupiedArchiveDirectory = null )
        {
            Id = id ?? throw new System.ArgumentNullException( nameof( id ) );
            Name = name ?? string.Empty;
            OccupiedArchiveDirectory = occupiedArchiveDirectory;
        }

        /// <summary>
        /// Výchozí složka archivu účtenek, která byla při vytvoření subjektu obsazená, takže subjekt dostal jinou.
        /// Null, když obsazená nebyla.
        /// </summary>
        public string OccupiedArchiveDirectory { get; }

        public string Id { get; }

        public string Name { get; }

        /// <summary>
        /// The display text in menus and dialogs is the subject name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
