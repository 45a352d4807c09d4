/*
 * Checks SqliteReceiptJournal against a database file in a new temp folder per test, which Dispose
 * deletes. Open passes a clock fixed at T0 and both delivery data stores, so typed EET and
 * PrireTra delivery data survive storage. Tests save receipts together with their delivery
 * requests, then read them back through lookups, filtered queries, counters and summaries. They
 * also update deliveries to move them between statuses. SaveQuerySet builds a shared four-receipt
 * set for the filter and summary tests, and the remaining tests cover cash movements, closings and
 * backups.
 */
using System;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using Xunit;

namespace WelreNex.MikroKasa.Storage.Sqlite.Tests
{
    public class SqliteReceiptJournalTests : IDisposable
    {
        /// <summary>
        /// A fixed clock value, so receipt times and stored timestamps are predictable in
        /// assertions.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 3, 1, 10, 0, 0);
        /// <summary>
        /// A unique folder per test instance; the journal creates its file inside it only when it
        /// first needs to.
        /// </summary>
        private readonly string m_directory = Path.Combine(Path.GetTempPath(), "mk-journal-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(m_directory)) Directory.Delete(m_directory, true);
        }

        // As App builds it: both data stores, the file under the subject's folder.
        private SqliteReceiptJournal Open(string name = SqliteReceiptJournal.FileName) =>
            new SqliteReceiptJournal(Path.Combine(m_directory, name), () => T0,
                new IDeliveryDataStore[] { new EetDeliveryDataStore(), new PrireTraDeliveryDataStore() });

        /// <summary>
        /// Number is "2024-000" + n, so Substring(8) in the query test yields n. IssuedAt is T0 + n
        /// minutes. Only receipt 1 carries a tax id, which gives the tax-id search a single hit.
        /// </summary>
        private static ReceiptData Receipt(int n, decimal total, VatRateCode rate, decimal percent, params PaymentData[] payments) => new ReceiptData
        {
            Id = Guid.NewGuid(),
            Number = "2024-000" + n,
            IssuedAt = T0.AddMinutes(n),
            RevenueType = "Prodej",
            TotalAmount = total,
            Subject = new SubjectData { Name = "Obchod", TaxIdNumber = n == 1 ? "CZ12345678" : null },
            Items = { new ReceiptItemData { Name = "Zboží " + n, Quantity = 1m, UnitPrice = total, Total = total, VatRate = rate, VatPercent = percent } },
            VatTotals = { new VatTotalData { VatRate = rate, Percent = percent, Amount = total } },
            Payments = payments.ToList(),
            ExternalId = "ext-" + n
        };

        private static PaymentData Pay(PaymentMethod method, decimal amount) => new PaymentData { Method = method, Amount = amount };

        /// <summary>
        /// RevenueTime carries a +1 h offset so the test can check that the offset survives
        /// storage. The warning and the NetworkFailure attempt exercise the nested lists.
        /// </summary>
        private static EetDeliveryData Eet(EetEnvironment environment) => new EetDeliveryData
        {
            Environment = environment,
            Eic = "CZ1212121218",
            RevenueTime = new DateTimeOffset(T0, TimeSpan.FromHours(1)),
            Warnings = { new EetWarningData(5, "Upozornění") },
            Attempts = { new EetAttemptData { IsFirstSending = true, SentAt = T0, Result = EetAttemptResult.NetworkFailure } }
        };

        [Fact]
        public void SavedReceiptReadsBackWithDeliveriesAndIsSavedOnlyOnce()
        {
            var journal = Open();
            // An unknown id reads as null, and that read does not create the database file.
            Assert.Null(journal.GetReceipt(Guid.NewGuid()));
            Assert.False(File.Exists(journal.DatabasePath));

            var draftId = Guid.NewGuid();
            var receipt = Receipt(1, 500m, VatRateCode.Basic, 21m, Pay(PaymentMethod.Cash, 500m));
            var deliveries = new[]
            {
                new DeliveryRequest(DeliveryTarget.Eet, Eet(EetEnvironment.Playground)),
                new DeliveryRequest(DeliveryTarget.PrireTra, new PrireTraDeliveryData { DraftId = draftId,
                    Attempts = { new PrireTraAttemptData { SentAt = T0, Step = PrireTraStep.Create, DraftId = draftId, HttpStatus = 201, Result = PrireTraAttemptResult.Succeeded } } })
            };
            Assert.True(journal.Save(receipt, deliveries));
            // Saving the same receipt id again is refused and returns false, so repeats do not
            // duplicate it.
            Assert.False(journal.Save(receipt, deliveries));

            var read = journal.GetReceipt(receipt.Id);
            Assert.Equal("CZ12345678", read.Subject.TaxIdNumber);
            Assert.Equal(VatRateCode.Basic, read.Items.Single().VatRate);
            Assert.Equal(21m, read.VatTotals.Single().Percent);
            Assert.Equal(PaymentMethod.Cash, read.Payments.Single().Method);
            Assert.Equal(receipt.Id, journal.FindByExternalId("ext-1").Single().Id);

            var records = journal.GetDeliveries(receipt.Id);
            // Deliveries come back in request order, and all start Pending whatever data they
            // carry.
            Assert.Equal(new[] { DeliveryTarget.Eet, DeliveryTarget.PrireTra }, records.Select(r => r.Target));
            Assert.All(records, r => Assert.Equal(DeliveryStatus.Pending, r.Status));
            var eet = Assert.IsType<EetDeliveryData>(records[0].Data);
            Assert.Equal(new DateTimeOffset(T0, TimeSpan.FromHours(1)), eet.RevenueTime);
            // A warning's ToString puts its code in brackets before its text.
            Assert.Equal("[5] Upozornění", eet.Warnings.Single().ToString());
            Assert.Equal(EetAttemptResult.NetworkFailure, eet.Attempts.Single().Result);
            var prireTra = Assert.IsType<PrireTraDeliveryData>(records[1].Data);
            Assert.Equal(draftId, prireTra.DraftId);
            Assert.Equal(201, prireTra.Attempts.Single().HttpStatus);

            // A newly created file is expected to be at the current schema version.
            using (var connection = SqliteConnectionFactory.Open(journal.DatabasePath))
                Assert.Equal(SqliteJournalSchema.CurrentVersion, SqliteJournalSchema.GetVersion(connection));
        }

        [Fact]
        public void UpdatedDeliveriesMoveBetweenPendingFailedWarningsAndCounts()
        {
            var journal = Open();
            var first = Receipt(1, 500m, VatRateCode.Basic, 21m);
            var second = Receipt(2, 300m, VatRateCode.Basic, 21m);
            journal.Save(first, new[] { new DeliveryRequest(DeliveryTarget.Eet, Eet(EetEnvironment.Playground)) });
            journal.Save(second, new[] { DeliveryRequest.ActionRequired(DeliveryTarget.PrireTra, "Chybí klíč API.") });
            // GetPendingDeliveries returns both deliveries, while the counters split them into one
            // Pending, zero Failed and one ActionRequired.
            Assert.Equal(2, journal.GetPendingDeliveries().Count);
            Assert.Equal(new[] { 1, 0, 1 }, new[] { journal.CountPending(), journal.CountFailed(), journal.CountActionRequired() });

            // As DeliveryService records a result.
            var record = journal.GetPendingDeliveries(first.Id).Single();
            var data = (EetDeliveryData)record.Data;
            data.Pok = "POK-1";
            data.Attempts.Add(new EetAttemptData { SentAt = T0.AddMinutes(1), Result = EetAttemptResult.Confirmed });
            // The journal stores the attempt counter, status and response exactly as the caller
            // sets them.
            record.Attempts++;
            record.Status = DeliveryStatus.Delivered;
            record.Response = "FIK-1";
            record.Warning = "Upozornění";
            Assert.True(journal.UpdateDelivery(record));

            var stored = journal.GetDeliveries(first.Id).Single();
            Assert.Equal((DeliveryStatus.Delivered, "FIK-1"), (stored.Status, stored.Response));
            // The typed data is stored whole: the new Pok, plus both the original NetworkFailure
            // attempt and the Confirmed one.
            Assert.Equal(("POK-1", 2), (((EetDeliveryData)stored.Data).Pok, ((EetDeliveryData)stored.Data).Attempts.Count));
            // A delivered record that has a Warning shows up in GetWarnings.
            Assert.Equal(first.Id, journal.GetWarnings().Single().Delivery.ReceiptId);

            var blocked = journal.GetUnsentOverview().Single();
            Assert.Equal("2024-0002", blocked.ReceiptNumber);
            // The message given to ActionRequired is kept as LastError.
            Assert.Equal("Chybí klíč API.", blocked.Delivery.LastError);
            blocked.Delivery.Status = DeliveryStatus.Failed;
            Assert.True(journal.UpdateDelivery(blocked.Delivery));
            Assert.Equal(second.Id, journal.GetFailedDeliveries().Single().ReceiptId);
            // After switching to Failed the counts become 0, 1, 0. The delivery stays in the
            // unsent overview, which lists Failed as well as ActionRequired.
            Assert.Equal(new[] { 0, 1, 0 }, new[] { journal.CountPending(), journal.CountFailed(), journal.CountActionRequired() });
            Assert.Single(journal.GetUnsentOverview());

            blocked.Delivery.Target = DeliveryTarget.Eet;
            // The second receipt has no EET delivery, so an update aimed at one finds nothing and
            // returns false.
            Assert.False(journal.UpdateDelivery(blocked.Delivery));
        }

        // A cash, B card (EET delivered), C without payment and delivery, D cash refund with prireTra awaiting action.
        private static void SaveQuerySet(SqliteReceiptJournal journal)
        {
            var a = Receipt(1, 500m, VatRateCode.Basic, 21m, Pay(PaymentMethod.Cash, 500m));
            var b = Receipt(2, 300m, VatRateCode.Basic, 21m, Pay(PaymentMethod.Card, 300m));
            var c = Receipt(3, 100m, VatRateCode.Reduced, 12m);
            // A negative total and payment model a refund, which the summary counts separately.
            var d = Receipt(4, -100m, VatRateCode.Basic, 21m, Pay(PaymentMethod.Cash, -100m));
            journal.Save(a, new[] { new DeliveryRequest(DeliveryTarget.Eet, Eet(EetEnvironment.Playground)) });
            journal.Save(b, new[] { new DeliveryRequest(DeliveryTarget.Eet, Eet(EetEnvironment.Production)) });
            // Null deliveries are accepted; the receipt is simply saved with none.
            journal.Save(c, null);
            // The DraftId is stored so the All search can find it.
            journal.Save(d, new[] { DeliveryRequest.ActionRequired(DeliveryTarget.PrireTra, "Chybí klíč API.",
                new PrireTraDeliveryData { DraftId = new Guid("7d3f0c2e-0000-4000-8000-000000000001") }) });
            var delivered = journal.GetDeliveries(b.Id).Single();
            // Only B is moved to Delivered, so A stays the one unsent EET delivery.
            delivered.Status = DeliveryStatus.Delivered;
            journal.UpdateDelivery(delivered);
        }

        [Fact]
        public void ReceiptsFilterByDeliveryPaymentAndSearchField()
        {
            var journal = Open();
            SaveQuerySet(journal);
            // Joins the trailing n of each receipt number in result order.
            Func<JournalQuery, string> numbers = q => string.Join(",", journal.GetReceipts(q).Select(r => r.Number.Substring(8)));
            JournalQuery Q(DeliveryTarget target, DeliveryFilter filter, DateTime? overdueBefore = null) =>
                new JournalQuery { DeliveryTarget = target, DeliveryFilter = filter, OverdueBefore = overdueBefore };
            JournalQuery Search(string text, JournalSearchField field) => new JournalQuery { SearchText = text, SearchField = field };

            // Results come newest first. Here IssuedAt and save order agree, which gives 4,3,2,1.
            Assert.Equal("4,3,2,1", numbers(new JournalQuery()));
            Assert.Equal("2", numbers(Q(DeliveryTarget.Eet, DeliveryFilter.Delivered)));
            Assert.Equal("1", numbers(Q(DeliveryTarget.Eet, DeliveryFilter.Unsent)));
            Assert.Equal("1", numbers(Q(DeliveryTarget.Eet, DeliveryFilter.Pending)));
            // NoDelivery returns receipts with no delivery to that target: D has only PrireTra and
            // C has none.
            Assert.Equal("4,3", numbers(Q(DeliveryTarget.Eet, DeliveryFilter.NoDelivery)));
            Assert.Equal("", numbers(Q(DeliveryTarget.Eet, DeliveryFilter.Overdue, T0.AddMinutes(-1))));
            // Receipt 1 is issued at T0 + 1 min yet matches at cutoff T0 and not at T0 − 1 min.
            // The cutoff is therefore checked against a time other than IssuedAt; the clock and
            // the stored attempt are both T0.
            Assert.Equal("1", numbers(Q(DeliveryTarget.Eet, DeliveryFilter.Overdue, T0)));
            Assert.Equal("4", numbers(Q(DeliveryTarget.PrireTra, DeliveryFilter.ActionRequired)));
            // The Unsent filter includes deliveries awaiting action, not only Pending ones.
            Assert.Equal("4", numbers(Q(DeliveryTarget.PrireTra, DeliveryFilter.Unsent)));
            // Only receipt 1's EET data is Playground; receipt 2's is Production.
            Assert.Equal("1", numbers(new JournalQuery { DeliveryTarget = DeliveryTarget.Eet, DataFilter = new EetDeliveryDataFilter { Environment = EetEnvironment.Playground } }));
            // A data filter of the wrong type for the chosen target is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => journal.GetReceipts(new JournalQuery { DeliveryTarget = DeliveryTarget.PrireTra, DataFilter = new EetDeliveryDataFilter() }));

            Assert.Equal("4,1", numbers(new JournalQuery { PaymentMethod = PaymentMethod.Cash }));
            // PaymentMethod.None matches a receipt that has no payments at all.
            Assert.Equal("3", numbers(new JournalQuery { PaymentMethod = PaymentMethod.None }));

            Assert.Equal("2", numbers(Search("0002", JournalSearchField.Number)));
            // Spaces in the search text are ignored, so "CZ 1234 5678" finds "CZ12345678". The EIC
            // search below works the same way.
            Assert.Equal("1", numbers(Search("CZ 1234 5678", JournalSearchField.TaxIdNumber)));
            Assert.Equal("2,1", numbers(Search("1212 1212", JournalSearchField.Eic)));
            // The All search also looks into delivery data, finding D through its draft id prefix.
            Assert.Equal("4", numbers(Search("7d3f0c2e", JournalSearchField.All)));
            Assert.Equal("", numbers(Search("0002", JournalSearchField.BusinessId)));

            var page = journal.GetReceipts(new JournalQuery { Limit = 2 });
            Assert.Equal(2, page.Count);
            Assert.Equal(PaymentMethod.Cash, page[0].Payments.Single().Method);
            // Listed receipts come with their payments and deliveries loaded.
            Assert.Equal(DeliveryStatus.ActionRequired, page[0].Deliveries.Single().Status);
            var totals = journal.GetReceiptTotals(new JournalQuery { Limit = 2 });
            Assert.Equal(4, totals.Count);
            // Totals ignore Limit: 500 + 300 + 100 − 100 = 800 over all 4 receipts.
            Assert.Equal(800m, totals.TotalAmount);
        }

        [Fact]
        public void PeriodSummaryGroupsPaymentsRefundsAndVatRates()
        {
            var journal = Open();
            SaveQuerySet(journal);
            var summary = journal.GetPeriodSummary(new JournalQuery());
            // The refund is included in both the count and the total: 4 receipts, 800.
            Assert.Equal(4, summary.Count);
            Assert.Equal(800m, summary.TotalAmount);
            Assert.Equal(1, summary.RefundCount);
            Assert.Equal(-100m, summary.RefundAmount);

            Assert.Equal(new[] { PaymentMethod.Cash, PaymentMethod.Card, PaymentMethod.None }, summary.Payments.Select(p => p.Method));
            var cash = summary.Payments[0];
            Assert.Equal(2, cash.Count);
            // Cash groups A and D: 500 − 100 = 400 across 2 receipts.
            Assert.Equal(400m, cash.Amount);
            // Receipt C has no payment, so it falls under None with its 100 counted as income.
            Assert.Equal(100m, summary.Payments[2].IncomeAmount);

            Assert.Equal(new[] { VatRateCode.Basic, VatRateCode.Reduced }, summary.VatTotals.Select(v => v.VatRate));
            // Basic is 500 + 300 − 100 = 700, while Reduced holds only C's 100.
            Assert.Equal(700m, summary.VatTotals[0].Amount);
            Assert.Equal(100m, summary.VatTotals[1].Amount);
        }

        [Fact]
        public void CashMovementAndClosingAreSavedOnce_AndInvalidOnesAreRefused()
        {
            var journal = Open();
            var deposit = new CashMovementData { Id = Guid.NewGuid(), Type = CashMovementType.Deposit, Amount = 1000m };
            Assert.True(journal.SaveCashMovement(deposit));
            // A movement id saved twice is refused on the second call.
            Assert.False(journal.SaveCashMovement(deposit));
            // A zero amount is refused with an exception rather than a false return.
            Assert.Throws<ArgumentException>(() => journal.SaveCashMovement(new CashMovementData { Id = Guid.NewGuid(), Type = CashMovementType.Withdrawal, Amount = 0m }));
            // A transfer larger than the counted amount is refused.
            Assert.Throws<ArgumentException>(() => journal.Close(new CashClosingRequest { Id = Guid.NewGuid(), CountedAmount = 100m, TransferAmount = 200m }));

            // The same request closes once; the next preview takes the next number.
            var request = new CashClosingRequest { Id = Guid.NewGuid(), CountedAmount = 1000m, TransferAmount = 1000m };
            Assert.Equal(1, journal.Close(request).Number);
            // Repeating a request with the same Id returns the existing closing instead of a
            // second one.
            Assert.Equal(1, journal.Close(request).Number);
            Assert.Single(journal.GetClosings());
            Assert.Equal(2, journal.GetClosingPreview().Number);
        }

        [Fact]
        public void BackupIsReadableAndNeverOverwritesAFile()
        {
            var journal = Open();
            var receipt = Receipt(1, 500m, VatRateCode.Basic, 21m, Pay(PaymentMethod.Cash, 500m));
            journal.Save(receipt, new[] { new DeliveryRequest(DeliveryTarget.Eet, Eet(EetEnvironment.Playground)) });
            var copy = Path.Combine(m_directory, "kopie.db");
            // The copy must go to a path where no file exists yet.
            journal.BackupTo(copy);

            // The copy opens with the full set of stores, so typed delivery data reads back from
            // it too.
            var restored = Open("kopie.db");
            Assert.Equal("2024-0001", restored.GetReceipt(receipt.Id).Number);
            Assert.IsType<EetDeliveryData>(restored.GetDeliveries(receipt.Id).Single().Data);
            Assert.Throws<IOException>(() => journal.BackupTo(copy));
        }
    }
}
