/*
 * View-model types for cash-register closings. CashClosingItemViewModel wraps one CashClosingData
 * as a list entry and exposes its values and formatted texts. CashClosingPaymentRow.Create turns a
 * closing into table rows, one per entry of PaymentMethodInfo.All plus one per unlisted method
 * found in the summary. The cash row is built from the closing's cash fields and from the
 * difference, transfer and closing amounts passed in by the caller. Non-cash rows are sums of
 * payment totals. CashClosingPaymentDetail holds one income or expense sub-line of the cash
 * breakdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Jedna uzávěrka pokladny.
    /// </summary>
    public sealed class CashClosingItemViewModel
    {
        public CashClosingItemViewModel(CashClosingData closing)
        {
            Closing = closing ?? throw new ArgumentNullException(nameof(closing));
        }

        public CashClosingData Closing { get; }

        public Guid Id => Closing.Id;

        public int Number => Closing.Number;

        public DateTime CreatedAt => Closing.CreatedAt;

        public string CreatedAtText => JournalFormat.FormatDateTime(CreatedAt);

        /// <summary>
        /// Without PeriodFrom the period starts at "Od začátku", so a first closing reads "Od
        /// začátku – " followed by its creation time.
        /// </summary>
        public string PeriodText =>
            (Closing.PeriodFrom.HasValue
                ? JournalFormat.FormatDateTime(Closing.PeriodFrom)
                : "Od začátku") + " – " + CreatedAtText;

        /// <summary>
        /// A closing without a Summary reports zero receipts and a zero total instead of throwing.
        /// </summary>
        public int ReceiptCount => Closing.Summary?.Count ?? 0;

        public decimal TotalAmount => Closing.Summary?.TotalAmount ?? 0;

        public decimal DifferenceAmount => Closing.DifferenceAmount;

        /// <summary>
        /// Only a negative difference counts as a shortage; zero and positive differences do not.
        /// </summary>
        public bool IsShortage => DifferenceAmount < 0m;

        public decimal TransferAmount => Closing.TransferAmount;

        public decimal ClosingAmount => Closing.ClosingAmount;

        public string Description =>
            "Uzávěrka č. " + Number.ToString(AppCulture.Czech) + ", " + PeriodText;
    }

    /// <summary>
    /// Jeden řádek tabulky uzávěrky pokladny pro jeden způsob úhrady; u hotovosti
    /// s rozpisem příjmů (tržby, vklady, přebytek) a výdajů (vratky, výběry,
    /// odvod tržby, manko).
    /// </summary>
    public sealed class CashClosingPaymentRow
    {
        /// <summary>
        /// Private: rows come only from Create, which routes each one through CreateCash or
        /// CreateNonCash.
        /// </summary>
        private CashClosingPaymentRow(
            string name,
            bool isCash,
            decimal? openingAmount,
            int incomeCount,
            decimal incomeAmount,
            int expenseCount,
            decimal expenseAmount,
            decimal? closingAmount,
            IReadOnlyList<CashClosingPaymentDetail> details)
        {
            Name = name;
            IsCash = isCash;
            OpeningAmount = openingAmount;
            IncomeCount = incomeCount;
            IncomeAmount = incomeAmount;
            ExpenseCount = expenseCount;
            ExpenseAmount = expenseAmount;
            ClosingAmount = closingAmount;
            Details = details;
        }

        public string Name { get; }

        public bool IsCash { get; }

        /// <summary>
        /// Null for non-cash rows; OpeningText and ClosingText show such a null as a dash.
        /// </summary>
        public decimal? OpeningAmount { get; }

        public int IncomeCount { get; }

        public decimal IncomeAmount { get; }

        public int ExpenseCount { get; }

        public decimal ExpenseAmount { get; }

        public decimal? ClosingAmount { get; }

        public string OpeningText => FormatOptional(OpeningAmount);

        public string ClosingText => FormatOptional(ClosingAmount);

        public IReadOnlyList<CashClosingPaymentDetail> Details { get; }

        /// <summary>
        /// Only the cash row gets details; non-cash rows receive an empty list, so this is false
        /// for them.
        /// </summary>
        public bool HasDetails => Details.Count > 0;

        public string Description =>
            Name + ": příjmy " + IncomeCount.ToString(AppCulture.Czech) + " úhrad, "
            + "výdaje " + ExpenseCount.ToString(AppCulture.Czech) + " úhrad";

        /// <summary>
        /// Řádky tabulky uzávěrky v pořadí PaymentMethodInfo.All, za nimi
        /// způsoby úhrad, které v tomto výčtu nejsou.
        /// </summary>
        public static IReadOnlyList<CashClosingPaymentRow> Create(
            CashClosingData closing,
            decimal? differenceAmount,
            decimal? transferAmount,
            decimal? closingAmount)
        {
            if (closing == null) {
                throw new ArgumentNullException(nameof(closing));
            }

            // A missing summary or payment list becomes an empty list, so each non-cash row in
            // PaymentMethodInfo.All still appears, with zeros.
            IList<PaymentTotalData> payments = closing.Summary?.Payments ?? new List<PaymentTotalData>();
            var rows = new List<CashClosingPaymentRow>();
            // Every method in PaymentMethodInfo.All gets a row even with no payments. The cash row
            // ignores the payments list and uses the closing's own cash fields.
            foreach (PaymentMethodInfo info in PaymentMethodInfo.All) {
                rows.Add(
                    info.Method == PaymentMethod.Cash
                        ? CreateCash(info.DisplayName, closing, differenceAmount, transferAmount, closingAmount)
                        : CreateNonCash(info.DisplayName, payments.Where(payment => payment.Method == info.Method)));
            }

            // Způsoby úhrad mimo PaymentMethodInfo.All na výpisu neztratit.
            rows.AddRange(payments
                .Where(payment => PaymentMethodInfo.All.All(info => info.Method != payment.Method))
                .GroupBy(payment => payment.Method)
                .Select(group => CreateNonCash(group.Key.ToString(), group)));

            return rows;
        }

        private static CashClosingPaymentRow CreateCash(
            string name,
            CashClosingData closing,
            decimal? differenceAmount,
            decimal? transferAmount,
            decimal? closingAmount)
        {
            // Surplus and shortage are not netted against each other: with corrections -50 and
            // difference +20, surplus is 20 and shortage is 50. A null difference counts as zero.
            decimal surplusAmount = Math.Max(0m, closing.CorrectionsAmount) + Math.Max(0m, differenceAmount ?? 0m);
            decimal shortageAmount = Math.Max(0m, -closing.CorrectionsAmount) + Math.Max(0m, -(differenceAmount ?? 0m));
            // The sign is flipped so refunds appear as a positive expense; a refund total of -120
            // is listed as 120.
            decimal refundAmount = -closing.CashRefundAmount;
            decimal transferedAmount = transferAmount ?? 0m;

            // Sales and deposits are always listed, even at zero. Surplus is added only when
            // non-zero, as are transfer and shortage below, while refunds and withdrawals are
            // always listed.
            var details = new List<CashClosingPaymentDetail>
            {
                CashClosingPaymentDetail.Income("Tržby (" + closing.CashIncomeCount.ToString(AppCulture.Czech) + ")", closing.CashIncomeAmount),
                CashClosingPaymentDetail.Income("Vklady", closing.DepositsAmount)
            };
            if (surplusAmount != 0m) {
                details.Add(CashClosingPaymentDetail.Income("Přebytek", surplusAmount));
            }
            details.Add(CashClosingPaymentDetail.Expense("Vratky (" + closing.CashRefundCount.ToString(AppCulture.Czech) + ")", refundAmount));
            details.Add(CashClosingPaymentDetail.Expense("Výběry", closing.WithdrawalsAmount));
            if (transferedAmount != 0m) {
                details.Add(CashClosingPaymentDetail.Expense("Odvod tržby", transferedAmount));
            }
            if (shortageAmount != 0m) {
                details.Add(CashClosingPaymentDetail.Expense("Manko", shortageAmount));
            }

            // The income and expense amounts equal the sums of the detail lines, so the totals
            // match the breakdown. The counts cover only sales and refunds. closingAmount is the
            // argument, not closing.ClosingAmount.
            return new CashClosingPaymentRow(
                name,
                isCash: true,
                openingAmount: closing.OpeningAmount,
                incomeCount: closing.CashIncomeCount,
                incomeAmount: closing.CashIncomeAmount + closing.DepositsAmount + surplusAmount,
                expenseCount: closing.CashRefundCount,
                expenseAmount: refundAmount + closing.WithdrawalsAmount + transferedAmount + shortageAmount,
                closingAmount,
                details);
        }

        private static CashClosingPaymentRow CreateNonCash(string name, IEnumerable<PaymentTotalData> totals)
        {
            // Materialized once because the totals are summed four times; otherwise the Where
            // query from Create would run on each pass.
            var list = totals.ToList();
            return new CashClosingPaymentRow(
                name,
                isCash: false,
                openingAmount: null,
                incomeCount: list.Sum(total => total.IncomeCount),
                incomeAmount: list.Sum(total => total.IncomeAmount),
                expenseCount: list.Sum(total => total.ExpenseCount),
                expenseAmount: -list.Sum(total => total.ExpenseAmount),
                closingAmount: null,
                details: new List<CashClosingPaymentDetail>());
        }

        /// <summary>
        /// Null amounts show as an en dash; others use the cash register's amount format.
        /// </summary>
        private static string FormatOptional(decimal? amount) =>
            amount.HasValue ? CashRegisterViewModel.FormatAmount(amount.Value) : "–";
    }

    /// <summary>
    /// Podřádek rozpisu hotovosti: buď příjem, nebo výdaj; druhá částka je null.
    /// </summary>
    public sealed class CashClosingPaymentDetail
    {
        /// <summary>
        /// Private so that only Income and Expense create lines, which keeps exactly one of the two
        /// amounts set.
        /// </summary>
        private CashClosingPaymentDetail(string label, decimal? incomeAmount, decimal? expenseAmount)
        {
            Label = label;
            IncomeAmount = incomeAmount;
            ExpenseAmount = expenseAmount;
        }

        public static CashClosingPaymentDetail Income(string label, decimal amount) =>
            new CashClosingPaymentDetail(label, amount, null);

        public static CashClosingPaymentDetail Expense(string label, decimal amount) =>
            new CashClosingPaymentDetail(label, null, amount);

        public string Label { get; }

        public decimal? IncomeAmount { get; }

        public decimal? ExpenseAmount { get; }

        public bool IsIncome => IncomeAmount.HasValue;

        /// <summary>
        /// Returns whichever amount is set; the 0 fallback cannot be reached through the two
        /// factories.
        /// </summary>
        public decimal Amount => IncomeAmount ?? ExpenseAmount ?? 0m;
    }
}
