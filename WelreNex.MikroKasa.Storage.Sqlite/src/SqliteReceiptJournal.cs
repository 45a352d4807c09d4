/*
 * Holds the shared plumbing of the SQLite journal and the cash drawer logic built on it. Open
 * creates the database directory and runs the schema check before handing out connections, and P,
 * CreateCommand, ExecuteNonQuery and ExecuteScalar build every query in the class. ReadCashState
 * adds up the movements and cash payments recorded since the last closing. CreateClosing turns
 * that state into a numbered closing, and Close stores it with its payment, VAT and denomination
 * rows and its generated movements in one transaction. GetNextCreatedAt hands out timestamps after
 * any stored receipt, movement or closing, and BackupTo copies the database to a new file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;

using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	public sealed partial class SqliteReceiptJournal : IReceiptJournal
	{
		public const string FileName = "uctenky.db";
		/// <summary>
		/// Ordering for the overview queries; ReceiptId and Target break ties between rows created
		/// at the same instant.
		/// </summary>
		private const string OLDEST_DELIVERY_FIRST = "d.CreatedAt, d.ReceiptId, d.Target";

		/// <summary>
		/// Clock for every timestamp the journal writes; it can be passed to the constructor and
		/// defaults to local DateTime.Now.
		/// </summary>
		private readonly Func<DateTime> m_now;
		/// <summary>
		/// Set once the schema check has succeeded. It is volatile so the unlocked first check in
		/// Open sees a value written by another thread.
		/// </summary>
		private volatile bool m_isSchemaChecked;
		/// <summary>
		/// One store per delivery target. The constructor's ToDictionary throws ArgumentException
		/// when two stores report the same Target.
		/// </summary>
		private readonly IReadOnlyDictionary<DeliveryTarget, IDeliveryDataStore> m_dataStores;
		private readonly object m_schemaLock = new object();

		/// <summary>
		/// A null or empty path throws; the clock and data stores are optional.
		/// </summary>
		public SqliteReceiptJournal(string databasePath, Func<DateTime> now = null,
			IEnumerable<IDeliveryDataStore> dataStores = null)
		{
			if(string.IsNullOrEmpty(databasePath))
				throw new ArgumentException("Cesta k databázi nesmí být prázdná.", "databasePath");
			DatabasePath = databasePath;
			m_now = now ?? (() => DateTime.Now);
			m_dataStores = (dataStores ?? Enumerable.Empty<IDeliveryDataStore>()).ToDictionary(store => store.Target);
		}

		public string DatabasePath { get; }

		/// <summary>
		/// Read methods check this first and return empty results rather than opening a missing
		/// file.
		/// </summary>
		private bool Exists => File.Exists(DatabasePath);

		/// <summary>
		/// The directory is created only until the schema check has succeeded. The check uses
		/// double-checked locking: the flag is read without the lock, then again inside it.
		/// EnsureCurrent therefore runs one caller at a time and only until it first succeeds, with
		/// a failure leaving the flag false for the next call. If anything here throws, the
		/// connection is disposed before the exception is rethrown.
		/// </summary>
		private SQLiteConnection Open()
		{
			if(!m_isSchemaChecked)
			{
				var directory = Path.GetDirectoryName(Path.GetFullPath(DatabasePath));
				if(!string.IsNullOrEmpty(directory))
					Directory.CreateDirectory(directory);
			}
			var connection = SqliteConnectionFactory.Open(DatabasePath);
			try
			{
				if(!m_isSchemaChecked)
				{
					lock(m_schemaLock)
					{
						if(!m_isSchemaChecked)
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
				connection.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Every parameter is built here, with null turned into DBNull so SQLite receives NULL.
		/// </summary>
		private static SQLiteParameter P(string name, object value) =>
			new SQLiteParameter(name, value ?? DBNull.Value);

		/// <summary>
		/// The caller owns the returned command and must dispose it. transaction may be null for
		/// queries that run outside one.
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

		private static int ExecuteNonQuery(SQLiteConnection connection, SQLiteTransaction transaction, string sql,
			params SQLiteParameter[] parameters)
		{
			using(var command = CreateCommand(connection, transaction, sql, parameters))
				return command.ExecuteNonQuery();
		}

		private static object ExecuteScalar(SQLiteConnection connection, SQLiteTransaction transaction, string sql,
			params SQLiteParameter[] parameters)
		{
			using(var command = CreateCommand(connection, transaction, sql, parameters))
				return command.ExecuteScalar();
		}

		/// <summary>
		/// Nothing is appended without a limit; with one, the clause value is the text returned by
		/// sql.Add.
		/// </summary>
		private static string GetLimitSql(JournalQuerySql sql, int? limit) =>
			limit.HasValue ? " LIMIT " + sql.Add(limit.Value) : "";

		/// <summary>
		/// Returns false when a movement with the same Id already exists, so resubmitting a
		/// movement stores it only once. Unlike the read methods it does not check Exists before
		/// calling Open.
		/// </summary>
		public bool SaveCashMovement(CashMovementData movement)
		{
			if(movement == null)
				throw new ArgumentNullException("movement");
			ValidateCashAmount(movement);
			using(var connection = Open())
			using(var transaction = SqliteJournalSchema.BeginImmediate(connection))
			{
				var id = SqliteValues.FromGuid(movement.Id);
				var alreadyExists = Convert.ToInt64(ExecuteScalar(connection, transaction,
					"SELECT COUNT(*) FROM CashMovement WHERE Id = @Id",
					P("@Id", id))) != 0;
				if(alreadyExists)
					return false;
				ExecuteNonQuery(connection, transaction,
					@"INSERT INTO CashMovement (Id, CreatedAt, Type, Amount, Note)
				VALUES (@Id, @CreatedAt, @Type, @Amount, @Note)",
					P("@Id", id),
					P("@CreatedAt", SqliteValues.FromDateTime(GetNextCreatedAt(connection, transaction))),
					P("@Type", SqliteValues.FromEnum(movement.Type)),
					P("@Amount", SqliteValues.FromDecimal(movement.Amount)),
					P("@Note", movement.Note));
				transaction.Commit();
				return true;
			}
		}

		/// <summary>
		/// Deposits and withdrawals must be positive, because the type gives the direction. A
		/// correction may have either sign but must not be zero, and any other type is rejected.
		/// </summary>
		private static void ValidateCashAmount(CashMovementData movement)
		{
			var amount = movement.Amount;
			switch(movement.Type)
			{
				case CashMovementType.Deposit:
				case CashMovementType.Withdrawal:
					if(amount <= 0m)
						throw new ArgumentException("Částka vkladu a výběru musí být kladná.", "movement");
					break;
				case CashMovementType.Correction:
					if(amount == 0m)
						throw new ArgumentException("Částka korekce nesmí být nulová.", "movement");
					break;
				default:
					throw new ArgumentException(
						string.Format("Neznámý typ pokladního pohybu {0}.", movement.Type), "movement");
			}
		}

		/// <summary>
		/// With from, only movements at or after that instant are returned. Lists are newest first,
		/// with Id breaking ties.
		/// </summary>
		public IList<CashMovementData> GetCashMovements(DateTime? from = null)
		{
			var movements = new List<CashMovementData>();
			if(!Exists)
				return movements;
			using(var connection = Open())
			using(var command = from.HasValue
				? CreateCommand(connection, null, "SELECT * FROM CashMovement WHERE CreatedAt >= @From ORDER BY CreatedAt DESC, Id DESC",
					P("@From", SqliteValues.FromDateTime(from.Value)))
				: CreateCommand(connection, null, "SELECT * FROM CashMovement ORDER BY CreatedAt DESC, Id DESC"))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
					movements.Add(ReadCashMovement(reader));
			return movements;
		}

		private static CashMovementData ReadCashMovement(SQLiteDataReader reader)
		{
			// ClosingId is NULL for movements saved directly and holds the closing's id for the
			// ones Close generates.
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
		/// Returns a default CashState when the file does not exist.
		/// </summary>
		public CashState GetCashState()
		{
			if(!Exists)
				return new CashState();
			using(var connection = Open())
			using(var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				var state = ReadCashState(connection, transaction);
				transaction.Commit();
				return state;
			}
		}

		private static CashState ReadCashState(SQLiteConnection connection, SQLiteTransaction transaction)
		{
			var state = new CashState();
			var lastClosing = ReadLastClosing(connection, transaction);
			if(lastClosing != null)
			{
				state.LastClosingNumber = lastClosing.Number;
				state.LastClosingAt = lastClosing.CreatedAt;
				state.OpeningAmount = lastClosing.ClosingAmount;
			}
			var from = state.PeriodFrom.HasValue ? SqliteValues.FromDateTime(state.PeriodFrom.Value) : null;
			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM CashMovement WHERE @From IS NULL OR CreatedAt > @From",
				P("@From", from)))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
					AddMovement(state, ReadCashMovement(reader));

			// Only cash payments count, each sorted by IsExpense. A payment of -200 on a refund
			// receipt adds 1 to CashRefundCount and -200 to CashRefundAmount, so refund amounts
			// stay negative.
			using(var command = CreateCommand(connection, transaction,
				@"SELECT rp.Amount, r.TotalAmount, r.RoundingAmount
			FROM ReceiptPayment rp JOIN Receipt r ON r.Id = rp.ReceiptId
			WHERE rp.Method = @Cash AND (@From IS NULL OR r.CreatedAt > @From)",
				P("@Cash", SqliteValues.FromEnum(PaymentMethod.Cash)),
				P("@From", from)))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
				{
					var amount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount"));
					if(IsExpense(amount, SqliteValues.ToDecimal(SqliteValues.GetText(reader, "TotalAmount")),
						SqliteValues.ToDecimal(SqliteValues.GetText(reader, "RoundingAmount"))))
					{
						state.CashRefundCount++;
						state.CashRefundAmount += amount;
					}
					else
					{
						state.CashIncomeCount++;
						state.CashIncomeAmount += amount;
					}
				}
			return state;
		}

		/// <summary>
		/// Amounts are added with their stored sign, so withdrawals, stored positive, make
		/// WithdrawalsAmount grow positive. Types other than the three known ones are ignored.
		/// </summary>
		private static void AddMovement(CashState state, CashMovementData movement)
		{
			switch(movement.Type)
			{
				case CashMovementType.Deposit:
					state.DepositsAmount += movement.Amount;
					break;
				case CashMovementType.Withdrawal:
					state.WithdrawalsAmount += movement.Amount;
					break;
				case CashMovementType.Correction:
					state.CorrectionsAmount += movement.Amount;
					break;
			}
		}

		/// <summary>
		/// Repeating a request.Id is harmless: if a closing with that id exists it is returned
		/// unchanged and nothing is written. Otherwise the state, number, movements and period
		/// summary are computed and stored in the same write transaction, so the closing and its
		/// movements are committed together or not at all.
		/// </summary>
		public CashClosingData Close(CashClosingRequest request)
		{
			if(request == null)
				throw new ArgumentNullException("request");
			// Validation runs before the database is opened, so an invalid request never opens a
			// connection.
			var denominations = ValidateClosingRequest(request);
			using(var connection = Open())
			using(var transaction = SqliteJournalSchema.BeginImmediate(connection))
			{
				var existing = ReadClosing(connection, transaction, request.Id);
				if(existing != null)
				{
					transaction.Commit();
					return existing;
				}
				var state = ReadCashState(connection, transaction);
				var closing = CreateClosing(connection, transaction, state);
				closing.Id = request.Id;
				closing.CountedAmount = request.CountedAmount;
				closing.TransferAmount = request.TransferAmount;
				closing.Denominations = denominations;
				closing.Note = request.Note;
				// CreateClosingMovements can move closing.CreatedAt, and the summary below reads
				// it afterwards as RecordedUntil, so swapping these two steps changes the
				// summary's upper bound.
				var movements = CreateClosingMovements(closing);
				closing.Summary = ReadPeriodSummary(connection, transaction, JournalQuerySql.ForReceipts(new JournalQuery
				{
					RecordedAfter = closing.PeriodFrom,
					RecordedUntil = closing.CreatedAt
				}, null, null));
				// The closing row is written before its movements, which point to it through
				// ClosingId.
				InsertClosing(connection, transaction, closing);
				foreach(var movement in movements)
					ExecuteNonQuery(connection, transaction,
						@"INSERT INTO CashMovement (Id, CreatedAt, Type, Amount, Note, ClosingId)
					VALUES (@Id, @CreatedAt, @Type, @Amount, @Note, @ClosingId)",
						P("@Id", SqliteValues.FromGuid(movement.Id)),
						P("@CreatedAt", SqliteValues.FromDateTime(movement.CreatedAt)),
						P("@Type", SqliteValues.FromEnum(movement.Type)),
						P("@Amount", SqliteValues.FromDecimal(movement.Amount)),
						P("@Note", movement.Note),
						P("@ClosingId", SqliteValues.FromGuid(closing.Id)));
				transaction.Commit();
				return closing;
			}
		}

		/// <summary>
		/// Builds up to two movements: a Correction for a non-zero DifferenceAmount, with its note
		/// chosen by the sign, and a Withdrawal for a positive TransferAmount. Timestamps start at
		/// the closing's CreatedAt and step by one tick, and closing.CreatedAt follows them to the
		/// last one. For closing time T with both movements, the correction gets T, the withdrawal
		/// T plus one tick, and the closing ends at T plus one tick; with no movements it stays at
		/// T.
		/// </summary>
		private static IList<CashMovementData> CreateClosingMovements(CashClosingData closing)
		{
			var movements = new List<CashMovementData>();
			if(closing.DifferenceAmount != 0m)
				movements.Add(new CashMovementData
				{
					Id = Guid.NewGuid(),
					Type = CashMovementType.Correction,
					Amount = closing.DifferenceAmount,
					Note = string.Format("Uzávěrka č. {0} – {1}", closing.Number,
						closing.DifferenceAmount < 0m ? "manko" : "přebytek")
				});
			if(closing.TransferAmount > 0m)
				movements.Add(new CashMovementData
				{
					Id = Guid.NewGuid(),
					Type = CashMovementType.Withdrawal,
					Amount = closing.TransferAmount,
					Note = string.Format("Uzávěrka č. {0} – odvod tržby", closing.Number)
				});
			var createdAt = closing.CreatedAt;
			foreach(var movement in movements)
			{
				movement.ClosingId = closing.Id;
				movement.CreatedAt = createdAt;
				closing.CreatedAt = createdAt;
				createdAt = createdAt.AddTicks(1);
			}
			return movements;
		}

		/// <summary>
		/// Amounts must have at most two decimal places, and TransferAmount must lie between 0 and
		/// CountedAmount inclusive. Denominations that are null or have Count zero are dropped. The
		/// rest need a positive Value, a non-negative Count and distinct values, and come back as
		/// new copies sorted from the highest value down.
		/// </summary>
		private static List<CashDenominationData> ValidateClosingRequest(CashClosingRequest request)
		{
			if(request.CountedAmount < 0m || !HasAtMostTwoDecimals(request.CountedAmount))
				throw new ArgumentException(
					"Spočítaná hotovost musí být nezáporná částka s nejvýše dvěma desetinnými místy.", "request");
			if(request.TransferAmount < 0m || request.TransferAmount > request.CountedAmount ||
				!HasAtMostTwoDecimals(request.TransferAmount))
				throw new ArgumentException(
					"Odvod tržby musí být částka od 0 do spočítané hotovosti s nejvýše dvěma desetinnými místy.", "request");
			var denominations = (request.Denominations ?? Enumerable.Empty<CashDenominationData>())
				.Where(denomination => denomination != null && denomination.Count != 0).ToList();
			if(denominations.Any(denomination => denomination.Value <= 0m || denomination.Count < 0) ||
				denominations.GroupBy(denomination => denomination.Value).Any(group => group.Count() > 1))
				throw new ArgumentException(
					"Bankovky a mince musí mít kladnou hodnotu, nezáporný počet a každá hodnota jen jednou.", "request");
			return denominations.OrderByDescending(denomination => denomination.Value).Select(denomination =>
				new CashDenominationData { Value = denomination.Value, Count = denomination.Count }).ToList();
		}

		/// <summary>
		/// True when rounding to two places leaves the value unchanged: 12.34 passes and 12.345
		/// does not.
		/// </summary>
		private static bool HasAtMostTwoDecimals(decimal amount) => decimal.Round(amount, 2) == amount;

		/// <summary>
		/// Computes what Close would store, without writing anything and without an Id, with
		/// CountedAmount preset to ExpectedAmount. With no database file it returns closing number
		/// 1 at the current time, rounded through the storage format as GetNextCreatedAt does.
		/// </summary>
		public CashClosingData GetClosingPreview()
		{
			if(!Exists)
				return new CashClosingData
				{
					Number = 1,
					CreatedAt = SqliteValues.ToDateTime(SqliteValues.FromDateTime(m_now()))
				};
			using(var connection = Open())
			using(var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				var state = ReadCashState(connection, transaction);
				var closing = CreateClosing(connection, transaction, state);
				closing.CountedAmount = closing.ExpectedAmount;
				closing.Summary = ReadPeriodSummary(connection, transaction, JournalQuerySql.ForReceipts(new JournalQuery
				{
					RecordedAfter = closing.PeriodFrom,
					RecordedUntil = closing.CreatedAt
				}, null, null));
				transaction.Commit();
				return closing;
			}
		}

		/// <summary>
		/// The number is one above the highest stored. An empty table makes MAX return NULL, seen
		/// as DBNull, so the first closing is number 1. Only the cash figures are copied from
		/// state; counted and transfer amounts, denominations and the summary are filled in by the
		/// caller.
		/// </summary>
		private CashClosingData CreateClosing(SQLiteConnection connection, SQLiteTransaction transaction, CashState state)
		{
			var number = ExecuteScalar(connection, transaction, "SELECT MAX(Number) FROM CashClosing");
			var closing = new CashClosingData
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
			return closing;
		}

		/// <summary>
		/// The header row stores the summary's receipt totals alongside the cash figures. Payment
		/// and VAT rows get positions in the order of the summary lists, which ReadClosing later
		/// orders by. Denominations have no position.
		/// </summary>
		private static void InsertClosing(SQLiteConnection connection, SQLiteTransaction transaction,
			CashClosingData closing)
		{
			var id = SqliteValues.FromGuid(closing.Id);
			var summary = closing.Summary;
			ExecuteNonQuery(connection, transaction,
				@"INSERT INTO CashClosing (Id, Number, CreatedAt, PeriodFrom, ReceiptCount,
			TotalAmount, RefundCount, RefundAmount, RoundingAmount, OpeningAmount, CashIncomeCount, CashIncomeAmount,
			CashRefundCount, CashRefundAmount, DepositsAmount, WithdrawalsAmount, CorrectionsAmount, CountedAmount,
			TransferAmount, Note)
			VALUES (@Id, @Number, @CreatedAt, @PeriodFrom, @ReceiptCount, @TotalAmount, @RefundCount, @RefundAmount,
			@RoundingAmount, @OpeningAmount, @CashIncomeCount, @CashIncomeAmount, @CashRefundCount, @CashRefundAmount,
			@DepositsAmount, @WithdrawalsAmount, @CorrectionsAmount, @CountedAmount, @TransferAmount, @Note)",
				P("@Id", id),
				P("@Number", closing.Number),
				P("@CreatedAt", SqliteValues.FromDateTime(closing.CreatedAt)),
				P("@PeriodFrom", closing.PeriodFrom.HasValue ? SqliteValues.FromDateTime(closing.PeriodFrom.Value) : null),
				P("@ReceiptCount", summary.Count),
				P("@TotalAmount", SqliteValues.FromDecimal(summary.TotalAmount)),
				P("@RefundCount", summary.RefundCount),
				P("@RefundAmount", SqliteValues.FromDecimal(summary.RefundAmount)),
				P("@RoundingAmount", SqliteValues.FromDecimal(summary.RoundingAmount)),
				P("@OpeningAmount", SqliteValues.FromDecimal(closing.OpeningAmount)),
				P("@CashIncomeCount", closing.CashIncomeCount),
				P("@CashIncomeAmount", SqliteValues.FromDecimal(closing.CashIncomeAmount)),
				P("@CashRefundCount", closing.CashRefundCount),
				P("@CashRefundAmount", SqliteValues.FromDecimal(closing.CashRefundAmount)),
				P("@DepositsAmount", SqliteValues.FromDecimal(closing.DepositsAmount)),
				P("@WithdrawalsAmount", SqliteValues.FromDecimal(closing.WithdrawalsAmount)),
				P("@CorrectionsAmount", SqliteValues.FromDecimal(closing.CorrectionsAmount)),
				P("@CountedAmount", SqliteValues.FromDecimal(closing.CountedAmount)),
				P("@TransferAmount", SqliteValues.FromDecimal(closing.TransferAmount)),
				P("@Note", closing.Note));

			var position = 0;
			foreach(var payment in summary.Payments)
				ExecuteNonQuery(connection, transaction,
					@"INSERT INTO CashClosingPayment (ClosingId, Position, Method, IncomeCount,
				IncomeAmount, ExpenseCount, ExpenseAmount)
				VALUES (@ClosingId, @Position, @Method, @IncomeCount, @IncomeAmount, @ExpenseCount, @ExpenseAmount)",
					P("@ClosingId", id), P("@Position", position++), P("@Method", SqliteValues.FromEnum(payment.Method)),
					P("@IncomeCount", payment.IncomeCount), P("@IncomeAmount", SqliteValues.FromDecimal(payment.IncomeAmount)),
					P("@ExpenseCount", payment.ExpenseCount), P("@ExpenseAmount", SqliteValues.FromDecimal(payment.ExpenseAmount)));
			position = 0;
			foreach(var vat in summary.VatTotals)
				ExecuteNonQuery(connection, transaction,
					@"INSERT INTO CashClosingVatTotal (ClosingId, Position, VatRate, Percent,
				Amount, BaseAmount, VatAmount, SpecialSchemeAmount)
				VALUES (@ClosingId, @Position, @VatRate, @Percent, @Amount, @BaseAmount, @VatAmount, @SpecialSchemeAmount)",
					P("@ClosingId", id), P("@Position", position++), P("@VatRate", SqliteValues.FromEnum(vat.VatRate)),
					P("@Percent", SqliteValues.FromDecimal(vat.Percent)), P("@Amount", SqliteValues.FromDecimal(vat.Amount)),
					P("@BaseAmount", SqliteValues.FromDecimal(vat.BaseAmount)), P("@VatAmount", SqliteValues.FromDecimal(vat.VatAmount)),
					P("@SpecialSchemeAmount", SqliteValues.FromDecimal(vat.SpecialSchemeAmount)));
			foreach(var denomination in closing.Denominations)
				ExecuteNonQuery(connection, transaction,
					@"INSERT INTO CashClosingDenomination (ClosingId, Value, Count)
				VALUES (@ClosingId, @Value, @Count)",
					P("@ClosingId", id), P("@Value", SqliteValues.FromDecimal(denomination.Value)), P("@Count", denomination.Count));
		}

		/// <summary>
		/// Returns header rows only, highest number first; payment, VAT and denomination lists are
		/// not loaded here.
		/// </summary>
		public IList<CashClosingData> GetClosings()
		{
			var closings = new List<CashClosingData>();
			if(!Exists)
				return closings;
			using(var connection = Open())
			using(var command = CreateCommand(connection, null, "SELECT * FROM CashClosing ORDER BY Number DESC"))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
					closings.Add(ReadClosingRow(reader));
			return closings;
		}

		public CashClosingData GetClosing(Guid closingId)
		{
			if(!Exists)
				return null;
			using(var connection = Open())
			using(var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				var closing = ReadClosing(connection, transaction, closingId);
				transaction.Commit();
				return closing;
			}
		}

		/// <summary>
		/// The closing with the highest number counts as the last one, whatever its CreatedAt.
		/// </summary>
		private static CashClosingData ReadLastClosing(SQLiteConnection connection, SQLiteTransaction transaction)
		{
			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM CashClosing ORDER BY Number DESC LIMIT 1"))
			using(var reader = command.ExecuteReader())
				return reader.Read() ? ReadClosingRow(reader) : null;
		}

		private static CashClosingData ReadClosing(SQLiteConnection connection, SQLiteTransaction transaction,
			Guid closingId)
		{
			var id = SqliteValues.FromGuid(closingId);
			CashClosingData closing;
			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM CashClosing WHERE Id = @Id", P("@Id", id)))
			using(var reader = command.ExecuteReader())
			{
				if(!reader.Read())
					return null;
				closing = ReadClosingRow(reader);
			}
			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM CashClosingPayment WHERE ClosingId = @Id ORDER BY Position", P("@Id", id)))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
					closing.Summary.Payments.Add(new PaymentTotalData
					{
						Method = SqliteValues.ToEnum<PaymentMethod>(SqliteValues.GetText(reader, "Method")),
						IncomeCount = SqliteValues.GetInt(reader, "IncomeCount"),
						IncomeAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "IncomeAmount")),
						ExpenseCount = SqliteValues.GetInt(reader, "ExpenseCount"),
						ExpenseAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "ExpenseAmount"))
					});
			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM CashClosingVatTotal WHERE ClosingId = @Id ORDER BY Position", P("@Id", id)))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
					closing.Summary.VatTotals.Add(new VatTotalData
					{
						VatRate = SqliteValues.ToEnum<VatRateCode>(SqliteValues.GetText(reader, "VatRate")),
						Percent = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Percent")),
						Amount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Amount")),
						BaseAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "BaseAmount")),
						VatAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "VatAmount")),
						SpecialSchemeAmount = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "SpecialSchemeAmount"))
					});
			using(var command = CreateCommand(connection, transaction,
				"SELECT * FROM CashClosingDenomination WHERE ClosingId = @Id", P("@Id", id)))
			using(var reader = command.ExecuteReader())
				while(reader.Read())
					closing.Denominations.Add(new CashDenominationData
					{
						Value = SqliteValues.ToDecimal(SqliteValues.GetText(reader, "Value")),
						Count = SqliteValues.GetInt(reader, "Count")
					});
			// The denomination query has no ORDER BY, so the values are sorted descending here,
			// the same order ValidateClosingRequest produced when the closing was saved.
			closing.Denominations = closing.Denominations.OrderByDescending(denomination => denomination.Value).ToList();
			return closing;
		}

		/// <summary>
		/// Summary gets only the receipt counts and amounts kept on the header row; ReadClosing
		/// fills its Payments and VatTotals.
		/// </summary>
		private static CashClosingData ReadClosingRow(SQLiteDataReader reader)
		{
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
		/// Rounds the clock through the storage format, then compares it with the latest CreatedAt
		/// stored as text across receipts, movements and closings. If that maximum plus one tick is
		/// later than now, it wins, so a new row lands after the latest stored one even when the
		/// clock lags or two writes fall in the same tick. Example: a stored maximum of
		/// 10:00:00.0000000 and a now that rounds to the same value give 10:00:00.0000001.
		/// </summary>
		private DateTime GetNextCreatedAt(SQLiteConnection connection, SQLiteTransaction transaction)
		{
			var now = SqliteValues.ToDateTime(SqliteValues.FromDateTime(m_now()));
			var maxExisting = ExecuteScalar(connection, transaction,
				@"SELECT MAX(CreatedAt) FROM (
			SELECT MAX(CreatedAt) AS CreatedAt FROM Receipt
			UNION ALL
			SELECT MAX(CreatedAt) FROM CashMovement
			UNION ALL
			SELECT MAX(CreatedAt) FROM CashClosing)") as string;
			if(maxExisting != null)
			{
				var next = SqliteValues.ToDateTime(maxExisting).AddTicks(1);
				if(next > now)
					return next;
			}
			return now;
		}

		/// <summary>
		/// Refuses an existing target file. It copies every page in one step (-1) through SQLite's
		/// online backup to a new, unpooled connection, then sets the copy's journal mode to
		/// DELETE. On any failure the partial copy is deleted and the original exception is
		/// rethrown.
		/// </summary>
		public void BackupTo(string filePath)
		{
			if(string.IsNullOrEmpty(filePath))
				throw new ArgumentException("Cesta ke kopii deníku nesmí být prázdná.", "filePath");
			if(File.Exists(filePath))
				throw new IOException("Soubor " + filePath + " už existuje.");
			try
			{
				using(var source = Open())
				{
					var builder = new SQLiteConnectionStringBuilder
					{
						DataSource = filePath,
						FailIfMissing = false,
						ToFullPath = true,
						Pooling = false
					};
					using(var destination = new SQLiteConnection(builder.ConnectionString))
					{
						destination.Open();
						source.BackupDatabase(destination, "main", "main", -1, null, 0);
						using(var command = destination.CreateCommand())
						{
							command.CommandText = "PRAGMA journal_mode = DELETE";
							command.ExecuteNonQuery();
						}
					}
				}
			}
			catch
			{
				TryDelete(filePath);
				throw;
			}
		}

		/// <summary>
		/// Deletion failures of the I/O or access-denied kind are swallowed so they do not replace
		/// the exception BackupTo is rethrowing; other exception types still propagate.
		/// </summary>
		private static void TryDelete(string filePath)
		{
			try
			{
				File.Delete(filePath);
			}
			catch(Exception exception) when(exception is IOException || exception is UnauthorizedAccessException)
			{
			}
		}
	}
}
