/*
 * Opens a SQLite connection to the given file path with fixed journal, sync, foreign-key and
 * timeout settings.
 */
using System.Data.SQLite;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	public static class SqliteConnectionFactory
	{
		public const int BUSY_TIMEOUT_MS = 5000;
		public const int COMMAND_TIMEOUT_S = 10;

		public static SQLiteConnection Open(string databasePath)
		{
			if (string.IsNullOrEmpty(databasePath))
				throw new System.ArgumentException("Cesta k databázi nesmí být prázdná.", "databasePath");

			// WAL journal with NORMAL sync, foreign keys enforced, the file created if missing,
			// pooling off, and waiting up to 5000 ms on a locked database.
			var builder = new SQLiteConnectionStringBuilder
			{
				DataSource = databasePath,
				JournalMode = SQLiteJournalModeEnum.Wal,
				SyncMode = SynchronizationModes.Normal,
				ForeignKeys = true,
				BusyTimeout = BUSY_TIMEOUT_MS,
				DefaultTimeout = COMMAND_TIMEOUT_S,
				FailIfMissing = false,
				ToFullPath = true,
				Pooling = false
			};

			var connection = new SQLiteConnection(builder.ConnectionString);
			try
			{
				connection.Open();
				return connection;
			}
			catch
			{
				// A connection that failed to open is disposed before the exception is rethrown.
				connection.Dispose();
				throw;
			}
		}

		public static string SqliteVersion => SQLiteConnection.SQLiteVersion;
	}
}
