/*
 * Appends each log entry as one line to a text file and rotates the file into numbered archives
 * when the next line would push it past a byte limit. Log filters by level and builds the line.
 * Then, under a lock shared by all instances writing the same full path, it creates the directory,
 * rotates and appends. Expected I/O, path and permission errors are swallowed, so logging never
 * stops the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using WelreNex.EET.Logging;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Zapisuje log komunikace EET do souboru s rotací.
    /// </summary>
    public sealed class EetFileLogger : IEetLogger
    {
        public const string FILE_NAME = "eet.log";
        /// <summary>
        /// 1024 * 1024 is 1048576 bytes.
        /// </summary>
        public const long DEFAULT_MAX_BYTES = 1024 * 1024;
        public const int DEFAULT_MAX_ARCHIVES = 3;

        /// <summary>
        /// Výchozí nejnižší zapisovaná úroveň; ladicí výpisy se nezapisují.
        /// </summary>
        public static readonly EetLogLevel MinimumLevel = EetLogLevel.Information;

        // Zámek je sdílený i napříč více logery pro stejný soubor.
        private static readonly ConcurrentDictionary<string, object> s_locks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// UTF-8 without a byte order mark; the same instance measures a line for the rotation
        /// check and writes it.
        /// </summary>
        private static readonly Encoding s_utf8 = new UTF8Encoding(false);

        private readonly long m_maxBytes;
        private readonly int m_maxArchives;
        private readonly EetLogLevel m_minimumLevel;
        private readonly Func<DateTime> m_now;

        public EetFileLogger(string filePath, long maxBytes = DEFAULT_MAX_BYTES, int maxArchives = DEFAULT_MAX_ARCHIVES, EetLogLevel? minimumLevel = null, Func<DateTime> now = null)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Cesta k logu nesmí být prázdná.", nameof(filePath));

            FilePath = filePath;
            // The limit is not validated; with zero or less, any non-empty file is rotated before
            // every write.
            m_maxBytes = maxBytes;
            // A negative count is treated as zero, which makes rotation delete the log instead of
            // archiving it.
            m_maxArchives = Math.Max(0, maxArchives);
            m_minimumLevel = minimumLevel ?? MinimumLevel;
            m_now = now ?? (() => DateTime.Now);
        }

        public string FilePath { get; }

        public static IEetLogger Create(string filePath)
        {
            return string.IsNullOrWhiteSpace(filePath) ? (IEetLogger)NullEetLogger.Instance : new EetFileLogger(filePath);
        }

        public bool IsEnabled(EetLogLevel level)
        {
            return level != EetLogLevel.None && level >= m_minimumLevel;
        }

        public void Log(EetLogLevel level, string message, Exception exception = null)
        {
            if (!IsEnabled(level))
                return;

            try
            {
                var line = FormatLine(level, message, exception);

                // Keyed by full path, compared case-insensitively, so loggers given differently
                // spelled paths to the same file share one lock; this serializes writers only
                // within this process.
                lock (s_locks.GetOrAdd(Path.GetFullPath(FilePath), _ => new object()))
                {
                    var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);

                    // Rotation happens before appending and uses the byte count of the line about
                    // to be written.
                    RotateIfNeeded(s_utf8.GetByteCount(line));
                    File.AppendAllText(FilePath, line, s_utf8);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException || e is System.Security.SecurityException)
            {
                // Log nesmí shodit samotné odeslání účtenky – podepsaná a vystavená účtenka je důležitější než zápis do logu.
            }
        }

        private string FormatLine(EetLogLevel level, string message, Exception exception)
        {
            var line = new StringBuilder();
            line.Append(m_now().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(' ')
                .Append(FormatLevel(level))
                .Append(' ')
                .Append((message ?? "").Replace("\r\n", " ").Replace('\n', ' '));

            // Walks the whole InnerException chain, appending each exception's type name and
            // message.
            for (var e = exception; e != null; e = e.InnerException)
                line.Append(" | ").Append(e.GetType().Name).Append(": ").Append(e.Message.Replace("\r\n", " ").Replace('\n', ' '));

            return line.AppendLine().ToString();
        }

        private static string FormatLevel(EetLogLevel level)
        {
            switch (level)
            {
                case EetLogLevel.Debug:
                    return "DEBUG";
                case EetLogLevel.Information:
                    return "INFO ";
                case EetLogLevel.Warning:
                    return "WARN ";
                case EetLogLevel.Error:
                    return "ERROR";
                default:
                    return "INFO ";
            }
        }

        private void RotateIfNeeded(int nextBytes)
        {
            var current = new FileInfo(FilePath);
            // An empty file is never rotated, even if a single line exceeds the limit. Example:
            // with a limit of 1048576, a 1048500-byte file and a 100-byte line give 1048600, so
            // the file rotates.
            if (!current.Exists || current.Length == 0 || current.Length + nextBytes <= m_maxBytes)
                return;

            if (m_maxArchives == 0)
            {
                File.Delete(FilePath);
                return;
            }

            var oldest = GetArchivePath(m_maxArchives);
            if (File.Exists(oldest))
                File.Delete(oldest);

            // Shifts from the highest index down so no move overwrites an existing archive. With 3
            // archives: delete eet.3.log, move 2 to 3, move 1 to 2, then the current file becomes
            // 1.
            for (var index = m_maxArchives - 1; index >= 1; index--)
            {
                var source = GetArchivePath(index);
                if (File.Exists(source))
                    File.Move(source, GetArchivePath(index + 1));
            }

            File.Move(FilePath, GetArchivePath(1));
        }

        public string GetArchivePath(int index)
        {
            var directory = Path.GetDirectoryName(FilePath) ?? "";
            // The index goes between the name and the extension: eet.log with index 2 becomes
            // eet.2.log.
            var fileName = Path.GetFileNameWithoutExtension(FilePath) + "." + index.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(FilePath);
            return Path.Combine(directory, fileName);
        }
    }
}
