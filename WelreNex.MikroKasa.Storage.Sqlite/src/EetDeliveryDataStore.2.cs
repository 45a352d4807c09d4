/*
 * Persists a receipt's EET delivery record in SQLite and reads it back, and supplies SQL fragments
 * that let journal queries filter and search on it. Insert and Update both go through Write, which
 * replaces the single EetDelivery row and then rewrites all of the receipt's EetAttempt rows in
 * list order. Load reads that row and then the attempts ordered by Position. GetFilterSql and
 * GetSearchSql return EXISTS subqueries correlated to an outer delivery alias d and bind every
 * value through the caller's addParameter callback. Warnings are kept in one text column, written
 * by FormatWarnings and read by ParseWarnings. All commands run on the caller's connection and
 * transaction.
 */
namespace WelreNex.MikroKasa.Storage.Sqlite
{
	using System;
	using System.Collections.Generic;
	using System.Data.SQLite;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	using WelreNex.MikroKasa.Contracts;

	/// <summary>
	/// Storage strategie doručení do EET.
	/// </summary>
	public sealed class EetDeliveryDataStore : IDeliveryDataStore
	{
		public DeliveryTarget Target => DeliveryTarget.Eet;

		/// <summary>
		/// Insert and Update behave identically because Write uses INSERT OR REPLACE for the main
		/// row and rebuilds the attempt rows from scratch.
		/// </summary>
		public void Insert(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId, DeliveryData data)
		{
			Write(connection, transaction, receiptId, data);
		}

		public void Update(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId, DeliveryData data)
		{
			Write(connection, transaction, receiptId, data);
		}

		/// <summary>
		/// Returns null when the filter is not an EetDeliveryFilter, so the caller can tell the
		/// filter is unknown to this store. Returns "1 = 1" when the EET filter sets neither
		/// property. The fragment needs an outer query that aliases the delivery table as d.
		/// </summary>
		public string GetFilterSql(DeliveryDataFilter filter, Func<object, string> addParameter)
		{
			if (addParameter == null)
				throw new ArgumentNullException(nameof(addParameter));

			if (!(filter is EetDeliveryDataFilter eetFilter))
				return null;

			var conditions = new List<string>();
			if (eetFilter.Environment != null)
				conditions.Add("e.Environment = " + addParameter(SqliteValues.FromEnum(eetFilter.Environment.Value)));

			if (eetFilter.IsVerification != null)
				conditions.Add("e.IsVerification = " + addParameter(eetFilter.IsVerification.Value ? 1 : 0));

			return conditions.Count == 0
				? "1 = 1"
				: "EXISTS (SELECT 1 FROM EetDelivery e WHERE e.ReceiptId = d.ReceiptId AND " + string.Join(" AND ", conditions) + ")";
		}

		/// <summary>
		/// Eic matching strips spaces from the column and compares it with the space-free pattern,
		/// so "CZ 123" in the data matches a search for "CZ123". A single parameter serves both Eic
		/// columns. Returns null when the field selects none of this store's columns.
		/// </summary>
		public string GetSearchSql(JournalSearchField field, string pattern, string compactPattern, Func<object, string> addParameter)
		{
			if (addParameter == null)
				throw new ArgumentNullException(nameof(addParameter));

			var conditions = new List<string>();
			if (field == JournalSearchField.All || field == JournalSearchField.Eic)
			{
				var compactParameter = addParameter(compactPattern);
				conditions.Add("REPLACE(e.Eic, ' ', '') LIKE " + compactParameter + " ESCAPE '\\'");
				conditions.Add("REPLACE(e.DelegatingEic, ' ', '') LIKE " + compactParameter + " ESCAPE '\\'");
			}

			if (field == JournalSearchField.All || field == JournalSearchField.BusinessId)
				conditions.Add("e.UnitId LIKE " + addParameter(pattern) + " ESCAPE '\\'");

			if (field == JournalSearchField.All || field == JournalSearchField.CashRegisterId)
				conditions.Add("e.CashRegisterId LIKE " + addParameter(pattern) + " ESCAPE '\\'");

			// The OR group is parenthesised so it does not bind to the ReceiptId correlation ahead
			// of it.
			return conditions.Count == 0
				? null
				: "EXISTS (SELECT 1 FROM EetDelivery e WHERE e.ReceiptId = d.ReceiptId AND (" + string.Join(" OR ", conditions) + "))";
		}

		public DeliveryData Load(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId)
		{
			var receiptText = SqliteValues.FromGuid(receiptId);
			EetDeliveryData result;

			using (var command = CreateCommand(connection, transaction, "SELECT * FROM EetDelivery WHERE ReceiptId = @ReceiptId", P("@ReceiptId", receiptText)))
			using (var reader = command.ExecuteReader())
			{
				// With no EetDelivery row the method returns null without reading attempts.
				if (!reader.Read())
					return null;

				result = new EetDeliveryData
				{
					Environment = SqliteValues.ToEnum<EetEnvironment>(SqliteValues.GetText(reader, "Environment")),
					IsVerification = SqliteValues.GetBool(reader, "IsVerification"),
					Eic = SqliteValues.GetText(reader, "Eic"),
					DelegatingEic = SqliteValues.GetText(reader, "DelegatingEic"),
					IsMultipleTaxpayers = SqliteValues.GetNullableBool(reader, "IsMultipleTaxpayers"),
					UnitId = SqliteValues.GetText(reader, "UnitId"),
					CashRegisterId = SqliteValues.GetText(reader, "CashRegisterId"),
					SerialNumber = SqliteValues.GetText(reader, "SerialNumber"),
					RevenueTime = SqliteValues.ToDateTimeOffset(SqliteValues.GetText(reader, "RevenueTime")),
					TotalAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount")),
					AmountForLaterDrawing = SqliteValues.ToNullableDecimal(SqliteValues.GetText(reader, "AmountForLaterDrawing")),
					LaterDrawingAmount = SqliteValues.ToNullableDecimal(SqliteValues.GetText(reader, "LaterDrawingAmount")),
					CertificateThumbprint = SqliteValues.GetText(reader, "CertificateThumbprint"),
					Pok = SqliteValues.GetText(reader, "Pok"),
					ReceivedAt = SqliteValues.ToNullableDateTimeOffset(SqliteValues.GetText(reader, "ReceivedAt")),
					IsTest = SqliteValues.GetNullableBool(reader, "IsTest"),
					ErrorCode = SqliteValues.GetNullableInt(reader, "ErrorCode"),
					ErrorText = SqliteValues.GetText(reader, "ErrorText"),
					GlobalTransactionId = SqliteValues.GetText(reader, "GlobalTransactionId"),
					Warnings = ParseWarnings(SqliteValues.GetText(reader, "Warnings"))
				};
			}

			// Ordering by Position restores the list order in which Write numbered the attempts.
			using (var command = CreateCommand(connection, transaction, "SELECT * FROM EetAttempt WHERE ReceiptId = @ReceiptId ORDER BY Position", P("@ReceiptId", receiptText)))
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					var messageUuid = SqliteValues.GetText(reader, "MessageUuid");
					result.Attempts.Add(new EetAttemptData
					{
						MessageUuid = messageUuid == null ? (Guid?)null : SqliteValues.ToGuid(messageUuid),
						IsFirstSending = SqliteValues.GetBool(reader, "IsFirstSending"),
						SentAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "SentAt")),
						Result = SqliteValues.ToEnum<EetAttemptResult>(SqliteValues.GetText(reader, "Result")),
						ErrorCode = SqliteValues.GetNullableInt(reader, "ErrorCode"),
						ErrorText = SqliteValues.GetText(reader, "ErrorText"),
						Warnings = ParseWarnings(SqliteValues.GetText(reader, "Warnings")),
						GlobalTransactionId = SqliteValues.GetText(reader, "GlobalTransactionId"),
						CertificateThumbprint = SqliteValues.GetText(reader, "CertificateThumbprint")
					});
				}
			}

			return result;
		}

		private static void Write(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId, DeliveryData data)
		{
			// Any other DeliveryData type is rejected with ArgumentException before anything is
			// written.
			if (!(data is EetDeliveryData eetData))
				throw new ArgumentException("Data cíle EET musí být EetDeliveryData.", nameof(data));

			var receiptText = SqliteValues.FromGuid(receiptId);
			// INSERT OR REPLACE removes a stored row that clashes on a unique constraint and
			// inserts this one, so every column is overwritten, nulls included.
			ExecuteNonQuery(
				connection,
				transaction,
				@"INSERT OR REPLACE INTO EetDelivery (ReceiptId, Environment,
			IsVerification, Eic, DelegatingEic, IsMultipleTaxpayers, UnitId, CashRegisterId, SerialNumber, RevenueTime,
			TotalAmount, AmountForLaterDrawing, LaterDrawingAmount, CertificateThumbprint, Pok, ReceivedAt, IsTest,
			ErrorCode, ErrorText, GlobalTransactionId, Warnings)
			VALUES (@ReceiptId, @Environment, @IsVerification, @Eic, @DelegatingEic, @IsMultipleTaxpayers, @UnitId,
			@CashRegisterId, @SerialNumber, @RevenueTime, @TotalAmount, @AmountForLaterDrawing, @LaterDrawingAmount,
			@CertificateThumbprint, @Pok, @ReceivedAt, @IsTest, @ErrorCode, @ErrorText, @GlobalTransactionId, @Warnings)",
				P("@ReceiptId", receiptText),
				P("@Environment", SqliteValues.FromEnum(eetData.Environment)),
				P("@IsVerification", eetData.IsVerification ? 1 : 0),
				P("@Eic", eetData.Eic),
				P("@DelegatingEic", eetData.DelegatingEic),
				P("@IsMultipleTaxpayers", FromNullableBool(eetData.IsMultipleTaxpayers)),
				P("@UnitId", eetData.UnitId),
				P("@CashRegisterId", eetData.CashRegisterId),
				P("@SerialNumber", eetData.SerialNumber),
				P("@RevenueTime", SqliteValues.FromDateTimeOffset(eetData.RevenueTime)),
				P("@TotalAmount", SqliteValues.FromDecimal(eetData.TotalAmount)),
				P("@AmountForLaterDrawing", SqliteValues.FromDecimal(eetData.AmountForLaterDrawing)),
				P("@LaterDrawingAmount", SqliteValues.FromDecimal(eetData.LaterDrawingAmount)),
				P("@CertificateThumbprint", eetData.CertificateThumbprint),
				P("@Pok", eetData.Pok),
				P("@ReceivedAt", SqliteValues.FromDateTimeOffset(eetData.ReceivedAt)),
				P("@IsTest", FromNullableBool(eetData.IsTest)),
				P("@ErrorCode", eetData.ErrorCode),
				P("@ErrorText", eetData.ErrorText),
				P("@GlobalTransactionId", eetData.GlobalTransactionId),
				P("@Warnings", FormatWarnings(eetData.Warnings)));

			// The attempt list is treated as the complete state: all existing rows are deleted
			// first, then the current list is inserted. Reversing this order would delete the rows
			// just inserted.
			ExecuteNonQuery(
				connection,
				transaction,
				"DELETE FROM EetAttempt WHERE ReceiptId = @ReceiptId",
				P("@ReceiptId", receiptText));

			// Null attempts are skipped before numbering, so positions have no gaps: for [a, null,
			// b], a gets 0 and b gets 1.
			var position = 0;
			foreach (var attempt in (eetData.Attempts ?? Enumerable.Empty<EetAttemptData>()).Where(attempt => attempt != null))
			{
				ExecuteNonQuery(
					connection,
					transaction,
					@"INSERT INTO EetAttempt (ReceiptId, Position, MessageUuid,
				IsFirstSending, SentAt, Result, ErrorCode, ErrorText, Warnings, GlobalTransactionId, CertificateThumbprint)
				VALUES (@ReceiptId, @Position, @MessageUuid, @IsFirstSending, @SentAt, @Result, @ErrorCode, @ErrorText,
				@Warnings, @GlobalTransactionId, @CertificateThumbprint)",
					P("@ReceiptId", receiptText),
					P("@Position", position++),
					P("@MessageUuid", attempt.MessageUuid == null ? null : SqliteValues.FromGuid(attempt.MessageUuid.Value)),
					P("@IsFirstSending", attempt.IsFirstSending ? 1 : 0),
					P("@SentAt", SqliteValues.FromDateTime(attempt.SentAt)),
					P("@Result", SqliteValues.FromEnum(attempt.Result)),
					P("@ErrorCode", attempt.ErrorCode),
					P("@ErrorText", attempt.ErrorText),
					P("@Warnings", FormatWarnings(attempt.Warnings)),
					P("@GlobalTransactionId", attempt.GlobalTransactionId),
					P("@CertificateThumbprint", attempt.CertificateThumbprint));
			}
		}

		/// <summary>
		/// Returns null, not an empty string, when there are no non-null warnings. Each warning
		/// becomes one line of the form code, tab, text. Line breaks and tabs in the text are
		/// replaced with spaces so that ParseWarnings can split on them: code 5 with text "a\nb"
		/// becomes "5\ta b". Null text is written as empty.
		/// </summary>
		internal static string FormatWarnings(IEnumerable<EetWarningData> warnings)
		{
			var values = (warnings ?? Enumerable.Empty<EetWarningData>()).Where(warning => warning != null).ToList();
			if (values.Count == 0)
				return null;

			var result = new StringBuilder();
			foreach (var warning in values)
			{
				if (result.Length > 0)
					result.Append('\n');

				var text = (warning.Text ?? "")
					.Replace("\r\n", " ")
					.Replace('\r', ' ')
					.Replace('\n', ' ')
					.Replace('\t', ' ');
				result.Append(warning.Code.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(text);
			}

			return result.ToString();
		}

		/// <summary>
		/// Returns an empty list, never null, for null or empty input. A line is split at its first
		/// tab. When nothing precedes the tab or the prefix is not an integer, the whole line
		/// becomes the text with code 0: "5\ta b\nx" yields (5, "a b") and (0, "x").
		/// </summary>
		internal static IList<EetWarningData> ParseWarnings(string text)
		{
			var result = new List<EetWarningData>();
			if (string.IsNullOrEmpty(text))
				return result;

			foreach (var line in text.Split('\n'))
			{
				var separator = line.IndexOf('\t');
				int code;
				if (separator > 0 && int.TryParse(line.Substring(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
					result.Add(new EetWarningData(code, line.Substring(separator + 1)));
				else
					result.Add(new EetWarningData(0, line));
			}

			return result;
		}

		/// <summary>
		/// Booleans are stored as 1 or 0, and null stays null.
		/// </summary>
		private static object FromNullableBool(bool? value) => value == null ? null : (object)(value.Value ? 1 : 0);

		/// <summary>
		/// Maps a C# null to DBNull.Value so that it is stored as SQL NULL.
		/// </summary>
		private static SQLiteParameter P(string name, object value) { return new SQLiteParameter(name, value ?? DBNull.Value); }

		/// <summary>
		/// The caller owns the returned command and must dispose it. Setting Transaction makes the
		/// command part of the caller's transaction.
		/// </summary>
		private static SQLiteCommand CreateCommand(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params SQLiteParameter[] parameters)
		{
			var command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandText = sql;
			command.Parameters.AddRange(parameters);
			return command;
		}

		private static void ExecuteNonQuery(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params SQLiteParameter[] parameters)
		{
			// The command is disposed as soon as it has executed.
			using (var command = CreateCommand(connection, transaction, sql, parameters))
				command.ExecuteNonQuery();
		}
	}
}
