/*
 * Builds a read-only summary of a subject's receipt journal for one query. It covers totals,
 * refunds, rounding, payments per method and VAT per rate, and offers a command that copies the
 * summary as text. The summary comes either from IReceiptJournal.GetPeriodSummary or from a
 * caller-supplied JournalPeriodSummary. Its payment entries are merged into
 * JournalSummaryPaymentRow objects and its VAT entries are wrapped in JournalSummaryVatRow
 * objects. Every aggregate property is recomputed from these rows on each read. A load failure is
 * kept as ErrorMessage, which turns off copying and hides the empty-state flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{   
    public sealed class JournalSummaryViewModel : ViewModelBase
    {
        /// <summary>
        /// Receives the formatted summary text when copying; the snapshot constructor sets it to a
        /// delegate that does nothing.
        /// </summary>
        private readonly Action<String> m_copyText;

        /// <summary>
        /// Loads the summary from the journal. Exceptions from GetPeriodSummary are not propagated:
        /// the message goes into ErrorMessage and an empty summary is used instead, so every
        /// derived property still has values.
        /// </summary>
        public JournalSummaryViewModel(String subjectName, Boolean isVatPayer,
                                       IReceiptJournal journal, JournalQuery query,
                                       IClock clock, Action<String> copyText)
        {
            if (journal == null) throw new ArgumentNullException("journal");

            this.Query = query ?? throw new ArgumentNullException("query");
            if (clock == null) throw new ArgumentNullException("clock");
            this.m_copyText = copyText ?? throw new ArgumentNullException("copyText");

            this.SubjectName = subjectName ?? String.Empty;
            this.IsVatPayer = isVatPayer;
            this.CreatedAt = clock.Now;
            this.Filters = JournalFilters.Describe(query);

            // The empty summary is the fallback both when the journal throws and when it returns
            // null.
            var summary = new JournalPeriodSummary();
            try
            {
                summary = journal.GetPeriodSummary(query) ?? summary;
            }
            catch (Exception ex)
            {
                // Uses SubjectName, which has already been set to an empty string if it was null.
                this.ErrorMessage = "Souhrn tržeb subjektu " + this.SubjectName + " nelze načíst: " + ex.Message;
            }

            this.Summary = summary;
            this.Payments = CreatePaymentRows(summary.Payments);
            // A null VatTotals list yields an empty list of rows, so HasVatTotals is false rather
            // than throwing.
            this.VatTotals = (summary.VatTotals ?? new List<VatTotalData>()).Select(total => new JournalSummaryVatRow(total)).ToList();

            // The CanExecute result never changes after construction, because ErrorMessage is only
            // set inside the constructor.
            this.CopyCommand = new RelayCommand(this.Copy, () => !this.HasError);
        }

        /// <summary>
        /// Builds the view model from a summary that was already computed, with a fixed timestamp,
        /// without a journal or clock. ErrorMessage stays null here, so HasError is false.
        /// </summary>
        public JournalSummaryViewModel(String subjectName, Boolean isVatPayer,
                                       JournalPeriodSummary summary, JournalQuery query, DateTime createdAt)
        {
            this.Query = query ?? throw new ArgumentNullException("query");
            this.Summary = summary ?? throw new ArgumentNullException("summary");
            // Gives Copy a no-op delegate instead of null, so Copy does not need a null check.
            this.m_copyText = _ => { };
            this.SubjectName = subjectName ?? String.Empty;
            this.IsVatPayer = isVatPayer;
            this.CreatedAt = createdAt;
            this.Filters = JournalFilters.Describe(query);
            this.Payments = CreatePaymentRows(summary.Payments);
            this.VatTotals = (summary.VatTotals ?? new List<VatTotalData>()).Select(total => new JournalSummaryVatRow(total)).ToList();

            this.CopyCommand = new RelayCommand(this.Copy, () => !this.HasError);
        }

        /// <summary>Filtr, pro který byl souhrn spočítán.</summary>
        public JournalQuery Query { get; }

        /// <summary>Souhrn tržeb.</summary>
        public JournalPeriodSummary Summary { get; }

        public String SubjectName { get; }

        public Boolean IsVatPayer { get; }

        public DateTime CreatedAt { get; }

        public String CreatedAtText
        {
            get { return JournalFormat.FormatDateTime(this.CreatedAt); }
        }

        public IReadOnlyList<JournalDetailField> Filters { get; }

        public Int32 ReceiptCount
        {
            get { return this.Summary.Count; }
        }

        public Decimal TotalAmount
        {
            get { return this.Summary.TotalAmount; }
        }

        public Int32 RefundCount
        {
            get { return this.Summary.RefundCount; }
        }

        public Decimal RefundAmount
        {
            get { return this.Summary.RefundAmount; }
        }

        public Boolean HasRefunds
        {
            get { return this.Summary.RefundCount > 0; }
        }

        public Decimal RoundingAmount
        {
            get { return this.Summary.RoundingAmount; }
        }

        public Boolean HasReceipts
        {
            get { return this.Summary.Count > 0; }
        }

        public Boolean HasNoReceipts
        {
            // False whenever the load failed, so the "no receipts" state and the error state never
            // show together.
            get { return !this.HasReceipts && !this.HasError; }
        }

        public IReadOnlyList<JournalSummaryPaymentRow> Payments { get; }

        /// <summary>
        /// This and the following payment totals are summed over all rows, including known methods
        /// that have zero values.
        /// </summary>
        public Int32 PaymentCount
        {
            get { return this.Payments.Sum(row => row.Count); }
        }

        public Decimal PaymentAmount
        {
            get { return this.Payments.Sum(row => row.Amount); }
        }

        public Int32 PaymentIncomeCount
        {
            get { return this.Payments.Sum(row => row.IncomeCount); }
        }

        public Decimal PaymentIncomeAmount
        {
            get { return this.Payments.Sum(row => row.IncomeAmount); }
        }

        public Int32 PaymentExpenseCount
        {
            get { return this.Payments.Sum(row => row.ExpenseCount); }
        }

        public Decimal PaymentExpenseAmount
        {
            get { return this.Payments.Sum(row => row.ExpenseAmount); }
        }

        /// <summary>Tržba celkem minus součet úhrad. Musí být nula.</summary>
        public Decimal PaymentDifference
        {
            // Example: a TotalAmount of 1000 with payment rows of 700 and 250 gives 50, which sets
            // HasPaymentDifference and produces the warning message.
            get { return this.TotalAmount - this.PaymentAmount; }
        }

        public Boolean HasPaymentDifference
        {
            get { return this.PaymentDifference != 0M; }
        }

        /// <summary>
        /// Returns null when the totals agree, so a binding can hide the warning.
        /// </summary>
        public String PaymentDifferenceMessage
        {
            get
            {
                if (!this.HasPaymentDifference)
                    return null;

                // All three amounts are formatted as currency using the Czech culture from
                // AppCulture.
                return "Součet úhrad (" + FormatAmount(this.PaymentAmount) + ") " +
                       "nesouhlasí s tržbou celkem (" + FormatAmount(this.TotalAmount) + "), " +
                       "rozdíl " + FormatAmount(this.PaymentDifference) + ". " +
                       "Seznam tržeb může obsahovat chybná data – souhrn nepoužívejte jako podklad a obraťte se na podporu.";
            }
        }

        public IReadOnlyList<JournalSummaryVatRow> VatTotals { get; }

        public Boolean HasVatTotals
        {
            get { return this.VatTotals.Count > 0; }
        }

        public Boolean HasNoVatTotals
        {
            get { return !this.HasVatTotals; }
        }

        public Boolean ShowVatSection
        {
            // The VAT section is shown to VAT payers even when there are no VAT rows, and to
            // non-payers only when rows exist.
            get { return this.IsVatPayer || this.HasVatTotals; }
        }

        public Boolean HasSpecialScheme
        {
            // True if any rate has a non-zero special-scheme amount, whatever its sign.
            get { return this.VatTotals.Any(row => row.SpecialSchemeAmount != 0M); }
        }

        public Decimal VatAmountTotal
        {
            get { return this.VatTotals.Sum(row => row.Amount); }
        }

        public Decimal VatBaseTotal
        {
            get { return this.VatTotals.Sum(row => row.BaseAmount); }
        }

        public Decimal VatVatTotal
        {
            get { return this.VatTotals.Sum(row => row.VatAmount); }
        }

        public Decimal VatSpecialSchemeTotal
        {
            get { return this.VatTotals.Sum(row => row.SpecialSchemeAmount); }
        }

        public String ErrorMessage { get; }

        public Boolean HasError
        {
            get { return this.ErrorMessage != null; }
        }

        public String Text
        {
            // The text is rebuilt from the current instance on every read, so copying always
            // reflects the values at that moment.
            get { return JournalSummaryText.Format(this); }
        }

        public RelayCommand CopyCommand { get; }

        private void Copy()
        {
            // Mirrors the CopyCommand's CanExecute check, so a failed load never copies partial
            // text.
            if (this.HasError)
                return;

            this.m_copyText(this.Text);
        }

        /// <summary>
        /// Produces one row for each entry of PaymentMethodInfo.All, in that order, even when a
        /// method has no data (its counts and amounts are then zero). Methods not in that list
        /// follow, one row per distinct method, named by the method's ToString. Entries that share
        /// a method are merged into a single row.
        /// </summary>
        private static IReadOnlyList<JournalSummaryPaymentRow> CreatePaymentRows(IList<PaymentTotalData> payments)
        {
            // A null payment list gives only the known-method rows, all with zero values.
            payments = payments ?? new List<PaymentTotalData>();

            var rows = PaymentMethodInfo.All
                .Select(info => new JournalSummaryPaymentRow(info.DisplayName,
                                                             payments.Where(p => p.Method == info.Method).ToList()))
                .ToList();

            // Is evaluated lazily, once, by the GroupBy call in AddRange.
            var others = payments.Where(p => !PaymentMethodInfo.All.Any(info => info.Method == p.Method));

            rows.AddRange(others.GroupBy(p => p.Method)
                                .Select(group => new JournalSummaryPaymentRow(group.Key.ToString(), group.ToList())));

            return rows;
        }

        private static String FormatAmount(Decimal amount)
        {
            // The "c" format adds the currency symbol and grouping of the Czech culture.
            return amount.ToString("c", AppCulture.Czech);
        }

    }

    /// <summary>
    /// Jeden druh úhrady v souhrnu. Příjem a výdaj se počítají odděleně.
    /// </summary>
    public sealed class JournalSummaryPaymentRow
    {
        /// <summary>
        /// Accumulates counts and amounts from every entry passed in; the properties are set only
        /// here.
        /// </summary>
        public JournalSummaryPaymentRow(String name, IEnumerable<PaymentTotalData> totals)
        {
            this.Name = name ?? String.Empty;

            // Null totals are treated as an empty sequence, which yields a row with all zeros.
            foreach (PaymentTotalData total in totals ?? Enumerable.Empty<PaymentTotalData>())
            {
                this.IncomeCount = this.IncomeCount + total.IncomeCount;
                this.IncomeAmount = this.IncomeAmount + total.IncomeAmount;
                this.ExpenseCount = this.ExpenseCount + total.ExpenseCount;
                this.ExpenseAmount = this.ExpenseAmount - total.ExpenseAmount;
            }
        }

        public String Name { get; }

        public Int32 IncomeCount { get; }

        public Decimal IncomeAmount { get; }

        public Int32 ExpenseCount { get; }

        public Decimal ExpenseAmount { get; }

        public Int32 Count
        {
            // Counts both incoming and outgoing payments for this method.
            get { return this.IncomeCount + this.ExpenseCount; }
        }

        public Decimal Amount
        {
            get { return this.IncomeAmount - this.ExpenseAmount; }
        }
    }

    /// <summary>
    /// Exposes a single VatTotalData entry for display; it throws on null, so the parent never
    /// holds an empty row.
    /// </summary>
    public sealed class JournalSummaryVatRow
    {
        public JournalSummaryVatRow(VatTotalData total)
        {
            this.Total = total ?? throw new ArgumentNullException("total");
        }

        public VatTotalData Total { get; }

        public String RateText
        {
            // Combines the rate name supplied by JournalVatTotalViewModel with the formatted
            // percentage and a percent sign.
            get { return JournalVatTotalViewModel.GetRateName(this.Total.VatRate) + " " + this.Total.Percent.ToPercentString() + " %"; }
        }

        public Decimal Amount
        {
            get { return this.Total.Amount; }
        }

        public Decimal BaseAmount
        {
            get { return this.Total.BaseAmount; }
        }

        public Decimal VatAmount
        {
            get { return this.Total.VatAmount; }
        }

        public Decimal SpecialSchemeAmount
        {
            get { return this.Total.SpecialSchemeAmount; }
        }
    }
}
