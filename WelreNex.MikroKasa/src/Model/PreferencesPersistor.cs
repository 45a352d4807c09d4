/*
 * Loads, swaps and saves the application's preferences through an AtomicXmlFile. Current loads the
 * file on first access and resolves stored paths against their anchors. Replace swaps the
 * in-memory instance and raises Changed but writes nothing, so Save must follow to persist the
 * change. Save writes Current; when the location is portable, it first rewrites machine-bound
 * paths as relative ones in a copy. Load falls back to the backup or to fresh defaults, and
 * reports either case through the warning callback.
 */
using System;
using System.IO;

namespace WelreNex.MikroKasa.Model
{
    public sealed class PreferencesPersistor : IPreferencesStore
    {
        private const string FILE_NAME = "mikroKASA.preference";

        private readonly AtomicXmlFile<Preferences> m_file;

        private readonly Action<string, string> m_showWarning;

        // Relocates machine-bound paths (save directory, data file) stored in the preferences.
        // The subject directory anchors the data file.
        private readonly AppDataLocation m_pathLocation;

        private readonly string m_subjectDirectory;

        // Loaded lazily. Null until Current is first accessed.
        private Preferences m_current;

        /// <summary>
        /// With no file path, the file lives in AppPaths.DataDirectory. The warning callback
        /// defaults to a no-op, so load problems pass silently unless a caller supplies one. A null
        /// pathLocation turns off all path translation in both directions.
        /// </summary>
        public PreferencesPersistor(string filePath = null, Action<string, string> showWarning = null, Action<Exception> logError = null, AppDataLocation pathLocation = null)
        {
            var path = filePath ?? Path.Combine(AppPaths.DataDirectory, FILE_NAME);
            m_file = new AtomicXmlFile<Preferences>(path, logError);
            m_showWarning = showWarning ?? ((title, message) => { });
            m_pathLocation = pathLocation;
            // The subject directory is the folder holding the preferences file. The path is made
            // absolute first, so a relative filePath still yields a full folder.
            m_subjectDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
        }

        /// <summary>
        /// The first read runs Load; later reads return the same instance until Replace swaps it.
        /// </summary>
        public Preferences Current
        {
            get
            {
                if (m_current == null)
                {
                    m_current = Load();
                }

                return m_current;
            }
        }

        public event EventHandler<PreferencesChangedEventArgs> Changed;

        /// <summary>
        /// Swaps the live instance without saving. A null argument throws before anything changes.
        /// Old is whatever was held, which is null if Current was never read, so handlers must
        /// allow a null Old.
        /// </summary>
        public void Replace(Preferences newPreferences)
        {
            if (newPreferences == null)
                throw new ArgumentNullException(nameof(newPreferences));

            var oldPreferences = m_current;
            m_current = newPreferences;

            // Raised after the swap, so a handler reading Current already sees the new instance.
            Changed?.Invoke(this, new PreferencesChangedEventArgs(oldPreferences, newPreferences));
        }

        public void Save()
        {
            // Reading Current loads the file first if nothing was loaded yet, so a Save before any
            // access writes back what was read.
            var preferences = ToStored(Current);

            try
            {
                m_file.Write(preferences);
            }
            catch (Exception ex)
            {
                // Any write failure surfaces as one Exception with a Czech message, keeping the
                // original as the inner exception.
                throw new Exception("Při ukládání nastavení došlo k chybě.", ex);
            }
        }

        // Portable build only: machine-bound paths are written relative to the directory they are
        // anchored to (application directory for the save directory, the subject folder for the data
        // file).
        private Preferences ToStored(Preferences preferences)
        {
            // With no location, or a non-portable one, the live instance is written as it is, with
            // full paths.
            if (m_pathLocation == null || !m_pathLocation.IsPortable)
            {
                return preferences;
            }

            // Works on a copy, so the live instance keeps its full paths and raises no
            // PropertyChanged during a save.
            var result = preferences.Copy();
            result.SaveReceiptPath = m_pathLocation.ToStoredPath(result.SaveReceiptPath, m_pathLocation.AppDirectory);
            result.DbFileName = m_pathLocation.ToStoredPath(result.DbFileName, m_subjectDirectory);
            return result;
        }

        // Resolves stored paths against their anchors; a relative data-file name that already lies
        // inside the subject folder is kept as it is.
        private Preferences FromStored(Preferences preferences)
        {
            // Runs for portable and non-portable locations alike. The instance is changed in place
            // and also returned.
            if (m_pathLocation == null)
            {
                return preferences;
            }

            preferences.SaveReceiptPath = m_pathLocation.FromStoredPath(preferences.SaveReceiptPath, m_pathLocation.AppDirectory);
            // A relative name that combines to a path under the subject folder, such as the
            // default bare file name, is kept unchanged. It then stays relative to wherever the
            // preferences file lives. Rooted names and names outside that folder go through
            // FromStoredPath.
            if (!IsInSubjectDirectory(preferences.DbFileName))
            {
                preferences.DbFileName = m_pathLocation.FromStoredPath(preferences.DbFileName, m_subjectDirectory);
            }

            return preferences;
        }

        private bool IsInSubjectDirectory(string fileName)
        {
            try
            {
                // Null or blank names and rooted paths never count as inside. Otherwise the name
                // is combined with the subject folder, normalized and tested for lying under it.
                return !string.IsNullOrWhiteSpace(fileName)
                    && !Path.IsPathRooted(fileName)
                    && AppDataLocation.IsUnder(AppDataLocation.NormalizeDirectory(Path.Combine(m_subjectDirectory, fileName)), m_subjectDirectory);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // A malformed name rejected by the path APIs counts as outside instead of failing
                // the load.
                return false;
            }
        }

        private Preferences Load()
        {
            Preferences preferences;

            switch (m_file.Read(out preferences))
            {
                case AtomicXmlReadStatus.Loaded:
                    return FromStored(preferences);

                // FromStored changes the restored instance in place, so its return value is not
                // needed. The warning shows the restored receipt number because the backup may
                // hold only part of the latest changes.
                case AtomicXmlReadStatus.RestoredFromBackup:
                    FromStored(preferences);
                    m_showWarning(
                        "Obnovení nastavení ze zálohy",
                        "Soubor s nastavením se nepodařilo načíst (je poškozený nebo v neplatném formátu). "
                        + "Nastavení bylo obnoveno ze zálohy – může obsahovat poslední změny jen částečně. "
                        + "Zkontrolujte prosím nastavení, zejména číslo účtenky (" + preferences.DisplayReceiptNumber + ").");
                    return preferences;

                case AtomicXmlReadStatus.Failed:
                    m_showWarning(
                        "Chyba při načítání nastavení",
                        "Soubor s nastavením ani jeho záloha se nepodařilo načíst (jsou poškozené nebo v neplatném formátu). "
                        + "Aplikace bude pokračovat s výchozím nastavením. "
                        + "Číslo účtenky bylo vráceno na výchozí hodnotu – nastavte prosím v Nastavení správné číslo účtenky, aby se čísla neduplikovala.");
                    // Fresh defaults restart receipt numbering at 1, hence the warning about
                    // duplicate numbers. These defaults are returned without going through
                    // FromStored.
                    return new Preferences();

                default:
                    // Any other read status falls back to defaults without a warning.
                    return new Preferences();
            }
        }
    }
}
