/*
 * Saves a receipt with its lines, VAT totals, payments and first delivery rows in one transaction,
 * and reads receipts back whole. Save checks for an existing Id first and stops there, so saving
 * the same receipt twice inserts nothing the second time. Child rows carry a zero-based Position
 * taken from their order in the input. ReadReceipt orders by that column, so lists come back in
 * the order they were saved. GetReceipt and FindByExternalId both call ReadReceipt inside one
 * read-committed transaction, so a receipt and its children are read together.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	public sealed partial class SqliteReceiptJournal : IReceiptJournal
	{
		/// <summary>
		/// Returns true when the receipt was inserted and false when a receipt with the same Id is
		/// already stored. A null receipt throws ArgumentNullException; a null deliveries sequence
		/// means no delivery rows.
		/// </summary>
		public bool Save(ReceiptData receipt, IEnumerable<DeliveryRequest> deliveries)
		{
			if(receipt == null)
				throw new ArgumentNullException("receipt");
			// Null requests are dropped and only the first request per target is kept, so each
			// receipt gets at most one delivery row per target. For example, requests for targets
			// A, B, A yield rows for A and B, with A taken from the first request.
			var requests = (deliveries ?? Enumerable.Empty<DeliveryRequest>())
				.Where(request => request != null)
				.GroupBy(request => request.Target)
				.Select(group => group.First())
				.ToList();
			var receiptId = SqliteValues.FromGuid(receipt.Id);
			// A missing subject is replaced by a new SubjectData, so the subject columns are
			// written from its default values instead of throwing.
			var subject = receipt.Subject ?? new SubjectData();

			using(var connection = OpenForUpdate())
			using(var transaction = SqliteJournalSchema.BeginImmediate(connection))
			{
				// The existence check runs inside the write transaction, so the check and the
				// inserts that follow work on the same state.
				var alreadyExists = Convert.ToInt64(ExecuteScalar(connection, transaction,
					"SELECT COUNT(*) FROM Receipt WHERE Id = @Id",
					P("@Id", receiptId))) != 0;
				if(alreadyExists)
					return false;
				// The receipt's CreatedAt comes from GetNextCreatedAt, which keeps it after the
				// latest stored receipt, cash movement and closing timestamp. The delivery rows
				// use the plain clock value instead.
				var createdAt = SqliteValues.FromDateTime(GetNextCreatedAt(connection, transaction));
				var deliveryCreatedAt = SqliteValues.FromDateTime(m_now());

				// Number and RevenueType fall back to empty strings, while other null text becomes
				// NULL through P.
				ExecuteNonQuery(connection, transaction,
					@"INSERT INTO Receipt (Id, Number, IssuedAt, RevenueType,
				IsSpecialScheme, RoundingAmount, TotalAmount, SubjectId, SubjectName, TaxIdNumber, BusinessId,
				CashRegisterId, IsVatPayer, ReceiptText, CreatedAt, Eic, Source, ExternalId)
				VALUES (@Id, @Number, @IssuedAt, @RevenueType, @IsSpecialScheme, @RoundingAmount, @TotalAmount,
				@SubjectId, @SubjectName, @TaxIdNumber, @BusinessId, @CashRegisterId, @IsVatPayer, @ReceiptText,
				@CreatedAt, @Eic, @Source, @ExternalId)",
					P("@Id", receiptId),
					P("@Number", receipt.Number ?? ""),
					P("@IssuedAt", SqliteValues.FromDateTime(receipt.IssuedAt)),
					P("@RevenueType", receipt.RevenueType ?? ""),
					P("@IsSpecialScheme", receipt.IsSpecialScheme ? 1 : 0),
					P("@RoundingAmount", SqliteValues.FromDecimal(receipt.RoundingAmount)),
					P("@TotalAmount", SqliteValues.FromDecimal(receipt.TotalAmount)),
					P("@SubjectId", subject.Id),
					P("@SubjectName", subject.Name),
					P("@TaxIdNumber", subject.TaxIdNumber),
					P("@BusinessId", subject.BusinessId),
					P("@CashRegisterId", subject.CashRegisterId),
					P("@IsVatPayer", subject.IsVatPayer ? 1 : 0),
					P("@ReceiptText", receipt.ReceiptText),
					P("@CreatedAt", createdAt),
					P("@Eic", subject.Eic),
					P("@Source", SqliteValues.FromEnum(receipt.Source)),
					P("@ExternalId", receipt.ExternalId));

				// Each child table numbers its rows from 0 on its own.
				var itemPosition = 0;
				foreach(var item in receipt.Items ?? Enumerable.Empty<ReceiptItemData>())
				{
					ExecuteNonQuery(connection, transaction,
						@"INSERT INTO ReceiptItem (ReceiptId, Position, Name,
					Quantity, UnitPrice, Total, VatRate, VatPercent, BaseAmount, VatAmount)
					VALUES (@ReceiptId, @Position, @Name, @Quantity, @UnitPrice, @Total, @VatRate, @VatPercent,
					@BaseAmount, @VatAmount)",
						P("@ReceiptId", receiptId),
						P("@Position", itemPosition++),
						P("@Name", item.Name),
						P("@Quantity", SqliteValues.FromDecimal(item.Quantity)),
						P("@UnitPrice", SqliteValues.FromDecimal(item.UnitPrice)),
						P("@Total", SqliteValues.FromDecimal(item.Total)),
						P("@VatRate", item.VatRate.HasValue ? SqliteValues.FromEnum(item.VatRate.Value) : null),
						P("@VatPercent", SqliteValues.FromDecimal(item.VatPercent)),
						P("@BaseAmount", SqliteValues.FromDecimal(item.BaseAmount)),
						P("@VatAmount", SqliteValues.FromDecimal(item.VatAmount)));
				}

				var vatPosition = 0;
				foreach(var vatTotal in receipt.VatTotals ?? Enumerable.Empty<VatTotalData>())
				{
					ExecuteNonQuery(connection, transaction,
						@"INSERT INTO ReceiptVatTotal (ReceiptId, Position,
					VatRate, Percent, Amount, BaseAmount, VatAmount, SpecialSchemeAmount)
					VALUES (@ReceiptId, @Position, @VatRate, @Percent, @Amount, @BaseAmount, @VatAmount,
					@SpecialSchemeAmount)",
						P("@ReceiptId", receiptId),
						P("@Position", vatPosition++),
						P("@VatRate", SqliteValues.FromEnum(vatTotal.VatRate)),
						P("@Percent", SqliteValues.FromDecimal(vatTotal.Percent)),
						P("@Amount", SqliteValues.FromDecimal(vatTotal.Amount)),
						P("@BaseAmount", SqliteValues.FromDecimal(vatTotal.BaseAmount)),
						P("@VatAmount", SqliteValues.FromDecimal(vatTotal.VatAmount)),
						P("@SpecialSchemeAmount", SqliteValues.FromDecimal(vatTotal.SpecialSchemeAmount)));
				}

				var paymentPosition = 0;
				foreach(var payment in receipt.Payments ?? Enumerable.Empty<PaymentData>())
				{
					ExecuteNonQuery(connection, transaction,
						@"INSERT INTO ReceiptPayment (ReceiptId, Position, Method,
					Amount, Note)
					VALUES (@ReceiptId, @Position, @Method, @Amount, @Note)",
						P("@ReceiptId", receiptId),
						P("@Position", paymentPosition++),
						P("@Method", SqliteValues.FromEnum(payment.Method)),
						P("@Amount", SqliteValues.FromDecimal(payment.Amount)),
						P("@Note", payment.Note));
				}

				// Every delivery row starts with zero attempts and with equal CreatedAt and
				// UpdatedAt. Status and any error come from the request.
				foreach(var request in requests)
				{
					ExecuteNonQuery(connection, transaction,
						@"INSERT INTO Delivery (ReceiptId, Target, Status,
					Attempts, LastError, CreatedAt, UpdatedAt)
					VALUES (@ReceiptId, @Target, @Status, 0, @LastError, @CreatedAt, @CreatedAt)",
						P("@ReceiptId", receiptId),
						P("@Target", SqliteValues.FromEnum(request.Target)),
						P("@Status", SqliteValues.FromEnum(request.Status)),
						P("@LastError", request.LastError),
						P("@CreatedAt", deliveryCreatedAt));

					IDeliveryDataStore dataStore;
					// Extra data is inserted only when the request carries some and its target has
					// a registered store. It joins the same transaction, so an exception here
					// leaves the transaction uncommitted and the whole receipt is rolled back.
					if(request.Data != null && m_dataStores.TryGetValue(request.Target, out dataStore))
						dataStore.Insert(connection, transaction, receipt.Id, request.Data);
				}

				transaction.Commit();
				return true;
			}
		}

		/// <summary>
		/// Returns null when the file is missing or no receipt has that Id.
		/// </summary>
		public ReceiptData GetReceipt(Guid receiptId)
		{
			if(!Exists)
				return null;
			using(var connection = Open())
			using(var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				var receipt = ReadReceipt(connection, transaction, receiptId);
				transaction.Commit();
				return receipt;
			}
		}

		/// <summary>
		/// A null or empty externalId returns an empty list without touching the database. Results
		/// are newest first, by IssuedAt and then CreatedAt.
		/// </summary>
		public IList<ReceiptData> FindByExternalId(string externalId)
		{
			var receipts = new List<ReceiptData>();
			if(string.IsNullOrEmpty(externalId) || !Exists)
				return receipts;
			using(var connection = Open())
			using(var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				// Ids are collected and the reader is closed before ReadReceipt runs its own
				// commands on the same connection.
				var ids = new List<Guid>();
				using(var command = CreateCommand(connection, transaction,
					"SELECT Id FROM Receipt WHERE ExternalId = @ExternalId ORDER BY IssuedAt DESC, CreatedAt DESC",
					P("@ExternalId", externalId)))
				using(var reader = command.ExecuteReader())
					while(reader.Read())
						ids.Add(SqliteValues.ToGuid(SqliteValues.GetText(reader, "Id")));
				foreach(var id in ids)
				{
					var receipt = ReadReceipt(connection, transaction, id);
					// ReadReceipt returns null when the header row is gone, and such ids are
					// skipped.
					if(receipt != null)
						receipts.Add(receipt);
				}
				transaction.Commit();
			}
			return receipts;
		}

		/// <summary>
		/// Reads the header row first and returns null if it is absent. It then fills Items,
		/// VatTotals and Payments with three more queries, each ordered by Position, after the
		/// header reader has been disposed.
		/// </summary>
		private static ReceiptData ReadReceipt(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId)
		{
			var id = SqliteValues.FromGuid(receiptId);
			ReceiptData receipt;
			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM Receipt WHERE Id = @Id", P("@Id", id)))
			using(var reader = command.ExecuteReader())
			{
				if(!reader.Read())
					return null;
				receipt = new ReceiptData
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

			// An item's VatRate is read back as nullable, matching Save, which writes NULL for an
			// item without a rate. VatPercent is read as nullable too.
			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM ReceiptItem WHERE ReceiptId = @Id ORDER BY Position", P("@Id", id)))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
					receipt.Items.Add(new ReceiptItemData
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

			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM ReceiptVatTotal WHERE ReceiptId = @Id ORDER BY Position",
				P("@Id", id)))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
					receipt.VatTotals.Add(new VatTotalData
					{
						VatRate = SqliteValues.ToEnum<VatRateCode>(SqliteValues.GetText(reader, "VatRate")),
						Percent = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Percent")),
						Amount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount")),
						BaseAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "BaseAmount")),
						VatAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "VatAmount")),
						SpecialSchemeAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "SpecialSchemeAmount"))
					});

			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM ReceiptPayment WHERE ReceiptId = @Id ORDER BY Position", P("@Id", id)))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
					receipt.Payments.Add(ReadPayment(reader));

			return receipt;
		}

		/// <summary>
		/// Also used by the reporting code, which maps the payment rows of many receipts through
		/// it.
		/// </summary>
		private static PaymentData ReadPayment(SQLiteDataReader reader) => new PaymentData
		{
			Method = SqliteValues.ToEnum<PaymentMethod>(SqliteValues.GetText(reader, "Method")),
			Amount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount")),
			Note = SqliteValues.GetText(reader, "Note")
		};

	}
}
