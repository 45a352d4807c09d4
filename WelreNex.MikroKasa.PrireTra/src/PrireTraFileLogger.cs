/*
 * Appends one timestamped line per message to a text log and rotates the file into numbered
 * archives before a write would push it past the size limit. Log builds the line, then takes a
 * lock held in a static table keyed by full path, creates the directory, calls RotateIfNeeded with
 * the line's UTF-8 byte count and appends. GetArchivePath gives the archive names that rotation
 * shifts. I/O, permission, path, not-supported and security exceptions raised inside Log are
 * swallowed, so a failing log leaves the caller unaffected.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// PrireTraFileLogger zapisuje zprávy do textového souboru, který se při dosažení
    /// zadané velikosti přesune do číslovaného archivu <c>priretra.1.log</c> (starší zálohy
    /// se posunou na další číslo a přebytek nejstarší se smaže). Chybu zápisu do logu
    /// pohltí, aby nikdy nerozbila odesílání účtenky do prireTra.
    /// </summary>
    public sealed class PrireTraFileLogger : IPrireTraLogger
    {
        public const string FILE_NAME = "priretra.log";
        public const long DEFAULT_MAX_BYTES = 1 * 1024 * 1024;
        public const int DEFAULT_MAX_ARCHIVES = 3;

        /// <summary>
        /// Locks are keyed by full path, case-insensitively, so several loggers aimed at the same
        /// file in one process serialize rotation and appends instead of racing. Entries are never
        /// removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> s_locks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// UTF-8 without a byte order mark, so no BOM is written into the log and the byte count
        /// used for rotation matches what is appended.
        /// </summary>
        private static readonly Encoding s_utf8 = new UTF8Encoding(false);

        private readonly long m_maxBytes;
        private readonly int m_maxArchives;
        private readonly Func<DateTime> m_now;

        public PrireTraFileLogger(string filePath, long maxBytes = DEFAULT_MAX_BYTES, int maxArchives = DEFAULT_MAX_ARCHIVES, Func<DateTime> now = null)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Cesta k logu nesmí být prázdná.", "filePath");

            FilePath = filePath;
            m_maxBytes = maxBytes;
            // A negative archive count is clamped to zero, which makes rotation simply delete the
            // full log.
            m_maxArchives = Math.Max(0, maxArchives);
            // Replaceable clock for the timestamps. Without one, local time is used.
            m_now       = now ?? (() => DateTime.Now);
        }

        public string FilePath { get; }

        /// <summary>
        /// Returns the no-op logger for a blank path instead of throwing as the constructor would,
        /// so an unset path setting can be passed in directly.
        /// </summary>
        public static IPrireTraLogger Create(string filePath)
        {
            return string.IsNullOrWhiteSpace(filePath)
                ? NullPrireTraLogger.Instance
                : new PrireTraFileLogger(filePath);
        }

        public void Log(PrireTraLogLevel level, string message)
        {
            try
            {
                // Line breaks become spaces so each entry stays on one physical line. For example,
                // "a\r\nb" is written as "a b". A null message logs as empty text.
                string line = m_now().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + FormatLevel(level) + " " + (message ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
                lock (s_locks.GetOrAdd(Path.GetFullPath(FilePath), _ => new object()))
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // Rotation is checked before appending, using the size of the line about to be
                    // written.
                    RotateIfNeeded(s_utf8.GetByteCount(line));
                    File.AppendAllText(FilePath, line, s_utf8);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException || e is System.Security.SecurityException)
            {
                // Log nesmí rozbít odeslání účtenky.
            }
        }

        private static string FormatLevel(PrireTraLogLevel level)
        {
            switch (level)
            {
                case PrireTraLogLevel.Warning: return "WARN ";
                case PrireTraLogLevel.Error:   return "ERROR";
                default:                      return "INFO ";
            }
        }

        private void RotateIfNeeded(int nextBytes)
        {
            FileInfo file = new FileInfo(FilePath);
            // Rotates only an existing, non-empty file whose size plus the new line would exceed
            // the limit. For example, with the 1 MiB default, a 1,048,500-byte file plus a
            // 100-byte line gives 1,048,600 > 1,048,576, so it rotates. A line larger than the
            // limit is still written into an empty file.
            bool needsRotation = file.Exists && file.Length > 0 && file.Length + nextBytes > m_maxBytes;
            if (!needsRotation) return;

            if (m_maxArchives == 0)
            {
                File.Delete(FilePath);
                return;
            }

            // The highest-numbered archive is deleted first, so the shift below never moves onto
            // an existing name.
            string oldest = GetArchivePath(m_maxArchives);
            if (File.Exists(oldest)) File.Delete(oldest);
            // Shifts archives from the top down (with 3 archives: 2→3, then 1→2), so each move
            // targets a name just freed. Missing numbers are skipped.
            for (int i = m_maxArchives - 1; i >= 1; i--)
            {
                string source = GetArchivePath(i);
                if (File.Exists(source)) File.Move(source, GetArchivePath(i + 1));
            }
            // The current log becomes archive 1, and the append that follows recreates it.
            File.Move(FilePath, GetArchivePath(1));
        }

        public string GetArchivePath(int index)
        {
            // For example, priretra.log with index 2 gives priretra.2.log in the same directory.
            string dir = Path.GetDirectoryName(FilePath) ?? "";
            return Path.Combine(dir, Path.GetFileNameWithoutExtension(FilePath) + "." + index.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(FilePath));
        }
    }
}
