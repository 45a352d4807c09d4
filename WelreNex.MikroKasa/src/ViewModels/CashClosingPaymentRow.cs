/*
 * Builds the per-payment-method rows of a cash closing report. Create emits one row for each
 * method in PaymentMethodInfo.All, in that order. The cash row is built from the closing's own
 * cash figures plus the caller's difference, transfer and closing amounts. Other rows are sums of
 * the summary's payment totals. Totals whose method is missing from that list follow as extra rows
 * named after the enum value. Only the cash row carries opening and closing amounts and a detail
 * breakdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
   public sealed class CashClosingPaymentRow
   {
      private CashClosingPaymentRow(string name, bool isCash, decimal? openingAmount, int incomeCount, decimal incomeAmount, int expenseCount, decimal expenseAmount, decimal? closingAmount, IReadOnlyList<CashClosingPaymentDetail> details)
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

      public decimal? OpeningAmount { get; }

      public int IncomeCount { get; }

      public decimal IncomeAmount { get; }

      public int ExpenseCount { get; }

      public decimal ExpenseAmount { get; }

      public decimal? ClosingAmount { get; }

      public string OpeningText => FormatOptional(OpeningAmount);

      public string ClosingText => FormatOptional(ClosingAmount);

      public IReadOnlyList<CashClosingPaymentDetail> Details { get; }

      public bool HasDetails => Details.Count > 0;

      public string Description => Name + ": příjmy " + IncomeCount.ToString(AppCulture.Czech) + " úhrad, výdaje " + ExpenseCount.ToString(AppCulture.Czech) + " úhrad";

      /// <summary>
      /// In CreateCash a missing difference or transfer counts as zero, and a missing closing
      /// amount shows as a dash.
      /// </summary>
      public static IReadOnlyList<CashClosingPaymentRow> Create(CashClosingData closing, decimal? differenceAmount,
         decimal? transferAmount, decimal? closingAmount)
      {
         if (closing == null)
            throw new System.ArgumentNullException(nameof(closing));

         // A closing without Summary or Payments still yields one row per known method, with zero
         // counts and amounts.
         IList<PaymentTotalData> totals = closing.Summary?.Payments ?? new List<PaymentTotalData>();
         var rows = new List<CashClosingPaymentRow>();

         foreach (PaymentMethodInfo info in PaymentMethodInfo.All)
         {
            if (info.Method == PaymentMethod.Cash)
               rows.Add(CreateCash(info.DisplayName, closing, differenceAmount, transferAmount, closingAmount));
            else
               rows.Add(CreateNonCash(info.DisplayName, totals.Where(payment => payment.Method == info.Method)));
         }

         rows.AddRange(totals
            .Where(payment => PaymentMethodInfo.All.All(info => info.Method != payment.Method))
            .GroupBy(payment => payment.Method)
            .Select(group => CreateNonCash(group.Key.ToString(), group)));

         return rows;
      }

      private static CashClosingPaymentRow CreateCash(string name, CashClosingData closing, decimal? differenceAmount,
         decimal? transferAmount, decimal? closingAmount)
      {
         // Positive corrections and a positive difference count as surplus, and negative ones as
         // shortage. For example, corrections -50 and difference 20 give surplus 20 and shortage
         // 50, so both lines appear.
         decimal surplusAmount = Math.Max(decimal.Zero, closing.CorrectionsAmount) + Math.Max(decimal.Zero, differenceAmount ?? decimal.Zero);
         decimal shortageAmount = Math.Max(decimal.Zero, -closing.CorrectionsAmount) + Math.Max(decimal.Zero, -(differenceAmount ?? decimal.Zero));
         // CashRefundAmount is negated before it is listed as an expense, so a stored -300 appears
         // as 300.
         decimal refundsAmount = -closing.CashRefundAmount;
         decimal transferOutAmount = transferAmount ?? decimal.Zero;

         var details = new List<CashClosingPaymentDetail>
         {
            CashClosingPaymentDetail.Income("Tržby (" + closing.CashIncomeCount.ToString(AppCulture.Czech) + ")", closing.CashIncomeAmount),
            CashClosingPaymentDetail.Income("Vklady", closing.DepositsAmount)
         };
         // Surplus, transfer and shortage lines are added only when nonzero. Sales, deposits,
         // refunds and withdrawals are always listed, even at zero.
         if (surplusAmount != decimal.Zero)
            details.Add(CashClosingPaymentDetail.Income("Přebytek", surplusAmount));
         details.Add(CashClosingPaymentDetail.Expense("Vratky (" + closing.CashRefundCount.ToString(AppCulture.Czech) + ")", refundsAmount));
         details.Add(CashClosingPaymentDetail.Expense("Výběry", closing.WithdrawalsAmount));
         if (transferOutAmount != decimal.Zero)
            details.Add(CashClosingPaymentDetail.Expense("Odvod tržby", transferOutAmount));
         if (shortageAmount != decimal.Zero)
            details.Add(CashClosingPaymentDetail.Expense("Manko", shortageAmount));

         // The income and expense amounts equal the sums of the detail lines. The counts are only
         // the cash sale and cash refund counts.
         return new CashClosingPaymentRow(
            name,
            true,
            closing.OpeningAmount,
            closing.CashIncomeCount,
            closing.CashIncomeAmount + closing.DepositsAmount + surplusAmount,
            closing.CashRefundCount,
            refundsAmount + closing.WithdrawalsAmount + transferOutAmount + shortageAmount,
            closingAmount,
            details);
      }

      /// <summary>
      /// Totals with the same method are summed. ExpenseAmount is negated in the same way as the
      /// cash refunds, and no opening amount, closing amount or detail lines are given.
      /// </summary>
      private static CashClosingPaymentRow CreateNonCash(string name, IEnumerable<PaymentTotalData> totals)
      {
         List<PaymentTotalData> values = totals.ToList();

         return new CashClosingPaymentRow(
            name,
            false,
            null,
            values.Sum(total => total.IncomeCount),
            values.Sum(total => total.IncomeAmount),
            values.Sum(total => total.ExpenseCount),
            -values.Sum(total => total.ExpenseAmount),
            null,
            new List<CashClosingPaymentDetail>());
      }

      /// <summary>
      /// Missing amounts, as on every non-cash row, are shown as an en dash.
      /// </summary>
      private static string FormatOptional(decimal? amount)
      {
         return amount.HasValue ? CashRegisterViewModel.FormatAmount(amount.Value) : "–";
      }
   }
}
