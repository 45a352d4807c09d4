/*
 * Exercises the receipt journal screens over a real SQLite journal created in a per-test temporary
 * folder. The Receipt helper writes receipts straight into the journal, and
 * ReceiptJournalViewModel, JournalSummaryViewModel and UnsentReceiptsViewModel then read them
 * back; the static texts of delivery states, filters and search fields are checked on their own.
 * Every clock given to the screens returns NOW, so period filters and dismissal times are
 * predictable. xUnit builds a new instance for each test, so each test gets its own database, and
 * Dispose deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;
using WelreNex.MikroKasa.Storage.Sqlite;
using WelreNex.MikroKasa.ViewModels;
using Xunit;

namespace WelreNex.MikroKasa.Tests
{
    public sealed class JournalTests : IDisposable
    {
        /// <summary>
        /// Every clock in these tests answers this instant, so the default current-month period and
        /// the last-month period are computed from it.
        /// </summary>
        private static readonly DateTime NOW = new DateTime(2024, 3, 15, 12, 0, 0);
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "mk-jvm-" + Guid.NewGuid().ToString("N"));
        private readonly SqliteReceiptJournal m_journal;
        private readonly SubjectContext m_subject;
        private readonly ISubjectManager m_subjects;
        private readonly IClock m_clock = Fake<IClock>.Create((name, args) => NOW);
        private readonly DeliveryService m_delivery;
        /// <summary>
        /// Counter behind the journal's time source: each call adds one first, so successive calls
        /// return NOW plus 1, 2, 3 seconds and never the same instant.
        /// </summary>
        private int m_ticks;

        public JournalTests()
        {
            Directory.CreateDirectory(m_dir);
            m_journal = new SqliteReceiptJournal(Path.Combine(m_dir, SqliteReceiptJournal.FileName), () => NOW.AddSeconds(++m_ticks),
                new IDeliveryDataStore[] { new EetDeliveryDataStore(), new PrireTraDeliveryDataStore() });
            m_subject = new SubjectContext("s1", m_dir, new PreferencesPersistor(Path.Combine(m_dir, "mikroKASA.preference")), m_journal);
            // Property reads arrive as get_ method names; GetContext returns the real subject
            // context, and any other call gets null or the default value.
            m_subjects = Fake<ISubjectManager>.Create((name, args) => name switch
            {
                "get_Subjects" => new List<SubjectInfo> { new SubjectInfo("s1", "Obchod") },
                "get_ActiveSubjectId" => "s1",
                "GetContext" => m_subject,
                _ => null
            });
            // The service gets no delivery channels; the view models use it to list and dismiss
            // the delivery records held in the journal.
            m_delivery = new DeliveryService(m_subjects, m_clock, new DeliveryChannel[0], null, DeliveryService.RunSynchronously);
        }

        public void Dispose()
        {
            if (Directory.Exists(m_dir)) Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Builds and saves one receipt and returns its id for later lookups. ExternalId is obj-
        /// plus the number, so an external-id search can single out one receipt; with eet true
        /// exactly one EET delivery request is saved with it, otherwise none.
        /// </summary>
        private Guid Receipt(string number, DateTime issuedAt, decimal total, ReceiptSource source, VatTotalData vat, bool eet, params PaymentData[] payments)
        {
            var receipt = new ReceiptData
            {
                Id = Guid.NewGuid(), Number = number, IssuedAt = issuedAt, RevenueType = "Standard", TotalAmount = total,
                Subject = new SubjectData(), Source = source, ExternalId = "obj-" + number,
                Payments = payments.ToList(), VatTotals = vat == null ? new List<VatTotalData>() : new[] { vat }
            };
            m_journal.Save(receipt, eet ? new[] { new DeliveryRequest(DeliveryTarget.Eet, new EetDeliveryData { Eic = "CZ1212121218" }) } : null);
            return receipt.Id;
        }

        private static PaymentData Pay(PaymentMethod method, decimal amount) => new PaymentData { Method = method, Amount = amount };
        /// <summary>
        /// VatAmount is gross minus base: 121 and 100 give 21, and a refund of -50 with base -41.32
        /// gives -8.68.
        /// </summary>
        private static VatTotalData Vat(VatRateCode rate, decimal percent, decimal amount, decimal baseAmount) =>
            new VatTotalData { VatRate = rate, Percent = percent, Amount = amount, BaseAmount = baseAmount, VatAmount = amount - baseAmount };

        [Fact]
        public void JournalFiltersQueryTheJournal()
        {
            // A1 and B1 fall in NOW's month and C1 in the month before; only A1 carries an EET
            // request, which stays pending.
            Receipt("A1", new DateTime(2024, 3, 2), 100m, ReceiptSource.Application, null, true, Pay(PaymentMethod.Cash, 100m));
            Receipt("B1", new DateTime(2024, 3, 5), 250m, ReceiptSource.CommandLine, null, false, Pay(PaymentMethod.Card, 250m));
            Receipt("C1", new DateTime(2024, 2, 20), 40m, ReceiptSource.Application, null, false, Pay(PaymentMethod.Cash, 40m));
            JournalQuery summaryQuery = null;
            // Keeps the query that ShowJournalSummary receives as its second argument, so the
            // period handed to the summary window can be checked.
            IWindowService windows = Fake<IWindowService>.Create((name, args) =>
            {
                if (name == "ShowJournalSummary") summaryQuery = (JournalQuery)args[1];
                return null;
            });
            var vm = new ReceiptJournalViewModel(m_subjects, m_delivery, m_clock, windows, Fake<IDialogService>.Create((m, a) => null),
                Fake<IReceiptPrinter>.Create((m, a) => null), Fake<IReceiptArchive>.Create((m, a) => null), m_dir, _ => { });
            string[] Numbers() => vm.Receipts.Select(receipt => receipt.Number).OrderBy(number => number).ToArray();

            // This month by default.
            Assert.Equal(new[] { "A1", "B1" }, Numbers());
            // Count 2 and total 100 + 250 = 350; C1 lies outside the default period.
            Assert.Equal((2, 350m), (vm.ReceiptCount, vm.ReceiptTotalAmount));

            vm.SelectedPaymentMethod = vm.PaymentMethods.Single(option => option.Value == PaymentMethod.Card);
            Assert.Equal(new[] { "B1" }, Numbers());
            // The first option clears the filter: the next check finds the cash receipt A1, which
            // the card filter would have hidden.
            vm.SelectedPaymentMethod = vm.PaymentMethods[0];
            vm.SelectedSource = vm.Sources.Single(option => option.Value == ReceiptSource.Application);
            Assert.Equal(new[] { "A1" }, Numbers());
            vm.SelectedSource = vm.Sources[0];
            vm.SelectedSearchField = vm.SearchFields.Single(option => option.Value == JournalSearchField.ExternalId);
            vm.SearchText = "obj-B1";
            Assert.Equal(new[] { "B1" }, Numbers());
            vm.SearchText = null;

            // Unsent EET: the receipt and its EET detail are opened.
            vm.SelectedDeliveryFilter = vm.DeliveryFilters.Single(option => option.Value == DeliveryFilter.Unsent);
            Assert.Equal(new[] { "A1" }, Numbers());
            // With a single match the receipt is selected, and its detail and EET detail load
            // without further action.
            Assert.Equal("Účtenka A1", vm.ReceiptDetail.Title);
            Assert.Contains(vm.EetDetail.ResultFields, field => field.ToString() == "Stav: Čeká na odeslání");
            Assert.True(vm.HasNoPrireTraDelivery);
            vm.SelectedDeliveryFilter = vm.DeliveryFilters[0];

            // The month before NOW holds only C1.
            vm.SelectedPeriod = vm.Periods.Single(option => option.Value == JournalPeriod.LastMonth);
            Assert.Equal(new[] { "C1" }, Numbers());
            // A custom period includes its last day.
            vm.SelectedPeriod = vm.Periods.Single(option => option.Value == JournalPeriod.Custom);
            vm.DateFrom = new DateTime(2024, 2, 1);
            // A1 is issued at midnight of the DateTo day and is still listed.
            vm.DateTo = new DateTime(2024, 3, 2);
            Assert.Equal(new[] { "A1", "C1" }, Numbers());

            vm.ShowSummaryCommand.Execute(null);
            // The summary gets To as the day after DateTo, an exclusive upper bound that keeps the
            // whole last day.
            Assert.Equal((new DateTime(2024, 2, 1), new DateTime(2024, 3, 3)), (summaryQuery.From.Value, summaryQuery.To.Value));
            Assert.Null(summaryQuery.Limit);
        }

        /// <summary>
        /// Right-aligns value after label within JournalSummaryText.WIDTH with at least one space,
        /// so a label and value that already reach WIDTH are joined by a single space.
        /// </summary>
        private static string Row(string label, string value) => label + new string(' ', Math.Max(1, JournalSummaryText.WIDTH - label.Length - value.Length)) + value;

        [Fact]
        public void SummaryTextSumsPaymentMethodsAndVatRates()
        {
            // Receipt 1 is 121 in cash at the basic rate, receipt 2 is 112 paid 100 by card and 12
            // in cash, and receipt 3 is a -50 cash refund, so the grand total is 121 + 112 - 50 =
            // 183.
            Receipt("1", new DateTime(2024, 3, 2), 121m, ReceiptSource.Application, Vat(VatRateCode.Basic, 21m, 121m, 100m), false, Pay(PaymentMethod.Cash, 121m));
            Receipt("2", new DateTime(2024, 3, 3), 112m, ReceiptSource.Application, Vat(VatRateCode.Reduced, 12m, 112m, 100m), false,
                Pay(PaymentMethod.Card, 100m), Pay(PaymentMethod.Cash, 12m));
            Receipt("3", new DateTime(2024, 3, 4), -50m, ReceiptSource.Application, Vat(VatRateCode.Basic, 21m, -50m, -41.32m), false, Pay(PaymentMethod.Cash, -50m));
            string copied = null;
            // The query runs from the first day of a month to the first day of the next, and the
            // period line shows the last included day, one day before To.
            var summary = new JournalSummaryViewModel("Obchod", true, m_journal,
                new JournalQuery { From = new DateTime(2024, 3, 1), To = new DateTime(2024, 4, 1) }, m_clock, text => copied = text);

            summary.CopyCommand.Execute(null);
            string[] lines = copied.Split(Environment.NewLine);
            Assert.Equal(new[] { "SOUHRN TRŽEB", "Subjekt: Obchod", "Období: 1. 3. 2024 – 31. 3. 2024" }, lines.Take(3));
            Assert.Contains(Row("Tržba celkem", "183,00 Kč"), lines);
            Assert.Contains(Row("  z toho vratky (1)", "-50,00 Kč"), lines);
            int cash = Array.IndexOf(lines, "Hotově");
            // Cash block: income 121 + 12 = 133 over two payments, expense 50 from the refund, net
            // 133 - 50 = 83.
            Assert.Equal(new[] { Row("  Příjmy (2)", "133,00 Kč"), Row("  Výdaje (1)", "50,00 Kč"), Row("  Celkem", "83,00 Kč") }, lines.Skip(cash + 1).Take(3));
            Assert.DoesNotContain(lines, line => line.StartsWith("UPOZORNĚNÍ"));
            // Two rates, so a VAT total block follows them.
            int vat = Array.IndexOf(lines, "SAZBY DPH");
            Assert.StartsWith("Základní 21", lines[vat + 1]);
            // Basic-rate base: 100 from receipt 1 plus -41.32 from the refund gives 58.68.
            Assert.Equal(Row("  Základ", "58,68 Kč"), lines[vat + 3]);
            Assert.StartsWith("Snížená 12", lines[vat + 5]);
            // The total block sums both rates: base 58.68 + 100 = 158.68 and VAT 21 + 12 - 8.68 =
            // 24.32, which together give the 183 revenue.
            Assert.Equal(new[] { "Celkem", Row("  Tržba", "183,00 Kč"), Row("  Základ", "158,68 Kč"), Row("  DPH", "24,32 Kč") }, lines.Skip(vat + 9).Take(4));
        }

        [Fact]
        public void DeliveryTextsNameEveryStatusFilterAndField()
        {
            Assert.Equal(new[] { "Čeká na odeslání", "Odesláno", "Odmítnuto", "Vyžaduje zásah", "Vyřazeno" },
                Enum.GetValues<DeliveryStatus>().Select(DeliveryTexts.GetStatusText));
            Assert.Equal(DeliveryTexts.NO_DELIVERY_TEXT, DeliveryTexts.GetStatusText((DeliveryRecord)null));
            // Filters reuse the status texts; Delivered goes last in the offer.
            var filters = JournalFilters.CreateDeliveryFilters();
            // Each filter value has a distinct text, so no two offered options read the same.
            Assert.Equal(Enum.GetValues<DeliveryFilter>().Length, filters.Select(option => option.Text).Distinct().Count());
            Assert.Equal(("Odesláno", "Vyžaduje zásah"), (filters.Last().Text, DeliveryTexts.GetFilterText(DeliveryFilter.ActionRequired)));
            Assert.Equal(new[] { "Vše", "Číslo", "Externí Id", "DIČ", "EIC", "Provozovna", "Pokladna" },
                JournalFilters.CreateSearchFields().Select(option => option.Text));
            Assert.Equal(new[] { "Provedeno", "Odmítnuto", "Neplatný klíč", "Polotovar nenalezen", "Chyba serveru", "Chyba sítě", "Neplatná odpověď" },
                Enum.GetValues<PrireTraAttemptResult>().Select(DeliveryTexts.GetPrireTraAttemptResultText));
        }

        [Fact]
        public async Task UnsentReceiptsListAndDismissAFailedDelivery()
        {
            // F1 and P1 both get an EET request; F1's record is then switched to Failed with an
            // error, while P1's stays as saved.
            Guid failed = Receipt("F1", new DateTime(2024, 3, 2), 100m, ReceiptSource.Application, null, true, Pay(PaymentMethod.Cash, 100m));
            Receipt("P1", new DateTime(2024, 3, 3), 50m, ReceiptSource.CommandLine, null, true, Pay(PaymentMethod.Cash, 50m));
            DeliveryRecord record = m_journal.GetDeliveries(failed).Single();
            record.Status = DeliveryStatus.Failed;
            record.LastError = "Neplatný podpis";
            m_journal.UpdateDelivery(record);
            string prompt = null;
            // Answers only PromptDismissNote, with the note Storno, and keeps its first argument
            // so the wording of the question can be checked.
            var dialogs = Fake<IDialogService>.Create((name, args) =>
            {
                if (name != "PromptDismissNote") return null;
                prompt = (string)args[0];
                return "Storno";
            });

            var vm = new UnsentReceiptsViewModel(m_delivery, dialogs);
            Assert.Equal(new[] { "F1", "P1" }, vm.Items.Select(item => item.ReceiptNumber));
            var first = vm.Items[0];
            Assert.Equal(("Odmítnuto", "Neplatný podpis", "EET"), (first.StatusText, first.LastError, first.TargetName));
            Assert.True(first.NeedsAttention && first.CanDismiss);
            // A delivery that is still pending cannot be dismissed; only the failed one can.
            Assert.False(vm.Items[1].CanDismiss);
            // Only a pending delivery selected: nothing to dismiss.
            vm.Items[1].IsSelected = true;
            Assert.False(vm.DismissSelectedCommand.CanExecute(null));

            first.IsSelected = true;
            await vm.DismissSelectedAsync();
            Assert.Contains("Vybrané účtenky (1) program už nebude odesílat do EET", prompt);
            Assert.Contains("Ostatní vybrané (1) vyřadit nelze", prompt);
            record = m_journal.GetDeliveries(failed).Single();
            // DismissedAt equals NOW, so the time comes from the service's clock and not from the
            // journal's ticking time source.
            Assert.Equal((DeliveryStatus.Dismissed, "Storno", NOW), (record.Status, record.DismissNote, record.DismissedAt.Value));
            Assert.Equal(new[] { "P1" }, vm.Items.Select(item => item.ReceiptNumber));
            Assert.True(vm.Items[0].IsSelected);
        }
    }
}
