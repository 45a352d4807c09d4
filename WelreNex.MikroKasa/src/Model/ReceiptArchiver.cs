using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Services;
using System;
using System.IO;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Ukládání textu účtenek do adresáře archivu; chybějící adresář řeší dialogem s výběrem
    /// nové cesty.
    /// </summary>
    public sealed class ReceiptArchiver : IReceiptArchive
    {
        private readonly IDialogService m_dialogService;
        private readonly string m_defaultArchiveDirectory;

        public ReceiptArchiver(IDialogService dialogService, string defaultArchiveDirectory = null)
        {
            m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            // Null means AppPaths.DefaultArchiveDirectory is used as the default folder.
            m_defaultArchiveDirectory = defaultArchiveDirectory ?? AppPaths.DefaultArchiveDirectory;
        }

        /// <summary>
        /// Uloží účtenku do archivu; existující soubor se přepíše.
        /// </summary>
        public ArchiveResult Save(Receipt receipt, string receiptText, Preferences preferences)
        {
            if (receipt is null) throw new ArgumentNullException(nameof(receipt));

            // Receipts always overwrite. The file name comes only from the number and the issue
            // time to the second.
            return Save(receipt.Number, receipt.IssuedAt, receiptText, preferences, overwrite: true);
        }

        /// <summary>
        /// Uloží libovolný text do adresáře archivu nastaveného v předvolbách pod názvem
        /// odvozeným z <paramref name="number"/> a <paramref name="issuedAt"/>. Při
        /// <paramref name="overwrite"/> = <c>false</c> se existující soubor nepřepíše.
        /// </summary>
        public ArchiveResult Save(string number, DateTime issuedAt, string receiptText, Preferences preferences, bool overwrite)
        {
            if (preferences is null) throw new ArgumentNullException(nameof(preferences));

            // This may change preferences.SaveReceiptPath, including through the dialog. False
            // means the user cancelled, reported as SkippedByUser rather than Failed.
            if (!CheckReceiptArchivePath(preferences))
                return ArchiveResult.SkippedByUser;

            // Read after the check, so a folder just chosen in the dialog is the one used.
            var archivePath = preferences.SaveReceiptPath;
            try
            {
                var filePath = Path.Combine(archivePath, GetFileName(number, issuedAt));
                // With overwrite off, an existing file is left unchanged and reported as
                // AlreadyExists with its path.
                if (!overwrite && File.Exists(filePath))
                    return ArchiveResult.AlreadyExists(filePath);

                File.WriteAllText(filePath, receiptText, preferences.ArchiveEncoding.ToEncoding());
                return ArchiveResult.Saved(filePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                // Invalid path characters, access denial and write errors end here and are
                // returned as Failed, not thrown.
                return ArchiveResult.Failed($"Účtenku se nepodařilo uložit do archivu ({archivePath}): {ex.Message}");
            }
        }

        /// <summary>
        /// Zjistí platný adresář archivu a uloží ho do předvoleb; výchozí adresář se případně
        /// založí. Když adresář neexistuje, nabídne uživateli výběr nové cesty.
        /// </summary>
        /// <returns>
        /// <c>false</c>, pokud uživatel ukládání zrušil.
        /// </returns>
        private bool CheckReceiptArchivePath(Preferences preferences)
        {
            var effectiveDirectory = AppPaths.GetArchiveDirectory(preferences, m_defaultArchiveDirectory);
            // The effective directory is written back only when it differs by ordinal comparison.
            // This changes the caller's preferences object as a side effect.
            if (!string.Equals(effectiveDirectory, preferences.SaveReceiptPath, StringComparison.Ordinal))
                preferences.SaveReceiptPath = effectiveDirectory;

            // Only the default archive folder or a direct subfolder of it is created
            // automatically. A missing folder elsewhere goes straight to the dialog.
            if (IsInDefaultArchiveDirectory(effectiveDirectory) && !Directory.Exists(effectiveDirectory))
            {
                try
                {
                    Directory.CreateDirectory(effectiveDirectory);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Nezdaří-li se založení, nabídne se níže výběr jiné cesty.
                }
            }

            // This also covers a failed creation attempt above.
            if (Directory.Exists(effectiveDirectory))
                return true;

            var createDirectory = m_dialogService.Confirm(
                $"Cesta nastavená pro uložení účtenky ({effectiveDirectory}) nebyla nalezena.\r\n\r\n" +
                $"Pokud chcete účtenku uložit, vyberte novou cestu pomocí tlačítka OK.\r\n" +
                $"Pokud vyberete Storno, odeslaná učtenka nebude uložena.",
                "Nenalezena cesta pro uložení účtenky");
            if (!createDirectory)
                return false;

            var newDirectory = m_dialogService.SelectFolder("Vyberte cestu pro uložení účtenky.");
            // An empty selection is treated like Storno.
            if (string.IsNullOrEmpty(newDirectory))
                return false;

            // The chosen folder is stored in preferences and used for this save.
            preferences.SaveReceiptPath = newDirectory;
            return true;
        }

        /// <summary>
        /// <c>true</c>, pokud cesta <paramref name="path"/> je výchozí adresář archivu nebo jeho
        /// přímý podadresář.
        /// </summary>
        private bool IsInDefaultArchiveDirectory(string path)
        {
            try
            {
                var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The default directory is only trimmed, not passed through GetFullPath. It must
                // therefore be stored as a full path for the comparison to match.
                var default_ = m_defaultArchiveDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Only the folder itself or one level below it matches. Deeper subfolders are not
                // created automatically.
                return string.Equals(fullPath, default_, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetDirectoryName(fullPath), default_, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// Název souboru účtenky: pořadové číslo a datum vystavení, s nepovolenými znaky
        /// nahrazenými podtržítkem.
        /// </summary>
        public static string GetFileName(string number, DateTime issuedAt)
        {
            // Colons in the time and slashes in the number become underscores, giving
            // "{number}_yyyy_MM_dd HH_mm_ss.txt". A '/' in the number therefore never leads into a
            // subfolder.
            return FileNameToSafeVersion($"{number}_{issuedAt:yyyy_MM_dd HH:mm:ss}.txt");
        }

        /// <summary>
        /// Nahradí znaky, které nesmí být v názvu souboru, podtržítkem.
        /// </summary>
        internal static string FileNameToSafeVersion(string fileName)
        {
            // Only these nine characters are replaced. Any other character is kept as is.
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
