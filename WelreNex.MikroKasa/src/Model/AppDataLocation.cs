using System;
using System.Collections.Generic;
using System.IO;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Umístění uživatelských dat a archivu účtenek. <see cref="Installed"/> je nainstalovaný stav
    /// (<c>%APPDATA%\WelreNex\mikroKASA</c> a <c>Documents\mikroKASA</c>), <see cref="Portable"/> přenosný
    /// stav vedle programu (značka <c>mikroKASA.portable</c> → data v podadresáři <c>Config</c>, archiv
    /// v <c>Archiv</c>). V přenosném režimu se cesty pod složkou programu ukládají relativně.
    /// </summary>
    public sealed class AppDataLocation
    {
        /// <summary>
        /// Only the existence of this file in the program folder is checked. Its content is never
        /// read.
        /// </summary>
        public const string PORTABLE_MARKER_FILE_NAME = "mikroKASA.portable";
        public const string PORTABLE_DATA_FOLDER = "Config";
        public const string PORTABLE_ARCHIVE_FOLDER = "Archiv";

        private AppDataLocation(bool isPortable, string appDirectory, string dataDirectory, string archiveRootDirectory)
        {
            IsPortable = isPortable;
            AppDirectory = appDirectory;
            DataDirectory = dataDirectory;
            ArchiveRootDirectory = archiveRootDirectory;
        }

        /// <summary>
        /// Přenosná verze (data a archiv vedle programu).
        /// </summary>
        public bool IsPortable { get; }

        public string AppDirectory { get; }

        /// <summary>
        /// Složka uživatelských dat.
        /// </summary>
        public string DataDirectory { get; }

        /// <summary>
        /// Kořen archivu účtenek.
        /// </summary>
        public string ArchiveRootDirectory { get; }

        /// <summary>
        /// Umístění pro složku programu — o přenosném režimu rozhoduje přítomnost značky
        /// <see cref="PORTABLE_MARKER_FILE_NAME"/> ve složce programu.
        /// </summary>
        public static AppDataLocation Detect(string appDirectory, Func<string, bool> fileExists)
        {
            if (string.IsNullOrWhiteSpace(appDirectory))
            {
                throw new ArgumentException("Složka programu není zadaná.", nameof(appDirectory));
            }

            if (fileExists == null)
            {
                throw new ArgumentNullException(nameof(fileExists));
            }

            // The folder is normalized once, so the marker lookup and the portable paths use the
            // same form.
            string normalizedAppDirectory = NormalizeDirectory(appDirectory);

            // fileExists is the only file-system access here. The marker is looked up directly in
            // the normalized program folder.
            return fileExists(Path.Combine(normalizedAppDirectory, PORTABLE_MARKER_FILE_NAME))
                ? Portable(normalizedAppDirectory)
                : Installed(normalizedAppDirectory);
        }

        /// <summary>
        /// Nainstalovaný stav (data v profilu uživatele).
        /// </summary>
        public static AppDataLocation Installed(string appDirectory)
        {
            // In installed mode the app directory is kept only as AppDirectory. Data go to the
            // roaming profile and the archive to the user's Documents folder.
            return new AppDataLocation(false,
                NormalizeDirectory(appDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreNex", "mikroKASA"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "mikroKASA"));
        }

        /// <summary>
        /// Přenosný režim pod složkou programu.
        /// </summary>
        public static AppDataLocation Portable(string appDirectory)
        {
            string normalizedAppDirectory = NormalizeDirectory(appDirectory);

            return new AppDataLocation(true,
                normalizedAppDirectory,
                Path.Combine(normalizedAppDirectory, PORTABLE_DATA_FOLDER),
                Path.Combine(normalizedAppDirectory, PORTABLE_ARCHIVE_FOLDER));
        }

        /// <summary>
        /// V přenosném režimu ověří, že do složky dat lze zapisovat; při chybě vrátí text
        /// s upozorněním, jinak <c>null</c>.
        /// </summary>
        public string? CheckWritable()
        {
            // Installed mode is not probed and always returns null.
            if (!IsPortable)
            {
                return null;
            }

            try
            {
                Directory.CreateDirectory(DataDirectory);

                // A unique file name avoids touching existing files. The probe is written and
                // deleted at once, leaving only the created folder behind.
                string probePath = Path.Combine(DataDirectory, string.Format(".zapis-{0:N}.tmp", Guid.NewGuid()));
                File.WriteAllText(probePath, string.Empty);
                File.Delete(probePath);

                return null;
            }
            catch (Exception reason) when (reason is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                // Only I/O, access and path errors become a message. Other exceptions propagate to
                // the caller.
                return "Přenosnou verzi nelze spustit – do složky " + DataDirectory + " nelze zapisovat (" + reason.Message +
                    "). Přesuňte program do složky s právem zápisu, nebo odstraňte soubor " + PORTABLE_MARKER_FILE_NAME + ".";
            }
        }

        /// <summary>
        /// Pro uložení cesty: v přenosném režimu se cesta pod složkou programu uloží relativně
        /// k <paramref name="baseDirectory"/>, pokud i ta leží pod složkou programu.
        /// </summary>
        public string ToStoredPath(string? path, string baseDirectory)
        {
            // In installed mode, or with a blank path or base, the input comes back unchanged,
            // null included.
            if (!IsPortable || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(baseDirectory))
            {
                return path!;
            }

            try
            {
                if (!Path.IsPathRooted(path))
                {
                    return path; // již relativní
                }

                // NormalizeDirectory also works for file paths: it resolves to a full path and
                // trims trailing separators.
                string fullPath = NormalizeDirectory(path);
                string normalizedBase = NormalizeDirectory(baseDirectory);

                // Mimo složku programu (UNC/jiný disk) relativní odkaz nejde
                if (!IsUnder(fullPath, AppDirectory) || !IsUnder(normalizedBase, AppDirectory))
                {
                    return path;
                }

                // Example: with AppDirectory D:\Kasa, base D:\Kasa\Config and path
                // D:\Kasa\Archiv\a.pdf, the result is ..\Archiv\a.pdf.
                return MakeRelative(normalizedBase, fullPath);
            }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A path that cannot be parsed is stored as given.
                return path;
            }
        }

        /// <summary>
        /// Pro použití uložené cesty: v přenosném režimu se relativní cesta řeší proti
        /// <paramref name="baseDirectory"/>. Absolutní cesta se vrací tak, jak je.
        /// </summary>
        public string FromStoredPath(string? storedPath, string baseDirectory)
        {
            // This is the inverse of ToStoredPath. Example: base D:\Kasa\Config and ..\Archiv
            // resolve to D:\Kasa\Archiv.
            if (!IsPortable || string.IsNullOrWhiteSpace(storedPath) || string.IsNullOrWhiteSpace(baseDirectory))
            {
                return storedPath!;
            }

            try
            {
                return Path.IsPathRooted(storedPath)
                    ? storedPath
                    : NormalizeDirectory(Path.Combine(NormalizeDirectory(baseDirectory), storedPath));
            }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return storedPath;
            }
        }

        // Cesty ve Windows se porovnávají bez ohledu na velikost písmen
        internal static bool IsUnder(string fullPath, string directory)
        {
            // Equal paths count as under. Otherwise a separator is appended before the prefix
            // test, so D:\Kasa2 is not taken as lying under D:\Kasa.
            if (string.Equals(fullPath, directory, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string directoryWithSeparator = directory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? directory
                : directory + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(directoryWithSeparator, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both paths must be full and share a root. ToStoredPath ensures this by checking that
        /// both lie under AppDirectory. Segments are compared case-insensitively.
        /// </summary>
        private static string MakeRelative(string fromDirectory, string toPath)
        {
            char[] separators = { Path.DirectorySeparatorChar };
            var from = fromDirectory.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            var to = toPath.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            int common = 0;
            while (common < from.Length && common < to.Length && string.Equals(from[common], to[common], StringComparison.OrdinalIgnoreCase))
            {
                common++;
            }

            var relative = new List<string>();
            // One ".." is added for each base segment after the common prefix, then the target's
            // remaining segments follow. Identical paths give ".".
            for (int upCount = common; upCount < from.Length; upCount++)
            {
                relative.Add("..");
            }

            for (int downCount = common; downCount < to.Length; downCount++)
            {
                relative.Add(to[downCount]);
            }

            return relative.Count == 0 ? "." : string.Join(Path.DirectorySeparatorChar.ToString(), relative);
        }

        internal static string NormalizeDirectory(string directory)
        {
            string fullPath = Path.GetFullPath(directory);

            // Kořen disku (`C:\`) si koncový oddělovač ponechá
            string root = Path.GetPathRoot(fullPath)!;
            string trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Example: C:\Data\ becomes C:\Data. C:\ would trim to C:, which is shorter than the
            // root, so the root C:\ is returned.
            return trimmed.Length < root.Length ? root : trimmed;
        }
    }
}
