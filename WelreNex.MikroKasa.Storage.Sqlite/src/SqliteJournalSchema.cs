using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	/// <summary>
	/// Verzová správa (<see cref="Migrations"/>) permanentní evidence tržeb v SQLite. <see cref="Upgrade"/> povýší schéma krok
	/// za krokem, každý postup přitom dojde v
	/// transakci s <c>PRAGMA user_version</c> — selhání uprostřed migrace tak v databázi nezanechá napůl hotový stav. Verze je
	/// uložena v samotné databázi, nikoli v configu, aby se adresář s databází mohl zkopírovat bez ztráty informace o tom, jaké je
	/// schéma.
	/// </summary>
	public static class SqliteJournalSchema
	{
		/// <summary>
		/// Verze schématu, na níž aplikace běží.
		/// </summary>
		public static int CurrentVersion
		{
			// The version is derived from the script count rather than stored separately, so
			// appending a script raises it by one. With the ten scripts listed below it is 10, and
			// a fresh database at 0 runs all ten.
			get { return Migrations.Count; }
		}

		/// <summary>
		/// Vrátí verzi schématu uloženou v databázi (<c>PRAGMA user_version</c>; 0= databáze ještě nebyla inicializována).
		/// </summary>
		/// <param name="connection">Otevřené spojení</param>
		public static int GetVersion(SQLiteConnection connection)
		{
			// Only null is rejected here; an unopened connection fails later inside the command.
			if (connection == null)
				throw new ArgumentNullException("connection");

			// The command is disposed right after the scalar is read, so nothing stays attached to
			// the connection or to a later transaction.
			using (SQLiteCommand command = connection.CreateCommand())
			{
				command.CommandText = "PRAGMA user_version";
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}

		/// <summary>
		/// Zajistí, že databáze odpovídá <see cref="CurrentVersion"/>.
		/// </summary>
		/// <param name="connection">Otevřené spojení</param>
		public static void EnsureCurrent(SQLiteConnection connection)
		{
			// CurrentVersion always passes the range check in Upgrade, so this call never throws
			// ArgumentOutOfRangeException.
			Upgrade(connection, CurrentVersion);
		}

		/// <summary>
		/// Postupně povýší databázi na zadanou verzi (každý krok proběhne v jediné transakci s <c>PRAGMA user_version</c>).
		/// </summary>
		/// <param name="connection">Otevřené spojení</param>
		/// <param name="targetVersion">Cílová verze</param>
		public static void Upgrade(SQLiteConnection connection, int targetVersion)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");
			// A target below the stored version is allowed, but nothing is downgraded. For
			// example, a target of 3 on a database at 5 skips the loop and returns without
			// changes.
			if (targetVersion < 0 || targetVersion > CurrentVersion)
				throw new ArgumentOutOfRangeException("targetVersion");

			// This first read happens outside any transaction and serves only the "too new" check
			// and the loop start. It is read again under the lock before any script runs.
			int version = GetVersion(connection);
			// A database written by a newer build has scripts this code does not know, so the
			// upgrade refuses to touch it rather than guess at its shape.
			if (version > CurrentVersion)
				throw new NotSupportedException(
					string.Format("Databáze seznamu tržeb má novější verzi schématu ({0}), než podporuje tato verze aplikace ({1}).", version, CurrentVersion));

			// Each pass advances at most one version. A failure therefore leaves the database at
			// the last committed step, and a later call resumes from there.
			while (version < targetVersion)
			{
				// Disposing an uncommitted transaction rolls it back. If a script throws, its
				// changes and the user_version bump are undone together, and the exception leaves
				// this method.
				using (SQLiteTransaction transaction = BeginImmediate(connection))
				{
					// The version is re-read only after the write lock is held. If another
					// connection migrated the database in the meantime, the same script is not
					// applied twice.
					version = GetVersion(connection);
					// If another connection has already reached the target, this pass skips the
					// work, commits an empty transaction, and the loop ends.
					if (version < targetVersion)
					{
						using (SQLiteCommand command = connection.CreateCommand())
						{
							// The command must be enlisted in the open transaction so the script
							// runs under the lock taken above.
							command.Transaction = transaction;
							// The script and the user_version update run as one multi-statement
							// batch in the same transaction, so schema and version change
							// together. Example: at version 2 this runs Migrations[2], which adds
							// Source and ExternalId to Receipt, and then sets user_version = 3.
							command.CommandText = Migrations[version] + string.Format("\nPRAGMA user_version = {0};", version + 1);
							// ExecuteNonQuery runs every statement in the batch in order. If any
							// statement fails, the whole batch is abandoned and the transaction is
							// rolled back on dispose.
							command.ExecuteNonQuery();
						}
						// Incrementing locally matches the value just written. The next pass
						// re-reads it inside its own transaction anyway.
						version++;
					}
					// The commit is reached only if the script succeeded or was skipped, so
					// user_version never moves without its schema changes.
					transaction.Commit();
				}
			}
		}

		/// <summary>
		/// Začne transakci s <c>BEGIN IMMEDIATE</c> semantikou.
		/// </summary>
		internal static SQLiteTransaction BeginImmediate(SQLiteConnection connection)
		{
			// System.Data.SQLite starts a Serializable transaction with BEGIN IMMEDIATE. The write
			// lock is therefore taken at once instead of at the first write, which keeps two
			// migrating connections from both reading the same version and then colliding. There
			// is no null check here, so the connection must already be open and non-null.
			return connection.BeginTransaction(IsolationLevel.Serializable);
		}

		/// <summary>
		/// Upgrade kroky. Krok <c>i</c> převede schéma z verze <c>i</c> na <c>i + 1</c>; nikdy je nemaž ani needituj — nová verze
		/// přijde jako další položka na konci.
		/// </summary>
		public static readonly IReadOnlyList<string> Migrations = new[]
		{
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

@"
ALTER TABLE Receipt ADD COLUMN Source TEXT NOT NULL DEFAULT 'Application';

ALTER TABLE Receipt ADD COLUMN ExternalId TEXT NULL;

CREATE INDEX IX_Receipt_ExternalId ON Receipt (ExternalId);
",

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

@"
ALTER TABLE Delivery ADD COLUMN DismissedAt TEXT NULL;
ALTER TABLE Delivery ADD COLUMN DismissNote TEXT NULL;
",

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
"
		};
	}
}
