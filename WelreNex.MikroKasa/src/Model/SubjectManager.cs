/*
 * Manages subjects. Each subject is a folder under the root, named by a GUID id, that holds its
 * preferences file and its journal. Contexts are built lazily by GetContext and cached by id,
 * while the subject list is rescanned from disk on every read of Subjects. Activate switches the
 * active context, saves the previous one's preferences, records the id in app settings and raises
 * ActiveSubjectChanged. Create, Duplicate, Rename and Delete change the set and raise
 * SubjectsChanged. Names must yield distinct archive folder names, and a deleted subject's folder
 * goes through a sibling trash folder that is purged at startup and before each delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Storage.Sqlite;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Správa subjektů. Každý subjekt má vlastní složku ve složce subjektů, v ní leží jeho nastavení a seznam tržeb uctenky.db.
    /// Úložiště nastavení a seznamu tržeb se vytvářejí delegáty z konstruktoru.
    /// </summary>
    public sealed class SubjectManager : ISubjectManager
    {
        public const string PREFERENCES_FILE_NAME = "mikroKASA.preference";
        public const string JOURNAL_FILE_NAME = "uctenky.db";

        /// <summary>
        /// Název subjektu vytvořeného při startu, když žádný subjekt neexistuje.
        /// </summary>
        public const string DEFAULT_SUBJECT_NAME = "Můj subjekt";

        /// <summary>
        /// Složka vedle složky subjektů, kam se přesouvají mazané subjekty. Její obsah se uklízí při startu
        /// a před dalším mazáním.
        /// </summary>
        public const string DELETED_SUBJECTS_FOLDER_NAME = "Smazane subjekty";

        private readonly string m_rootDirectory;
        private readonly string m_deletedDirectory;
        private readonly string m_archiveRootDirectory;
        private readonly IAppSettingsStore m_appSettingsStore;
        private readonly Func<string, IPreferencesStore> m_createPreferencesStore;
        private readonly Func<string, IReceiptJournal> m_createJournal;
        /// <summary>
        /// The cache is keyed by id and compared case-insensitively. An entry stays until Delete
        /// removes it, so each subject keeps one preferences store and one journal instance.
        /// </summary>
        private readonly Dictionary<string, SubjectContext> m_contexts = new Dictionary<string, SubjectContext>( StringComparer.OrdinalIgnoreCase );

        public SubjectManager( string rootDirectory, IAppSettingsStore appSettingsStore,
            Func<string, IPreferencesStore> createPreferencesStore = null,
            string archiveRootDirectory = null,
            Func<string, IReceiptJournal> createJournal = null )
        {
            m_rootDirectory = rootDirectory ?? throw new ArgumentNullException( nameof( rootDirectory ) );

            // Separators are trimmed so that GetDirectoryName returns the parent of the root and
            // not the root itself. For example, "C:\Data\Subjekty\" gives "C:\Data", so deleted
            // subjects go to "C:\Data\Smazane subjekty". For a drive root the parent is null and
            // the root is used instead.
            var parent = Path.GetDirectoryName( Path.GetFullPath( rootDirectory ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) );
            m_deletedDirectory = Path.Combine( parent ?? rootDirectory, DELETED_SUBJECTS_FOLDER_NAME );
            m_appSettingsStore = appSettingsStore ?? throw new ArgumentNullException( nameof( appSettingsStore ) );

            // When no factories are given, preferences use PreferencesPersistor and journals use
            // SqliteReceiptJournal, each created from a file path inside the subject folder.
            m_createPreferencesStore = createPreferencesStore ?? ( filePath => new PreferencesPersistor( filePath ) );
            m_archiveRootDirectory = archiveRootDirectory ?? AppPaths.DefaultArchiveDirectory;

            m_createJournal = createJournal
                ?? ( filePath => new SqliteReceiptJournal( filePath, null, null ) );
        }

        /// <summary>
        /// Null until the first Activate.
        /// </summary>
        public string ActiveSubjectId => ActiveContext?.Id;

        public SubjectContext ActiveContext { get; private set; }

        public event EventHandler<ActiveSubjectChangedEventArgs> ActiveSubjectChanged;

        /// <summary>
        /// Each read rescans the disk and, through GetContext, creates and caches a context for
        /// every subject found. Sorting is by name using Czech rules, ignoring case, with ties
        /// broken by ordinal id so that equal names keep a stable order.
        /// </summary>
        public IReadOnlyList<SubjectInfo> Subjects => ScanSubjectIds()
            .Select( id => new SubjectInfo( id, GetContext( id ).Name ) )
            .OrderBy( s => s.Name, StringComparer.Create( AppCulture.Czech, ignoreCase: true ) )
            .ThenBy( s => s.Id, StringComparer.Ordinal )
            .ToList();

        public event EventHandler SubjectsChanged;

        public SubjectContext GetContext( string id )
        {
            if ( string.IsNullOrWhiteSpace( id ) )
                throw new ArgumentException( "Id subjektu nesmí být prázdné.", nameof( id ) );

            // The cache is checked before Exists, so a cached context is returned even if its
            // folder has since disappeared from disk.
            if ( m_contexts.TryGetValue( id, out var context ) )
                return context;

            // An id whose folder has neither a preferences file nor its .bak is rejected and is
            // not cached.
            if ( !Exists( id ) )
                throw new ArgumentException( $"Subjekt {id} neexistuje.", nameof( id ) );

            var preferencePath = Path.Combine( GetSubjectDirectory( id ), PREFERENCES_FILE_NAME );
            context = CreateContext( id, m_createPreferencesStore( preferencePath ) );
            m_contexts.Add( id, context );
            return context;
        }

        /// <summary>
        /// Přepne aktivní subjekt, nastavení dosavadního se předtím uloží.
        /// </summary>
        public void Activate( string id )
        {
            var context = GetContext( id );
            var previous = ActiveContext;
            // Activating the already active subject does nothing: no save, no app-settings write
            // and no event.
            if ( ReferenceEquals( previous, context ) )
                return;

            // The outgoing subject's preferences are saved before the switch. On the first
            // activation there is no previous subject.
            previous?.PreferencesStore.Save();
            ActiveContext = context;

            // The id is persisted so that the next ActivateStartupSubject can return to it.
            m_appSettingsStore.Current.LastSubjectId = context.Id;
            m_appSettingsStore.Save();
            ActiveSubjectChanged?.Invoke( this, new ActiveSubjectChangedEventArgs( previous, context ) );
        }

        /// <summary>
        /// Při startu aplikace uklidí smazané subjekty a aktivuje požadovaný, naposledy použitý nebo první subjekt.
        /// Když žádný subjekt není, vytvoří ho.
        /// </summary>
        public void ActivateStartupSubject( string preferredSubjectId = null )
        {
            // Leftovers from earlier deletes are purged before any subject is opened.
            PurgeDeletedSubjects();

            // Fallback order: the requested id, then the last used id, then the first subject by
            // name, and finally a newly created default subject.
            if ( !string.IsNullOrWhiteSpace( preferredSubjectId ) && Exists( preferredSubjectId ) )
            {
                Activate( preferredSubjectId );
                return;
            }

            var lastId = m_appSettingsStore.Current.LastSubjectId;
            if ( !string.IsNullOrWhiteSpace( lastId ) && Exists( lastId ) )
            {
                Activate( lastId );
                return;
            }

            // Create raises SubjectsChanged before Activate raises ActiveSubjectChanged.
            var first = Subjects.FirstOrDefault() ?? Create( DEFAULT_SUBJECT_NAME );
            Activate( first.Id );
        }

        /// <summary>
        /// Vrátí subjekt, jehož název by způsobil při vytváření složky kolizi, nebo null.
        /// </summary>
        public SubjectInfo FindNameConflict( string name, string exceptId = null )
        {
            // Conflicts are detected on the archive folder name, not the display name. Two
            // different names that yield the same folder name, compared case-insensitively,
            // collide. exceptId lets the subject being renamed skip itself; with null, no subject
            // is skipped, because ids are never null.
            var key = AppPaths.GetSubjectArchiveFolderName( name );
            return Subjects.FirstOrDefault( s =>
                !string.Equals( s.Id, exceptId, StringComparison.OrdinalIgnoreCase ) &&
                string.Equals( AppPaths.GetSubjectArchiveFolderName( s.Name ), key, StringComparison.OrdinalIgnoreCase ) );
        }

        public static string GetNameConflictMessage( string name, SubjectInfo conflict )
        {
            // An exact match after trimming, ignoring case, gets the "already exists" message. Any
            // other collision gets the "too similar" message.
            return string.Equals( name?.Trim(), conflict.Name, StringComparison.OrdinalIgnoreCase )
                ? $"Subjekt s názvem „{conflict.Name}“ už existuje."
                : $"Název „{name?.Trim()}“ je příliš podobný názvu subjektu „{conflict.Name}“ – subjekty by měly stejnou složku archivu účtenek.";
        }

        public SubjectInfo Create( string name )
        {
            // The name is validated and checked for conflicts before anything is written to disk.
            name = NormalizeUniqueName( name );
            var preferences = new Preferences
            {
                SubjectName = name,
                SaveReceiptPath = GetFreeArchiveDirectory( name ),
            };
            return AddSubject( preferences );
        }

        public SubjectInfo Duplicate( string id, string name )
        {
            name = NormalizeUniqueName( name );
            var source = GetContext( id );
            // The subject's own identity is not carried over: the tax id is cleared, receipt
            // numbering restarts at 1, and a free archive folder is chosen for the new name.
            var preferences = source.PreferencesStore.Current.Copy();
            preferences.SubjectName = name;
            preferences.TaxIdNumber = null;
            preferences.ReceiptNumberNumber = 1;
            preferences.SaveReceiptPath = GetFreeArchiveDirectory( name );

            // The subject already exists, and SubjectsChanged has been raised, before the data
            // file is copied. A copy failure therefore leaves the new subject in place.
            var copy = AddSubject( preferences );

            // Zkopíruje se i datový soubor z nastavení, je-li zadán relativně.
            CopyRelativeDataFile( preferences.DbFileName, source.Directory, GetSubjectDirectory( copy.Id ) );
            return copy;
        }

        /// <summary>
        /// Přejmenování složky archivu, které by vyvolala změna názvu subjektu, nebo null, když se složka nemění.
        /// </summary>
        public ArchiveRename GetArchiveRename( string id, string newName )
        {
            var preferences = GetContext( id ).PreferencesStore.Current;

            var oldDirectory = preferences.SaveReceiptPath;
            // An archive path the user set elsewhere is never renamed; only the default folder for
            // the current name, or its numbered variant, is eligible.
            if ( !IsDefaultArchiveDirectoryOf( oldDirectory, preferences.SubjectName ) )
                return null;

            // Names that map to the same folder name, such as a change of letter case only, need
            // no rename.
            if ( string.Equals(
                    AppPaths.GetSubjectArchiveFolderName( newName ),
                    AppPaths.GetSubjectArchiveFolderName( preferences.SubjectName ),
                    StringComparison.OrdinalIgnoreCase ) )
                return null;

            // The target is chosen as a free folder, and whether the old folder exists is recorded
            // so Rename can decide whether to move it.
            return new ArchiveRename( oldDirectory, GetFreeArchiveDirectory( newName ), Directory.Exists( oldDirectory ) );
        }

        public void Rename( string id, string name, bool moveArchive = false )
        {
            // Passing the subject's own id lets it keep its current folder name, for example when
            // only the letter case changes.
            name = NormalizeUniqueName( name, exceptId: id );
            var subject = GetContext( id );

            var archiveRename = GetArchiveRename( id, name );
            // Three outcomes: with no rename, the path is untouched. If the old folder is missing,
            // only the stored path changes. If it exists, it is moved and the path updated only
            // when moveArchive is set; otherwise the path keeps pointing at the old folder.
            if ( archiveRename != null && ( !archiveRename.OldDirectoryExists || moveArchive ) )
            {
                // MoveArchive throws before the preferences are touched, so a failed move leaves
                // both the name and the path unchanged.
                if ( archiveRename.OldDirectoryExists )
                    MoveArchive( archiveRename );
                subject.PreferencesStore.Current.SaveReceiptPath = archiveRename.NewDirectory;
            }

            subject.PreferencesStore.Current.SubjectName = name;
            subject.PreferencesStore.Save();
            OnSubjectsChanged();
        }

        /// <summary>
        /// Smaže neaktivní subjekt: seznam tržeb zazálohuje do složky archivu a složku subjektu přesune mezi smazané subjekty.
        /// Vrací cestu zálohy seznamu tržeb, nebo null, když seznam neexistoval.
        /// </summary>
        public string Delete( string id )
        {
            var subject = GetContext( id );
            if ( ReferenceEquals( subject, ActiveContext ) )
                throw new InvalidOperationException( "Aktivní subjekt nelze smazat." );

            // Only folders that pass Exists are counted, so at least one other valid subject must
            // remain.
            if ( ScanSubjectIds().Count() <= 1 )
                throw new InvalidOperationException( "Poslední subjekt nelze smazat." );

            // Purging first frees the trash path for this id in most cases.
            PurgeDeletedSubjects();

            // The journal backup is taken before the folder is moved. If the backup fails, an
            // IOException is thrown and nothing is moved.
            var backupPath = BackupJournal( subject );

            var trash = GetTrashDirectory( id );
            try
            {
                Directory.CreateDirectory( m_deletedDirectory );
                // If the move fails, the backup copy is removed and an IOException is thrown, so
                // the subject stays as it was.
                Directory.Move( subject.Directory, trash );
            }
            catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException )
            {
                if ( backupPath != null )
                    TryDeleteFile( backupPath );
                throw new IOException( $"Subjekt nelze smazat – některý soubor ve složce subjektu {subject.Directory} používá jiný program (např. otevřená databáze {JOURNAL_FILE_NAME}). " +
                    $"Zavřete ho a zkuste to znovu. Nic nebylo smazáno. ({ex.Message})", ex );
            }

            // The cache entry is dropped only after the move has succeeded.
            m_contexts.Remove( id );
            OnSubjectsChanged();

            // Final removal is best-effort. Anything left behind is purged at the next startup or
            // the next delete.
            TryDeleteDirectory( trash );
            return backupPath;
        }

        /// <summary>
        /// Odstraní zbytky dříve smazaných subjektů.
        /// </summary>
        private void PurgeDeletedSubjects()
        {
            if ( !Directory.Exists( m_deletedDirectory ) )
                return;

            string[] trash;
            try
            {
                // If the trash folder cannot be listed, the purge is skipped without an error.
                trash = Directory.GetDirectories( m_deletedDirectory );
            }
            catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException )
            {
                return;
            }

            foreach ( var folder in trash )
                TryDeleteDirectory( folder );
        }

        /// <summary>
        /// Cílová složka pro smazaný subjekt. Když stará složka téhož jména nejde odstranit, dostane nová jedinečnou příponu.
        /// </summary>
        private string GetTrashDirectory( string id )
        {
            // If "…\Smazane subjekty\<id>" already exists and cannot be removed, the target
            // becomes "<id>_" followed by 32 hex digits.
            var directory = Path.Combine( m_deletedDirectory, id );
            if ( Directory.Exists( directory ) )
                TryDeleteDirectory( directory );
            return Directory.Exists( directory ) ? $"{directory}_{Guid.NewGuid():N}" : directory;
        }

        /// <summary>
        /// Only IO and access errors are swallowed; any other exception propagates.
        /// </summary>
        private static void TryDeleteDirectory( string directory )
        {
            try
            {
                if ( Directory.Exists( directory ) )
                    Directory.Delete( directory, recursive: true );
            }
            catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException )
            {
            }
        }

        private static void TryDeleteFile( string filePath )
        {
            try
            {
                File.Delete( filePath );
            }
            catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException )
            {
            }
        }

        /// <summary>
        /// Zkopíruje seznam tržeb subjektu do složky archivu. Vrací cestu kopie, nebo null, když seznam neexistuje.
        /// </summary>
        private string BackupJournal( SubjectContext context )
        {
            // With no journal file there is nothing to back up, and Delete returns null.
            if ( !File.Exists( Path.Combine( context.Directory, JOURNAL_FILE_NAME ) ) )
                return null;

            var archiveDirectory = AppPaths.GetArchiveDirectory( context.PreferencesStore.Current, m_archiveRootDirectory );
            // Any failure, including one from the journal's BackupTo, is rewrapped as an
            // IOException, so Delete stops before moving the folder.
            try
            {
                Directory.CreateDirectory( archiveDirectory );
                var destination = GetFreeFilePath( archiveDirectory, JOURNAL_FILE_NAME );
                context.Journal.BackupTo( destination );
                return destination;
            }
            catch ( Exception ex )
            {
                throw new IOException( $"Seznam tržeb se nepodařilo zkopírovat do složky archivu {archiveDirectory}, subjekt nebyl smazán: {ex.Message}", ex );
            }
        }

        /// <summary>
        /// Volná cesta k souboru ve složce, případně s pořadovým číslem v závorce.
        /// </summary>
        private static string GetFreeFilePath( string directory, string fileName )
        {
            var name = Path.GetFileNameWithoutExtension( fileName );
            var extension = Path.GetExtension( fileName );

            var candidate = Path.Combine( directory, fileName );
            // If "uctenky.db" is taken, the next candidates are "uctenky (2).db", then "uctenky
            // (3).db", and so on.
            for ( var i = 2; File.Exists( candidate ); i++ )
                candidate = Path.Combine( directory, $"{name} ({i}){extension}" );
            return candidate;
        }

        public static string NormalizeName( string name )
        {
            // Surrounding whitespace is removed, and a null or whitespace-only name is rejected.
            var normalized = name?.Trim();
            if ( string.IsNullOrEmpty( normalized ) )
                throw new ArgumentException( "Název subjektu nesmí být prázdný.", nameof( name ) );
            return normalized;
        }

        private string NormalizeUniqueName( string name, string exceptId = null )
        {
            name = NormalizeName( name );
            var conflict = FindNameConflict( name, exceptId );
            if ( conflict != null )
                throw new ArgumentException( GetNameConflictMessage( name, conflict ), nameof( name ) );
            return name;
        }

        private SubjectInfo AddSubject( Preferences preferences )
        {
            // The id is a GUID as 32 hex digits without dashes, and it doubles as the folder name.
            var id = Guid.NewGuid().ToString( "N" );
            var directory = GetSubjectDirectory( id );
            Directory.CreateDirectory( directory );

            var store = m_createPreferencesStore( Path.Combine( directory, PREFERENCES_FILE_NAME ) );
            // Saving writes the preferences file, which is what makes Exists, and so
            // ScanSubjectIds, see the new folder.
            store.Replace( preferences );
            store.Save();

            m_contexts.Add( id, CreateContext( id, store ) );
            OnSubjectsChanged();

            var defaultDirectory = GetDefaultArchiveDirectory( preferences.SubjectName );
            // If the chosen archive path differs from the default one for the name, compared
            // ignoring case, the default must have been taken. For example, for "Shop", "…\Shop"
            // was occupied and another folder was given, so "…\Shop" is reported.
            var occupied = !string.Equals( preferences.SaveReceiptPath, defaultDirectory, StringComparison.OrdinalIgnoreCase )
                ? defaultDirectory
                : null;
            return new SubjectInfo( id, preferences.SubjectName, occupiedArchiveDirectory: occupied );
        }

        private SubjectContext CreateContext( string id, IPreferencesStore store )
        {
            var directory = GetSubjectDirectory( id );
            // Each context gets its own journal instance, created from the factory for the subject
            // folder's uctenky.db.
            return new SubjectContext( id, directory, store, m_createJournal( Path.Combine( directory, JOURNAL_FILE_NAME ) ) );
        }

        /// <summary>
        /// Zkopíruje datový soubor zadaný relativní cestou ze složky jednoho subjektu do složky druhého.
        /// </summary>
        private static void CopyRelativeDataFile( string fileName, string sourceDirectory, string targetDirectory )
        {
            // Blank and absolute paths are skipped, because an absolute path already points at the
            // same file for both subjects.
            if ( string.IsNullOrWhiteSpace( fileName ) || Path.IsPathRooted( fileName ) )
                return;

            var source = AppPaths.ResolveDataFile( fileName, sourceDirectory );
            if ( !File.Exists( source ) )
                return;

            var target = AppPaths.ResolveDataFile( fileName, targetDirectory );
            // The target's parent folder is created because the relative path may include
            // subfolders.
            Directory.CreateDirectory( Path.GetDirectoryName( target ) );
            // An existing file at the target is overwritten.
            File.Copy( source, target, overwrite: true );
        }

        private string GetDefaultArchiveDirectory( string name )
        {
            return Path.Combine( m_archiveRootDirectory, AppPaths.GetSubjectArchiveFolderName( name ) );
        }

        /// <summary>
        /// Leží složka přímo ve standardní složce archivů a nese název subjektu, případně s pořadovým číslem?
        /// </summary>
        private bool IsDefaultArchiveDirectoryOf( string path, string subjectName )
        {
            var folderName = AppPaths.GetSubjectArchiveFolderName( subjectName );
            // An empty folder name never counts as a default folder.
            if ( string.IsNullOrWhiteSpace( path ) || folderName.Length == 0 )
                return false;

            string directory;
            try
            {
                // A path that cannot be resolved is treated as not being a default folder rather
                // than raising an error.
                directory = Path.GetFullPath( path ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
            }
            catch ( Exception ex ) when ( ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException )
            {
                return false;
            }

            var standardArchiveDirectory = Path.GetFullPath( m_archiveRootDirectory ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
            // The folder must be a direct child of the archive root; a deeper subfolder does not
            // qualify.
            if ( !string.Equals( Path.GetDirectoryName( directory ), standardArchiveDirectory, StringComparison.OrdinalIgnoreCase ) )
                return false;

            // For folder name "Shop", this matches "Shop" and "shop (2)" but not "Shop 2" or "Shop
            // (x)".
            return Regex.IsMatch(
                Path.GetFileName( directory ),
                "^" + Regex.Escape( folderName ) + @"( \(\d+\))?$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
        }

        /// <summary>
        /// Přesune složku archivu účtenek.
        /// </summary>
        private static void MoveArchive( ArchiveRename archiveRename )
        {
            try
            {
                Directory.Move( archiveRename.OldDirectory, archiveRename.NewDirectory );
            }
            catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException )
            {
                throw new IOException( $"Složku archivu účtenek {archiveRename.OldDirectory} se nepodařilo přejmenovat na {archiveRename.NewDirectory} " +
                    $"(není některý soubor z archivu otevřený?): {ex.Message}", ex );
            }
        }

        private string GetFreeArchiveDirectory( string name )
        {
            // Directory.Exists is the test for which candidate folders are already taken.
            return AppPaths.GetUniqueSubjectArchiveDirectory( name, m_archiveRootDirectory, Directory.Exists );
        }

        private string GetSubjectDirectory( string id )
        {
            return Path.Combine( m_rootDirectory, id );
        }

        /// <summary>
        /// Subjekt existuje, když má soubor nastavení nebo jeho zálohu.
        /// </summary>
        private bool Exists( string id )
        {
            var filePath = Path.Combine( GetSubjectDirectory( id ), PREFERENCES_FILE_NAME );
            // A .bak alone is enough, so a subject whose main preferences file is missing is still
            // listed and can be opened.
            return File.Exists( filePath ) || File.Exists( filePath + ".bak" );
        }

        private IEnumerable<string> ScanSubjectIds()
        {
            if ( !Directory.Exists( m_rootDirectory ) )
                return Enumerable.Empty<string>();

            // The sequence is lazy, so the folders are read again each time it is enumerated.
            // Folders without preferences are ignored.
            return Directory.GetDirectories( m_rootDirectory )
                .Select( Path.GetFileName )
                .Where( Exists );
        }

        private void OnSubjectsChanged()
        {
            SubjectsChanged?.Invoke( this, EventArgs.Empty );
        }
    }
}
