/*
 * Holds one labelled line of a cash closing breakdown that is either income or expense. The
 * private constructor and the two factories keep exactly one amount set, and Amount returns that
 * one.
 */
namespace WelreNex.MikroKasa.ViewModels
{
   public sealed class CashClosingPaymentDetail
   {
      private CashClosingPaymentDetail(string label, decimal? incomeAmount, decimal? expenseAmount)
      {
         Label = label;
         IncomeAmount = incomeAmount;
         ExpenseAmount = expenseAmount;
      }

      public static CashClosingPaymentDetail Income(string label, decimal amount)
      {
         return new CashClosingPaymentDetail(label, amount, null);
      }

      public static CashClosingPaymentDetail Expense(string label, decimal amount)
      {
         return new CashClosingPaymentDetail(label, null, amount);
      }

      public string Label { get; }

      public decimal? IncomeAmount { get; }

      public decimal? ExpenseAmount { get; }

      public bool IsIncome => IncomeAmount.HasValue;

      public decimal Amount => IncomeAmount ?? ExpenseAmount ?? 0;
   }
}
