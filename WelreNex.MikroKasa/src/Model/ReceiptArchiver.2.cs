using System;
using System.IO;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Ukládá tiskovou sestavu účtenky do soboru a ověřuje cestu k adresáři archivu účtenek.
    /// </summary>
    public sealed class ReceiptArchiver : IReceiptArchive
    {
        private readonly IDialogService m_dialogService;
        private readonly string m_defaultArchiveDirectory;

        /// <param name="dialogService">Služba zobrazování dialogů.</param>
        /// <param name="defaultArchiveDirectory">
        /// Výchozí adresář archivu účtenek. Není-li zadán, použije se
        /// <see cref="AppPaths.DefaultArchiveDirectory"/>.
        /// </param>
        public ReceiptArchiver(IDialogService dialogService, string defaultArchiveDirectory = null)
        {
            m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            m_defaultArchiveDirectory = defaultArchiveDirectory ?? AppPaths.DefaultArchiveDirectory;
        }

        /// <inheritdoc />
        public ArchiveResult Save(Receipt receipt, string receiptText, Preferences preferences)
        {
            if (receipt == null) throw new ArgumentNullException(nameof(receipt));
            // Saving a whole receipt always overwrites an existing file with the same name.
            return Save(receipt.Number, receipt.IssuedAt, receiptText, preferences, overwrite: true);
        }

        /// <inheritdoc />
        public ArchiveResult Save(string number, DateTime issuedAt, string receiptText, Preferences preferences, bool overwrite)
        {
            if (preferences == null) throw new ArgumentNullException(nameof(preferences));
            // This may show dialogs and may change preferences.SaveReceiptPath. It must run before
            // that path is read below.
            if (!CheckReceiptArchivePath(preferences))
            {
                return ArchiveResult.SkippedByUser;
            }

            string archiveDirectory = preferences.SaveReceiptPath;
            try
            {
                string savePath = Path.Combine(archiveDirectory, GetFileName(number, issuedAt));
                // With overwrite off, an existing file is reported and left untouched.
                if (!overwrite && File.Exists(savePath))
                {
                    return ArchiveResult.AlreadyExists(savePath);
                }
                // The encoding comes from preferences, so archives can differ in encoding between
                // settings.
                File.WriteAllText(savePath, receiptText, preferences.ArchiveEncoding.ToEncoding());
                return ArchiveResult.Saved(savePath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return ArchiveResult.Failed("Účtenku se nepodařilo uložit do archivu (" + archiveDirectory + "): " + e.Message);
            }
        }

        /// <summary>
        /// Zjistí, zda se v nastaveném adresáři archivu dá ukládat tisková sestava s účtenkou a je-li třeba nechá uživatele zvolit nový v dialogu.
        /// </summary>
        /// <returns>Je možné v uloženém adresáři ukládat tiskovou sestavu s účtenkou?</returns>
        private bool CheckReceiptArchivePath(Preferences preferences)
        {
            // Adresář archivu podle nastavení; liší-li se od uloženého, uloží se do nastavení.
            string archiveDirectory = AppPaths.GetArchiveDirectory(preferences, m_defaultArchiveDirectory);
            if (!string.Equals(archiveDirectory, preferences.SaveReceiptPath, StringComparison.Ordinal))
            {
                // Preferences are changed here, so the caller sees the resolved path even when
                // saving is later skipped.
                preferences.SaveReceiptPath = archiveDirectory;
            }

            // Výchozí adresář archivu (nebo jeho podadresář) se vytvoří automaticky.
            // Při nezdaru se uživatel vyzve k výběru cesty.
            if (IsInDefaultArchiveDirectory(archiveDirectory) && !Directory.Exists(archiveDirectory))
            {
                // Creation is attempted only inside the default archive; user-chosen folders are
                // never created.
                try
                {
                    Directory.CreateDirectory(archiveDirectory);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }

            if (Directory.Exists(archiveDirectory))
            {
                return true;
            }
            if (!m_dialogService.Confirm("Cesta nastavená pro uložení účtenky (" + archiveDirectory + ") nebyla nalezena.\r\n\r\nPokud chcete účtenku uložit, vyberte novou cestu pomocí tlačítka OK.\r\nPokud vyberete Storno, odeslaná učtenka nebude uložena.", "Nenalezena cesta pro uložení účtenky"))
            {
                return false;
            }
            // A cancelled or empty selection skips saving, and the stored path stays the resolved
            // one.
            string selectedPath = m_dialogService.SelectFolder("Vyberte cestu pro uložení účtenky.", null);
            if (string.IsNullOrEmpty(selectedPath))
            {
                return false;
            }
            // The chosen folder is stored without an existence check and is used directly for this
            // save.
            preferences.SaveReceiptPath = selectedPath;
            return true;
        }

        /// <summary>
        /// Zjistí, zda cesta je výchozí adresář archivu
        /// nebo jeho přímý podadresář.
        /// </summary>
        private bool IsInDefaultArchiveDirectory(string path)
        {
            try
            {
                // Only the default folder itself or a direct child matches. A grandchild does not.
                string pathFull = Path.GetFullPath(path)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The default path is only trimmed, not made absolute, so it matches only if it is
                // already absolute.
                string defaultFull = m_defaultArchiveDirectory
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(pathFull, defaultFull, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetDirectoryName(pathFull), defaultFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                // An invalid path is treated as outside the default archive, so it is never
                // auto-created.
                return false;
            }
        }

        /// <summary>
        /// Získá název souboru, kam se uloží tisková sestava účtenky.
        /// </summary>
        /// <param name="number">Pořadové číslo účtenky.</param>
        /// <param name="issuedAt">Čas vydání účtenky.</param>
        /// <returns>Název souboru s elektronickou sestavou účtenky.</returns>
        public static string GetFileName(string number, DateTime issuedAt)
        {
            // The time contains colons and the number may contain "/", so both are replaced with
            // "_" before the name is used.
            return FileNameToSafeVersion(string.Format("{0}_{1:yyyy_MM_dd HH:mm:ss}.txt",
                number, issuedAt));
        }

        /// <summary>
        /// Převede string tak, aby mohl být použit jako název souboru.
        /// </summary>
        /// <param name="fileName">Řetěžec, který bude převeden.</param>
        /// <returns>Vrací řetěžec, ve kterém nejsou znaky, které nemohou být použity ve jménu souboru.</returns>
        internal static string FileNameToSafeVersion(string fileName)
        {
            // Only these nine characters are replaced, each with "_", and the length is kept.
            return fileName
                .Replace('<', '_')
                .Replace('>', '_')
                .Replace(':', '_')
                .Replace('"', '_')
                .Replace('/', '_')
                .Replace('\\', '_')
                .Replace('|', '_')
                .Replace('?', '_')
                .Replace('*', '_');
        }
    }
}
