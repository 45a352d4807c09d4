/*
 * Stores EET delivery data for a receipt in two SQLite tables and builds SQL fragments that let
 * journal queries filter and search on it. Insert and Update both call Write, which upserts one
 * EetDelivery row and then rewrites that receipt's EetAttempt rows in list order. Load reads the
 * delivery row and then its attempts, ordered by Position. Warning lists are packed into one text
 * column by FormatWarnings and split back by ParseWarnings. Every method uses the caller's
 * connection and transaction and never commits; the filter and search fragments are correlated
 * subqueries that expect the outer query to alias its table as d.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	public sealed class EetDeliveryDataStore : IDeliveryDataStore
	{
		public DeliveryTarget Target { get { return DeliveryTarget.Eet; } }

		/// <summary>
		/// Identical to Update: Write uses INSERT OR REPLACE, so a row that conflicts on a unique
		/// constraint is replaced rather than rejected.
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
		/// Returns null when the filter is not an EetDeliveryFilter, and "1 = 1" when it is one
		/// with no criteria set, which matches every row. Example: Environment set and
		/// IsVerification true gives "EXISTS (SELECT 1 FROM EetDelivery e WHERE e.ReceiptId =
		/// d.ReceiptId AND e.Environment = p1 AND e.IsVerification = p2)". Here p1 and p2 are
		/// whatever placeholder names addParameter returns.
		/// </summary>
		public string GetFilterSql(DeliveryDataFilter filter, Func<object, string> addParameter)
		{
			// The callback is checked before the filter type, so a null callback throws even for a
			// filter this store ignores.
			if (addParameter == null) throw new ArgumentNullException("addParameter");
			EetDeliveryDataFilter f = filter as EetDeliveryDataFilter;
			if (f == null) return null;

			List<string> parts = new List<string>();
			if (f.Environment.HasValue)
				parts.Add("e.Environment = " + addParameter(SqliteValues.FromEnum(f.Environment.Value)));
			// Booleans are compared as 1/0, matching how Write stores IsVerification.
			if (f.IsVerification.HasValue)
				parts.Add("e.IsVerification = " + addParameter(f.IsVerification.Value ? 1 : 0));

			return parts.Count == 0
				? "1 = 1"
				: "EXISTS (SELECT 1 FROM EetDelivery e WHERE e.ReceiptId = d.ReceiptId AND " + string.Join(" AND ", parts) + ")";
		}

		/// <summary>
		/// Both patterns go into LIKE with backslash as the escape character, so the caller must
		/// escape %, _ and backslash with a backslash. The chosen conditions are joined with OR.
		/// The method returns null when the field selects no EET column.
		/// </summary>
		public string GetSearchSql(
			JournalSearchField field,
			string pattern,
			string compactPattern,
			Func<object, string> addParameter)
		{
			if (addParameter == null) throw new ArgumentNullException("addParameter");

			List<string> parts = new List<string>();
			if (field == JournalSearchField.All || field == JournalSearchField.EetIdentifier)
			{
				// One parameter serves both EIC comparisons. With JournalSearchField.All, three
				// parameters are added in total: this one, and the unit and register patterns
				// separately.
				string compactParameter = addParameter(compactPattern);
				// Spaces are stripped from the stored EIC before matching, so compactPattern
				// should contain no spaces either.
				parts.Add("REPLACE(e.Eic, ' ', '') LIKE " + compactParameter + " ESCAPE '\\'");
				parts.Add("REPLACE(e.DelegatingEic, ' ', '') LIKE " + compactParameter + " ESCAPE '\\'");
			}
			if (field == JournalSearchField.All || field == JournalSearchField.EetUnit)
				parts.Add("e.UnitId LIKE " + addParameter(pattern) + " ESCAPE '\\'");
			if (field == JournalSearchField.All || field == JournalSearchField.EetCashRegister)
				parts.Add("e.CashRegisterId LIKE " + addParameter(pattern) + " ESCAPE '\\'");

			return parts.Count == 0
				? null
				: "EXISTS (SELECT 1 FROM EetDelivery e WHERE e.ReceiptId = d.ReceiptId AND (" + string.Join(" OR ", parts) + "))";
		}

		/// <summary>
		/// Runs two queries in the caller's transaction. It returns null when no delivery row
		/// exists for the receipt.
		/// </summary>
		public DeliveryData Load(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId)
		{
			string id = SqliteValues.FromGuid(receiptId);
			EetDeliveryData data;
			using (SQLiteCommand command = CreateCommand(connection, transaction, "SELECT * FROM EetDelivery WHERE ReceiptId = @ReceiptId", P("@ReceiptId", id)))
			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				// With no delivery row, the attempt table is never queried.
				if (!reader.Read()) return null;
				data = new EetDeliveryData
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

			// Ordering by Position restores the list order that Write numbered.
			using (SQLiteCommand command = CreateCommand(connection, transaction, "SELECT * FROM EetAttempt WHERE ReceiptId = @ReceiptId ORDER BY Position", P("@ReceiptId", id)))
			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					// MessageUuid may be NULL; only non-null text is parsed into a Guid.
					string attemptMessageUuid = SqliteValues.GetText(reader, "MessageUuid");
					data.Attempts.Add(new EetAttemptData
					{
						MessageUuid = attemptMessageUuid == null ? (Guid?)null : SqliteValues.ToGuid(attemptMessageUuid),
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

			return data;
		}

		/// <summary>
		/// Throws ArgumentException unless data is EetDeliveryData. Nullable values and flags are
		/// stored as SQL NULL or 1/0. Decimals, dates and enums pass through the SqliteValues
		/// converters that Load reverses.
		/// </summary>
		private static void Write(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId, DeliveryData data)
		{
			EetDeliveryData eet = data as EetDeliveryData;
			if (eet == null) throw new ArgumentException("Data cíle EET musí být EetDeliveryData.", "data");

			string id = SqliteValues.FromGuid(receiptId);
			ExecuteNonQuery(connection, transaction,
				@"INSERT OR REPLACE INTO EetDelivery (ReceiptId, Environment,
			IsVerification, Eic, DelegatingEic, IsMultipleTaxpayers, UnitId, CashRegisterId, SerialNumber, RevenueTime,
			TotalAmount, AmountForLaterDrawing, LaterDrawingAmount, CertificateThumbprint, Pok, ReceivedAt, IsTest,
			ErrorCode, ErrorText, GlobalTransactionId, Warnings)
			VALUES (@ReceiptId, @Environment, @IsVerification, @Eic, @DelegatingEic, @IsMultipleTaxpayers, @UnitId,
			@CashRegisterId, @SerialNumber, @RevenueTime, @TotalAmount, @AmountForLaterDrawing, @LaterDrawingAmount,
			@CertificateThumbprint, @Pok, @ReceivedAt, @IsTest, @ErrorCode, @ErrorText, @GlobalTransactionId, @Warnings)",
				P("@ReceiptId", id),
				P("@Environment", SqliteValues.FromEnum(eet.Environment)),
				P("@IsVerification", eet.IsVerification ? 1 : 0),
				P("@Eic", eet.Eic),
				P("@DelegatingEic", eet.DelegatingEic),
				P("@IsMultipleTaxpayers", FromNullableBool(eet.IsMultipleTaxpayers)),
				P("@UnitId", eet.UnitId),
				P("@CashRegisterId", eet.CashRegisterId),
				P("@SerialNumber", eet.SerialNumber),
				P("@RevenueTime", SqliteValues.FromDateTimeOffset(eet.RevenueTime)),
				P("@TotalAmount", SqliteValues.FromDecimal(eet.TotalAmount)),
				P("@AmountForLaterDrawing", SqliteValues.FromDecimal(eet.AmountForLaterDrawing)),
				P("@LaterDrawingAmount", SqliteValues.FromDecimal(eet.LaterDrawingAmount)),
				P("@CertificateThumbprint", eet.CertificateThumbprint),
				P("@Pok", eet.Pok),
				P("@ReceivedAt", SqliteValues.FromDateTimeOffset(eet.ReceivedAt)),
				P("@IsTest", FromNullableBool(eet.IsTest)),
				P("@ErrorCode", eet.ErrorCode),
				P("@ErrorText", eet.ErrorText),
				P("@GlobalTransactionId", eet.GlobalTransactionId),
				P("@Warnings", FormatWarnings(eet.Warnings)));

			// Deleting before reinserting makes the stored attempts match the list exactly,
			// including removals. Doing both in the caller's transaction keeps them atomic with
			// the upsert.
			ExecuteNonQuery(connection, transaction, "DELETE FROM EetAttempt WHERE ReceiptId = @ReceiptId", P("@ReceiptId", id));
			// Position increments only when a non-null attempt is inserted, so stored positions
			// run 0..n-1 without gaps. A null Attempts list leaves the receipt with no attempt
			// rows.
			int position = 0;
			foreach (EetAttemptData attempt in eet.Attempts ?? System.Linq.Enumerable.Empty<EetAttemptData>())
				if (attempt != null) ExecuteNonQuery(connection, transaction,
					@"INSERT INTO EetAttempt (ReceiptId, Position, MessageUuid,
				IsFirstSending, SentAt, Result, ErrorCode, ErrorText, Warnings, GlobalTransactionId, CertificateThumbprint)
				VALUES (@ReceiptId, @Position, @MessageUuid, @IsFirstSending, @SentAt, @Result, @ErrorCode, @ErrorText,
				@Warnings, @GlobalTransactionId, @CertificateThumbprint)",
					P("@ReceiptId", id),
					P("@Position", position++),
					P("@MessageUuid", attempt.MessageUuid.HasValue ? SqliteValues.FromGuid(attempt.MessageUuid.Value) : null),
					P("@IsFirstSending", attempt.IsFirstSending ? 1 : 0),
					P("@SentAt", SqliteValues.FromDateTime(attempt.SentAt)),
					P("@Result", SqliteValues.FromEnum(attempt.Result)),
					P("@ErrorCode", attempt.ErrorCode),
					P("@ErrorText", attempt.ErrorText),
					P("@Warnings", FormatWarnings(attempt.Warnings)),
					P("@GlobalTransactionId", attempt.GlobalTransactionId),
					P("@CertificateThumbprint", attempt.CertificateThumbprint));
		}

		/// <summary>
		/// Null entries are dropped, and an empty or null list returns null so the column is stored
		/// as NULL. Otherwise each warning becomes "code TAB text", with lines joined by "\n".
		/// Example: (5, "A\tb") and (7, null) give "5\tA b\n7\t".
		/// </summary>
		internal static string FormatWarnings(IEnumerable<EetWarningData> warnings)
		{
			List<EetWarningData> visible = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(warnings ?? System.Linq.Enumerable.Empty<EetWarningData>(), warning => warning != null));
			if (visible.Count == 0) return null;
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			foreach (EetWarningData warning in visible)
			{
				// The separator goes only between entries, so there is no trailing newline.
				if (builder.Length > 0) builder.Append('\n');
				// CR, LF and tab inside the text become spaces, so the first tab and each newline
				// stay unambiguous separators for ParseWarnings.
				string singleLineText = (warning.Text ?? "")
					.Replace("\r\n", " ")
					.Replace('\r', ' ')
					.Replace('\n', ' ')
					.Replace('\t', ' ');
				builder.Append(warning.Code.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t').Append(singleLineText);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Never returns null; null or empty text gives an empty list. Each "\n"-separated line is
		/// split at its first tab. Example: "5\tA b\n7\t" gives (5, "A b") and (7, "").
		/// </summary>
		internal static IList<EetWarningData> ParseWarnings(string text)
		{
			List<EetWarningData> warnings = new List<EetWarningData>();
			if (string.IsNullOrEmpty(text)) return warnings;
			foreach (string line in text.Split('\n'))
			{
				int separator = line.IndexOf('\t');
				int code;
				// separator > 0 requires a non-empty code before the tab. A line with no tab, a
				// leading tab, or a non-integer prefix is kept whole as text with code 0.
				if (separator > 0 && int.TryParse(line.Substring(0, separator), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out code))
					warnings.Add(new EetWarningData(code, line.Substring(separator + 1)));
				else
					warnings.Add(new EetWarningData(0, line));
			}
			return warnings;
		}

		/// <summary>
		/// Returns 1, 0 or null; P turns null into DBNull.
		/// </summary>
		private static object FromNullableBool(bool? value) { return value.HasValue ? (object)(value.Value ? 1 : 0) : null; }
		/// <summary>
		/// Null values become DBNull.Value, so the provider sends SQL NULL instead of omitting the
		/// parameter value.
		/// </summary>
		private static SQLiteParameter P(string name, object value) { return new SQLiteParameter(name, value ?? DBNull.Value); }

		/// <summary>
		/// Binds the command to the caller's transaction. The caller owns the returned command and
		/// must dispose it.
		/// </summary>
		private static SQLiteCommand CreateCommand(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params SQLiteParameter[] parameters)
		{
			SQLiteCommand command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandText = sql;
			command.Parameters.AddRange(parameters);
			return command;
		}

		private static void ExecuteNonQuery(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params SQLiteParameter[] parameters)
		{
			using (SQLiteCommand command = CreateCommand(connection, transaction, sql, parameters)) command.ExecuteNonQuery();
		}
	}
}
