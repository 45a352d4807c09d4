/*
 * Wraps one cash closing record for display in a list. Every value is read through to the wrapped
 * CashClosingData on each access, and numbers and dates are formatted for Czech.
 */
using System;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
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
      /// Without PeriodFrom the period starts with the text "Od začátku". It always ends at the
      /// closing's creation time.
      /// </summary>
      public string PeriodText => (Closing.PeriodFrom.HasValue ? JournalFormat.FormatDateTime(Closing.PeriodFrom) : "Od začátku") + " – " + CreatedAtText;

      /// <summary>
      /// A closing without Summary counts as zero receipts and a zero total.
      /// </summary>
      public int ReceiptCount => Closing.Summary?.Count ?? 0;

      public decimal TotalAmount => Closing.Summary?.TotalAmount ?? 0;

      public decimal DifferenceAmount => Closing.DifferenceAmount;

      public bool IsShortage => DifferenceAmount < 0;

      public decimal TransferAmount => Closing.TransferAmount;

      public decimal ClosingAmount => Closing.ClosingAmount;

      public string Description => $"Uzávěrka č. {Number.ToString(AppCulture.Czech)}, {PeriodText}";
   }
}
