/*
 * Appends one-line, timestamped and level-tagged messages to a text file, rotating the file into
 * numbered archives when the next line would push it over a size limit. Each write builds the
 * line, takes a lock shared by every logger in the process that targets the same full path,
 * creates the directory, rotates if needed and then appends. Rotation shifts the archives up by
 * one, deleting the oldest, and moves the active file to archive 1. Write failures of the listed
 * I/O kinds are swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Zápis diagnostického logu prireTra do souboru s rotací. Soubor vzniká až s první
    /// zapsanou zprávou.
    /// </summary>
    /// <remarks>
    /// Chyby zápisu (<c>IOException</c>, <c>UnauthorizedAccessException</c>, <c>ArgumentException</c>,
    /// <c>NotSupportedException</c>, <c>SecurityException</c>) se zachytí a tiše ignorují: log je
    /// doplněk a nesmí ohrozit odeslání.
    /// </remarks>
    public sealed class PrireTraFileLogger : IPrireTraLogger
    {
        public const string FILE_NAME = "priretra.log";
        public const long DEFAULT_MAX_BYTES = 1024L*1024L;
        public const int DEFAULT_MAX_ARCHIVES = 3;

        /// <summary>
        /// One lock object per full file path, compared case-insensitively and shared across all
        /// instances, so two loggers for the same file serialize both rotation and appends.
        /// </summary>
        static readonly ConcurrentDictionary<string, object> s_locks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// UTF-8 without a byte order mark; the same encoding counts the line's bytes for the
        /// rotation check, so the size limit matches what is written.
        /// </summary>
        static readonly Encoding s_utf8 = new UTF8Encoding(false);

        readonly long m_maxBytes;
        readonly int m_maxArchives;
        readonly Func<DateTime> m_now;

        public PrireTraFileLogger(
            string filePath,
            long maxBytes = DEFAULT_MAX_BYTES,
            int maxArchives = DEFAULT_MAX_ARCHIVES,
            Func<DateTime> now = null)
        {
            if (String.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Cesta k logu nesmí být prázdná.", "filePath");
            }
            FilePath = filePath;
            m_maxBytes = maxBytes;
            // A negative archive count is clamped to 0, which makes rotation delete the log
            // instead of archiving it.
            m_maxArchives = Math.Max(0, maxArchives);
            m_now = now ?? (() => DateTime.Now);
        }

        /// <summary>Cesta k aktivnímu logu, nikdy <c>null</c>.</summary>
        public string FilePath { get; }

        /// <summary>
        /// Log na zadané cestě, nebo <see cref="NullPrireTraLogger"/>, pokud je cesta prázdná.
        /// </summary>
        public static IPrireTraLogger Create(string filePath)
        {
            return String.IsNullOrWhiteSpace(filePath) ? NullPrireTraLogger.Instance : new PrireTraFileLogger(filePath);
        }

        public void Log(PrireTraLogLevel level, string message)
        {
            try
            {
                // All CR and LF characters in the message become spaces, so each message takes
                // exactly one line; a null message logs only the timestamp and level.
                string line =
                    m_now().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " +
                    FormatLevel(level) + " " +
                    (message ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ') +
                    Environment.NewLine;
                // The full path is the lock key, so relative and absolute spellings of the same
                // file share one lock.
                var key = Path.GetFullPath(FilePath);
                lock (s_locks.GetOrAdd(key, _ => new object()))
                {
                    var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                    if (!String.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    // Rotation is checked before appending, using the byte size of the line about
                    // to be written.
                    RotateIfNeeded(s_utf8.GetByteCount(line));
                    File.AppendAllText(FilePath, line, s_utf8);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException)
            {
                // Log je doplněk: nezapisovatelný soubor nesmí ohrozit odeslání.
            }
        }

        /// <summary>
        /// Every level name is five characters wide ("WARN " and "INFO " are padded) so the message
        /// column lines up; any level other than Warning and Error is written as INFO.
        /// </summary>
        static string FormatLevel(PrireTraLogLevel level)
        {
            switch (level)
            {
                case PrireTraLogLevel.Warning: return "WARN ";
                case PrireTraLogLevel.Error: return "ERROR";
                default: return "INFO ";
            }
        }

        void RotateIfNeeded(int nextBytes)
        {
            var info = new FileInfo(FilePath);
            // No rotation for a missing or empty file, so a single line larger than the limit is
            // still written. Example with 1,048,576 bytes: a 1,048,500-byte file plus a 100-byte
            // line gives 1,048,600, which rotates.
            if (!info.Exists || info.Length == 0 || info.Length + nextBytes <= m_maxBytes)
            {
                return;
            }
            if (m_maxArchives == 0)
            {
                // Bez archivů se log prostě obnoví.
                File.Delete(FilePath);
                return;
            }
            // With 3 archives: archive 3 is deleted, 2 moves to 3, 1 moves to 2, and the active
            // file becomes 1. Deleting first keeps each move from hitting an existing target.
            var oldest = GetArchivePath(m_maxArchives);
            if (File.Exists(oldest))
            {
                File.Delete(oldest);
            }
            for (int index = m_maxArchives - 1; index >= 1; index--)
            {
                var source = GetArchivePath(index);
                if (File.Exists(source))
                {
                    File.Move(source, GetArchivePath(index + 1));
                }
            }
            File.Move(FilePath, GetArchivePath(1));
        }

        /// <summary>Cesta archivu: <c>priretra.log</c> → <c>priretra.1.log</c>.</summary>
        public string GetArchivePath(int index)
        {
            // For "logs/priretra.log" and index 2 the result is "logs/priretra.2.log"; a bare file
            // name has an empty directory and stays relative.
            var directory = Path.GetDirectoryName(FilePath) ?? "";
            return Path.Combine(directory,
                Path.GetFileNameWithoutExtension(FilePath) + "." + index.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(FilePath));
        }
    }
}
