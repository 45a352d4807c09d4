/*
 * Reads and writes a receipt's prireTra delivery state across two SQLite tables: one
 * PrireTraDelivery row per receipt, and attempt rows in PrireTraAttempt keyed by receipt and
 * Position. Insert and Update both go through Write. Write upserts the main row, deletes every
 * attempt row of the receipt and inserts the given attempts again, numbered from 0, so each call
 * must carry the full state. Load reads the main row first and then the attempts ordered by
 * Position. Every command runs on the connection and transaction that the caller passes in, and
 * committing is left to the caller.
 */
namespace WelreNex.MikroKasa.Storage.Sqlite
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SQLite;
	using System.Linq;
	using WelreNex.MikroKasa.Contracts;

	/// <summary>
	/// Chová data prireTra v databázi seznamu tržeb (tabulky PrireTraDelivery a PrireTraAttempt
	/// vytvořená migrací 9).
	/// </summary>
	public sealed class PrireTraDeliveryDataStore : IDeliveryDataStore
	{
		public DeliveryTarget Target => DeliveryTarget.PrireTra;


		public void Insert(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId,
			DeliveryData data)
		{
			// Insert and Update are identical because the INSERT OR REPLACE in Write covers both a
			// new row and an existing one; either way the attempt list is rewritten in full.
			Write(connection, transaction, receiptId, data);
		}


		public void Update(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId,
			DeliveryData data)
		{
			Write(connection, transaction, receiptId, data);
		}


		public string GetFilterSql(DeliveryDataFilter filter, Func<object, string> addParameter)
		{
			// Returns null for every filter; neither the filter nor addParameter is used.
			return null;
		}


		/// <summary>
		/// Zařazuje prireTra do hledání ve všech polích: tržba se najde podle id návrhu v cizím
		/// systému. Vzor se porovnává operátorem LIKE se zpětným lomítkem jako únikovým znakem.
		/// </summary>
		public string GetSearchSql(JournalSearchField field, string pattern, string compactPattern,
			Func<object, string> addParameter)
		{
			// This check comes before the field test, so a null addParameter throws even for
			// fields this store ignores.
			if (addParameter == null)
			{
				throw new ArgumentNullException(nameof(addParameter));
			}

			// Only the all-fields search reaches the draft id; every other field gets null.
			if (field != JournalSearchField.All)
			{
				return null;
			}

			// The pattern enters the SQL only as the placeholder name returned by addParameter,
			// and compactPattern is not used. The condition refers to alias d, so the enclosing
			// query must give that alias to a table with a ReceiptId column.
			var param = addParameter(pattern);
			// The C# literal '\\' yields ESCAPE '\' in SQL, so a literal % or _ in the pattern
			// matches only when it is preceded by a backslash.
			return
				"EXISTS (SELECT 1 FROM PrireTraDelivery p "
				+ $"WHERE p.ReceiptId = d.ReceiptId AND p.DraftId LIKE {param} ESCAPE '\\')";
		}


		public DeliveryData Load(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId)
		{
			var rid = SqliteValues.FromGuid(receiptId);
			PrireTraDeliveryData data;

			using (var command = CreateCommand(connection, transaction,
				"SELECT * FROM PrireTraDelivery WHERE ReceiptId = @ReceiptId",
				P("@ReceiptId", rid)))
			using (var reader = command.ExecuteReader())
			{
				// A missing row means the receipt has no prireTra data. Null is returned before the
				// attempts are read.
				if (!reader.Read())
				{
					return null;
				}

				// A NULL DraftId column stays null through ToNullableGuid; IsCompleted holds the 0
				// or 1 that Write stores.
				data = new PrireTraDeliveryData
				{
					DraftId = ToNullableGuid(SqliteValues.GetText(reader, "DraftId")),
					IsCompleted = SqliteValues.GetBool(reader, "IsCompleted"),
					CompletedAt = SqliteValues.ToNullableDateTime(
						SqliteValues.GetText(reader, "CompletedAt")),
					LastHttpStatus = SqliteValues.GetNullableInt(reader,
						"LastHttpStatus"),
					ErrorText = SqliteValues.GetText(reader, "ErrorText"),
				};
			}

			// Ordering by Position returns the attempts in the order Write stored them.
			using (var command = CreateCommand(connection, transaction,
				"SELECT * FROM PrireTraAttempt WHERE ReceiptId = @ReceiptId "
				+ "ORDER BY Position",
				P("@ReceiptId", rid)))
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					// Step and Result are stored as enum text by FromEnum in Write and parsed back
					// here with ToEnum.
					data.Attempts.Add(new PrireTraAttemptData
					{
						SentAt = SqliteValues.ToDateTime(
							SqliteValues.GetText(reader, "SentAt")),
						Step = SqliteValues.ToEnum<PrireTraStep>(
							SqliteValues.GetText(reader, "Step")),
						DraftId = ToNullableGuid(
							SqliteValues.GetText(reader, "DraftId")),
						HttpStatus = SqliteValues.GetNullableInt(reader,
							"HttpStatus"),
						Result = SqliteValues.ToEnum<PrireTraAttemptResult>(
							SqliteValues.GetText(reader, "Result")),
						ErrorText = SqliteValues.GetText(reader, "ErrorText"),
					});
				}
			}

			return data;
		}


		/// <summary>
		/// Uloží data prireTra pod zadaný doklad a nahradí jimi předešlý obsah, včetně seznamu
		/// pokusů. Pokusy se vždy zapíší znovu celé, takže netřeba zjišťovat, co bylo
		/// doposud uloženo.
		/// </summary>
		private static void Write(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId,
			DeliveryData data)
		{
			// A null data also fails this pattern test, so it throws ArgumentException rather than
			// ArgumentNullException.
			if (!(data is PrireTraDeliveryData prireTraData))
			{
				throw new ArgumentException("Data cíle prireTra musí být PrireTraDeliveryData.", nameof(data));
			}

			var rid = SqliteValues.FromGuid(receiptId);

			// INSERT OR REPLACE resolves a conflict on the ReceiptId primary key by replacing the
			// old row, which lets the same statement serve both Insert and Update.
			ExecuteNonQuery(connection, transaction,
				@"INSERT OR REPLACE INTO PrireTraDelivery (ReceiptId, DraftId, IsCompleted,
			CompletedAt, LastHttpStatus, ErrorText)
			VALUES (@ReceiptId, @DraftId, @IsCompleted, @CompletedAt, @LastHttpStatus, @ErrorText)",
				P("@ReceiptId", rid),
				P("@DraftId", FromNullableGuid(prireTraData.DraftId)),
				P("@IsCompleted", prireTraData.IsCompleted ? 1 : 0),
				P("@CompletedAt", prireTraData.CompletedAt.HasValue
					? SqliteValues.FromDateTime(prireTraData.CompletedAt.Value) : null),
				P("@LastHttpStatus", prireTraData.LastHttpStatus),
				P("@ErrorText", prireTraData.ErrorText));

			// The old attempts are deleted first; otherwise reinserting from Position 0 would
			// collide with the (ReceiptId, Position) primary key.
			ExecuteNonQuery(connection, transaction,
				"DELETE FROM PrireTraAttempt WHERE ReceiptId = @ReceiptId",
				P("@ReceiptId", rid));

			// Positions count only non-null attempts, and a null list writes none. For example,
			// attempts [a, null, b] are stored at positions 0 and 1.
			var position = 0;
			foreach (var attempt in (prireTraData.Attempts ?? Enumerable.Empty<PrireTraAttemptData>()).Where(attempt => attempt != null))
			{
				ExecuteNonQuery(connection, transaction,
					@"INSERT INTO PrireTraAttempt (ReceiptId, Position, SentAt, Step, DraftId,
				HttpStatus, Result, ErrorText)
				VALUES (@ReceiptId, @Position, @SentAt, @Step, @DraftId, @HttpStatus, @Result, @ErrorText)",
					P("@ReceiptId", rid),
					P("@Position", position++),
					P("@SentAt", SqliteValues.FromDateTime(attempt.SentAt)),
					P("@Step", SqliteValues.FromEnum(attempt.Step)),
					P("@DraftId", FromNullableGuid(attempt.DraftId)),
					P("@HttpStatus", attempt.HttpStatus),
					P("@Result", SqliteValues.FromEnum(attempt.Result)),
					P("@ErrorText", attempt.ErrorText));
			}
		}


		private static string FromNullableGuid(Guid? value)
		{
			return value.HasValue ? SqliteValues.FromGuid(value.Value) : null;
		}


		private static Guid? ToNullableGuid(string value)
		{
			return value == null ? (Guid?)null : SqliteValues.ToGuid(value);
		}


		/// <summary>
		/// Null becomes DBNull.Value, which the provider writes as SQL NULL; nullable values such
		/// as LastHttpStatus and ErrorText rely on this.
		/// </summary>
		private static SQLiteParameter P(string name, object value)
		{
			return new SQLiteParameter(name, value ?? DBNull.Value);
		}


		/// <summary>
		/// The caller owns the returned command and must dispose it. Binding the transaction here
		/// keeps every statement inside the caller's transaction.
		/// </summary>
		private static SQLiteCommand CreateCommand(SQLiteConnection connection, SQLiteTransaction transaction,
			string sql, params SQLiteParameter[] parameters)
		{
			var command = connection.CreateCommand();

			command.Transaction = transaction;
			command.CommandText = sql;
			command.Parameters.AddRange(parameters);

			return command;
		}


		private static void ExecuteNonQuery(SQLiteConnection connection, SQLiteTransaction transaction, string sql,
			params SQLiteParameter[] parameters)
		{
			using (var command = CreateCommand(connection, transaction, sql, parameters))
			{
				command.ExecuteNonQuery();
			}
		}
	}
}
