/*
 * Reads and updates the per-target delivery rows attached to receipts. Every list query goes
 * through ReadDeliveries or ReadOverview. Each opens a connection and runs its SELECT inside a
 * read-committed transaction, mapping rows with ReadDelivery. After the reader is disposed, it
 * fills each record's Data from the IDeliveryDataStore registered for that target, still in the
 * same transaction. Counts use a single scalar query without a transaction. When the database file
 * does not exist, reads return empty lists or zero and UpdateDelivery returns false, so none of
 * them creates the file.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	public sealed partial class SqliteReceiptJournal
	{
		/// <summary>
		/// Pending here means Pending or ActionRequired; Failed rows are left out. A receiptId
		/// narrows the same query to one receipt. Ordering by CreatedAt, then ReceiptId, then
		/// Target keeps the order stable when several rows share a timestamp.
		/// </summary>
		public IList<DeliveryRecord> GetPendingDeliveries(Guid? receiptId = null)
		{
			var pending = P("@Pending", SqliteValues.FromEnum(DeliveryStatus.Pending));
			var actionRequired = P("@ActionRequired", SqliteValues.FromEnum(DeliveryStatus.ActionRequired));
			return receiptId.HasValue
				? ReadDeliveries(
					"SELECT * FROM Delivery WHERE Status IN (@Pending, @ActionRequired) AND ReceiptId = @ReceiptId ORDER BY CreatedAt, ReceiptId, Target",
					pending, actionRequired, P("@ReceiptId", SqliteValues.FromGuid(receiptId.Value)))
				: ReadDeliveries(
					"SELECT * FROM Delivery WHERE Status IN (@Pending, @ActionRequired) ORDER BY CreatedAt, ReceiptId, Target",
					pending, actionRequired);
		}

		public IList<DeliveryRecord> GetFailedDeliveries() =>
			ReadDeliveries("SELECT * FROM Delivery WHERE Status = @Status ORDER BY CreatedAt, ReceiptId, Target",
				P("@Status", SqliteValues.FromEnum(DeliveryStatus.Failed)));

		public IList<DeliveryRecord> GetDeliveries(Guid receiptId) =>
			ReadDeliveries("SELECT * FROM Delivery WHERE ReceiptId = @ReceiptId ORDER BY Target",
				P("@ReceiptId", SqliteValues.FromGuid(receiptId)));

		/// <summary>
		/// Unlike GetPendingDeliveries this also includes Failed rows. Each entry carries the
		/// receipt's number, issue date, total, source and external id taken from the join.
		/// </summary>
		public IList<DeliveryOverview> GetUnsentOverview() =>
			ReadOverview(
				"d.Status IN (@Pending, @ActionRequired, @Failed)",
				OLDEST_DELIVERY_FIRST,
				P("@Pending", SqliteValues.FromEnum(DeliveryStatus.Pending)),
				P("@ActionRequired", SqliteValues.FromEnum(DeliveryStatus.ActionRequired)),
				P("@Failed", SqliteValues.FromEnum(DeliveryStatus.Failed)));

		/// <summary>
		/// Selects every delivery with a non-null Warning, whatever its status.
		/// </summary>
		public IList<DeliveryOverview> GetWarnings() =>
			ReadOverview("d.Warning IS NOT NULL", OLDEST_DELIVERY_FIRST);

		/// <summary>
		/// where and orderBy are pasted into the SQL text as they are, so callers pass fixed
		/// fragments over the d and r aliases and supply values through parameters. Receipt columns
		/// get a Receipt prefix so they do not clash with the delivery columns returned by d.*.
		/// </summary>
		private IList<DeliveryOverview> ReadOverview(string where, string orderBy, params SQLiteParameter[] parameters)
		{
			var overview = new List<DeliveryOverview>();
			if(!Exists)
				return overview;
			using(var connection = Open())
			using(var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				using(var command = CreateCommand(connection, transaction,
					@"SELECT d.*, r.Number AS ReceiptNumber,
				r.IssuedAt AS ReceiptIssuedAt, r.TotalAmount AS ReceiptTotalAmount, r.Source AS ReceiptSource,
				r.ExternalId AS ReceiptExternalId
				FROM Delivery d JOIN Receipt r ON r.Id = d.ReceiptId
				WHERE " + where + @"
				ORDER BY " + orderBy,
					parameters))
				using(var reader = command.ExecuteReader())
					while(reader.Read())
						overview.Add(new DeliveryOverview
						{
							Delivery = ReadDelivery(reader),
							ReceiptNumber = SqliteValues.GetText(reader, "ReceiptNumber"),
							IssuedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "ReceiptIssuedAt")),
							TotalAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "ReceiptTotalAmount")),
							ReceiptSource = SqliteValues.ToEnum<ReceiptSource>(SqliteValues.GetText(reader, "ReceiptSource")),
							ExternalId = SqliteValues.GetText(reader, "ReceiptExternalId")
						});
				// Runs only after the reader loop has finished. Targets without a registered data
				// store keep Data unset.
				foreach(var item in overview)
				{
					IDeliveryDataStore dataStore;
					if(m_dataStores.TryGetValue(item.Delivery.Target, out dataStore))
						item.Delivery.Data = dataStore.Load(connection, transaction, item.Delivery.ReceiptId);
				}
				transaction.Commit();
			}
			return overview;
		}

		/// <summary>
		/// Overwrites the mutable columns of the row matched by ReceiptId and Target. CreatedAt is
		/// never touched, and UpdatedAt comes from the clock rather than from the record. Returns
		/// false when the file is missing or no row matches; a null record throws.
		/// </summary>
		public bool UpdateDelivery(DeliveryRecord delivery)
		{
			if(delivery == null)
				throw new ArgumentNullException("delivery");
			if(!Exists)
				return false;
			using(var connection = Open())
			using(var transaction = SqliteJournalSchema.BeginImmediate(connection))
			{
				var changed = ExecuteNonQuery(connection, transaction,
					@"UPDATE Delivery
				SET Status = @Status, Attempts = @Attempts, LastError = @LastError, Response = @Response, Warning = @Warning,
				DismissedAt = @DismissedAt, DismissNote = @DismissNote, UpdatedAt = @UpdatedAt
				WHERE ReceiptId = @ReceiptId AND Target = @Target",
					P("@Status", SqliteValues.FromEnum(delivery.Status)),
					P("@Attempts", delivery.Attempts),
					P("@LastError", delivery.LastError),
					P("@Response", delivery.Response),
					P("@Warning", delivery.Warning),
					P("@DismissedAt", delivery.DismissedAt.HasValue ? SqliteValues.FromDateTime(delivery.DismissedAt.Value) : null),
					P("@DismissNote", delivery.DismissNote),
					P("@UpdatedAt", SqliteValues.FromDateTime(m_now())),
					P("@ReceiptId", SqliteValues.FromGuid(delivery.ReceiptId)),
					P("@Target", SqliteValues.FromEnum(delivery.Target)));
				IDeliveryDataStore dataStore;
				// Extra data is written only when the delivery row existed, so a missing row
				// leaves no stray data. A null Data leaves the stored extra data as it was.
				if(changed > 0 && delivery.Data != null && m_dataStores.TryGetValue(delivery.Target, out dataStore))
					dataStore.Update(connection, transaction, delivery.ReceiptId, delivery.Data);
				transaction.Commit();
				return changed > 0;
			}
		}

		public int CountPending() => CountDeliveries(DeliveryStatus.Pending);

		public int CountFailed() => CountDeliveries(DeliveryStatus.Failed);

		public int CountActionRequired() => CountDeliveries(DeliveryStatus.ActionRequired);

		/// <summary>
		/// Runs without a transaction; a missing file counts as zero.
		/// </summary>
		private int CountDeliveries(DeliveryStatus status)
		{
			if(!Exists) return 0;
			using(var connection = Open())
				return Convert.ToInt32(ExecuteScalar(connection, null,
					"SELECT COUNT(*) FROM Delivery WHERE Status = @Status",
					P("@Status", SqliteValues.FromEnum(status))));
		}

		/// <summary>
		/// sql must select whole Delivery rows, because ReadDelivery reads every column by name.
		/// </summary>
		private IList<DeliveryRecord> ReadDeliveries(string sql, params SQLiteParameter[] parameters)
		{
			var deliveries = new List<DeliveryRecord>();
			if(!Exists) return deliveries;
			using(var connection = Open())
			using(var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				using(var command = CreateCommand(connection, transaction, sql, parameters))
				using(var reader = command.ExecuteReader())
					while(reader.Read())
						deliveries.Add(ReadDelivery(reader));
				foreach(var delivery in deliveries)
				{
					IDeliveryDataStore dataStore;
					if(m_dataStores.TryGetValue(delivery.Target, out dataStore))
						delivery.Data = dataStore.Load(connection, transaction, delivery.ReceiptId);
				}
				transaction.Commit();
			}
			return deliveries;
		}

		/// <summary>
		/// Every column is read as text and converted through SqliteValues; DismissedAt is the only
		/// nullable timestamp.
		/// </summary>
		private static DeliveryRecord ReadDelivery(SQLiteDataReader reader) => new DeliveryRecord
		{
			ReceiptId = SqliteValues.ToGuid(SqliteValues.GetText(reader, "ReceiptId")),
			Target = SqliteValues.ToEnum<DeliveryTarget>(SqliteValues.GetText(reader, "Target")),
			Status = SqliteValues.ToEnum<DeliveryStatus>(SqliteValues.GetText(reader, "Status")),
			Attempts = SqliteValues.GetInt(reader, "Attempts"),
			LastError = SqliteValues.GetText(reader, "LastError"),
			Response = SqliteValues.GetText(reader, "Response"),
			Warning = SqliteValues.GetText(reader, "Warning"),
			DismissedAt = SqliteValues.ToNullableDateTime(SqliteValues.GetText(reader, "DismissedAt")),
			DismissNote = SqliteValues.GetText(reader, "DismissNote"),
			CreatedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "CreatedAt")),
			UpdatedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "UpdatedAt"))
		};
	}
}
