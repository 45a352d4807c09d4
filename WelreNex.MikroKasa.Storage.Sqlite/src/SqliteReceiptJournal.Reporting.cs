/*
 * Builds journal listings and totals from filters that JournalQuerySql turns into a WHERE fragment
 * over the receipt alias r, together with its parameters. Each public method looks up the data
 * store for the query's delivery target, which may be missing. It passes that store and all
 * registered stores to JournalQuerySql.ForReceipts before checking whether the file exists.
 * GetReceipts returns a page of receipt summaries, then attaches their deliveries and payments
 * through batched IN queries. ReadPeriodSummary, which cash closings also use, totals counts,
 * refunds, per-method payments and per-rate VAT in memory from three queries that share one
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	public sealed partial class SqliteReceiptJournal
	{
		/// <summary>
		/// Results are newest first by IssuedAt, then CreatedAt, then Id, so ties break the same
		/// way on every call and a LIMIT always cuts at the same point.
		/// </summary>
		public IList<ReceiptSummary> GetReceipts(JournalQuery query)
		{
			if(query == null)
				throw new ArgumentNullException("query");
			IDeliveryDataStore dataStore;
			m_dataStores.TryGetValue(query.DeliveryTarget, out dataStore);
			var sql = JournalQuerySql.ForReceipts(query, dataStore, m_dataStores.Values);
			var receipts = new List<ReceiptSummary>();
			if(!Exists)
				return receipts;
			using(var connection = Open())
			using(var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				// Arguments are evaluated left to right, so GetLimitSql runs before
				// sql.Parameters.ToArray(). Anything sql.Add registers for the limit is therefore
				// in the array.
				using(var command = CreateCommand(connection, transaction,
					@"SELECT r.Id, r.Number, r.IssuedAt, r.RevenueType,
				r.IsSpecialScheme, r.TotalAmount, r.RoundingAmount, r.Source, r.ExternalId, r.CreatedAt
				FROM Receipt r
				WHERE " + sql.Where + @"
				ORDER BY r.IssuedAt DESC, r.CreatedAt DESC, r.Id DESC" + GetLimitSql(sql, query.Limit),
					sql.Parameters.ToArray()))
				using(var reader = command.ExecuteReader())
					while(reader.Read())
						receipts.Add(new ReceiptSummary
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
				// Deliveries and payments are loaded only for receipts already in the page, after
				// the reader has closed, within the same transaction.
				ReadSummaryDeliveries(connection, transaction, receipts);
				ReadSummaryPayments(connection, transaction, receipts);
				transaction.Commit();
			}
			return receipts;
		}

		/// <summary>
		/// The IN filter keeps rows to receipts in the list, so the byId lookup always finds its
		/// summary. Data stores are asked for data only after all batches have been read.
		/// </summary>
		private void ReadSummaryDeliveries(SQLiteConnection connection, SQLiteTransaction transaction,
			IList<ReceiptSummary> receipts)
		{
			var byId = receipts.ToDictionary(receipt => receipt.Id);
			var deliveries = new List<DeliveryRecord>();
			ReadByReceiptBatches(connection, transaction, receipts,
				"SELECT * FROM Delivery", "ReceiptId, Target", reader =>
				{
					var delivery = ReadDelivery(reader);
					byId[delivery.ReceiptId].Deliveries.Add(delivery);
					deliveries.Add(delivery);
				});
			foreach(var delivery in deliveries)
			{
				IDeliveryDataStore dataStore;
				if(m_dataStores.TryGetValue(delivery.Target, out dataStore))
					delivery.Data = dataStore.Load(connection, transaction, delivery.ReceiptId);
			}
		}

		/// <summary>
		/// Each receipt's payments arrive in Position order, because every batch is ordered by
		/// ReceiptId, Position.
		/// </summary>
		private static void ReadSummaryPayments(SQLiteConnection connection, SQLiteTransaction transaction,
			IList<ReceiptSummary> receipts)
		{
			var byId = receipts.ToDictionary(receipt => receipt.Id);
			ReadByReceiptBatches(connection, transaction, receipts,
				"SELECT * FROM ReceiptPayment", "ReceiptId, Position", reader => byId[
					SqliteValues.ToGuid(SqliteValues.GetText(reader, "ReceiptId"))].Payments.Add(ReadPayment(reader)));
		}

		private static void ReadByReceiptBatches(SQLiteConnection connection, SQLiteTransaction transaction,
			IList<ReceiptSummary> receipts, string select, string orderBy, Action<SQLiteDataReader> readRow)
		{
			for(var offset = 0; offset < receipts.Count; offset += 500)
			{
				var batch = receipts.Skip(offset).Take(500).ToList();
				var parameters = batch.Select((receipt, index) =>
					P("@Id" + index.ToString(), SqliteValues.FromGuid(receipt.Id))).ToArray();
				using(var command = CreateCommand(connection, transaction,
					select + " WHERE ReceiptId IN (" + string.Join(", ", parameters.Select(p => p.ParameterName)) +
					") ORDER BY " + orderBy, parameters))
				using(var reader = command.ExecuteReader())
					while(reader.Read())
						readRow(reader);
			}
		}

		/// <summary>
		/// Counts matching receipts and sums TotalAmount in memory, ignoring any Limit on the
		/// query, and runs without a transaction.
		/// </summary>
		public JournalTotals GetReceiptTotals(JournalQuery query)
		{
			if(query == null)
				throw new ArgumentNullException("query");
			IDeliveryDataStore dataStore;
			m_dataStores.TryGetValue(query.DeliveryTarget, out dataStore);
			var sql = JournalQuerySql.ForReceipts(query, dataStore, m_dataStores.Values);
			var totals = new JournalTotals();
			if(!Exists)
				return totals;
			using(var connection = Open())
			using(var command = CreateCommand(connection, null,
				"SELECT r.TotalAmount FROM Receipt r WHERE " + sql.Where,
				sql.Parameters.ToArray()))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
				{
					totals.Count++;
					totals.TotalAmount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount"));
				}
			return totals;
		}

		public JournalPeriodSummary GetPeriodSummary(JournalQuery query)
		{
			if(query == null)
				throw new ArgumentNullException("query");
			IDeliveryDataStore dataStore;
			m_dataStores.TryGetValue(query.DeliveryTarget, out dataStore);
			var sql = JournalQuerySql.ForReceipts(query, dataStore, m_dataStores.Values);
			var summary = new JournalPeriodSummary();
			if(!Exists)
				return summary;
			using(var connection = Open())
			using(var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				summary = ReadPeriodSummary(connection, transaction, sql);
				transaction.Commit();
			}
			return summary;
		}

		/// <summary>
		/// Each of the three commands takes its own parameter set from CopyParameters while sharing
		/// the same WHERE text.
		/// </summary>
		private static JournalPeriodSummary ReadPeriodSummary(SQLiteConnection connection, SQLiteTransaction transaction,
			JournalQuerySql sql)
		{
			var summary = new JournalPeriodSummary();
			var payments = new SortedDictionary<PaymentMethod, PaymentTotalData>();
			var vatTotals = new SortedDictionary<Tuple<VatRateCode, decimal>, VatTotalData>();
			using(var command = CreateCommand(connection, transaction,
				"SELECT r.TotalAmount, r.RoundingAmount FROM Receipt r WHERE " + sql.Where,
				sql.CopyParameters()))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
				{
					var total = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount"));
					var rounding = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RoundingAmount"));
					summary.Count++;
					summary.TotalAmount += total;
					summary.RoundingAmount += rounding;
					// A receipt counts as a refund when its total minus rounding is below zero.
					// For total -50.00 and rounding 0.40 the difference is -50.40, so it counts,
					// and RefundAmount grows by -50.00: the total, not the difference.
					if(total - rounding < 0m)
					{
						summary.RefundCount++;
						summary.RefundAmount += total;
					}
				}
			// The LEFT JOIN keeps a receipt without payments as one row with a NULL Method, booked
			// under PaymentMethod.Other for the whole receipt total. A receipt with several
			// payments yields one row per payment.
			using(var command = CreateCommand(connection, transaction,
				@"SELECT rp.Method, rp.Amount, r.TotalAmount, r.RoundingAmount
			FROM Receipt r LEFT JOIN ReceiptPayment rp ON rp.ReceiptId = r.Id
			WHERE " + sql.Where,
				sql.CopyParameters()))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
				{
					var methodName = SqliteValues.GetText(reader, "Method");
					var method = methodName == null ? PaymentMethod.Other
						: SqliteValues.ToEnum<PaymentMethod>(methodName);
					var total = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount"));
					var amount = methodName == null ? total
						: SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount"));
					PaymentTotalData totals;
					if(!payments.TryGetValue(method, out totals))
					{
						totals = new PaymentTotalData { Method = method };
						payments.Add(method, totals);
					}
					// Each payment row is counted once, as income or as expense by IsExpense, so
					// the counts here are per payment, not per receipt.
					if(IsExpense(amount, total, SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RoundingAmount"))))
					{
						totals.ExpenseCount++;
						totals.ExpenseAmount += amount;
					}
					else
					{
						totals.IncomeCount++;
						totals.IncomeAmount += amount;
					}
				}
			using(var command = CreateCommand(connection, transaction,
				@"SELECT v.VatRate, v.Percent, v.Amount, v.BaseAmount,
			v.VatAmount, v.SpecialSchemeAmount
			FROM Receipt r JOIN ReceiptVatTotal v ON v.ReceiptId = r.Id
			WHERE " + sql.Where,
				sql.CopyParameters()))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
				{
					// VAT totals are keyed by rate code and percent together, so one code with two
					// percentages stays as two entries. The SortedDictionary returns them ordered
					// by code, then percent; payments come out ordered by method.
					var key = Tuple.Create(
						SqliteValues.ToEnum<VatRateCode>(SqliteValues.GetText(reader, "VatRate")),
						SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Percent")));
					VatTotalData totals;
					if(!vatTotals.TryGetValue(key, out totals))
					{
						totals = new VatTotalData { VatRate = key.Item1, Percent = key.Item2 };
						vatTotals.Add(key, totals);
					}
					totals.Amount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount"));
					totals.BaseAmount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "BaseAmount"));
					totals.VatAmount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "VatAmount"));
					totals.SpecialSchemeAmount += SqliteValues.ToDecimal(SqliteValues.GetText(reader, "SpecialSchemeAmount"));
				}
			summary.Payments = payments.Values.ToList();
			summary.VatTotals = vatTotals.Values.ToList();
			return summary;
		}

		/// <summary>
		/// A negative amount is always an expense. A zero amount is an expense only when its
		/// receipt is a refund by the same total-minus-rounding test. For example, amount 0 with
		/// total -10 and rounding 0 is an expense, while amount 0 with total 10 is income.
		/// </summary>
		private static bool IsExpense(decimal amount, decimal receiptTotal, decimal receiptRounding) =>
			amount < 0m || (amount == 0m && receiptTotal - receiptRounding < 0m);

	}
}
