using System;
using System.IO;
using System.Xml.Serialization;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Perzistuje aktuální nastavení pro systém.
    /// </summary>
    public sealed class PreferencesPersistor : IPreferencesStore
    {
        private const string FILE_NAME = "mikroKASA.preference";
        private readonly AtomicXmlFile<Preferences> m_file;
        private readonly Action<string, string> m_showWarning;
        private readonly AppDataLocation m_pathLocation;
        private readonly string m_subjectDirectory;
        private Preferences m_current;

        /// <summary>
        /// <para>
        /// Inicializuje novou instanci třídy <see cref="PreferencesPersistor"/>.
        /// </para>
        /// <para>
        /// Soubor s nastavením se zapisuje atomicky – a to v modulu
        /// <see cref="AtomicXmlFile{T}"/> – a při načítání se používá záloha.
        /// </para>
        /// </summary>
        /// <param name="filePath">Cesta k souboru s nastavením; výchozí je
        /// <c>mikroKASA.preference</c> v adresáři dat aplikace.</param>
        /// <param name="showWarning">Zobrazí varování uživateli. Pokud je
        /// <c>null</c>, varování se tiše ignoruje (nevzniká UI závislost
        /// perzistoru).</param>
        /// <param name="logError">Logování chyb při atomickém zápisu.</param>
        /// <param name="pathLocation">Umístění dat aplikace; v přenosném
        /// režimu se cesty ukládají relativně.</param>
        public PreferencesPersistor(
            string filePath = null,
            Action<string, string> showWarning = null,
            Action<Exception> logError = null,
            AppDataLocation pathLocation = null)
        {
            string path = filePath ?? Path.Combine(AppPaths.DataDirectory, FILE_NAME);
            m_file = new AtomicXmlFile<Preferences>(path, logError);
            m_showWarning = showWarning ?? ((title, message) => { });
            m_pathLocation = pathLocation;
            // Folder of the full path of the settings file; the database file name is stored
            // relative to this folder instead of the application folder.
            m_subjectDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
        }

        /// <summary>
        /// Získá aktuálně používaná nastavení.
        /// <para>
        /// Pokud dosud nebyla načtena, načte je (a může tak vzniknout pokus
        /// o obnovu ze zálohy i s doprovodným varováním).
        /// </para>
        /// </summary>
        public Preferences Current
        {
            // Loaded lazily on first access, so a recovery warning shows only then, and Save
            // before any access loads from disk first.
            get { return m_current ?? (m_current = Load()); }
        }

        /// <summary>
        /// Nastane při výměně aktuálních nastavení aplikace.
        /// </summary>
        public event EventHandler<PreferencesChangedEventArgs> Changed;

        /// <summary>
        /// Nahradí aktuálně platná nastavení novými.
        /// Ukládání (<see cref="Save"/>) se neprovádí; nastavení musí uložit
        /// volající.
        /// </summary>
        /// <param name="newPreferences">Nová nastavení (nesmí být <c>null</c>).</param>
        public void Replace(Preferences newPreferences)
        {
            if (newPreferences == null)
            {
                throw new ArgumentNullException(nameof(newPreferences));
            }

            // Read the field rather than Current so replacing does not trigger a load from disk
            // just to fill the event's old value.
            Preferences oldPreferences = m_current;
            m_current = newPreferences;
            Changed?.Invoke(this, new PreferencesChangedEventArgs(oldPreferences, newPreferences));
        }

        /// <summary>
        /// Uloží aktuální nastavení na disk.
        /// </summary>
        /// <exception cref="Exception">Při ukládání došlo k chybě.</exception>
        public void Save()
        {
            Preferences stored = ToStored(Current);
            try
            {
                m_file.Write(stored);
            }
            catch (Exception exception)
            {
                throw new Exception("Při ukládání nastavení došlo k chybě.", exception);
            }
        }

        /// <summary>
        /// In portable mode a copy is stored, so making paths relative never alters the instance in
        /// use.
        /// </summary>
        private Preferences ToStored(Preferences preferences)
        {
            if (m_pathLocation == null || !m_pathLocation.IsPortable)
            {
                return preferences;
            }
            Preferences stored = preferences.Copy();
            stored.SaveReceiptPath = m_pathLocation.ToStoredPath(
                stored.SaveReceiptPath, m_pathLocation.AppDirectory);
            stored.DbFileName = m_pathLocation.ToStoredPath(stored.DbFileName, m_subjectDirectory);
            return stored;
        }

        /// <summary>
        /// The instance read from disk is changed in place; paths are made absolute whenever a
        /// location is given, portable or not.
        /// </summary>
        private Preferences FromStored(Preferences preferences)
        {
            if (m_pathLocation != null)
            {
                preferences.SaveReceiptPath = m_pathLocation.FromStoredPath(
                    preferences.SaveReceiptPath, m_pathLocation.AppDirectory);
                // A relative database name that stays under the settings folder is kept as it is,
                // so a plain file name like the default one stays relative to the settings folder.
                if (!IsInSubjectDirectory(preferences.DbFileName))
                {
                    preferences.DbFileName = m_pathLocation.FromStoredPath(
                        preferences.DbFileName, m_subjectDirectory);
                }
            }
            return preferences;
        }

        private bool IsInSubjectDirectory(string fileName)
        {
            try
            {
                // Rooted paths and relative paths escaping with ".." are not under the folder;
                // invalid path characters or too-long paths make the check false instead of
                // throwing.
                return !string.IsNullOrWhiteSpace(fileName)
                    && !Path.IsPathRooted(fileName)
                    && AppDataLocation.IsUnder(
                        AppDataLocation.NormalizeDirectory(Path.Combine(m_subjectDirectory, fileName)),
                        m_subjectDirectory);
            }
            catch (Exception exception) when (exception is ArgumentException
                || exception is NotSupportedException || exception is PathTooLongException)
            {
                return false;
            }
        }

        private Preferences Load()
        {
            switch (m_file.Read(out Preferences preferences))
            {
                case AtomicXmlReadStatus.Loaded:
                    return FromStored(preferences);

                case AtomicXmlReadStatus.RestoredFromBackup:
                    // FromStored changes the same instance, so its return value is not needed
                    // here.
                    FromStored(preferences);
                    m_showWarning(
                        "Obnovení nastavení ze zálohy",
                        "Soubor s nastavením se nepodařilo načíst (je poškozený nebo v neplatném formátu). "
                            + "Nastavení bylo obnoveno ze zálohy – může obsahovat poslední změny jen částečně. "
                            + "Zkontrolujte prosím nastavení, zejména číslo účtenky ("
                            + preferences.DisplayReceiptNumber + ").");
                    return preferences;

                case AtomicXmlReadStatus.Failed:
                    m_showWarning(
                        "Chyba při načítání nastavení",
                        "Soubor s nastavením ani jeho záloha se nepodařilo načíst (jsou poškozené nebo "
                            + "v neplatném formátu). Aplikace bude pokračovat s výchozím nastavením. "
                            + "Číslo účtenky bylo vráceno na výchozí hodnotu – nastavte prosím v Nastavení "
                            + "správné číslo účtenky, aby se čísla neduplikovala.");
                    // On total failure the defaults are used, which resets receipt numbering to 1;
                    // the warning asks the user to set it again to avoid duplicate receipt
                    // numbers.
                    return new Preferences();

                default:
                    return new Preferences();
            }
        }
    }
}
