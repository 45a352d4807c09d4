/*
 * Appends timestamped log lines to one file and, once a line would push it past a byte limit,
 * first moves it into numbered archives. Log filters by level, formats the line with its whole
 * exception chain, then under a lock shared by every instance writing the same full path creates
 * the folder, rotates if needed and appends. IO, access, path and security errors are swallowed,
 * so a failed write only loses that line. Create returns the null logger for a blank path.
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
  /// Rotující logger EET konektoru do souboru <c>eet.log</c>.
  /// </summary>
  public sealed class EetFileLogger : IEetLogger
  {
    public const string FILE_NAME = "eet.log" ;
    public const long DEFAULT_MAX_BYTES = 1_048_576 ; // 1 MB
    public const int DEFAULT_MAX_ARCHIVES = 3 ;
    /// <summary>
    /// Used when the constructor gets no minimum level.
    /// </summary>
    public static readonly EetLogLevel MinimumLevel = EetLogLevel.Info ;

    private readonly long m_maxBytes ;
    private readonly int m_maxArchives ;
    private readonly EetLogLevel m_minimumLevel ;
    private readonly Func<DateTime> m_now ;

    /// <summary>
    /// Keyed by full path and case-insensitive, so two loggers given differently written paths to
    /// the same file still serialize their size checks, rotations and appends.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> s_locks = new(StringComparer.OrdinalIgnoreCase) ;
    /// <summary>
    /// No byte-order mark, so repeated appends never insert one mid-file; the same encoding
    /// measures each line's byte size before rotation.
    /// </summary>
    private static readonly Encoding s_utf8 = new UTF8Encoding( false ) ;

    public EetFileLogger( string filePath, long maxBytes = DEFAULT_MAX_BYTES, int maxArchives = DEFAULT_MAX_ARCHIVES,
                          EetLogLevel? minimumLevel = null, Func<DateTime> now = null )
    {
      if (string.IsNullOrWhiteSpace( filePath ))
        throw new ArgumentException( "Cesta k logu nesmí být prázdná.", nameof( filePath ) ) ;

      FilePath = filePath ;
      m_maxBytes = maxBytes ;
      // A negative archive count becomes zero, meaning rotation deletes the log instead of
      // archiving it.
      m_maxArchives = Math.Max( 0, maxArchives ) ;
      m_minimumLevel = minimumLevel ?? MinimumLevel ;
      m_now = now ?? ( () => DateTime.Now ) ;
    }

    public string FilePath { get ; }

    /// <summary>
    /// Logger do datového adresáře. Prázdná cesta znamená zákaz logování – <see cref="NullEetLogger"/>.
    /// </summary>
    public static IEetLogger Create( string filePath )
    {
      return string.IsNullOrWhiteSpace( filePath )
               ? NullEetLogger.Instance
               : new EetFileLogger( filePath ) ;
    }

    /// <summary>
    /// None is never written, whatever the minimum level.
    /// </summary>
    public bool IsEnabled( EetLogLevel level ) => level != EetLogLevel.None && level >= m_minimumLevel ;

    public void Log( EetLogLevel level, string message, Exception exception = null )
    {
      if (!IsEnabled( level ))
        return ;

      // Logování nikdy neshazuje odeslání ani fiskalizaci – výjimka se jen spolkne.
      try {
        string line = FormatLine( level, message, exception ) ;
        // Zámek jeden na cestu – zapisovat může víc vláken i instancí.
        object fileLock = s_locks.GetOrAdd( Path.GetFullPath( FilePath ), _ => new object() ) ;
        lock (fileLock) {
          string folder = Path.GetDirectoryName( Path.GetFullPath( FilePath ) ) ;
          if (!string.IsNullOrEmpty( folder ))
            Directory.CreateDirectory( folder ) ;

          // Measured and rotated inside the lock so another writer cannot grow the file between
          // the size check and the append.
          RotateIfNeeded( s_utf8.GetByteCount( line ) ) ;
          File.AppendAllText( FilePath, line, s_utf8 ) ;
        }
      }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException
                              || ex is System.Security.SecurityException || ex is NotSupportedException) {
      }
    }

    private string FormatLine( EetLogLevel level, string message, Exception exception )
    {
      StringBuilder line = new() ;
      line.Append( m_now().ToString( "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture ) ).Append( ' ' )
          .Append( FormatLevel( level ) ).Append( ' ' )
          .Append( ( message ?? "" ).Replace( "\r\n", " " ).Replace( '\n', ' ' ) ) ;

      // InnerException se připisuje celý řetězec – skutečná příčina bývá až v další úrovni.
      for (Exception current = exception ; current != null ; current = current.InnerException) {
        // Each level becomes " | Type: message" with line breaks flattened, keeping the whole
        // entry on one line.
        line.Append( " | " ).Append( current.GetType().Name ).Append( ": " ).Append( current.Message.Replace( "\r\n", " " ).Replace( '\n', ' ' ) ) ;
      }

      return line.AppendLine().ToString() ;
    }

    private static string FormatLevel( EetLogLevel level )
    {
      switch (level) {
        case EetLogLevel.Debug: return "DEBUG" ;
        case EetLogLevel.Warning: return "WARN " ;
        case EetLogLevel.Error: return "ERROR" ;
        default: return "INFO " ;
      }
    }

    /// <summary>
    /// Řetězec rotace: <c>eet.log</c> → <c>eet.1.log</c> → <c>eet.2.log</c> → <c>eet.3.log</c>.
    /// Rotuje se před zápisem, který by <see cref="m_maxBytes"/> překročil; do prázdného souboru se zapíše celý.
    /// </summary>
    private void RotateIfNeeded( int nextBytes )
    {
      FileInfo info = new( FilePath ) ;
      // Example with the 1,048,576-byte default: a 1,048,500-byte file and a 100-byte line give
      // 1,048,600, which exceeds the limit and rotates; a 76-byte line gives exactly the limit and
      // is appended.
      if (!info.Exists || info.Length == 0 || info.Length + nextBytes <= m_maxBytes)
        return ;

      if (m_maxArchives == 0) {
        File.Delete( FilePath ) ; // logovací soubor se přetočí na nulu
        return ;
      }

      // With three archives: eet.3.log is deleted, eet.2.log moves to 3, eet.1.log to 2, then
      // eet.log to 1; going from the highest index down keeps every move target free, since
      // File.Move fails on an existing target.
      string oldest = GetArchivePath( m_maxArchives ) ;
      if (File.Exists( oldest ))
        File.Delete( oldest ) ;

      for (int index = m_maxArchives - 1 ; index >= 1 ; index--) {
        string archive = GetArchivePath( index ) ;
        if (File.Exists( archive ))
          File.Move( archive, GetArchivePath( index + 1 ) ) ;
      }

      // The log file no longer exists afterwards, so the following append starts a new one.
      File.Move( FilePath, GetArchivePath( 1 ) ) ;
    }

    /// <summary>
    /// Cesta k archivu – koncovka je až za pořadím: <c>eet.1.log</c>, ne <c>eet.log.1</c>.
    /// </summary>
    public string GetArchivePath( int index )
    {
      // An empty folder makes Combine return just the file name when no directory can be taken
      // from the path.
      string folder = Path.GetDirectoryName( FilePath ) ?? "" ;
      return Path.Combine( folder, Path.GetFileNameWithoutExtension( FilePath )
                                         + "." + index.ToString( CultureInfo.InvariantCulture )
                                         + Path.GetExtension( FilePath ) ) ;
    }
  }
}
