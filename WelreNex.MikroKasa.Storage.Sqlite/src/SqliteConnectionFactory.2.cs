namespace WelreNex.MikroKasa.Storage.Sqlite
{
	using System;
	using System.Data.SQLite;

	/// <summary>
	/// Fabrika pro otevírání spojení s databází seznamu tržeb.
	/// </summary>
	public static class SqliteConnectionFactory
	{
		/// <summary>
		/// Jak dlouho čekat na uvolnění databáze v případě, že v ní je právě
		/// prováděna jiná operace.
		/// </summary>
		public const int BUSY_TIMEOUT_MS = 5000;

		/// <summary>
		/// Jak dlouho nejvýše může trvat každý jednotlivý příkaz SQL.
		/// </summary>
		public const int COMMAND_TIMEOUT_S = 10;

		/// <summary>
		/// Otevře (a v případě potřeby vytvoří) databázi na zadané cestě.
		/// </summary>
		public static SQLiteConnection Open(string databasePath)
		{
			// Both null and an empty path are rejected before any file is touched.
			if (String.IsNullOrEmpty(databasePath))
			{
				throw new ArgumentException("Cesta k databázi nesmí být prázdná.", nameof(databasePath));
			}

			var connectionString = new SQLiteConnectionStringBuilder
			{
				DataSource = databasePath,
				JournalMode = SQLiteJournalModeEnum.Wal,
				SyncMode = SynchronizationModes.Normal,
				ForeignKeys = true,
				BusyTimeout = BUSY_TIMEOUT_MS,
				DefaultTimeout = COMMAND_TIMEOUT_S,
				FailIfMissing = false,
				ToFullPath = true,
				Pooling = false,
			}.ConnectionString;

			var connection = new SQLiteConnection(connectionString);

			try
			{
				connection.Open();

				return connection;
			}
			catch
			{
				// A connection that failed to open is disposed so its handle is not leaked. The
				// bare throw keeps the original stack trace.
				connection.Dispose();

				throw;
			}
		}


		public static String SqliteVersion => SQLiteConnection.SQLiteVersion;
	}
}
