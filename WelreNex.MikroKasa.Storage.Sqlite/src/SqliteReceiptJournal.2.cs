/*
 * Stores receipts, their per-target delivery records, cash movements and cash closings in one
 * SQLite file, and builds the lists, totals and cash figures read back from them. Each operation
 * opens its own connection through Open. On first use Open creates the folder and checks the
 * schema once. Writes run in transactions from SqliteJournalSchema.BeginImmediate, and multi-query
 * reads run in read-committed transactions, so head and child rows are read together.
 * Target-specific delivery data goes to the injected IDeliveryDataStore instances on the same
 * connection and transaction, so it commits or rolls back with the journal rows. Receipts, cash
 * movements and closings get CreatedAt from GetNextCreatedAt, one strictly rising sequence on
 * which the cash periods are cut.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	/// <summary>
	/// Uchová doklady a stav jejich odbavení v jednom souboru <see cref="FileName"/> na stanici.
	/// </summary>
	public sealed class SqliteReceiptJournal : IReceiptJournal
	{
		public const string FileName = "uctenky.db";

		/// <summary>
		/// This ORDER BY fragment uses the alias d, so it only fits queries that alias Delivery as
		/// d, as ReadOverview does. ReceiptId and Target break ties between rows with the same
		/// CreatedAt, so the order is repeatable.
		/// </summary>
		private const string OLDEST_DELIVERY_FIRST = "d.CreatedAt, d.ReceiptId, d.Target";

		/// <summary>
		/// This is the only clock the journal reads. It feeds receipt and closing times through
		/// GetNextCreatedAt, and delivery CreatedAt and UpdatedAt directly.
		/// </summary>
		private readonly Func<DateTime> m_now;

		/// <summary>Ověření shody sloupců a indexů se spustí jen při první práci se souborem.</summary>
		private volatile bool m_isSchemaChecked;

		/// <summary>
		/// There is at most one store per DeliveryTarget. Lookups by target that miss simply skip
		/// the data load or save.
		/// </summary>
		private readonly IReadOnlyDictionary<DeliveryTarget, IDeliveryDataStore> m_dataStores;

		/// <summary>
		/// Guards the double-checked schema check in Open, so EnsureCurrent runs on one connection
		/// at a time.
		/// </summary>
		private readonly object m_schemaLock = new object();

		/// <summary>
		/// The constructor only checks that the path is non-empty. No file or folder is touched
		/// until the first operation calls Open.
		/// </summary>
		public SqliteReceiptJournal(string databasePath, Func<DateTime> now = null, IEnumerable<IDeliveryDataStore> dataStores = null)
		{
			if (string.IsNullOrEmpty(databasePath))
			{
				throw new ArgumentException("Cesta k databázi nesmí být prázdná.", nameof(databasePath));
			}
			DatabasePath = databasePath;
			// The default clock is local time, not UTC, so every stored timestamp is local time
			// unless a caller passes another function.
			m_now = now ?? (() => DateTime.Now);
			// ToDictionary throws ArgumentException when two stores report the same Target.
			m_dataStores = (dataStores ?? Enumerable.Empty<IDeliveryDataStore>()).ToDictionary(store => store.Target);
		}

		public string DatabasePath { get; }

		/// <summary>
		/// Read methods check this first, so a journal file that does not exist yet gives empty
		/// lists, zero or null without opening a connection.
		/// </summary>
		private bool Exists
		{
			get { return File.Exists(DatabasePath); }
		}

		/// <summary>
		/// Doklad se stejným Id se znovu neuloží. Duplicitní ExternalId je povolené.
		/// </summary>
		public bool Save(ReceiptData receipt, IEnumerable<DeliveryRequest> deliveries)
		{
			if (receipt == null) { throw new ArgumentNullException(nameof(receipt)); }

			// Null requests are dropped and only the first request per Target is kept. For
			// example, [A Pending, A Failed, B] becomes [A Pending, B], so each receipt gets at
			// most one Delivery row per target.
			var pending = (deliveries ?? Enumerable.Empty<DeliveryRequest>())
				.Where(request => request != null)
				.GroupBy(request => request.Target)
				.Select(group => group.First())
				.ToList();
			// The same text form of the Guid is used for the head row, every child row and the
			// IDeliveryDataStore calls.
			var id = SqliteValues.FromGuid(receipt.Id);
			// A receipt without a subject is stored with the fields of an empty SubjectData, and
			// IsVatPayer is written as 0.
			var subject = receipt.Subject ?? new SubjectData();
			string createdAt, now;
			int position;

			// The duplicate check and all inserts share one transaction. If any insert or a data
			// store throws, the transaction is disposed uncommitted and nothing of the receipt
			// remains.
			using (var connection = Open())
			using (var transaction = SqliteJournalSchema.BeginImmediate(connection))
			{
				// An existing Id returns false and leaves the stored receipt untouched. ExternalId
				// is not checked at all.
				if (Convert.ToInt64(ExecuteScalar(connection, transaction, "SELECT COUNT(*) FROM Receipt WHERE Id = @Id", P("@Id", id))) != 0L)
				{
					return false;
				}

				// The receipt's CreatedAt comes after every CreatedAt already in Receipt,
				// CashMovement and CashClosing. The cash state and closing periods rely on that
				// order.
				createdAt = SqliteValues.FromDateTime(GetNextCreatedAt(connection, transaction));
				// Delivery rows use the plain clock value, not the sequenced receipt time.
				now = SqliteValues.FromDateTime(m_now());

				ExecuteNonQuery(connection, transaction, @"INSERT INTO Receipt (Id, Number, IssuedAt, RevenueType,
				IsSpecialScheme, RoundingAmount, TotalAmount, SubjectId, SubjectName, TaxIdNumber, BusinessId,
				CashRegisterId, IsVatPayer, ReceiptText, CreatedAt, Eic, Source, ExternalId)
				VALUES (@Id, @Number, @IssuedAt, @RevenueType, @IsSpecialScheme, @RoundingAmount, @TotalAmount,
				@SubjectId, @SubjectName, @TaxIdNumber, @BusinessId, @CashRegisterId, @IsVatPayer, @ReceiptText,
				@CreatedAt, @Eic, @Source, @ExternalId)",
					P("@Id", id), P("@Number", receipt.Number ?? ""), P("@IssuedAt", SqliteValues.FromDateTime(receipt.IssuedAt)),
					P("@RevenueType", receipt.RevenueType ?? ""), P("@IsSpecialScheme", receipt.IsSpecialScheme ? 1 : 0),
					P("@RoundingAmount", SqliteValues.FromDecimal(receipt.RoundingAmount)), P("@TotalAmount", SqliteValues.FromDecimal(receipt.TotalAmount)),
					P("@SubjectId", subject.Id), P("@SubjectName", subject.Name), P("@TaxIdNumber", subject.TaxIdNumber),
					P("@BusinessId", subject.BusinessId), P("@CashRegisterId", subject.CashRegisterId), P("@IsVatPayer", subject.IsVatPayer ? 1 : 0),
					P("@ReceiptText", receipt.ReceiptText), P("@CreatedAt", createdAt), P("@Eic", subject.Eic),
					P("@Source", SqliteValues.FromEnum(receipt.Source)), P("@ExternalId", receipt.ExternalId));

				// Position restarts at 0 for each child table and keeps the input order. The
				// readers restore that order with ORDER BY Position.
				position = 0;
				foreach (var item in receipt.Items ?? Enumerable.Empty<ReceiptItemData>())
				{
					// An item without a VAT rate is stored with a NULL VatRate. ReadReceipt reads
					// it back with ToNullableEnum.
					ExecuteNonQuery(connection, transaction, @"INSERT INTO ReceiptItem (ReceiptId, Position, Name,
					Quantity, UnitPrice, Total, VatRate, VatPercent, BaseAmount, VatAmount)
					VALUES (@ReceiptId, @Position, @Name, @Quantity, @UnitPrice, @Total, @VatRate, @VatPercent,
					@BaseAmount, @VatAmount)",
						P("@ReceiptId", id), P("@Position", position++), P("@Name", item.Name), P("@Quantity", SqliteValues.FromDecimal(item.Quantity)),
						P("@UnitPrice", SqliteValues.FromDecimal(item.UnitPrice)), P("@Total", SqliteValues.FromDecimal(item.Total)),
						P("@VatRate", item.VatRate.HasValue ? SqliteValues.FromEnum(item.VatRate.Value) : null), P("@VatPercent", SqliteValues.FromDecimal(item.VatPercent)),
						P("@BaseAmount", SqliteValues.FromDecimal(item.BaseAmount)), P("@VatAmount", SqliteValues.FromDecimal(item.VatAmount)));
				}

				position = 0;
				foreach (var vat in receipt.VatTotals ?? Enumerable.Empty<VatTotalData>())
				{
					ExecuteNonQuery(connection, transaction, @"INSERT INTO ReceiptVatTotal (ReceiptId, Position,
					VatRate, Percent, Amount, BaseAmount, VatAmount, SpecialSchemeAmount)
					VALUES (@ReceiptId, @Position, @VatRate, @Percent, @Amount, @BaseAmount, @VatAmount,
					@SpecialSchemeAmount)",
						P("@ReceiptId", id), P("@Position", position++), P("@VatRate", SqliteValues.FromEnum(vat.VatRate)),
						P("@Percent", SqliteValues.FromDecimal(vat.Percent)), P("@Amount", SqliteValues.FromDecimal(vat.Amount)),
						P("@BaseAmount", SqliteValues.FromDecimal(vat.BaseAmount)), P("@VatAmount", SqliteValues.FromDecimal(vat.VatAmount)),
						P("@SpecialSchemeAmount", SqliteValues.FromDecimal(vat.SpecialSchemeAmount)));
				}

				position = 0;
				foreach (var payment in receipt.Payments ?? Enumerable.Empty<PaymentData>())
				{
					ExecuteNonQuery(connection, transaction, @"INSERT INTO ReceiptPayment (ReceiptId, Position, Method,
					Amount, Note)
					VALUES (@ReceiptId, @Position, @Method, @Amount, @Note)",
						P("@ReceiptId", id), P("@Position", position++), P("@Method", SqliteValues.FromEnum(payment.Method)),
						P("@Amount", SqliteValues.FromDecimal(payment.Amount)), P("@Note", payment.Note));
				}

				// New deliveries start with Attempts 0 and equal CreatedAt and UpdatedAt. Their
				// Data is saved only when it is non-null and a store is registered for the target;
				// otherwise it is not written anywhere.
				foreach (var delivery in pending)
				{
					ExecuteNonQuery(connection, transaction, @"INSERT INTO Delivery (ReceiptId, Target, Status,
					Attempts, LastError, CreatedAt, UpdatedAt)
					VALUES (@ReceiptId, @Target, @Status, 0, @LastError, @CreatedAt, @CreatedAt)",
						P("@ReceiptId", id), P("@Target", SqliteValues.FromEnum(delivery.Target)), P("@Status", SqliteValues.FromEnum(delivery.Status)),
						P("@LastError", delivery.LastError), P("@CreatedAt", now));
					IDeliveryDataStore store;
					if (delivery.Data != null && m_dataStores.TryGetValue(delivery.Target, out store))
					{
						store.Insert(connection, transaction, receipt.Id, delivery.Data);
					}
				}
				// Commit happens only after every head, child, delivery and store insert has
				// succeeded.
				transaction.Commit();
				return true;
			}
		}

		// ------------------------------------------------------------------- čtení

		public ReceiptData GetReceipt(Guid receiptId)
		{
			// Returns null both when the file does not exist and when no receipt has this Id.
			if (!Exists)
			{
				return null;
			}
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				// The head and the three child tables are read in one read-committed transaction,
				// so they reflect the same committed state.
				var result = ReadReceipt(connection, transaction, receiptId);
				transaction.Commit();
				return result;
			}
		}

		/// <summary>
		/// Vrátí doklady od nejnovějšího.
		/// </summary>
		public IList<ReceiptData> FindByExternalId(string externalId)
		{
			var result = new List<ReceiptData>();
			// A null or empty ExternalId returns an empty list instead of running a query.
			if (string.IsNullOrEmpty(externalId) || !Exists)
			{
				return result;
			}
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				// All matching Ids are collected and the reader is closed before ReadReceipt runs
				// its own commands for each Id.
				var matching = new List<Guid>();
				using (var command = CreateCommand(connection, transaction,
					"SELECT Id FROM Receipt WHERE ExternalId = @ExternalId ORDER BY IssuedAt DESC, CreatedAt DESC", P("@ExternalId", externalId)))
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						matching.Add(SqliteValues.ToGuid(SqliteValues.GetText(reader, "Id")));
					}
				}
				foreach (var id in matching)
				{
					var receipt = ReadReceipt(connection, transaction, id);
					if (receipt != null)
					{
						result.Add(receipt);
					}
				}
				transaction.Commit();
			}
			return result;
		}

		/// <summary>
		/// Returns null when the head row is missing. Otherwise it fills Items, VatTotals and
		/// Payments in Position order, which assumes ReceiptData creates these lists itself.
		/// </summary>
		private static ReceiptData ReadReceipt(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId)
		{
			var id = SqliteValues.FromGuid(receiptId);
			ReceiptData result;
			using (var head = CreateCommand(connection, transaction, "SELECT * FROM Receipt WHERE Id = @Id", P("@Id", id)))
			using (var reader = head.ExecuteReader())
			{
				if (!reader.Read())
				{
					return null;
				}
				// Dates and amounts are stored as text and turned back into DateTime and decimal
				// by SqliteValues.
				result = new ReceiptData
				{
					Id = receiptId,
					Number = SqliteValues.GetText(reader, "Number"),
					IssuedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "IssuedAt")),
					CreatedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "CreatedAt")),
					RevenueType = SqliteValues.GetText(reader, "RevenueType"),
					IsSpecialScheme = SqliteValues.GetBool(reader, "IsSpecialScheme"),
					RoundingAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RoundingAmount")),
					TotalAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount")),
					Subject = new SubjectData
					{
						Id = SqliteValues.GetText(reader, "SubjectId"),
						Name = SqliteValues.GetText(reader, "SubjectName"),
						TaxIdNumber = SqliteValues.GetText(reader, "TaxIdNumber"),
						Eic = SqliteValues.GetText(reader, "Eic"),
						BusinessId = SqliteValues.GetText(reader, "BusinessId"),
						CashRegisterId = SqliteValues.GetText(reader, "CashRegisterId"),
						IsVatPayer = SqliteValues.GetBool(reader, "IsVatPayer")
					},
					ReceiptText = SqliteValues.GetText(reader, "ReceiptText"),
					Source = SqliteValues.ToEnum<ReceiptSource>(SqliteValues.GetText(reader, "Source")),
					ExternalId = SqliteValues.GetText(reader, "ExternalId")
				};
			}
			using (var items = CreateCommand(connection, transaction, "SELECT * FROM ReceiptItem WHERE ReceiptId = @Id ORDER BY Position", P("@Id", id)))
			using (var reader = items.ExecuteReader())
			{
				while (reader.Read())
				{
					result.Items.Add(new ReceiptItemData
					{
						Name = SqliteValues.GetText(reader, "Name"),
						Quantity = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Quantity")),
						UnitPrice = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "UnitPrice")),
						Total = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Total")),
						VatRate = SqliteValues.ToNullableEnum<VatRateCode>(SqliteValues.GetText(reader, "VatRate")),
						VatPercent = SqliteValues.ToNullableDecimal(SqliteValues.GetText(reader, "VatPercent")),
						BaseAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "BaseAmount")),
						VatAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "VatAmount"))
					});
				}
			}
			using (var vat = CreateCommand(connection, transaction, "SELECT * FROM ReceiptVatTotal WHERE ReceiptId = @Id ORDER BY Position", P("@Id", id)))
			using (var reader = vat.ExecuteReader())
			{
				while (reader.Read())
				{
					result.VatTotals.Add(new VatTotalData
					{
						VatRate = SqliteValues.ToEnum<VatRateCode>(SqliteValues.GetText(reader, "VatRate")),
						Percent = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Percent")),
						Amount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount")),
						BaseAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "BaseAmount")),
						VatAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "VatAmount")),
						SpecialSchemeAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "SpecialSchemeAmount"))
					});
				}
			}
			using (var payments = CreateCommand(connection, transaction, "SELECT * FROM ReceiptPayment WHERE ReceiptId = @Id ORDER BY Position", P("@Id", id)))
			using (var reader = payments.ExecuteReader())
			{
				while (reader.Read())
				{
					result.Payments.Add(ReadPayment(reader));
				}
			}
			return result;
		}

		/// <summary>
		/// Used by ReadReceipt and by ReadSummaryPayments. It needs only the Method, Amount and
		/// Note columns of the current row.
		/// </summary>
		private static PaymentData ReadPayment(SQLiteDataReader reader)
		{
			return new PaymentData
			{
				Method = SqliteValues.ToEnum<PaymentMethod>(SqliteValues.GetText(reader, "Method")),
				Amount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount")),
				Note = SqliteValues.GetText(reader, "Note")
			};
		}

		/// <summary>
		/// Both Pending and ActionRequired count as pending here. With a receiptId the list is
		/// limited to that receipt; either way the oldest come first.
		/// </summary>
		public IList<DeliveryRecord> GetPendingDeliveries(Guid? receiptId = null)
		{
			var pending = SqliteValues.FromEnum(DeliveryStatus.Pending);
			var actionRequired = SqliteValues.FromEnum(DeliveryStatus.ActionRequired);
			if (receiptId == null)
			{
				return ReadDeliveries("SELECT * FROM Delivery WHERE Status IN (@Pending, @ActionRequired) ORDER BY CreatedAt, ReceiptId, Target",
					P("@Pending", pending), P("@ActionRequired", actionRequired));
			}
			return ReadDeliveries("SELECT * FROM Delivery WHERE Status IN (@Pending, @ActionRequired) AND ReceiptId = @ReceiptId ORDER BY CreatedAt, ReceiptId, Target",
				P("@Pending", pending), P("@ActionRequired", actionRequired), P("@ReceiptId", SqliteValues.FromGuid(receiptId.Value)));
		}

		public IList<DeliveryRecord> GetFailedDeliveries()
		{
			return ReadDeliveries("SELECT * FROM Delivery WHERE Status = @Status ORDER BY CreatedAt, ReceiptId, Target",
				P("@Status", SqliteValues.FromEnum(DeliveryStatus.Failed)));
		}

		/// <summary>
		/// Lists deliveries of every status for one receipt, ordered by the stored Target value.
		/// </summary>
		public IList<DeliveryRecord> GetDeliveries(Guid receiptId)
		{
			return ReadDeliveries("SELECT * FROM Delivery WHERE ReceiptId = @ReceiptId ORDER BY Target",
				P("@ReceiptId", SqliteValues.FromGuid(receiptId)));
		}

		/// <summary>
		/// Nevyřízená, selhaná a na zásah čekající odbavení, nejstarší první.
		/// </summary>
		public IList<DeliveryOverview> GetUnsentOverview()
		{
			// Unlike GetPendingDeliveries, this list also includes Failed deliveries.
			return ReadOverview("d.Status IN (@Pending, @ActionRequired, @Failed)",
				OLDEST_DELIVERY_FIRST,
				P("@Pending", SqliteValues.FromEnum(DeliveryStatus.Pending)),
				P("@ActionRequired", SqliteValues.FromEnum(DeliveryStatus.ActionRequired)),
				P("@Failed", SqliteValues.FromEnum(DeliveryStatus.Failed)));
		}

		/// <summary>
		/// Všechna odbavení s varováním bez ohledu na stav, nejstarší první.
		/// </summary>
		public IList<DeliveryOverview> GetWarnings()
		{
			return ReadOverview("d.Warning IS NOT NULL", OLDEST_DELIVERY_FIRST);
		}

		/// <summary>
		/// The where and orderBy strings are pasted into the SQL as text. Callers pass only fixed
		/// fragments using the aliases d and r, and values go in as parameters.
		/// </summary>
		private IList<DeliveryOverview> ReadOverview(string where, string orderBy, params SQLiteParameter[] parameters)
		{
			var result = new List<DeliveryOverview>();
			// With no file, an empty list is returned and no connection is opened.
			if (!Exists)
			{
				return result;
			}
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				using (var command = CreateCommand(connection, transaction, @"SELECT d.*, r.Number AS ReceiptNumber,
				r.IssuedAt AS ReceiptIssuedAt, r.TotalAmount AS ReceiptTotalAmount, r.Source AS ReceiptSource,
				r.ExternalId AS ReceiptExternalId
				FROM Delivery d JOIN Receipt r ON r.Id = d.ReceiptId
				WHERE " + where + @"
				ORDER BY " + orderBy, parameters))
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						result.Add(new DeliveryOverview
						{
							Delivery = ReadDelivery(reader),
							ReceiptNumber = SqliteValues.GetText(reader, "ReceiptNumber"),
							IssuedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "ReceiptIssuedAt")),
							TotalAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "ReceiptTotalAmount")),
							ReceiptSource = SqliteValues.ToEnum<ReceiptSource>(SqliteValues.GetText(reader, "ReceiptSource")),
							ExternalId = SqliteValues.GetText(reader, "ReceiptExternalId")
						});
					}
				}
				// Store data is loaded after the reader is closed, with one Load call per
				// delivery, inside the same read transaction.
				foreach (var overview in result)
				{
					IDeliveryDataStore store;
					if (m_dataStores.TryGetValue(overview.Delivery.Target, out store))
					{
						overview.Delivery.Data = store.Load(connection, transaction, overview.Delivery.ReceiptId);
					}
				}
				transaction.Commit();
			}
			return result;
		}

		/// <summary>Doklady podle filtru s dávkami navazných dat. Nejnovější se zobrazují jako první.</summary>
		public IList<ReceiptSummary> GetReceipts(JournalQuery query)
		{
			if (query == null) { throw new ArgumentNullException(nameof(query)); }
			IDeliveryDataStore deliveryDataStore;
			// When no store exists for the query's target, deliveryDataStore stays null and
			// ForReceipts gets null.
			m_dataStores.TryGetValue(query.DeliveryTarget, out deliveryDataStore);
			var sql = JournalQuerySql.ForReceipts(query, deliveryDataStore, m_dataStores.Values);
			var result = new List<ReceiptSummary>();
			if (!Exists)
			{
				return result;
			}
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				// The argument is built left to right. GetLimitSql therefore adds the limit
				// parameter to sql before sql.Parameters.ToArray() copies the list, so @limit is
				// bound. Id DESC makes the order total, so a limited page is repeatable.
				using (var command = CreateCommand(connection, transaction,
					@"SELECT r.Id, r.Number, r.IssuedAt, r.RevenueType,
				r.IsSpecialScheme, r.TotalAmount, r.RoundingAmount, r.Source, r.ExternalId, r.CreatedAt
				FROM Receipt r
				WHERE " + sql.Where + @"
				ORDER BY r.IssuedAt DESC, r.CreatedAt DESC, r.Id DESC" + GetLimitSql(sql, query.Limit), sql.Parameters.ToArray()))
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						result.Add(new ReceiptSummary
						{
							Id = SqliteValues.ToGuid(SqliteValues.GetText(reader, "Id")),
							Number = SqliteValues.GetText(reader, "Number"),
							IssuedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "IssuedAt")),
							RevenueType = SqliteValues.GetText(reader, "RevenueType"),
							IsSpecialScheme = SqliteValues.GetBool(reader, "IsSpecialScheme"),
							TotalAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount")),
							RoundingAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RoundingAmount")),
							Source = SqliteValues.ToEnum<ReceiptSource>(SqliteValues.GetText(reader, "Source")),
							ExternalId = SqliteValues.GetText(reader, "ExternalId"),
							CreatedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "CreatedAt"))
						});
					}
				}
				// Deliveries and payments are loaded per batch of Ids after the head reader has
				// closed, in the same transaction.
				ReadSummaryDeliveries(connection, transaction, result);
				ReadSummaryPayments(connection, transaction, result);
				transaction.Commit();
			}
			return result;
		}

		/// <summary>
		/// Each delivery row is attached to its summary through byId, then gets its store data
		/// loaded. This assumes ReceiptSummary creates its Deliveries list.
		/// </summary>
		private void ReadSummaryDeliveries(SQLiteConnection connection, SQLiteTransaction transaction, IList<ReceiptSummary> receipts)
		{
			var byId = receipts.ToDictionary(receipt => receipt.Id);
			var deliveries = new List<DeliveryRecord>();
			ReadByReceiptBatches(connection, transaction, receipts, "SELECT * FROM Delivery", "ReceiptId, Target", reader =>
			{
				var delivery = ReadDelivery(reader);
				// This lookup cannot miss, because each batch query asks only for the Ids of
				// receipts in the list.
				byId[delivery.ReceiptId].Deliveries.Add(delivery);
				deliveries.Add(delivery);
			});
			foreach (var delivery in deliveries)
			{
				IDeliveryDataStore store;
				if (m_dataStores.TryGetValue(delivery.Target, out store))
				{
					delivery.Data = store.Load(connection, transaction, delivery.ReceiptId);
				}
			}
		}

		private static void ReadSummaryPayments(SQLiteConnection connection, SQLiteTransaction transaction, IList<ReceiptSummary> receipts)
		{
			var byId = receipts.ToDictionary(receipt => receipt.Id);
			ReadByReceiptBatches(connection, transaction, receipts, "SELECT * FROM ReceiptPayment", "ReceiptId, Position",
				reader => byId[SqliteValues.ToGuid(SqliteValues.GetText(reader, "ReceiptId"))].Payments.Add(ReadPayment(reader)));
		}

		/// <summary>
		/// Runs select with a WHERE ReceiptId IN list for up to 500 receipts at a time and passes
		/// each row to readRow. For example, 1,234 receipts run three queries with 500, 500 and 234
		/// parameters. An empty list runs no query.
		/// </summary>
		private static void ReadByReceiptBatches(SQLiteConnection connection, SQLiteTransaction transaction, IList<ReceiptSummary> receipts, string select, string orderBy, Action<SQLiteDataReader> readRow)
		{
			const int batchSize = 500;
			for (int offset = 0; offset < receipts.Count; offset += batchSize)
			{
				// Parameter names restart at @Id0 in every batch, because each batch is its own
				// command.
				var parameters = receipts.Skip(offset).Take(batchSize).ToList()
					.Select((receipt, index) => P("@Id" + index.ToString(), SqliteValues.FromGuid(receipt.Id))).ToArray();
				using (var command = CreateCommand(connection, transaction, select + " WHERE ReceiptId IN (" + string.Join(", ", parameters.Select(parameter => parameter.ParameterName)) + ") ORDER BY " + orderBy, parameters))
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						readRow(reader);
					}
				}
			}
		}

		/// <summary>
		/// Souhrn pro filtr pokrývá všechny doklady, nejen limitovanou stránku seznamu.
		/// </summary>
		public JournalTotals GetReceiptTotals(JournalQuery query)
		{
			// The filter has no LIMIT here, so Count and TotalAmount cover every matching receipt.
			// The text amounts are summed as decimal in C#.
			if (query == null) { throw new ArgumentNullException(nameof(query)); }
			IDeliveryDataStore deliveryDataStore;
			m_dataStores.TryGetValue(query.DeliveryTarget, out deliveryDataStore);
			var sql = JournalQuerySql.ForReceipts(query, deliveryDataStore, m_dataStores.Values);
			var result = new JournalTotals();
			if (!Exists)
			{
				return result;
			}
			// This is a single statement, so it runs without an explicit transaction.
			using (var connection = Open())
			using (var command = CreateCommand(connection, null,
				"SELECT r.TotalAmount FROM Receipt r WHERE " + sql.Where, sql.Parameters.ToArray()))
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					result.Count++;
					result.TotalAmount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount"));
				}
			}
			return result;
		}

		/// <summary>Souhrn dokladů pro filtr po způsobech platby a sazbách DPH.</summary>
		public JournalPeriodSummary GetPeriodSummary(JournalQuery query)
		{
			if (query == null) { throw new ArgumentNullException(nameof(query)); }
			IDeliveryDataStore deliveryDataStore;
			m_dataStores.TryGetValue(query.DeliveryTarget, out deliveryDataStore);
			var sql = JournalQuerySql.ForReceipts(query, deliveryDataStore, m_dataStores.Values);
			var result = new JournalPeriodSummary();
			if (!Exists)
			{
				return result;
			}
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				result = ReadPeriodSummary(connection, transaction, sql);
				transaction.Commit();
			}
			return result;
		}

		/// <summary>
		/// Three queries run over the same receipt filter, and each command gets its own copy of
		/// the filter parameters from CopyParameters. The first query sums receipts. A receipt
		/// counts as a refund when its total minus rounding is below zero: total -100 with rounding
		/// 0.40 gives -100.40, so RefundAmount adds -100, the total with rounding.
		/// </summary>
		private static JournalPeriodSummary ReadPeriodSummary(SQLiteConnection connection, SQLiteTransaction transaction, JournalQuerySql sql)
		{
			var result = new JournalPeriodSummary();
			// SortedDictionary returns the payment totals ordered by the PaymentMethod value.
			var payments = new SortedDictionary<PaymentMethod, PaymentTotalData>();
			// Totals are keyed by rate and percent together, so one rate at two percentages stays
			// as two rows. The keys sort by rate, then percent.
			var vatTotals = new SortedDictionary<Tuple<VatRateCode, decimal>, VatTotalData>();
			using (var receipts = CreateCommand(connection, transaction, "SELECT r.TotalAmount, r.RoundingAmount FROM Receipt r WHERE " + sql.Where, sql.CopyParameters()))
			using (var reader = receipts.ExecuteReader())
			{
				while (reader.Read())
				{
					var total = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount"));
					var rounding = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RoundingAmount"));
					result.Count++;
					result.TotalAmount += total;
					result.RoundingAmount += rounding;
					if (total - rounding < 0m)
					{
						result.RefundCount++;
						result.RefundAmount += total;
					}
				}
			}
			// The LEFT JOIN gives one row per payment, plus one row with a NULL Method for each
			// receipt that has no payments.
			using (var paymentRows = CreateCommand(connection, transaction, @"SELECT rp.Method, rp.Amount, r.TotalAmount, r.RoundingAmount
			FROM Receipt r LEFT JOIN ReceiptPayment rp ON rp.ReceiptId = r.Id
			WHERE " + sql.Where, sql.CopyParameters()))
			using (var reader = paymentRows.ExecuteReader())
			{
				while (reader.Read())
				{
					var methodText = SqliteValues.GetText(reader, "Method");
					// Doklad bez plateb se započítá celou částkou jako bez platby.
					var method = methodText == null ? PaymentMethod.None : SqliteValues.ToEnum<PaymentMethod>(methodText);
					var receiptTotal = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount"));
					// For a receipt without payments, the whole TotalAmount, rounding included,
					// goes to PaymentMethod.None.
					var amount = methodText == null ? receiptTotal : SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount"));
					PaymentTotalData total;
					if (!payments.TryGetValue(method, out total))
					{
						total = new PaymentTotalData { Method = method };
						payments.Add(method, total);
					}
					// Each payment row is sorted into income or expense on its own. A receipt with
					// a cash +200 and a cash -50 row adds one income and one expense.
					if (IsExpense(amount, receiptTotal, SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RoundingAmount"))))
					{
						total.ExpenseCount++;
						total.ExpenseAmount += amount;
					}
					else
					{
						total.IncomeCount++;
						total.IncomeAmount += amount;
					}
				}
			}
			// The inner JOIN skips receipts that have no VAT total rows.
			using (var vatRows = CreateCommand(connection, transaction, @"SELECT v.VatRate, v.Percent, v.Amount, v.BaseAmount,
			v.VatAmount, v.SpecialSchemeAmount
			FROM Receipt r JOIN ReceiptVatTotal v ON v.ReceiptId = r.Id
			WHERE " + sql.Where, sql.CopyParameters()))
			using (var reader = vatRows.ExecuteReader())
			{
				while (reader.Read())
				{
					var key = Tuple.Create(SqliteValues.ToEnum<VatRateCode>(SqliteValues.GetText(reader, "VatRate")), SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Percent")));
					VatTotalData vat;
					if (!vatTotals.TryGetValue(key, out vat))
					{
						vat = new VatTotalData { VatRate = key.Item1, Percent = key.Item2 };
						vatTotals.Add(key, vat);
					}
					vat.Amount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount"));
					vat.BaseAmount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "BaseAmount"));
					vat.VatAmount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "VatAmount"));
					vat.SpecialSchemeAmount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "SpecialSchemeAmount"));
				}
			}
			result.Payments = payments.Values.ToList();
			result.VatTotals = vatTotals.Values.ToList();
			return result;
		}

		/// <summary>Záporná platba, nebo nulová platba na dokladu, jehož částka bez zaokrouhlení je záporná.</summary>
		private static bool IsExpense(decimal amount, decimal receiptTotal, decimal receiptRounding)
		{
			// Example: a zero payment on a receipt with total -50 and rounding 0 is an expense. A
			// zero payment on a receipt with total 50 is income, and so is any positive payment.
			return amount < 0m || (amount == 0m && receiptTotal - receiptRounding < 0m);
		}

		/// <summary>
		/// A null limit adds nothing. Otherwise the value returned by sql.Add is appended after
		/// LIMIT, so the value is registered on the same JournalQuerySql.
		/// </summary>
		private static string GetLimitSql(JournalQuerySql sql, int? limit)
		{
			if (limit == null)
			{
				return "";
			}
			return " LIMIT " + sql.Add(limit.Value);
		}

		// ------------------------------------------------------------------ zápis

		public bool UpdateDelivery(DeliveryRecord delivery)
		{
			if (delivery == null) { throw new ArgumentNullException(nameof(delivery)); }
			// With no file, false is returned and no file is created.
			if (!Exists)
			{
				return false;
			}
			using (var connection = Open())
			using (var transaction = SqliteJournalSchema.BeginImmediate(connection))
			{
				// The row is found by ReceiptId and Target. Every mutable column is overwritten,
				// so a null Warning or LastError clears the stored value. CreatedAt is kept and
				// UpdatedAt is set from the clock.
				var recordsChanged = ExecuteNonQuery(connection, transaction, @"UPDATE Delivery
				SET Status = @Status, Attempts = @Attempts, LastError = @LastError, Response = @Response, Warning = @Warning,
				DismissedAt = @DismissedAt, DismissNote = @DismissNote, UpdatedAt = @UpdatedAt
				WHERE ReceiptId = @ReceiptId AND Target = @Target",
					P("@Status", SqliteValues.FromEnum(delivery.Status)), P("@Attempts", delivery.Attempts),
					P("@LastError", delivery.LastError), P("@Response", delivery.Response), P("@Warning", delivery.Warning),
					P("@DismissedAt", delivery.DismissedAt.HasValue ? SqliteValues.FromDateTime(delivery.DismissedAt.Value) : null),
					P("@DismissNote", delivery.DismissNote), P("@UpdatedAt", SqliteValues.FromDateTime(m_now())),
					P("@ReceiptId", SqliteValues.FromGuid(delivery.ReceiptId)), P("@Target", SqliteValues.FromEnum(delivery.Target)));
				IDeliveryDataStore store;
				// Store data is updated only when a row matched and Data is non-null. Null Data
				// leaves the stored data unchanged.
				if (recordsChanged > 0 && delivery.Data != null && m_dataStores.TryGetValue(delivery.Target, out store))
				{
					store.Update(connection, transaction, delivery.ReceiptId, delivery.Data);
				}
				transaction.Commit();
				return recordsChanged > 0;
			}
		}

		public int CountPending()
		{
			return CountDeliveries(DeliveryStatus.Pending);
		}

		public int CountFailed()
		{
			return CountDeliveries(DeliveryStatus.Failed);
		}

		public int CountActionRequired()
		{
			return CountDeliveries(DeliveryStatus.ActionRequired);
		}

		/// <summary>
		/// With no file the count is 0; otherwise COUNT(*) is converted to int.
		/// </summary>
		private int CountDeliveries(DeliveryStatus status)
		{
			if (!Exists)
			{
				return 0;
			}
			using (var connection = Open())
			{
				return Convert.ToInt32(ExecuteScalar(connection, null, "SELECT COUNT(*) FROM Delivery WHERE Status = @Status", P("@Status", SqliteValues.FromEnum(status))));
			}
		}

		// ------------------------------------------- pokladní pohyby a uzávěrky

		/// <summary>
		/// Uloží vklad, výběr nebo opravu. Vynucuje kladnou částku vkladu/výběru
		/// a nenulovou částku opravy. Duplicitní Id pohyb neuloží.
		/// </summary>
		public bool SaveCashMovement(CashMovementData movement)
		{
			if (movement == null) { throw new ArgumentNullException(nameof(movement)); }
			// Validation runs before any connection is opened, so a rejected movement never
			// creates or touches the file.
			ValidateCashAmount(movement);
			using (var connection = Open())
			using (var transaction = SqliteJournalSchema.BeginImmediate(connection))
			{
				var id = SqliteValues.FromGuid(movement.Id);
				if (Convert.ToInt64(ExecuteScalar(connection, transaction, "SELECT COUNT(*) FROM CashMovement WHERE Id = @Id", P("@Id", id))) != 0L)
				{
					return false;
				}
				// The stored CreatedAt comes from GetNextCreatedAt and any CreatedAt on the input
				// is ignored. ClosingId is not written, so manual movements have NULL there.
				ExecuteNonQuery(connection, transaction, @"INSERT INTO CashMovement (Id, CreatedAt, Type, Amount, Note)
				VALUES (@Id, @CreatedAt, @Type, @Amount, @Note)",
					P("@Id", id), P("@CreatedAt", SqliteValues.FromDateTime(GetNextCreatedAt(connection, transaction))),
					P("@Type", SqliteValues.FromEnum(movement.Type)), P("@Amount", SqliteValues.FromDecimal(movement.Amount)),
					P("@Note", movement.Note));
				transaction.Commit();
				return true;
			}
		}

		/// <summary>
		/// Deposits and withdrawals must be positive. A correction may be positive or negative but
		/// not zero. Any other type throws.
		/// </summary>
		private static void ValidateCashAmount(CashMovementData movement)
		{
			var amount = movement.Amount;
			switch (movement.Type)
			{
				case CashMovementType.Deposit:
				case CashMovementType.Withdrawal:
					if (amount <= 0m)
					{
						throw new ArgumentException("Částka vkladu a výběru musí být kladná.", nameof(movement));
					}
					break;
				case CashMovementType.Correction:
					if (amount == 0m)
					{
						throw new ArgumentException("Částka korekce nesmí být nulová.", nameof(movement));
					}
					break;
				default:
					throw new ArgumentException(string.Format("Neznámý typ pokladního pohybu {0}.", movement.Type), nameof(movement));
			}
		}

		/// <summary>Všechny pohyby, nejnovější první; s datem jen od daného okamžiku.</summary>
		public IList<CashMovementData> GetCashMovements(DateTime? from = null)
		{
			// Newest first, with Id DESC for equal times. The bound is inclusive (>=), while
			// ReadCashState uses a strict >. Both compare the stored text from
			// SqliteValues.FromDateTime.
			var result = new List<CashMovementData>();
			if (!Exists)
			{
				return result;
			}
			using (var connection = Open())
			using (var command = from == null
				? CreateCommand(connection, null, "SELECT * FROM CashMovement ORDER BY CreatedAt DESC, Id DESC")
				: CreateCommand(connection, null, "SELECT * FROM CashMovement WHERE CreatedAt >= @From ORDER BY CreatedAt DESC, Id DESC", P("@From", SqliteValues.FromDateTime(from.Value))))
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					result.Add(ReadCashMovement(reader));
				}
			}
			return result;
		}

		private static CashMovementData ReadCashMovement(SQLiteDataReader reader)
		{
			// A NULL ClosingId means the movement was not written by Close.
			var closingId = SqliteValues.GetText(reader, "ClosingId");
			return new CashMovementData
			{
				Id = SqliteValues.ToGuid(SqliteValues.GetText(reader, "Id")),
				CreatedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "CreatedAt")),
				Type = SqliteValues.ToEnum<CashMovementType>(SqliteValues.GetText(reader, "Type")),
				Amount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount")),
				Note = SqliteValues.GetText(reader, "Note"),
				ClosingId = closingId == null ? (Guid?)null : SqliteValues.ToGuid(closingId)
			};
		}

		/// <summary>
		/// Stav pokladny od poslední uzávěrky: počáteční stav z ní a hotovostní platby,
		/// refundace a pokladní pohyby zapsané po ní.
		/// </summary>
		public CashState GetCashState()
		{
			if (!Exists)
			{
				return new CashState();
			}
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				var result = ReadCashState(connection, transaction);
				transaction.Commit();
				return result;
			}
		}

		private static CashState ReadCashState(SQLiteConnection connection, SQLiteTransaction transaction)
		{
			var result = new CashState();
			var last = ReadLastClosing(connection, transaction);
			if (last != null)
			{
				result.LastClosingNumber = last.Number;
				result.LastClosingAt = last.CreatedAt;
				result.OpeningAmount = last.ClosingAmount;
			}
			var from = result.PeriodFrom.HasValue ? SqliteValues.FromDateTime(result.PeriodFrom.Value) : null;
			using (var movements = CreateCommand(connection, transaction, @"SELECT * FROM CashMovement WHERE @From IS NULL OR CreatedAt > @From", P("@From", from)))
			using (var reader = movements.ExecuteReader())
			{
				while (reader.Read())
				{
					AddMovement(result, ReadCashMovement(reader));
				}
			}
			// Only payments with Method Cash are counted, and receipts are cut by the receipt's
			// CreatedAt, not its IssuedAt.
			using (var payments = CreateCommand(connection, transaction, @"SELECT rp.Amount, r.TotalAmount, r.RoundingAmount
			FROM ReceiptPayment rp JOIN Receipt r ON r.Id = rp.ReceiptId
			WHERE rp.Method = @Cash AND (@From IS NULL OR r.CreatedAt > @From)",
				P("@Cash", SqliteValues.FromEnum(PaymentMethod.Cash)), P("@From", from)))
			using (var reader = payments.ExecuteReader())
			{
				while (reader.Read())
				{
					var amount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount"));
					// Stejná refundační hranice jako u souhrnu dokladů, aby stav pokladny neodporoval statistice.
					if (amount < 0m || (amount == 0m && SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount")) - SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RoundingAmount")) < 0m))
					{
						// Refund amounts are negative or zero, so CashRefundAmount grows more
						// negative, e.g. -30 and -20 give -50.
						result.CashRefundCount++;
						result.CashRefundAmount += amount;
					}
					else
					{
						result.CashIncomeCount++;
						result.CashIncomeAmount += amount;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Each amount is added with the sign it was stored with. Any type outside the three cases
		/// is ignored.
		/// </summary>
		private static void AddMovement(CashState state, CashMovementData movement)
		{
			switch (movement.Type)
			{
				case CashMovementType.Deposit: state.DepositsAmount += movement.Amount; break;
				case CashMovementType.Withdrawal: state.WithdrawalsAmount += movement.Amount; break;
				case CashMovementType.Correction: state.CorrectionsAmount += movement.Amount; break;
			}
		}

		/// <summary>
		/// Uzavře pokladnu se spočítanou hotovostí. Stejné Id při opakování vrací stejnou uzávěrku;
		/// rozdíl a odvod tržby se zapíšou jako pokladní pohyby.
		/// </summary>
		public CashClosingData Close(CashClosingRequest request)
		{
			if (request == null) { throw new ArgumentNullException(nameof(request)); }
			// The request is validated before a connection is opened, so invalid input writes
			// nothing.
			var denominations = ValidateClosingRequest(request);
			using (var connection = Open())
			using (var transaction = SqliteJournalSchema.BeginImmediate(connection))
			{
				// Repeating an Id returns the stored closing unchanged, even when the amounts in
				// the new request differ.
				var existing = ReadClosing(connection, transaction, request.Id);
				if (existing != null)
				{
					transaction.Commit();
					return existing;
				}
				var state = ReadCashState(connection, transaction);
				// Number and CreatedAt are read inside the same write transaction that later
				// inserts the closing.
				var closing = CreateClosing(connection, transaction, state);
				closing.Id = request.Id;
				// CountedAmount and TransferAmount must be set before CreateClosingMovements,
				// which reads DifferenceAmount and TransferAmount.
				closing.CountedAmount = request.CountedAmount;
				closing.TransferAmount = request.TransferAmount;
				closing.Denominations = denominations;
				closing.Note = request.Note;
				// This may move closing.CreatedAt forward, so the summary bound below is taken
				// only after it.
				var movements = CreateClosingMovements(closing);
				// The summary uses a plain filter without delivery stores, covering receipts
				// recorded after PeriodFrom up to the closing's CreatedAt.
				closing.Summary = ReadPeriodSummary(connection, transaction, JournalQuerySql.ForReceipts(new JournalQuery
				{
					RecordedAfter = closing.PeriodFrom,
					RecordedUntil = closing.CreatedAt
				}, null, null));
				InsertClosing(connection, transaction, closing);
				// The movements are stored with the new closing's Id in ClosingId.
				foreach (var movement in movements)
				{
					ExecuteNonQuery(connection, transaction, @"INSERT INTO CashMovement (Id, CreatedAt, Type, Amount, Note, ClosingId)
					VALUES (@Id, @CreatedAt, @Type, @Amount, @Note, @ClosingId)",
						P("@Id", SqliteValues.FromGuid(movement.Id)), P("@CreatedAt", SqliteValues.FromDateTime(movement.CreatedAt)),
						P("@Type", SqliteValues.FromEnum(movement.Type)), P("@Amount", SqliteValues.FromDecimal(movement.Amount)),
						P("@Note", movement.Note), P("@ClosingId", SqliteValues.FromGuid(closing.Id)));
				}
				transaction.Commit();
				return closing;
			}
		}

		/// <summary>
		/// Writes a correction for a non-zero difference (negative means a shortfall) and a
		/// withdrawal for a positive transfer. Example: closing at T with both gives the correction
		/// at T, the withdrawal at T plus 1 tick, and the closing's CreatedAt T plus 1 tick. No
		/// movement later than the closing itself.
		/// </summary>
		private static IList<CashMovementData> CreateClosingMovements(CashClosingData closing)
		{
			var result = new List<CashMovementData>();
			if (closing.DifferenceAmount != 0m)
			{
				result.Add(new CashMovementData
				{
					Id = Guid.NewGuid(),
					Type = CashMovementType.Correction,
					Amount = closing.DifferenceAmount,
					Note = string.Format("Uzávěrka č. {0} – {1}", closing.Number, closing.DifferenceAmount < 0m ? "manko" : "přebytek")
				});
			}
			if (closing.TransferAmount > 0m)
			{
				result.Add(new CashMovementData
				{
					Id = Guid.NewGuid(),
					Type = CashMovementType.Withdrawal,
					Amount = closing.TransferAmount,
					Note = string.Format("Uzávěrka č. {0} – odvod tržby", closing.Number)
				});
			}
			// Všechny řádky ze stejného transakčního času získají stabilní vzestupné pořadí.
			var next = closing.CreatedAt;
			foreach (var movement in result)
			{
				movement.ClosingId = closing.Id;
				movement.CreatedAt = next;
				closing.CreatedAt = next;
				next = next.AddTicks(1);
			}
			return result;
		}

		/// <summary>
		/// Returns copies of the non-zero denomination lines sorted from the highest value, so the
		/// caller's objects are not stored.
		/// </summary>
		private static List<CashDenominationData> ValidateClosingRequest(CashClosingRequest request)
		{
			// Two decimals are checked by rounding: 12.345 rounds to 12.34, which differs, so it
			// is rejected; 12.30 is accepted.
			if (request.CountedAmount < 0m || !HasAtMostTwoDecimals(request.CountedAmount))
			{
				throw new ArgumentException("Spočítaná hotovost musí být nezáporná částka s nejvýše dvěma desetinnými místy.", nameof(request));
			}
			// The transfer may range from 0 up to the counted cash.
			if (request.TransferAmount < 0m || request.TransferAmount > request.CountedAmount || !HasAtMostTwoDecimals(request.TransferAmount))
			{
				throw new ArgumentException("Odvod tržby musí být částka od 0 do spočítané hotovosti s nejvýše dvěma desetinnými místy.", nameof(request));
			}
			// Lines with Count 0 are dropped before the checks. A zero-count line therefore never
			// fails the value check and never counts as a duplicate.
			var denominations = (request.Denominations ?? Enumerable.Empty<CashDenominationData>()).Where(denomination => denomination != null && denomination.Count != 0).ToList();
			if (denominations.Any(denomination => denomination.Value <= 0m || denomination.Count < 0)
				|| denominations.GroupBy(denomination => denomination.Value).Any(group => group.Count() > 1))
			{
				throw new ArgumentException("Bankovky a mince musí mít kladnou hodnotu, nezáporný počet a každá hodnota jen jednou.", nameof(request));
			}
			return denominations.OrderByDescending(denomination => denomination.Value)
				.Select(denomination => new CashDenominationData { Value = denomination.Value, Count = denomination.Count })
				.ToList();
		}

		private static bool HasAtMostTwoDecimals(decimal amount)
		{
			return decimal.Round(amount, 2) == amount;
		}

		/// <summary>Náhled příští uzávěrky bez zápisu; spočítaná hotovost je rovna očekávanému stavu.</summary>
		public CashClosingData GetClosingPreview()
		{
			// With no file, the preview is closing number 1 at the current clock time, and nothing
			// else is filled in.
			if (!Exists)
			{
				// The round trip through FromDateTime and ToDateTime gives the clock the same
				// precision as stored times.
				return new CashClosingData { Number = 1, CreatedAt = SqliteValues.ToDateTime(SqliteValues.FromDateTime(m_now())) };
			}
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				var state = ReadCashState(connection, transaction);
				var preview = CreateClosing(connection, transaction, state);
				// Counted cash is set to the expected amount, and Close is not run, so the preview
				// writes no movements or rows.
				preview.CountedAmount = preview.ExpectedAmount;
				preview.Summary = ReadPeriodSummary(connection, transaction, JournalQuerySql.ForReceipts(new JournalQuery
				{
					RecordedAfter = preview.PeriodFrom,
					RecordedUntil = preview.CreatedAt
				}, null, null));
				transaction.Commit();
				return preview;
			}
		}

		/// <summary>
		/// Copies the cash state into a new closing numbered one above the highest stored Number.
		/// An empty table gives NULL, so the first closing is 1 and after closing 7 comes 8.
		/// </summary>
		private CashClosingData CreateClosing(SQLiteConnection connection, SQLiteTransaction transaction, CashState state)
		{
			var number = ExecuteScalar(connection, transaction, "SELECT MAX(Number) FROM CashClosing");
			return new CashClosingData
			{
				Number = number == null || number is DBNull ? 1 : Convert.ToInt32(number) + 1,
				CreatedAt = GetNextCreatedAt(connection, transaction),
				PeriodFrom = state.PeriodFrom,
				OpeningAmount = state.OpeningAmount,
				CashIncomeCount = state.CashIncomeCount,
				CashIncomeAmount = state.CashIncomeAmount,
				CashRefundCount = state.CashRefundCount,
				CashRefundAmount = state.CashRefundAmount,
				DepositsAmount = state.DepositsAmount,
				WithdrawalsAmount = state.WithdrawalsAmount,
				CorrectionsAmount = state.CorrectionsAmount
			};
		}

		/// <summary>
		/// Requires Summary to be set, as Close does. Payment and VAT rows keep the sorted order
		/// through Position. Denomination rows have no position, so ReadClosing sorts them by
		/// value.
		/// </summary>
		private static void InsertClosing(SQLiteConnection connection, SQLiteTransaction transaction, CashClosingData closing)
		{
			var id = SqliteValues.FromGuid(closing.Id);
			var summary = closing.Summary;
			ExecuteNonQuery(connection, transaction, @"INSERT INTO CashClosing (Id, Number, CreatedAt, PeriodFrom, ReceiptCount,
			TotalAmount, RefundCount, RefundAmount, RoundingAmount, OpeningAmount, CashIncomeCount, CashIncomeAmount,
			CashRefundCount, CashRefundAmount, DepositsAmount, WithdrawalsAmount, CorrectionsAmount, CountedAmount,
			TransferAmount, Note)
			VALUES (@Id, @Number, @CreatedAt, @PeriodFrom, @ReceiptCount, @TotalAmount, @RefundCount, @RefundAmount,
			@RoundingAmount, @OpeningAmount, @CashIncomeCount, @CashIncomeAmount, @CashRefundCount, @CashRefundAmount,
			@DepositsAmount, @WithdrawalsAmount, @CorrectionsAmount, @CountedAmount, @TransferAmount, @Note)",
				P("@Id", id), P("@Number", closing.Number), P("@CreatedAt", SqliteValues.FromDateTime(closing.CreatedAt)),
				P("@PeriodFrom", closing.PeriodFrom.HasValue ? SqliteValues.FromDateTime(closing.PeriodFrom.Value) : null),
				P("@ReceiptCount", summary.Count), P("@TotalAmount", SqliteValues.FromDecimal(summary.TotalAmount)),
				P("@RefundCount", summary.RefundCount), P("@RefundAmount", SqliteValues.FromDecimal(summary.RefundAmount)),
				P("@RoundingAmount", SqliteValues.FromDecimal(summary.RoundingAmount)), P("@OpeningAmount", SqliteValues.FromDecimal(closing.OpeningAmount)),
				P("@CashIncomeCount", closing.CashIncomeCount), P("@CashIncomeAmount", SqliteValues.FromDecimal(closing.CashIncomeAmount)),
				P("@CashRefundCount", closing.CashRefundCount), P("@CashRefundAmount", SqliteValues.FromDecimal(closing.CashRefundAmount)),
				P("@DepositsAmount", SqliteValues.FromDecimal(closing.DepositsAmount)), P("@WithdrawalsAmount", SqliteValues.FromDecimal(closing.WithdrawalsAmount)),
				P("@CorrectionsAmount", SqliteValues.FromDecimal(closing.CorrectionsAmount)), P("@CountedAmount", SqliteValues.FromDecimal(closing.CountedAmount)),
				P("@TransferAmount", SqliteValues.FromDecimal(closing.TransferAmount)), P("@Note", closing.Note));

			int position = 0;
			foreach (var payment in summary.Payments)
			{
				ExecuteNonQuery(connection, transaction, @"INSERT INTO CashClosingPayment (ClosingId, Position, Method, IncomeCount,
				IncomeAmount, ExpenseCount, ExpenseAmount)
				VALUES (@ClosingId, @Position, @Method, @IncomeCount, @IncomeAmount, @ExpenseCount, @ExpenseAmount)",
					P("@ClosingId", id), P("@Position", position++), P("@Method", SqliteValues.FromEnum(payment.Method)),
					P("@IncomeCount", payment.IncomeCount), P("@IncomeAmount", SqliteValues.FromDecimal(payment.IncomeAmount)),
					P("@ExpenseCount", payment.ExpenseCount), P("@ExpenseAmount", SqliteValues.FromDecimal(payment.ExpenseAmount)));
			}
			position = 0;
			foreach (var vat in summary.VatTotals)
			{
				ExecuteNonQuery(connection, transaction, @"INSERT INTO CashClosingVatTotal (ClosingId, Position, VatRate, Percent,
				Amount, BaseAmount, VatAmount, SpecialSchemeAmount)
				VALUES (@ClosingId, @Position, @VatRate, @Percent, @Amount, @BaseAmount, @VatAmount, @SpecialSchemeAmount)",
					P("@ClosingId", id), P("@Position", position++), P("@VatRate", SqliteValues.FromEnum(vat.VatRate)),
					P("@Percent", SqliteValues.FromDecimal(vat.Percent)), P("@Amount", SqliteValues.FromDecimal(vat.Amount)),
					P("@BaseAmount", SqliteValues.FromDecimal(vat.BaseAmount)), P("@VatAmount", SqliteValues.FromDecimal(vat.VatAmount)),
					P("@SpecialSchemeAmount", SqliteValues.FromDecimal(vat.SpecialSchemeAmount)));
			}
			foreach (var denomination in closing.Denominations)
			{
				ExecuteNonQuery(connection, transaction, @"INSERT INTO CashClosingDenomination (ClosingId, Value, Count)
				VALUES (@ClosingId, @Value, @Count)",
					P("@ClosingId", id), P("@Value", SqliteValues.FromDecimal(denomination.Value)), P("@Count", denomination.Count));
			}
		}

		/// <summary>Všechny uzávěrky, nejnovější číslo první; bez položek detailu.</summary>
		public IList<CashClosingData> GetClosings()
		{
			var result = new List<CashClosingData>();
			if (!Exists)
			{
				return result;
			}
			// Only the head rows are read, so the payment, VAT and denomination lists stay as new
			// objects create them.
			using (var connection = Open())
			using (var command = CreateCommand(connection, null, "SELECT * FROM CashClosing ORDER BY Number DESC"))
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					result.Add(ReadClosingRow(reader));
				}
			}
			return result;
		}

		public CashClosingData GetClosing(Guid closingId)
		{
			if (!Exists)
			{
				return null;
			}
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				var result = ReadClosing(connection, transaction, closingId);
				transaction.Commit();
				return result;
			}
		}

		/// <summary>
		/// The latest closing is the one with the highest Number, not the latest CreatedAt.
		/// </summary>
		private static CashClosingData ReadLastClosing(SQLiteConnection connection, SQLiteTransaction transaction)
		{
			using (var command = CreateCommand(connection, transaction, "SELECT * FROM CashClosing ORDER BY Number DESC LIMIT 1"))
			using (var reader = command.ExecuteReader())
			{
				return reader.Read() ? ReadClosingRow(reader) : null;
			}
		}

		/// <summary>
		/// Returns null when no closing has this Id. Otherwise it fills the Summary lists and
		/// Denominations from the detail tables, which assumes the objects from ReadClosingRow
		/// create those lists.
		/// </summary>
		private static CashClosingData ReadClosing(SQLiteConnection connection, SQLiteTransaction transaction, Guid closingId)
		{
			var id = SqliteValues.FromGuid(closingId);
			CashClosingData result;
			using (var head = CreateCommand(connection, transaction, "SELECT * FROM CashClosing WHERE Id = @Id", P("@Id", id)))
			using (var reader = head.ExecuteReader())
			{
				if (!reader.Read())
				{
					return null;
				}
				result = ReadClosingRow(reader);
			}
			using (var payments = CreateCommand(connection, transaction, "SELECT * FROM CashClosingPayment WHERE ClosingId = @Id ORDER BY Position", P("@Id", id)))
			using (var reader = payments.ExecuteReader())
			{
				while (reader.Read())
				{
					result.Summary.Payments.Add(new PaymentTotalData
					{
						Method = SqliteValues.ToEnum<PaymentMethod>(SqliteValues.GetText(reader, "Method")),
						IncomeCount = SqliteValues.GetInt(reader, "IncomeCount"),
						IncomeAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "IncomeAmount")),
						ExpenseCount = SqliteValues.GetInt(reader, "ExpenseCount"),
						ExpenseAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "ExpenseAmount"))
					});
				}
			}
			using (var vat = CreateCommand(connection, transaction, "SELECT * FROM CashClosingVatTotal WHERE ClosingId = @Id ORDER BY Position", P("@Id", id)))
			using (var reader = vat.ExecuteReader())
			{
				while (reader.Read())
				{
					result.Summary.VatTotals.Add(new VatTotalData
					{
						VatRate = SqliteValues.ToEnum<VatRateCode>(SqliteValues.GetText(reader, "VatRate")),
						Percent = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Percent")),
						Amount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount")),
						BaseAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "BaseAmount")),
						VatAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "VatAmount")),
						SpecialSchemeAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "SpecialSchemeAmount"))
					});
				}
			}
			// This query has no ORDER BY, so the list is sorted afterwards.
			using (var denominations = CreateCommand(connection, transaction, "SELECT * FROM CashClosingDenomination WHERE ClosingId = @Id", P("@Id", id)))
			using (var reader = denominations.ExecuteReader())
			{
				while (reader.Read())
				{
					result.Denominations.Add(new CashDenominationData
					{
						Value = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Value")),
						Count = SqliteValues.GetInt(reader, "Count")
					});
				}
			}
			// Bankovky a mince od nejvyšší hodnoty.
			result.Denominations = result.Denominations.OrderByDescending(denomination => denomination.Value).ToList();
			return result;
		}

		private static CashClosingData ReadClosingRow(SQLiteDataReader reader)
		{
			// PeriodFrom is NULL when the closing was written without one, and it is read back as
			// null.
			var periodFrom = SqliteValues.GetText(reader, "PeriodFrom");
			return new CashClosingData
			{
				Id = SqliteValues.ToGuid(SqliteValues.GetText(reader, "Id")),
				Number = SqliteValues.GetInt(reader, "Number"),
				CreatedAt = SqliteValues.ToDateTime(SqliteValues.GetText(reader, "CreatedAt")),
				PeriodFrom = periodFrom == null ? (DateTime?)null : SqliteValues.ToDateTime(periodFrom),
				Summary = new JournalPeriodSummary
				{
					Count = SqliteValues.GetInt(reader, "ReceiptCount"),
					TotalAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount")),
					RefundCount = SqliteValues.GetInt(reader, "RefundCount"),
					RefundAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RefundAmount")),
					RoundingAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RoundingAmount"))
				},
				OpeningAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "OpeningAmount")),
				CashIncomeCount = SqliteValues.GetInt(reader, "CashIncomeCount"),
				CashIncomeAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "CashIncomeAmount")),
				CashRefundCount = SqliteValues.GetInt(reader, "CashRefundCount"),
				CashRefundAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "CashRefundAmount")),
				DepositsAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "DepositsAmount")),
				WithdrawalsAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "WithdrawalsAmount")),
				CorrectionsAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "CorrectionsAmount")),
				CountedAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "CountedAmount")),
				TransferAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TransferAmount")),
				Note = SqliteValues.GetText(reader, "Note")
			};
		}

		/// <summary>
		/// Další CreatedAt je striktně vyšší než všechny tři časové sloupce deníku.
		/// Připouští se i hodnota z budoucnosti, aby se pokladní čas nevracel před doklad.
		/// </summary>
		private DateTime GetNextCreatedAt(SQLiteConnection connection, SQLiteTransaction transaction)
		{
			// The clock is rounded to stored precision first, so it compares like the stored
			// values it is checked against.
			var clock = SqliteValues.ToDateTime(SqliteValues.FromDateTime(m_now()));
			// The outer MAX comes back as text, or as a non-string when all three tables are
			// empty. The as string cast then gives null and the clock is used. Delivery times are
			// not part of this maximum.
			var maxCreatedAt = ExecuteScalar(connection, transaction, @"SELECT MAX(CreatedAt) FROM (
			SELECT MAX(CreatedAt) AS CreatedAt FROM Receipt
			UNION ALL
			SELECT MAX(CreatedAt) FROM CashMovement
			UNION ALL
			SELECT MAX(CreatedAt) FROM CashClosing)") as string;
			if (maxCreatedAt != null)
			{
				// Example: stored maximum 10:00:00 and clock 09:59:58 (the clock went back) give
				// 10:00:00 plus 1 tick. With the clock at 10:05 the clock value is returned.
				var next = SqliteValues.ToDateTime(maxCreatedAt).AddTicks(1);
				if (next > clock)
				{
					return next;
				}
			}
			return clock;
		}

		/// <summary>
		/// Pořídí konzistentní kopii živé databáze zálohovacím rozhraním SQLite;
		/// výsledek je bez souborů -wal a -shm.
		/// </summary>
		public void BackupTo(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				throw new ArgumentException("Cesta ke kopii deníku nesmí být prázdná.", nameof(filePath));
			}
			// This check sits outside the try, so an existing file is never deleted by the catch
			// below.
			if (File.Exists(filePath))
			{
				throw new IOException("Soubor " + filePath + " už existuje.");
			}
			try
			{
				using (var source = Open())
				{
					// With Pooling off, disposing the destination connection closes the copy file.
					var builder = new SQLiteConnectionStringBuilder()
					{
						DataSource = filePath,
						FailIfMissing = false,
						ToFullPath = true,
						Pooling = false
					};
					using (var destination = new SQLiteConnection(builder.ConnectionString))
					{
						destination.Open();
						// A page count of -1 copies the whole database in one step.
						source.BackupDatabase(destination, "main", "main", -1, null, 0);
						// Kopie se přepne do režimu bez souborů -wal a -shm.
						using (var command = destination.CreateCommand())
						{
							command.CommandText = "PRAGMA journal_mode = DELETE";
							command.ExecuteNonQuery();
						}
					}
				}
			}
			catch
			{
				// Selhaná kopie smí stejnou cestu uvolnit pro další pokus bez ručního mazání souboru.
				TryDelete(filePath);
				// The original exception is rethrown after the cleanup.
				throw;
			}
		}

		/// <summary>
		/// Only IO and access errors are swallowed, so the rethrow in BackupTo keeps the original
		/// failure.
		/// </summary>
		private static void TryDelete(string filePath)
		{
			try
			{
				File.Delete(filePath);
			}
			catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException)
			{
			}
		}

		/// <summary>
		/// Shared by the three delivery queries. Rows are read first, then store data is loaded per
		/// delivery in the same transaction.
		/// </summary>
		private IList<DeliveryRecord> ReadDeliveries(string sql, params SQLiteParameter[] parameters)
		{
			var result = new List<DeliveryRecord>();
			if (!Exists)
			{
				return result;
			}
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				using (var command = CreateCommand(connection, transaction, sql, parameters))
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						result.Add(ReadDelivery(reader));
					}
				}
				foreach (var delivery in result)
				{
					IDeliveryDataStore store;
					if (m_dataStores.TryGetValue(delivery.Target, out store))
					{
						delivery.Data = store.Load(connection, transaction, delivery.ReceiptId);
					}
				}
				transaction.Commit();
			}
			return result;
		}

		/// <summary>
		/// Reads columns by name, so it works both for plain Delivery rows and for the d.* columns
		/// of the overview join.
		/// </summary>
		private static DeliveryRecord ReadDelivery(SQLiteDataReader reader)
		{
			return new DeliveryRecord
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

		/// <summary>
		/// Otevře spojení; při první práci se souborem založí jeho složku a ověří schéma.
		/// </summary>
		private SQLiteConnection Open()
		{
			// The folder is created only until the first successful schema check. After that the
			// flag skips this step.
			if (!m_isSchemaChecked)
			{
				var parentPath = Path.GetDirectoryName(Path.GetFullPath(DatabasePath));
				if (!string.IsNullOrEmpty(parentPath))
				{
					Directory.CreateDirectory(parentPath);
				}
			}
			var connection = SqliteConnectionFactory.Open(DatabasePath);
			try
			{
				// The volatile flag is checked again under the lock, so EnsureCurrent runs once
				// per instance. If it throws, the flag stays false and the next call tries again.
				if (!m_isSchemaChecked)
				{
					lock (m_schemaLock)
					{
						if (!m_isSchemaChecked)
						{
							SqliteJournalSchema.EnsureCurrent(connection);
							m_isSchemaChecked = true;
						}
					}
				}
				return connection;
			}
			catch
			{
				// Při chybě ověření schématu nesmí zbýt otevřené spojení.
				connection.Dispose();
				throw;
			}
		}

		private static SQLiteParameter P(string name, object value)
		{
			return new SQLiteParameter(name, value ?? DBNull.Value);
		}

		/// <summary>
		/// A null transaction is allowed for single-statement reads. The caller owns and disposes
		/// the returned command.
		/// </summary>
		private static SQLiteCommand CreateCommand(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params SQLiteParameter[] parameters)
		{
			var result = connection.CreateCommand();
			result.Transaction = transaction;
			result.CommandText = sql;
			result.Parameters.AddRange(parameters);
			return result;
		}

		/// <summary>
		/// Returns the affected row count, which UpdateDelivery uses to tell whether a delivery
		/// matched.
		/// </summary>
		private static int ExecuteNonQuery(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params SQLiteParameter[] parameters)
		{
			using (var command = CreateCommand(connection, transaction, sql, parameters))
			{
				return command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Returns the first column of the first row. CreateClosing and GetNextCreatedAt handle
		/// both null and DBNull.
		/// </summary>
		private static object ExecuteScalar(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params SQLiteParameter[] parameters)
		{
			using (var command = CreateCommand(connection, transaction, sql, parameters))
			{
				return command.ExecuteScalar();
			}
		}
	}
}
