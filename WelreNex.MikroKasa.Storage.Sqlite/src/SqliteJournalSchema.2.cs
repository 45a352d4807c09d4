namespace WelreNex.MikroKasa.Storage.Sqlite
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SQLite;

	/// <summary>
	/// Schéma databáze seznamu tržeb a jeho správa: vytvoření prázdné databáze i zavedení
	/// pozdějších změn.
	/// </summary>
	/// <remarks>
	/// Změna schématu se v souboru schématu nikdy nepřepisuje – jde vždy o další migraci do
	/// seznamu <see cref="Migrations"/>. Ta doplní hotovou databázi, která schéma už znala,
	/// a poznamená se číslem verze v PRAGMA user_version.
	/// </remarks>
	public static class SqliteJournalSchema
	{
		/// <summary>
		/// Všechny migrace v pořadí zavedení. Index položky je verze schématu, ze které uvedený
		/// příkaz převede na následující: migrace 0 vytváří první verzi databáze, migrace 1
		/// doplňuje odpověď EET a hlášku k pokladně.
		/// </summary>
		public static readonly IReadOnlyList<String> Migrations = new[]
		{
			// migrace 0: první verze
			@"
CREATE TABLE Receipt (
	Id TEXT NOT NULL PRIMARY KEY,
	Number TEXT NOT NULL,
	IssuedAt TEXT NOT NULL,
	RevenueType TEXT NOT NULL,
	IsSpecialScheme INTEGER NOT NULL,
	RoundingAmount TEXT NOT NULL,
	TotalAmount TEXT NOT NULL,
	SubjectId TEXT NULL,
	SubjectName TEXT NULL,
	TaxIdNumber TEXT NULL,
	BusinessId TEXT NULL,
	CashRegisterId TEXT NULL,
	IsVatPayer INTEGER NOT NULL,
	ReceiptText TEXT NULL,
	CreatedAt TEXT NOT NULL
);

CREATE INDEX IX_Receipt_IssuedAt ON Receipt (IssuedAt);

CREATE TABLE ReceiptItem (
	ReceiptId TEXT NOT NULL REFERENCES Receipt (Id) ON DELETE CASCADE,
	Position INTEGER NOT NULL,
	Name TEXT NULL,
	Quantity TEXT NOT NULL,
	UnitPrice TEXT NOT NULL,
	Total TEXT NOT NULL,
	VatRate TEXT NULL,
	VatPercent TEXT NULL,
	BaseAmount TEXT NOT NULL,
	VatAmount TEXT NOT NULL,
	PRIMARY KEY (ReceiptId, Position)
);

CREATE TABLE ReceiptVatTotal (
	ReceiptId TEXT NOT NULL REFERENCES Receipt (Id) ON DELETE CASCADE,
	Position INTEGER NOT NULL,
	VatRate TEXT NOT NULL,
	Percent TEXT NOT NULL,
	Amount TEXT NOT NULL,
	BaseAmount TEXT NOT NULL,
	VatAmount TEXT NOT NULL,
	SpecialSchemeAmount TEXT NOT NULL,
	PRIMARY KEY (ReceiptId, Position)
);

CREATE TABLE Delivery (
	ReceiptId TEXT NOT NULL REFERENCES Receipt (Id) ON DELETE CASCADE,
	Target TEXT NOT NULL,
	Status TEXT NOT NULL,
	Attempts INTEGER NOT NULL DEFAULT 0,
	LastError TEXT NULL,
	Response TEXT NULL,
	CreatedAt TEXT NOT NULL,
	UpdatedAt TEXT NOT NULL,
	PRIMARY KEY (ReceiptId, Target)
);

CREATE INDEX IX_Delivery_Status ON Delivery (Status, CreatedAt);
",

			// migrace 1: odpověď EET a hláška k pokladně
			@"
ALTER TABLE Receipt ADD COLUMN Eic TEXT NULL;

ALTER TABLE Delivery ADD COLUMN Warning TEXT NULL;

CREATE TABLE EetDelivery (
	ReceiptId TEXT NOT NULL PRIMARY KEY REFERENCES Receipt (Id) ON DELETE CASCADE,
	Environment TEXT NOT NULL,
	IsVerification INTEGER NOT NULL,
	Eic TEXT NULL,
	DelegatingEic TEXT NULL,
	IsMultipleTaxpayers INTEGER NULL,
	UnitId TEXT NULL,
	CashRegisterId TEXT NULL,
	SerialNumber TEXT NULL,
	RevenueTime TEXT NOT NULL,
	TotalAmount TEXT NOT NULL,
	AmountForLaterDrawing TEXT NULL,
	LaterDrawingAmount TEXT NULL,
	CertificateThumbprint TEXT NULL,
	Pok TEXT NULL,
	ReceivedAt TEXT NULL,
	IsTest INTEGER NULL,
	ErrorCode INTEGER NULL,
	ErrorText TEXT NULL,
	GlobalTransactionId TEXT NULL,
	Warnings TEXT NULL
);

CREATE TABLE EetAttempt (
	ReceiptId TEXT NOT NULL REFERENCES Receipt (Id) ON DELETE CASCADE,
	Position INTEGER NOT NULL,
	MessageUuid TEXT NULL,
	IsFirstSending INTEGER NOT NULL,
	SentAt TEXT NOT NULL,
	Result TEXT NOT NULL,
	ErrorCode INTEGER NULL,
	ErrorText TEXT NULL,
	Warnings TEXT NULL,
	GlobalTransactionId TEXT NULL,
	CertificateThumbprint TEXT NULL,
	PRIMARY KEY (ReceiptId, Position)
);
",

			// migrace 2: zdroj tržby a identifikátor dokladu v cizím systému
			@"
ALTER TABLE Receipt ADD COLUMN Source TEXT NOT NULL DEFAULT 'Application';

ALTER TABLE Receipt ADD COLUMN ExternalId TEXT NULL;

CREATE INDEX IX_Receipt_ExternalId ON Receipt (ExternalId);
",

			// migrace 3: zapsané platby
			@"
CREATE TABLE ReceiptPayment (
	ReceiptId TEXT NOT NULL REFERENCES Receipt (Id) ON DELETE CASCADE,
	Position INTEGER NOT NULL,
	Method TEXT NOT NULL,
	Amount TEXT NOT NULL,
	Note TEXT NULL,
	PRIMARY KEY (ReceiptId, Position)
);
",

			// migrace 4: pohyby pokladny (výdej)
			@"
CREATE TABLE CashMovement (
	Id TEXT NOT NULL PRIMARY KEY,
	CreatedAt TEXT NOT NULL,
	Type TEXT NOT NULL,
	Amount TEXT NOT NULL,
	Note TEXT NULL
);

CREATE INDEX IX_CashMovement_CreatedAt ON CashMovement (CreatedAt);

CREATE INDEX IX_Receipt_CreatedAt ON Receipt (CreatedAt);
",

			// migrace 5: uzávěrky pokladny
			@"
CREATE TABLE CashClosing (
	Id TEXT NOT NULL PRIMARY KEY,
	Number INTEGER NOT NULL UNIQUE,
	CreatedAt TEXT NOT NULL,
	PeriodFrom TEXT NOT NULL,
	ReceiptCount INTEGER NOT NULL,
	TotalAmount TEXT NOT NULL,
	RefundCount INTEGER NOT NULL,
	RefundAmount TEXT NOT NULL,
	RoundingAmount TEXT NOT NULL,
	OpeningAmount TEXT NOT NULL,
	CashReceiptsCount INTEGER NOT NULL,
	CashReceiptsAmount TEXT NOT NULL,
	DepositsAmount TEXT NOT NULL,
	WithdrawalsAmount TEXT NOT NULL,
	CorrectionsAmount TEXT NOT NULL,
	CountedAmount TEXT NOT NULL,
	TransferAmount TEXT NOT NULL,
	Note TEXT NULL
);

CREATE INDEX IX_CashClosing_CreatedAt ON CashClosing (CreatedAt);

CREATE TABLE CashClosingPayment (
	ClosingId TEXT NOT NULL REFERENCES CashClosing (Id) ON DELETE CASCADE,
	Position INTEGER NOT NULL,
	Method TEXT NOT NULL,
	Count INTEGER NOT NULL,
	Amount TEXT NOT NULL,
	PRIMARY KEY (ClosingId, Position)
);

CREATE TABLE CashClosingVatTotal (
	ClosingId TEXT NOT NULL REFERENCES CashClosing (Id) ON DELETE CASCADE,
	Position INTEGER NOT NULL,
	VatRate TEXT NOT NULL,
	Percent TEXT NOT NULL,
	Amount TEXT NOT NULL,
	BaseAmount TEXT NOT NULL,
	VatAmount TEXT NOT NULL,
	SpecialSchemeAmount TEXT NOT NULL,
	PRIMARY KEY (ClosingId, Position)
);

CREATE TABLE CashClosingDenomination (
	ClosingId TEXT NOT NULL REFERENCES CashClosing (Id) ON DELETE CASCADE,
	Value TEXT NOT NULL,
	Count INTEGER NOT NULL,
	PRIMARY KEY (ClosingId, Value)
);

ALTER TABLE CashMovement ADD COLUMN ClosingId TEXT NULL;
",

			// migrace 6: období uzávěrek je otevřená dolní mez, zahájení pokladny je vklad
			@"
DELETE FROM CashMovement WHERE Type = 'Opening' AND CAST(Amount AS REAL) = 0;

UPDATE CashMovement
SET Type = 'Deposit',
	Note = CASE WHEN Note IS NULL OR Note = '' THEN 'Zahájení pokladny' ELSE 'Zahájení pokladny – ' || Note END
WHERE Type = 'Opening';

CREATE TEMP TABLE CashClosingPaymentCopy AS SELECT * FROM CashClosingPayment;
CREATE TEMP TABLE CashClosingVatTotalCopy AS SELECT * FROM CashClosingVatTotal;
CREATE TEMP TABLE CashClosingDenominationCopy AS SELECT * FROM CashClosingDenomination;
CREATE TEMP TABLE CashClosingCopy AS SELECT * FROM CashClosing;

DROP TABLE CashClosingPayment;
DROP TABLE CashClosingVatTotal;
DROP TABLE CashClosingDenomination;
DROP TABLE CashClosing;

CREATE TABLE CashClosing (
	Id TEXT NOT NULL PRIMARY KEY,
	Number INTEGER NOT NULL UNIQUE,
	CreatedAt TEXT NOT NULL,
	PeriodFrom TEXT NULL,
	ReceiptCount INTEGER NOT NULL,
	TotalAmount TEXT NOT NULL,
	RefundCount INTEGER NOT NULL,
	RefundAmount TEXT NOT NULL,
	RoundingAmount TEXT NOT NULL,
	OpeningAmount TEXT NOT NULL,
	CashReceiptsCount INTEGER NOT NULL,
	CashReceiptsAmount TEXT NOT NULL,
	DepositsAmount TEXT NOT NULL,
	WithdrawalsAmount TEXT NOT NULL,
	CorrectionsAmount TEXT NOT NULL,
	CountedAmount TEXT NOT NULL,
	TransferAmount TEXT NOT NULL,
	Note TEXT NULL
);

CREATE INDEX IX_CashClosing_CreatedAt ON CashClosing (CreatedAt);

CREATE TABLE CashClosingPayment (
	ClosingId TEXT NOT NULL REFERENCES CashClosing (Id) ON DELETE CASCADE,
	Position INTEGER NOT NULL,
	Method TEXT NOT NULL,
	Count INTEGER NOT NULL,
	Amount TEXT NOT NULL,
	PRIMARY KEY (ClosingId, Position)
);

CREATE TABLE CashClosingVatTotal (
	ClosingId TEXT NOT NULL REFERENCES CashClosing (Id) ON DELETE CASCADE,
	Position INTEGER NOT NULL,
	VatRate TEXT NOT NULL,
	Percent TEXT NOT NULL,
	Amount TEXT NOT NULL,
	BaseAmount TEXT NOT NULL,
	VatAmount TEXT NOT NULL,
	SpecialSchemeAmount TEXT NOT NULL,
	PRIMARY KEY (ClosingId, Position)
);

CREATE TABLE CashClosingDenomination (
	ClosingId TEXT NOT NULL REFERENCES CashClosing (Id) ON DELETE CASCADE,
	Value TEXT NOT NULL,
	Count INTEGER NOT NULL,
	PRIMARY KEY (ClosingId, Value)
);

INSERT INTO CashClosing (Id, Number, CreatedAt, PeriodFrom, ReceiptCount, TotalAmount, RefundCount, RefundAmount,
	RoundingAmount, OpeningAmount, CashReceiptsCount, CashReceiptsAmount, DepositsAmount, WithdrawalsAmount,
	CorrectionsAmount, CountedAmount, TransferAmount, Note)
SELECT Id, Number, CreatedAt, PeriodFrom, ReceiptCount, TotalAmount, RefundCount, RefundAmount, RoundingAmount,
	OpeningAmount, CashReceiptsCount, CashReceiptsAmount, DepositsAmount, WithdrawalsAmount, CorrectionsAmount,
	CountedAmount, TransferAmount, Note
FROM CashClosingCopy;

INSERT INTO CashClosingPayment (ClosingId, Position, Method, Count, Amount)
SELECT ClosingId, Position, Method, Count, Amount FROM CashClosingPaymentCopy;

INSERT INTO CashClosingVatTotal (ClosingId, Position, VatRate, Percent, Amount, BaseAmount, VatAmount, SpecialSchemeAmount)
SELECT ClosingId, Position, VatRate, Percent, Amount, BaseAmount, VatAmount, SpecialSchemeAmount FROM CashClosingVatTotalCopy;

INSERT INTO CashClosingDenomination (ClosingId, Value, Count)
SELECT ClosingId, Value, Count FROM CashClosingDenominationCopy;

DROP TABLE CashClosingCopy;
DROP TABLE CashClosingPaymentCopy;
DROP TABLE CashClosingVatTotalCopy;
DROP TABLE CashClosingDenominationCopy;
",

			// migrace 7: peněžní toky vyjádřené vstupem a výstupem hotovosti
			@"
ALTER TABLE CashClosing ADD COLUMN CashIncomeCount INTEGER NOT NULL DEFAULT 0;
ALTER TABLE CashClosing ADD COLUMN CashIncomeAmount TEXT NOT NULL DEFAULT '0';
ALTER TABLE CashClosing ADD COLUMN CashRefundCount INTEGER NOT NULL DEFAULT 0;
ALTER TABLE CashClosing ADD COLUMN CashRefundAmount TEXT NOT NULL DEFAULT '0';

UPDATE CashClosing SET CashIncomeCount = CashReceiptsCount, CashIncomeAmount = CashReceiptsAmount
WHERE CAST(CashReceiptsAmount AS REAL) >= 0;

UPDATE CashClosing SET CashRefundCount = CashReceiptsCount, CashRefundAmount = CashReceiptsAmount
WHERE CAST(CashReceiptsAmount AS REAL) < 0;

ALTER TABLE CashClosing DROP COLUMN CashReceiptsCount;
ALTER TABLE CashClosing DROP COLUMN CashReceiptsAmount;

ALTER TABLE CashClosingPayment ADD COLUMN IncomeCount INTEGER NOT NULL DEFAULT 0;
ALTER TABLE CashClosingPayment ADD COLUMN IncomeAmount TEXT NOT NULL DEFAULT '0';
ALTER TABLE CashClosingPayment ADD COLUMN ExpenseCount INTEGER NOT NULL DEFAULT 0;
ALTER TABLE CashClosingPayment ADD COLUMN ExpenseAmount TEXT NOT NULL DEFAULT '0';

UPDATE CashClosingPayment SET IncomeCount = Count, IncomeAmount = Amount WHERE CAST(Amount AS REAL) >= 0;

UPDATE CashClosingPayment SET ExpenseCount = Count, ExpenseAmount = Amount WHERE CAST(Amount AS REAL) < 0;

ALTER TABLE CashClosingPayment DROP COLUMN Count;
ALTER TABLE CashClosingPayment DROP COLUMN Amount;
",

            // migrace 8: vyřazení tržby z fronty s poznámkou
            @"
ALTER TABLE Delivery ADD COLUMN DismissedAt TEXT NULL;
ALTER TABLE Delivery ADD COLUMN DismissNote TEXT NULL;
",

			// migrace 9: data cíle prireTra (návrh) a pokusy o odeslání
			@"
CREATE TABLE PrireTraDelivery (
	ReceiptId TEXT NOT NULL PRIMARY KEY REFERENCES Receipt (Id) ON DELETE CASCADE,
	DraftId TEXT NULL,
	IsCompleted INTEGER NOT NULL,
	CompletedAt TEXT NULL,
	LastHttpStatus INTEGER NULL,
	ErrorText TEXT NULL
);

CREATE INDEX IX_PrireTraDelivery_DraftId ON PrireTraDelivery (DraftId);

CREATE TABLE PrireTraAttempt (
	ReceiptId TEXT NOT NULL REFERENCES Receipt (Id) ON DELETE CASCADE,
	Position INTEGER NOT NULL,
	SentAt TEXT NOT NULL,
	Step TEXT NOT NULL,
	DraftId TEXT NULL,
	HttpStatus INTEGER NULL,
	Result TEXT NOT NULL,
	ErrorText TEXT NULL,
	PRIMARY KEY (ReceiptId, Position)
);
",
		};


		/// <summary>
		/// Verze vytvořená všemi migracemi v seznamu. Poznamená se tím do PRAGMA user_version.
		/// </summary>
		public static int CurrentVersion => Migrations.Count;


		/// <summary>
		/// Verze schématu uložená v databázi.
		/// </summary>
		public static int GetVersion(SQLiteConnection connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException(nameof(connection));
			}

			using (var command = connection.CreateCommand())
			{
				// user_version is an integer that SQLite keeps in the database file header. A
				// newly created file reports 0, which makes Upgrade run every migration from index
				// 0.
				command.CommandText = "PRAGMA user_version";

				// Convert.ToInt32 turns the boxed integer returned by ExecuteScalar into an int; a
				// value beyond the int range would throw OverflowException.
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}


		/// <summary>
		/// Připraví databázi tak, aby odpovídala aktuální verzi schématu.
		/// </summary>
		public static void EnsureCurrent(SQLiteConnection connection)
		{
			// Runs every missing script up to CurrentVersion. A database already at that version
			// only has its version read, and a newer one throws NotSupportedException.
			Upgrade(connection, CurrentVersion);
		}


		/// <summary>
		/// Převede databázi na zadanou verzi schématu, chybějící migrace dohání postupně.
		/// </summary>
		public static void Upgrade(SQLiteConnection connection, int targetVersion)
		{
			if (connection == null)
			{
				// This is checked before targetVersion, so a null connection always gives
				// ArgumentNullException.
				throw new ArgumentNullException(nameof(connection));
			}

			// A target of 0 is allowed and changes nothing. A target below the stored version is
			// not a downgrade either: the loop simply does not run. For example, with ten scripts
			// a target of 11 throws, but 10 is valid.
			if (targetVersion < 0 || targetVersion > CurrentVersion)
			{
				throw new ArgumentOutOfRangeException(nameof(targetVersion));
			}

			// This read happens outside any transaction. It only decides whether to enter the
			// loop, and the version is read again under the lock.
			var version = GetVersion(connection);

			// The version is compared against CurrentVersion rather than the target, so a database
			// written by a newer application fails even when a low target would need no work.
			if (version > CurrentVersion)
			{
				// For example, a database at version 12 opened with ten scripts reports 12 and 10;
				// nothing has been written before this throw.
				throw new NotSupportedException(
					$"Databáze seznamu tržeb má novější verzi schématu ({version}), než podporuje tato verze aplikace ({CurrentVersion}).");
			}

			// Example: a database at version 3 with target 10 runs scripts 3 through 9 in seven
			// separate transactions and ends with user_version 10. If script 5 fails, the steps to
			// versions 4 and 5 stay committed and the database remains at version 5.
			while (version < targetVersion)
			{
				// The write lock is taken at the start of the transaction, before the version is
				// read again. As a result, two processes upgrading the same file apply each script
				// only once: the second one waits and then sees the raised version.
				using (var transaction = BeginImmediate(connection))
				{
					// Během čekání na zámek mohl jiný proces převod
					// už dohnat.
					version = GetVersion(connection);

					// When the re-read version already reaches the target, the transaction commits
					// with no changes and the loop ends.
					if (version < targetVersion)
					{
						using (var command = connection.CreateCommand())
						{
							// Binding the command to the transaction places both the script and
							// its version bump under the lock taken by BeginImmediate.
							command.Transaction = transaction;
							command.CommandText = Migrations[version]
								+ $"\nPRAGMA user_version = {version + 1};";

							// ExecuteNonQuery runs each statement in CommandText in turn. If one
							// fails, the exception leaves the using block without Commit, and
							// disposing the transaction rolls back the whole script together with
							// its version bump.
							command.ExecuteNonQuery();
						}

						// The local count only decides whether to loop again; the next iteration
						// reads the stored version again under its own lock.
						version++;
					}

					// Commit also runs when nothing was applied, which releases the write lock
					// taken at the start.
					transaction.Commit();
				}
			}
		}


		/// <summary>
		/// Spustí transakci, která hned získá zámek pro zápis a tím znemožní zapsat mezitím
		/// převody ze dvou procesů zároveň.
		/// </summary>
		internal static SQLiteTransaction BeginImmediate(SQLiteConnection connection)
		{
			// In System.Data.SQLite, IsolationLevel.Serializable starts the transaction with BEGIN
			// IMMEDIATE, which takes the write lock at once instead of at the first write.
			return connection.BeginTransaction(IsolationLevel.Serializable);
		}
	}
}
