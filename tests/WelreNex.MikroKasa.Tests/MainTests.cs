/*
 * Drives the sale screen and its model types against a real SQLite journal in a per-test temporary
 * folder. ResultViewModel is built with proxies whose dialogs record every message, note prompt
 * and payment confirmation, so each test pays a Revenue and then reads the issued receipts back
 * from the journal. The constructor turns on VAT payment, every payment method and no printing.
 * Further tests check revenue sums, the width of the shipped templates and the item file parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;
using WelreNex.MikroKasa.Storage.Sqlite;
using WelreNex.MikroKasa.ViewModels;
using Xunit;

namespace WelreNex.MikroKasa.Tests
{
    public sealed class MainTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "mk-main-" + Guid.NewGuid().ToString("N"));
        private readonly SqliteReceiptJournal m_journal;
        private readonly SubjectContext m_subject;
        /// <summary>
        /// Messages passed to any dialog method whose name starts with Show.
        /// </summary>
        private readonly List<string> m_messages = new List<string>();
        /// <summary>
        /// The flag each note prompt receives: the test shows true for a refund and false when
        /// paying without a method.
        /// </summary>
        private readonly List<bool> m_notePrompts = new List<bool>();
        /// <summary>
        /// Note returned to every prompt; null makes the prompt count as cancelled, and nothing is
        /// issued.
        /// </summary>
        private string m_note;
        private readonly List<object> m_confirmed = new List<object>();
        private readonly List<string> m_qrShown = new List<string>();
        private string m_nextNumber;

        public MainTests()
        {
            Directory.CreateDirectory(m_dir);
            // The journal's time source always returns one instant.
            m_journal = new SqliteReceiptJournal(Path.Combine(m_dir, SqliteReceiptJournal.FileName), () => new DateTime(2024, 3, 1, 10, 0, 0));
            m_subject = new SubjectContext("s1", m_dir, new PreferencesPersistor(Path.Combine(m_dir, "mikroKASA.preference")), m_journal);
            Preferences preferences = m_subject.PreferencesStore.Current;
            preferences.IsVatPayer = true;
            preferences.IsCashPaymentEnabled = true;
            preferences.IsQrCodePaymentEnabled = true;
            preferences.IsCardPaymentEnabled = true;
            preferences.IsNoPaymentEnabled = true;
            preferences.IsCashRoundAmount = false;
            preferences.PrintMode = PrintMode.DoNotPrint;
            // Account number that ends up in the QR payment code checked below.
            preferences.QrCodeIban = "CZ6508000000192000145399";
        }

        public void Dispose()
        {
            if (Directory.Exists(m_dir)) Directory.Delete(m_dir, true);
        }

        private ResultViewModel CreateResultView(Revenue revenue)
        {
            // Template with placeholders for number, items, total and payment; Load returns it,
            // and any other call returns a plain string.
            var templates = Fake<ITemplateProvider>.Create((name, args) =>
                name == "Load" ? "Účtenka č. $UCTENKA$\n$POLOZKY$\nCelkem: $TRZBA$ Kč\n$UHRADA$" : "šablona");
            var clock = Fake<IClock>.Create((name, args) => new DateTime(2024, 3, 1, 9, 30, 0));
            var service = new ReceiptService(templates, null, null, null, null, clock);
            var subjects = Fake<ISubjectManager>.Create((name, args) => name == "get_ActiveContext" ? m_subject : null);
            var dialogs = Fake<IDialogService>.Create((name, args) =>
            {
                if (name == "PromptPaymentNote") { m_notePrompts.Add((bool)args[0]); return m_note; }
                // Records the QR display when the third argument is one, otherwise the first
                // argument, and always declines the payment.
                if (name == "ConfirmPayment") { m_confirmed.Add(args[2] is QrCodePaymentDisplay qr ? qr : args[0]); return false; }
                if (name.StartsWith("Show")) m_messages.Add((string)args[0]);
                return null;
            });
            var edited = Fake<IEditedItemSource>.Create((name, args) => null);
            var qrCodes = Fake<IQrCodeService>.Create((name, args) => { if (name == "Show") m_qrShown.Add(((SpaydModel)args[0]).VariableSymbol); return null; });
            return new ResultViewModel(revenue, service, subjects, dialogs, edited, number => m_nextNumber = number, null, qrCodes);
        }

        private List<ReceiptData> Saved()
        {
            // Reads full receipts through the summaries returned for an empty query.
            return m_journal.GetReceipts(new JournalQuery()).Select(summary => m_journal.GetReceipt(summary.Id)).ToList();
        }

        [Fact]
        public void PayCommand_IssuesReceiptIntoJournal_AndStartsNextOne()
        {
            var revenue = new Revenue("uct/7/2024");
            revenue.Add(new RevenueItem("Káva", 2, 45.50m, VatRate.Basic));
            revenue.Add(new RevenueItem("Dort", 1, 60m, VatRate.Reduced));
            ResultViewModel view = CreateResultView(revenue);

            Assert.True(view.PayCommand.CanExecute(PaymentMethod.Cash));
            // Total 2 × 45.50 + 60 = 151.
            view.PayCommand.Execute(PaymentMethod.Cash);

            Assert.Empty(m_messages);
            ReceiptData saved = Saved().Single();
            Assert.Equal("uct/7/2024", saved.Number);
            Assert.Equal(151m, saved.TotalAmount);
            Assert.Equal(PaymentMethod.Cash, saved.Payments.Single().Method);
            Assert.Contains("Celkem: 151", saved.ReceiptText);
            // The revenue starts the next receipt but still shows the issued one.
            Assert.Empty(revenue.Items);
            Assert.Equal(151m, revenue.DisplayTotalAmount);
            Assert.Equal("uct/7/2024", revenue.DisplayRevenueNumber);
            Assert.Equal(revenue.RevenueNumber, m_nextNumber);
            Assert.Equal(m_subject.PreferencesStore.Current.DisplayReceiptNumber, m_nextNumber);
        }

        [Fact]
        public void PayDefaultCommand_IssuesWithTheDefaultMethodFromPreferences()
        {
            var revenue = new Revenue("1");
            revenue.Add(new RevenueItem("Káva", 1, 45m, VatRate.Basic));
            ResultViewModel view = CreateResultView(revenue);
            Preferences preferences = m_subject.PreferencesStore.Current;
            // None is enabled in the constructor, so this default is honoured as set.
            preferences.DefaultPaymentMethod = PaymentMethod.None;

            Assert.True(view.PayDefaultCommand.CanExecute(null));
            view.PayDefaultCommand.Execute(null);

            Assert.Equal(PaymentMethod.None, Saved().Single().Payments.Single().Method);
            // A default method that is switched off gives way to the first enabled one.
            preferences.IsNoPaymentEnabled = false;
            Assert.Equal(PaymentMethod.Cash, view.DefaultPaymentMethod);
        }

        [Fact]
        public void Pay_RefusesZeroTotalAndQrRefund_AndAsksNoteOnlyWhereNeeded()
        {
            var revenue = new Revenue("1");
            ResultViewModel view = CreateResultView(revenue);
            revenue.Add(new RevenueItem("Vratka", 1, -10m, VatRate.Basic));
            revenue.Add(new RevenueItem("Zboží", 1, 10m, VatRate.Basic));
            // -10 + 10 sums to zero, which Pay refuses with ZERO_TOTAL_ERROR before any note
            // prompt.
            Assert.False(view.Pay(PaymentMethod.Cash));
            Assert.Equal(Revenue.ZERO_TOTAL_ERROR, m_messages.Single());

            revenue.Remove(revenue.Items.First(item => item.Name == "Zboží"));
            m_messages.Clear();
            // Only the -10 item remains, so the revenue is a refund, and the QR method refuses it.
            Assert.False(view.Pay(PaymentMethod.QrCode));
            Assert.Equal(PaymentMethodInfo.Get(PaymentMethod.QrCode).RefundError, m_messages.Single());
            // A refund always asks for the note; cancelling it issues nothing.
            Assert.False(view.Pay(PaymentMethod.Cash));
            Assert.Equal(new[] { true }, m_notePrompts);

            revenue.ClearItems();
            revenue.Add(new RevenueItem("Zboží", 1, 10m, VatRate.Basic));
            m_subject.PreferencesStore.Current.IsNoPaymentNoteEnabled = true;
            // The note prompt gets false, and the null answer cancels.
            Assert.False(view.Pay(PaymentMethod.None));
            Assert.Empty(Saved());
            // Ending without a payment method asks for the note (preference) and needs no confirmation.
            m_note = "Na fakturu";
            // Success clears the revenue, so the item added next starts a new receipt of 10.
            Assert.True(view.Pay(PaymentMethod.None));
            Assert.Empty(m_confirmed);
            // A QR payment asks no note; its code (number digits as the variable symbol) goes to the dialog,
            // which may move it to the window; a declined payment issues nothing.
            revenue.Add(new RevenueItem("Zboží", 1, 10m, VatRate.Basic));
            Assert.False(view.Pay(PaymentMethod.QrCode));
            var qrCode = Assert.IsType<QrCodePaymentDisplay>(m_confirmed.Single());
            // AM:10.00 is the new receipt's total; the dialog proxy stored the
            // QrCodePaymentDisplay it received as the third argument.
            Assert.StartsWith("SPD*1.0*ACC:CZ6508000000192000145399*AM:10.00*CC:CZK*", qrCode.Code);
            qrCode.MoveToWindow();
            Assert.Equal(new[] { revenue.RevenueNumber }, m_qrShown);
            // One refund prompt and two no-method prompts; neither QR attempt asked for a note.
            Assert.Equal(new[] { true, false, false }, m_notePrompts);
            ReceiptData saved = Saved().Single();
            // Only the no-method receipt was issued; the declined QR payment saved nothing.
            Assert.Equal((PaymentMethod.None, "Na fakturu"), (saved.Payments[0].Method, saved.Payments[0].Note));
        }

        [Fact]
        public void ShippedTemplates_FitThePrintWidth_WithTwoVatRates()
        {
            Preferences preferences = m_subject.PreferencesStore.Current;
            // The real print width is kept before PrintWidth is raised.
            int width = preferences.PrintWidth;
            // No cut at the width, so an over-long template line shows as it would be printed in two pieces.
            preferences.PrintWidth = 1000;
            preferences.TaxIdNumber = "CZ1234567890";
            preferences.BusinessId = "999999";
            preferences.CashRegisterId = "POKLADNA-1";
            var provider = new FileTemplateProvider();
            var templates = new HashSet<string>();
            foreach (bool isVatPayer in new[] { true, false })
            {
                foreach (RevenueType type in new[] { RevenueType.Standard, RevenueType.UsedGoods })
                {
                    // Two VAT modes times two revenue types give four renderings, each expected to
                    // pick a different template.
                    preferences.IsVatPayer = isVatPayer;
                    var revenue = new Revenue("2024/000123", new SharedData { RevenueType = type });
                    // Two lines of 99999.99 at different rates bring the widest amounts and both
                    // rate rows into every template.
                    revenue.Add(new RevenueItem("Káva", 1, 99999.99m, VatRate.Basic));
                    revenue.Add(new RevenueItem("Dort", 1, 99999.99m, VatRate.Reduced));
                    var renderer = new ReceiptTemplateRenderer(Receipt.Create(revenue, new DateTime(2024, 3, 1), false), preferences);
                    templates.Add(renderer.TemplateName);

                    string text = renderer.RenderTemplate(provider.Load(renderer.TemplateName));

                    Assert.Contains("99999,99", text);
                    Assert.All(text.Split(Environment.NewLine), line => Assert.True(line.Length <= width, line));
                }
            }
            Assert.Equal(4, templates.Count);
        }

        [Fact]
        public void Revenue_TotalsAndVatSums_FollowRatesAndScheme()
        {
            var shared = new SharedData { RevenueType = RevenueType.Standard };
            var revenue = new Revenue("1", shared);
            // 3 × 0.125 = 0.375 enters the total as 0.38.
            revenue.Add(new RevenueItem("A", 3, 0.125m, VatRate.Basic));
            revenue.Add(new RevenueItem("B", 1, 121m, VatRate.Basic));
            revenue.Add(new RevenueItem("C", 2, 56m, VatRate.Reduced));
            revenue.Add(new RevenueItem("D", 1, 5m, VatRate.Zero));
            // An item without a rate counts only in TotalAmount.
            revenue.Add(new RevenueItem("E", 1, 7m, null));

            Assert.Equal(0.38m + 121m + 112m + 5m + 7m, revenue.TotalAmount);
            Assert.Equal(121.38m, revenue.SumBasic);
            Assert.Equal(121.38m, revenue.BaseBasic + revenue.VatBasic);
            // VAT is taken out of gross amounts: 121 at 21% holds 21, and 0.38 holds 0.38 × 21 /
            // 121.
            Assert.Equal(21m + 0.38m * 21m / 121m, revenue.VatBasic);
            Assert.Equal(112m, revenue.SumReduced);
            Assert.Equal(12m, revenue.VatReduced);
            Assert.Equal(100m, revenue.BaseReduced);
            Assert.Equal(5m, revenue.SumZero);
            Assert.Equal(0m, revenue.SpecialSchemeBasic);
            Assert.False(revenue.IsRefund);

            shared.RevenueType = RevenueType.UsedGoods;
            // Under UsedGoods the same sums move to the special-scheme totals, and base and VAT
            // drop to zero.
            Assert.Equal(121.38m, revenue.SpecialSchemeBasic);
            Assert.Equal(112m, revenue.SpecialSchemeReduced);
            Assert.Equal(0m, revenue.VatBasic + revenue.BaseBasic + revenue.VatReduced);

            // 245.38 - 500 = -254.62, so the revenue becomes a refund.
            revenue.Add(new RevenueItem("Vratka", -1, 500m, VatRate.Basic));
            Assert.True(revenue.IsRefund);
            Assert.True(revenue.IsDisplayRefund);
        }

        [Fact]
        public void DbItemsSuggestion_ParsesItemsFile_AndReportsBadLine()
        {
            var suggestion = new DbItemsSuggestion { MaxSuggestionItems = 2 };
            // The first line is a header and is not parsed, and the empty line is ignored. The
            // quoted description holds a semicolon and doubled quotes, the coffee line leaves
            // price and rate empty, and rates are accepted as 21%, 12 and 0.
            suggestion.Load(new[]
            {
                "Popis;Název;Kód;Cena;DPH",
                "Čaj;Čaj černý;100;25,50;21%",
                "",
                "\"Káva; \"\"espresso\"\"\";Káva;200;;",
                "Cukr;Cukr;300;12;12",
                "Citron;Citron;400;8;0"
            });

            DbItem tea = suggestion.GetSuggestions("caj").Cast<DbItem>().Single();
            Assert.Equal(("Čaj černý", 25.50m, (VatRate?)VatRate.Basic), (tea.Name, tea.Price, tea.Rate));
            // Searching 200 finds the coffee by its code.
            DbItem coffee = suggestion.GetSuggestions("200").Cast<DbItem>().Single();
            Assert.Equal(("Káva; \"espresso\"", (decimal?)null, (VatRate?)null), (coffee.Label, coffee.Price, coffee.Rate));
            // Diacritics are ignored and the list is cut at MaxSuggestionItems.
            Assert.Equal(new[] { "Čaj černý", "Cukr" }, suggestion.GetSuggestions("c").Cast<DbItem>().Select(item => item.Name));
            Assert.Equal(2, suggestion.GetSuggestions("").Cast<DbItem>().Count());

            var error = Assert.Throws<FormatException>(() => suggestion.Load(new[] { "hlavička", "Mléko;Mléko;500;20;21", "Chléb;Chléb;600;abc;21" }));
            // Line numbers count the header, so the third line of the file is reported, with the
            // bad price quoted.
            Assert.Contains("Řádek 3", error.Message);
            Assert.Contains("„abc“", error.Message);
            // A rate of 15 is rejected, as is a line with only three fields.
            Assert.Throws<FormatException>(() => suggestion.Load(new[] { "hlavička", "Sůl;Sůl;700;5;15" }));
            Assert.Throws<FormatException>(() => suggestion.Load(new[] { "hlavička", "Pepř;Pepř;800" }));
            // A bad file leaves the previous items in place.
            Assert.Single(suggestion.GetSuggestions("caj").Cast<DbItem>());
            // Mléko from the failed file was not loaded either, so a file with any bad line adds
            // nothing.
            Assert.Empty(suggestion.GetSuggestions("mlé").Cast<DbItem>());
        }
    }
}
