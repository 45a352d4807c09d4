using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Souhrn tržeb subjektu za zvolené období se sekcí úhrad a DPH a s akcí pro kopírování celého souhrnu do schránky. Načte se přímo z účtenkového deníku;
    /// schránka se předává zvenku přes <c>copyText</c>.
    /// </summary>
    public sealed class JournalSummaryViewModel : ViewModelBase
    {
        /// <summary>
        /// Receives the text to copy instead of touching the clipboard itself. The second
        /// constructor sets it to a no-op, so it is never null.
        /// </summary>
        private readonly Action<string> m_copyText;

        /// <summary>
        /// Načte souhrn tržeb subjektu za zadané období z účtenkového deníku.
        /// </summary>
        public JournalSummaryViewModel(
            string subjectName,
            bool isVatPayer,
            IReceiptJournal journal,
            JournalQuery query,
            IClock clock,
            Action<string> copyText)
        {
            // Null checks run in this order, so a null journal is reported before a null query,
            // clock or copyText.
            if (journal == null)
            {
                throw new ArgumentNullException(nameof(journal));
            }

            Query = query ?? throw new ArgumentNullException(nameof(query));

            if (clock == null)
            {
                throw new ArgumentNullException(nameof(clock));
            }

            m_copyText = copyText ?? throw new ArgumentNullException(nameof(copyText));
            // A null subject name becomes empty so the error message and summary text never print
            // "null".
            SubjectName = subjectName ?? string.Empty;
            IsVatPayer = isVatPayer;
            // Read once, so the header time stays fixed however often the text is copied.
            CreatedAt = clock.Now;
            Filters = JournalFilters.Describe(query);

            // The empty summary is the fallback for both a throwing journal and a null result, so
            // every count and total below reads as zero instead of dereferencing null.
            var summary = new JournalPeriodSummary();
            try
            {
                // A null result is not treated as an error: the view shows "no receipts" rather
                // than the error message.
                summary = journal.GetPeriodSummary(query) ?? summary;
            }
            catch (Exception ex)
            {
                // Any failure is caught and kept as a message. Because ErrorMessage is set only
                // here and is get-only, HasError cannot change after construction.
                ErrorMessage = $"Souhrn tržeb subjektu {SubjectName} nelze načíst: {ex.Message}";
            }

            Summary = summary;
            // Payment and VAT rows are built from whatever summary was kept, including the empty
            // fallback, so both lists are always non-null.
            Payments = CreatePaymentRows(summary.Payments);
            VatTotals = (summary.VatTotals ?? new List<VatTotalData>())
                .Select(total => new JournalSummaryVatRow(total)).ToList();
            // Copying is disabled while there is an error. Copy() repeats the check in case the
            // command is invoked without consulting CanExecute.
            CopyCommand = new RelayCommand(Copy, () => !HasError);
        }

        /// <summary>
        /// Obal pro již načtený souhrn – žádné čtení deníku ani hodiny, kopírování do schránky nic nedělá.
        /// </summary>
        public JournalSummaryViewModel(
            string subjectName,
            bool isVatPayer,
            JournalPeriodSummary summary,
            JournalQuery query,
            DateTime createdAt)
        {
            Query = query ?? throw new ArgumentNullException(nameof(query));
            Summary = summary ?? throw new ArgumentNullException(nameof(summary));

            // This constructor never sets ErrorMessage, so HasError is always false here and
            // copying is always enabled, but it does nothing.
            m_copyText = _ => { };
            SubjectName = subjectName ?? string.Empty;
            IsVatPayer = isVatPayer;
            CreatedAt = createdAt;
            Filters = JournalFilters.Describe(query);
            // Unlike the first constructor, a summary with null Payments or VatTotals still works
            // because both paths fall back to empty lists.
            Payments = CreatePaymentRows(summary.Payments);
            VatTotals = (summary.VatTotals ?? new List<VatTotalData>())
                .Select(total => new JournalSummaryVatRow(total)).ToList();
            CopyCommand = new RelayCommand(Copy, () => !HasError);
        }

        /// <summary>
        /// Dotaz (období a filtry), podle kterého je souhrn.
        /// </summary>
        public JournalQuery Query { get; }

        /// <summary>
        /// Souhrn, načtený podle období.
        /// </summary>
        public JournalPeriodSummary Summary { get; }

        /// <summary>
        /// Subjekt, za který je souhrn.
        /// </summary>
        public string SubjectName { get; }

        /// <summary>
        /// Plátce DPH (viz <see cref="Preferences.IsVatPayer"/>).
        /// </summary>
        public bool IsVatPayer { get; }

        /// <summary>
        /// Čas vytvoření souhrnu – hlavička textu tisku.
        /// </summary>
        public DateTime CreatedAt { get; }

        /// <summary>
        /// Čas vytvoření, hlavička souhrnu.
        /// </summary>
        public string CreatedAtText => JournalFormat.FormatDateTime(CreatedAt);

        /// <summary>
        /// Popis filtrů, podle kterých je souhrn – hlavička textu tisku.
        /// </summary>
        public IReadOnlyList<JournalDetailField> Filters { get; }

        /// <summary>
        /// Počet paragonů v souhrnu.
        /// </summary>
        public int ReceiptCount => Summary.Count;

        /// <summary>
        /// Tržby celkem v souhrnu.
        /// </summary>
        public decimal TotalAmount => Summary.TotalAmount;

        /// <summary>
        /// Počet vratek v souhrnu.
        /// </summary>
        public int RefundCount => Summary.RefundCount;

        /// <summary>
        /// Částka vratek v souhrnu.
        /// </summary>
        public decimal RefundAmount => Summary.RefundAmount;

        /// <summary>
        /// Zda je v souhrnu alespoň jedna vratka (sekce navíc).
        /// </summary>
        public bool HasRefunds => Summary.RefundCount > 0;

        /// <summary>
        /// Součet zaokrouhlení paragonů.
        /// </summary>
        public decimal RoundingAmount => Summary.RoundingAmount;

        /// <summary>
        /// Zda je v souhrnu alespoň jeden paragon.
        /// </summary>
        public bool HasReceipts => Summary.Count > 0;

        /// <summary>
        /// Zda je souhrn prázdný a bez chyby – hlášení místo tabulky.
        /// </summary>
        public bool HasNoReceipts => !HasReceipts && !HasError;

        /// <summary>
        /// Úhrady rozepsané podle pevného výběru typů platby; platby mimo tento výběr jsou na závěr podle <c>PaymentMethod</c>.
        /// </summary>
        public IReadOnlyList<JournalSummaryPaymentRow> Payments { get; }

        /// <summary>
        /// Počet úhrad celkem.
        /// </summary>
        public int PaymentCount => Payments.Sum(row => row.Count);

        /// <summary>
        /// Částka zaplaceno celkem, porovnává se s <see cref="TotalAmount"/>.
        /// </summary>
        public decimal PaymentAmount => Payments.Sum(row => row.Amount);

        /// <summary>
        /// Počet příjmových úhrad celkem.
        /// </summary>
        public int PaymentIncomeCount => Payments.Sum(row => row.IncomeCount);

        /// <summary>
        /// Částka příjmových úhrad celkem.
        /// </summary>
        public decimal PaymentIncomeAmount => Payments.Sum(row => row.IncomeAmount);

        /// <summary>
        /// Počet výdajových úhrad celkem.
        /// </summary>
        public int PaymentExpenseCount => Payments.Sum(row => row.ExpenseCount);

        /// <summary>
        /// Částka výdajových úhrad celkem.
        /// </summary>
        public decimal PaymentExpenseAmount => Payments.Sum(row => row.ExpenseAmount);

        /// <summary>
        /// Rozdíl mezi tržbou celkem a součtem úhrad.
        /// </summary>
        public decimal PaymentDifference => TotalAmount - PaymentAmount;

        /// <summary>
        /// Zda součet úhrad nesouhlasí s <see cref="TotalAmount"/>.
        /// </summary>
        public bool HasPaymentDifference => PaymentDifference != 0m;

        /// <summary>
        /// Popis nesouhlasu, jinak <c>null</c>.
        /// </summary>
        public string PaymentDifferenceMessage
        {
            // Returns null when totals match, so bindings can hide the warning without checking
            // HasPaymentDifference separately.
            get
            {
                if (!HasPaymentDifference)
                {
                    return null;
                }

                // Any nonzero difference triggers the warning, even one caused only by rounding.
                // For example, sales 100.00 and payments 99.50 give a difference of 0.50.
                return $"Součet úhrad ({FormatAmount(PaymentAmount)}) nesouhlasí s tržbou "
                    + $"celkem ({FormatAmount(TotalAmount)}), rozdíl {FormatAmount(PaymentDifference)}. "
                    + "Seznam tržeb může obsahovat chybná data – souhrn nepoužívejte jako podklad "
                    + "a obraťte se na podporu.";
            }
        }

        /// <summary>
        /// Rekapitulace DPH za období.
        /// </summary>
        public IReadOnlyList<JournalSummaryVatRow> VatTotals { get; }

        /// <summary>
        /// Zda je v souhrnu alespoň jedna rekapitulační řádka.
        /// </summary>
        public bool HasVatTotals => VatTotals.Count > 0;

        /// <summary>
        /// Zda je rekapitulace prázdná – hlášení místo tabulky.
        /// </summary>
        public bool HasNoVatTotals => !HasVatTotals;

        /// <summary>
        /// Zda je subjekt plátcem DPH nebo souhrn nějaké rekapitulační řádky obsahuje.
        /// </summary>
        public bool ShowVatSection => IsVatPayer || HasVatTotals;

        /// <summary>
        /// Zda je v rekapitulaci nenulová částka v režimu zvláštního způsobu vypořádání.
        /// </summary>
        public bool HasSpecialScheme => VatTotals.Any(row => row.SpecialSchemeAmount != 0m);

        /// <summary>
        /// Tržby celkem v rekapitulaci DPH.
        /// </summary>
        public decimal VatAmountTotal => VatTotals.Sum(row => row.Amount);

        /// <summary>
        /// Základy daně celkem.
        /// </summary>
        public decimal VatBaseTotal => VatTotals.Sum(row => row.BaseAmount);

        /// <summary>
        /// DPH celkem.
        /// </summary>
        public decimal VatVatTotal => VatTotals.Sum(row => row.VatAmount);

        /// <summary>
        /// Z toho v režimu zvláštního způsobu vypořádání celkem.
        /// </summary>
        public decimal VatSpecialSchemeTotal => VatTotals.Sum(row => row.SpecialSchemeAmount);

        /// <summary>
        /// Chybové hlášení, pokud se souhrn nepodařilo načíst, jinak <c>null</c>.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// Zda se souhrn nepodařilo načíst (viz <see cref="ErrorMessage"/>).
        /// </summary>
        public bool HasError => ErrorMessage != null;

        /// <summary>
        /// Souhrn jako čitelný text – to, co se kopíruje do schránky.
        /// </summary>
        public string Text => JournalSummaryText.Format(this);

        /// <summary>
        /// Příkaz do schránky.
        /// </summary>
        public RelayCommand CopyCommand { get; }

        /// <summary>
        /// Zkopíruje celý souhrn do schránky (jen bez chyby).
        /// </summary>
        private void Copy()
        {
            // This guard mirrors the command's CanExecute so that a direct call cannot copy a
            // summary that failed to load.
            if (!HasError)
            {
                m_copyText(Text);
            }
        }

        /// <summary>
        /// Sestaví úhrady v pevném, zde předepsaném pořadí, za nimi typy, jaké deník obsahuje navíc, a to podle <c>PaymentMethod</c>.
        /// </summary>
        private static IReadOnlyList<JournalSummaryPaymentRow> CreatePaymentRows(
            IList<PaymentTotalData> payments)
        {
            // A null list yields only the fixed rows, each with zero counts and amounts.
            payments = payments ?? new List<PaymentTotalData>();

            // Every known payment method gets a row, even with no payments, so the table layout
            // stays the same from period to period.
            var rows = PaymentMethodInfo.All.Select(info => new JournalSummaryPaymentRow(
                info.DisplayName,
                payments.Where(p => p.Method == info.Method).ToList())).ToList();

            // Methods outside PaymentMethodInfo.All are appended after the fixed rows, one row per
            // method, named by the method's ToString(). Multiple totals for the same method are
            // summed into one row.
            rows.AddRange(payments
                .Where(p => PaymentMethodInfo.All.All(info => info.Method != p.Method))
                .GroupBy(p => p.Method)
                .Select(group => new JournalSummaryPaymentRow(group.Key.ToString(), group.ToList())));

            return rows;
        }

        /// <summary>
        /// Částka jako měna v české kultuře.
        /// </summary>
        private static string FormatAmount(decimal amount)
        {
            // The Czech culture is fixed here, so the warning looks the same whatever the
            // machine's regional settings are.
            return amount.ToString("c", AppCulture.Czech);
        }
    }
}
