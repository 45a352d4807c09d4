/*
 * Decides where subject settings and the receipt archive live: beside the program when a marker
 * file sits in its folder, otherwise under the user's profile folders. Detect picks the mode, and
 * the two factory methods build immutable instances from normalised paths. CheckWritable probes a
 * portable data folder before use. ToStoredPath and FromStoredPath turn paths into a base-relative
 * form and back only in portable mode, so stored paths stay valid when the whole program folder is
 * moved.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Umístění dat aplikace. Ve standardní instalaci jsou nastavení v %AppData% a archiv
    /// v Dokumentech. Je-li vedle programu příznakový soubor mikroKASA.portable, jsou nastavení
    /// v podsložce Config a archiv v podsložce Archiv složky programu.
    /// </summary>
    public sealed class AppDataLocation
    {
        public const string PORTABLE_MARKER_FILE_NAME = "mikroKASA.portable";
        public const string PORTABLE_DATA_FOLDER = "Config";
        public const string PORTABLE_ARCHIVE_FOLDER = "Archiv";

        /// <summary>
        /// Private, so instances come only from Detect, Installed or Portable.
        /// </summary>
        private AppDataLocation(bool isPortable, string appDirectory, string dataDirectory, string archiveRootDirectory)
        {
            IsPortable = isPortable;
            AppDirectory = appDirectory;
            DataDirectory = dataDirectory;
            ArchiveRootDirectory = archiveRootDirectory;
        }

        /// <summary>
        /// Pravda při přenosném režimu, nepravda při standardní instalaci
        /// </summary>
        public bool IsPortable { get; }

        /// <summary>
        /// Úplná cesta složky s programem (spustitelným souborem).
        /// </summary>
        public string AppDirectory { get; }

        /// <summary>
        /// Složka nastavení subjektů
        /// </summary>
        public string DataDirectory { get; }

        // Složka archivu účtenek
        public string ArchiveRootDirectory { get; }

        /// <summary>
        /// Zjistí umístění dat programu podle přítomnosti příznakového souboru.
        /// </summary>
        /// <param name="appDirectory">Složka programu (bez koncového oddělovače)</param>
        /// <param name="fileExists">Test existence souboru</param>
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

            // Normalising first makes the marker path and all derived folders absolute and free of
            // a trailing separator, e.g. "C:\App\" becomes "C:\App".
            string normalized = NormalizeDirectory(appDirectory);
            if (fileExists(Path.Combine(normalized, PORTABLE_MARKER_FILE_NAME)))
            {
                return Portable(normalized);
            }
            return Installed(normalized);
        }

        /// <summary>
        /// Umístění standardní instalace: nastavení pod %AppData%, archiv pod %Personal%.
        /// </summary>
        public static AppDataLocation Installed(string appDirectory)
        {
            // Only the program folder is taken from the argument; settings go to
            // WelreNex\mikroKASA under roaming application data, and the archive goes to mikroKASA
            // under Documents.
            return new AppDataLocation(false, NormalizeDirectory(appDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreNex", "mikroKASA"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "mikroKASA"));
        }

        /// <summary>
        /// Umístění přenosné instalace.
        /// </summary>
        public static AppDataLocation Portable(string appDirectory)
        {
            string normalized = NormalizeDirectory(appDirectory);
            return new AppDataLocation(true, normalized,
                Path.Combine(normalized, PORTABLE_DATA_FOLDER),
                Path.Combine(normalized, PORTABLE_ARCHIVE_FOLDER));
        }

        /// <summary>
        /// V přenosném režimu ověří, že do datové složky lze zapisovat.
        /// Vrací chybovou hlášku, nebo null při úspěchu.
        /// </summary>
        public string? CheckWritable()
        {
            // Installed mode returns success without probing, so its folders are not checked here.
            if (!IsPortable)
            {
                return null;
            }

            try
            {
                Directory.CreateDirectory(DataDirectory);
                // A GUID-based name keeps the probe from colliding with an existing file, and
                // writing then deleting it proves both create and delete rights.
                string probe = Path.Combine(DataDirectory, string.Format(".zapis-{0:N}.tmp", Guid.NewGuid()));
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return null;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException ||
                                       ex is NotSupportedException || ex is ArgumentException)
            {
                // Only I/O, access, unsupported-path and argument errors become this message; any
                // other exception propagates to the caller.
                return "Přenosnou verzi nelze spustit – do složky " + DataDirectory + " nelze zapisovat (" +
                       ex.Message + "). Přesuňte program do složky s právem zápisu, nebo odstraňte soubor " +
                       PORTABLE_MARKER_FILE_NAME + ".";
            }
        }
        /// <summary>
        /// Jsou-li v přenosné verzi cesta i baseDirectory uvnitř složky programu, vrací cestu
        /// relativní k baseDirectory, jinak cestu nezměněnou.
        /// </summary>
        public string ToStoredPath(string path, string baseDirectory)
        {
            // Outside portable mode, or with a blank path or base, the input is returned
            // unchanged.
            if (!IsPortable || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(baseDirectory))
            {
                return path;
            }

            try
            {
                // A relative path is taken as already stored and is not touched.
                if (!Path.IsPathRooted(path))
                {
                    return path;
                }

                string fullPath = NormalizeDirectory(path);
                string fullBase = NormalizeDirectory(baseDirectory);
                // Both must lie inside the program folder: with program folder C:\App, base
                // C:\App\Config and path C:\App\Archiv\a.txt the result is ..\Archiv\a.txt, while
                // D:\Data\a.txt stays absolute.
                if (!IsUnder(fullPath, AppDirectory) || !IsUnder(fullBase, AppDirectory))
                {
                    return path;
                }
                return MakeRelative(fullBase, fullPath);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // A malformed or overlong path falls back to the original string instead of
                // failing.
                return path;
            }
        }

        /// <summary>
        /// V přenosné verzi převede uloženou relativní cestu zpět do úplného tvaru vůči baseDirectory.
        /// </summary>
        public string FromStoredPath(string storedPath, string baseDirectory)
        {
            if (!IsPortable || string.IsNullOrWhiteSpace(storedPath) || string.IsNullOrWhiteSpace(baseDirectory))
            {
                return storedPath;
            }

            try
            {
                // Rooted paths, such as those ToStoredPath left absolute, pass through; relative
                // ones are resolved against the base and normalised, which collapses any "..".
                return Path.IsPathRooted(storedPath)
                    ? storedPath
                    : NormalizeDirectory(Path.Combine(NormalizeDirectory(baseDirectory), storedPath));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return storedPath;
            }
        }

        /// <summary>
        /// Case-insensitive prefix test that requires a separator after the folder, so C:\App\a is
        /// under C:\App but C:\AppData is not; equal paths also count. Both arguments are expected
        /// to be full and normalised.
        /// </summary>
        internal static bool IsUnder(string fullPath, string directory)
        {
            if (string.Equals(fullPath, directory, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string withSeparator = directory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? directory
                : directory + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(withSeparator, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Skips the leading segments both paths share (compared case-insensitively), adds ".." for
        /// each remaining base segment, then appends the rest of the target. From C:\App\Config to
        /// C:\App\Archiv\a.txt two segments match, giving ..\Archiv\a.txt; identical paths give
        /// ".".
        /// </summary>
        private static string MakeRelative(string fromDirectory, string toPath)
        {
            char[] separators = { Path.DirectorySeparatorChar };
            string[] fromParts = fromDirectory.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            string[] toParts = toPath.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            int common = 0;
            while (common < fromParts.Length && common < toParts.Length &&
                   string.Equals(fromParts[common], toParts[common], StringComparison.OrdinalIgnoreCase))
            {
                common++;
            }

            List<string> parts = new List<string>();
            for (int i = common; i < fromParts.Length; i++)
            {
                parts.Add("..");
            }
            for (int i = common; i < toParts.Length; i++)
            {
                parts.Add(toParts[i]);
            }
            return parts.Count > 0
                ? string.Join(Path.DirectorySeparatorChar.ToString(), parts)
                : ".";
        }

        /// <summary>
        /// Makes the path full and trims trailing separators; a root such as "C:\" would shrink to
        /// "C:", shorter than its root, so the root itself is returned instead.
        /// </summary>
        internal static string NormalizeDirectory(string directory)
        {
            string full = Path.GetFullPath(directory);
            string? root = Path.GetPathRoot(full);
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length < (root ?? string.Empty).Length ? (root ?? full) : trimmed;
        }
    }
}
