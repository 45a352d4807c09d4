/*
 * Saves and loads prireTra delivery data for one receipt as one PrireTraDelivery row plus
 * PrireTraAttempt rows numbered by Position. Insert and Update both go through Write, which
 * replaces the delivery row, deletes every attempt and inserts the list again from position 0,
 * inside the caller's transaction. Load reads the delivery row first and then the attempts in
 * Position order. For journal queries the store supports only a DraftId search under the All
 * field, and no data filter.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	/// <summary>
	/// Stores the prireTra delivery row of a receipt and its attempts in their saved order.
	/// </summary>
	public sealed class PrireTraDeliveryDataStore : IDeliveryDataStore
	{
		public DeliveryTarget Target => DeliveryTarget.PrireTra;

		public void Insert(SQLiteConnection connection, SQLiteTransaction transaction,
			Guid receiptId, DeliveryData data)
			=> Write(connection, transaction, receiptId, data);

		public void Update(SQLiteConnection connection, SQLiteTransaction transaction,
			Guid receiptId, DeliveryData data)
			=> Write(connection, transaction, receiptId, data);

		/// <summary>
		/// Returning null makes JournalQuerySql throw an ArgumentException for any data filter on
		/// this target.
		/// </summary>
		public string GetFilterSql(DeliveryDataFilter filter, Func<object, string> addParameter)
			=> null;

		public string GetSearchSql(JournalSearchField field, string pattern, string compactPattern,
			Func<object, string> addParameter)
		{
			if (addParameter == null) throw new ArgumentNullException("addParameter");
			// The fragment is placed inside an EXISTS on Delivery d, so it correlates through
			// d.ReceiptId; compactPattern is not used, and any field other than All returns null
			// so the store is skipped.
			return field == JournalSearchField.All
				? "EXISTS (SELECT 1 FROM PrireTraDelivery p WHERE p.ReceiptId = d.ReceiptId AND p.DraftId LIKE " + addParameter(pattern) + " ESCAPE '\\')"
				: null;
		}

		public DeliveryData Load(SQLiteConnection connection, SQLiteTransaction transaction,
			Guid receiptId)
		{
			string receipt = SqliteValues.FromGuid(receiptId);
			PrireTraDeliveryData result;
			using (var command = CreateCommand(connection, transaction,
				"SELECT * FROM PrireTraDelivery WHERE ReceiptId = @ReceiptId",
				new SQLiteParameter("@ReceiptId", receipt)))
			using (var reader = command.ExecuteReader())
			{
				// Without a delivery row the result is null and attempts are not read.
				if (!reader.Read()) return null;
				result = new PrireTraDeliveryData
				{
					DraftId = ToNullableGuid(SqliteValues.GetText(reader, "DraftId")),
					IsCompleted = SqliteValues.GetBool(reader, "IsCompleted"),
					CompletedAt = SqliteValues.ToNullableDateTime(SqliteValues.GetText(reader, "CompletedAt")),
					LastHttpStatus = SqliteValues.GetNullableInt(reader, "LastHttpStatus"),
					ErrorText = SqliteValues.GetText(reader, "ErrorText")
				};
			}

			// ORDER BY Position gives back the list order in which Write numbered the attempts.
			using (var command = CreateCommand(connection, transaction,
				"SELECT * FROM PrireTraAttempt WHERE ReceiptId = @ReceiptId ORDER BY Position",
				new SQLiteParameter("@ReceiptId", receipt)))
			using (var reader = command.ExecuteReader())
				while (reader.Read())
					result.Attempts.Add(new PrireTraAttemptData
					{
						SentAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "SentAt")),
						Step = SqliteValues.ToEnum<PrireTraStep>(SqliteValues.GetText(reader, "Step")),
						DraftId = ToNullableGuid(SqliteValues.GetText(reader, "DraftId")),
						HttpStatus = SqliteValues.GetNullableInt(reader, "HttpStatus"),
						Result = SqliteValues.ToEnum<PrireTraAttemptResult>(SqliteValues.GetText(reader, "Result")),
						ErrorText = SqliteValues.GetText(reader, "ErrorText")
					});
			return result;
		}

		static void Write(SQLiteConnection connection, SQLiteTransaction transaction,
			Guid receiptId, DeliveryData data)
		{
			var typed = data as PrireTraDeliveryData;
			if (typed == null) throw new ArgumentException("Data cíle prireTra musí být PrireTraDeliveryData.", "data");
			string receipt = SqliteValues.FromGuid(receiptId);
			// INSERT OR REPLACE replaces any existing row with a conflicting key, so Insert and
			// Update behave the same.
			ExecuteNonQuery(connection, transaction,
				@"INSERT OR REPLACE INTO PrireTraDelivery (ReceiptId, DraftId, IsCompleted,
			CompletedAt, LastHttpStatus, ErrorText)
			VALUES (@ReceiptId, @DraftId, @IsCompleted, @CompletedAt, @LastHttpStatus, @ErrorText)",
				P("@ReceiptId", receipt), P("@DraftId", FromNullableGuid(typed.DraftId)),
				P("@IsCompleted", typed.IsCompleted ? 1 : 0),
				P("@CompletedAt", typed.CompletedAt.HasValue ? SqliteValues.FromDateTime(typed.CompletedAt.Value) : null),
				P("@LastHttpStatus", typed.LastHttpStatus), P("@ErrorText", typed.ErrorText));
			// Attempts are deleted before reinsertion so a rewrite cannot leave duplicates or
			// stale positions.
			ExecuteNonQuery(connection, transaction,
				"DELETE FROM PrireTraAttempt WHERE ReceiptId = @ReceiptId",
				P("@ReceiptId", receipt));
			// Position increases only for non-null attempts, so [a, null, b] is stored as
			// positions 0 and 1.
			int position = 0;
			foreach (var attempt in (typed.Attempts ?? Enumerable.Empty<PrireTraAttemptData>()).Where(attempt => attempt != null))
				ExecuteNonQuery(connection, transaction,
					@"INSERT INTO PrireTraAttempt (ReceiptId, Position, SentAt, Step, DraftId,
				HttpStatus, Result, ErrorText)
				VALUES (@ReceiptId, @Position, @SentAt, @Step, @DraftId, @HttpStatus, @Result, @ErrorText)",
					P("@ReceiptId", receipt), P("@Position", position++),
					P("@SentAt", SqliteValues.FromDateTime(attempt.SentAt)),
					P("@Step", SqliteValues.FromEnum(attempt.Step)),
					P("@DraftId", FromNullableGuid(attempt.DraftId)),
					P("@HttpStatus", attempt.HttpStatus), P("@Result", SqliteValues.FromEnum(attempt.Result)),
					P("@ErrorText", attempt.ErrorText));
		}

		static string FromNullableGuid(Guid? value) => value == null ? null : SqliteValues.FromGuid(value.Value);
		static Guid? ToNullableGuid(string value) => value == null ? default(Guid?) : SqliteValues.ToGuid(value);
		/// <summary>
		/// Null values are sent as DBNull so nullable columns receive SQL NULL.
		/// </summary>
		static SQLiteParameter P(string name, object value) => new SQLiteParameter(name, value ?? DBNull.Value);

		/// <summary>
		/// The caller owns the returned command and must dispose it.
		/// </summary>
		static SQLiteCommand CreateCommand(SQLiteConnection connection, SQLiteTransaction transaction,
			string sql, params SQLiteParameter[] parameters)
		{
			var command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandText = sql;
			command.Parameters.AddRange(parameters);
			return command;
		}

		static void ExecuteNonQuery(SQLiteConnection connection, SQLiteTransaction transaction,
			string sql, params SQLiteParameter[] parameters)
		{
			using (var command = CreateCommand(connection, transaction, sql, parameters))
				command.ExecuteNonQuery();
		}
	}
}
