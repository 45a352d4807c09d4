/*
 * Builds plain-text reports, a revenue summary and a cash closing, laid out for a fixed width of
 * WIDTH characters. Both entry points collect lines into a list, start with a header and a
 * separator, and on an error in the view model append only the word-wrapped error message.
 * Otherwise they reuse AddRevenue for the revenue figures, add their own sections, and join
 * everything with Environment.NewLine. Row right-aligns an amount against its label, Wrap breaks
 * free text at spaces, and FormatAmount gives every amount the same Czech number format with a
 * "Kč" suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Sestaví jednotný textový souhrn tržby a uzávěrky pokladny.
    /// </summary>
    public static class JournalSummaryText
    {
        /// <summary>
        /// Sets the target line length used by Row, Wrap and the separator line.
        /// </summary>
        public const int WIDTH = 40;

        public const string TITLE = "SOUHRN TRŽEB";

        public const string CLOSING_TITLE = "UZÁVĚRKA POKLADNY";

        public const string CLOSING_PREVIEW_TITLE = "PŘEHLED POKLADNY (bez uzávěrky)";

        /// <summary>
        /// Column widths for the denomination list, where each value text and piece count get
        /// fixed-width columns before the amount.
        /// </summary>
        private const int DENOMINATION_VALUE_WIDTH = 18;

        private const int DENOMINATION_COUNT_WIDTH = 6;

        private const string INDENT = "  ";

        public static string Format(JournalSummaryViewModel summary)
        {
            if (summary == null)
            {
                throw new ArgumentNullException(nameof(summary));
            }

            // Each filter field contributes one line through its ToString.
            var lines = new List<string> { TITLE };
            lines.Add("Subjekt: " + summary.SubjectName);
            lines.AddRange(summary.Filters.Select(field => field.ToString()));
            lines.Add("Vytvořeno: " + summary.CreatedAtText);
            lines.Add(s_separator);
            // The error path returns right after the wrapped message, so no trailing separator is
            // added there.
            if (summary.HasError)
            {
                lines.AddRange(Wrap(summary.ErrorMessage));
                return Join(lines);
            }
            AddRevenue(lines, summary);
            lines.Add(s_separator);
            return Join(lines);
        }

        public static string FormatClosing(CashClosingViewModel closing)
        {
            if (closing == null)
            {
                throw new ArgumentNullException(nameof(closing));
            }

            // A read-only closing is titled with its uppercased number and "Uzávěrka:", otherwise
            // the preview title and "Stav k:" are used.
            var lines = new List<string>
            {
                closing.IsReadOnly
                    ? CLOSING_TITLE + " " + closing.NumberText.ToUpperInvariant()
                    : CLOSING_PREVIEW_TITLE,
                "Subjekt: " + closing.SubjectName,
                "Období od: " + closing.PeriodFromText,
                "  (" + closing.PeriodStartText + ")",
                (closing.IsReadOnly ? "Uzávěrka: " : "Stav k: ") + closing.PeriodToText,
                s_separator
            };

            if (closing.HasError)
            {
                lines.AddRange(Wrap(closing.ErrorMessage));
                return Join(lines);
            }

            // Passing false skips the per-payment section of AddRevenue, because the closing
            // prints its own payment section below; the payment difference warning and VAT section
            // are still added.
            AddRevenue(lines, closing.Revenue, false);
            lines.Add(s_separator);
            lines.Add("PODLE ZPŮSOBU ÚHRADY");
            foreach (CashClosingPaymentRow payment in closing.PaymentRows)
            {
                lines.Add(payment.Name);
                lines.Add(Row("  Počáteční stav", FormatOptional(payment.OpeningAmount)));
                // Cash rows list their individual income and expense details under each total,
                // while other payment rows show only counts next to the totals.
                if (payment.IsCash)
                {
                    lines.Add(Row("  Příjmy", FormatAmount(payment.IncomeAmount)));
                    lines.AddRange(payment.Details.Where(detail => detail.IsIncome)
                        .Select(detail => Row("    " + detail.Label, FormatAmount(detail.Amount))));
                    lines.Add(Row("  Výdaje", FormatAmount(payment.ExpenseAmount)));
                    lines.AddRange(payment.Details.Where(detail => !detail.IsIncome)
                        .Select(detail => Row("    " + detail.Label, FormatAmount(detail.Amount))));
                }
                else
                {
                    lines.Add(Row(
                        "  Příjmy (" + payment.IncomeCount.ToString(AppCulture.Czech) + ")",
                        FormatAmount(payment.IncomeAmount)));
                    lines.Add(Row(
                        "  Výdaje (" + payment.ExpenseCount.ToString(AppCulture.Czech) + ")",
                        FormatAmount(payment.ExpenseAmount)));
                }

                lines.Add(Row("  Konečný stav", FormatOptional(payment.ClosingAmount)));
            }

            lines.Add(s_separator);
            lines.Add("INVENTURA HOTOVOSTI");
            lines.Add(Row("Očekávaná hotovost", FormatAmount(closing.ExpectedAmount)));
            lines.Add(Row("Spočítaná hotovost", FormatOptional(closing.CountedAmount)));
            lines.Add(Row(closing.DifferenceLabel, FormatOptional(closing.DifferenceAmount)));
            lines.Add(Row("Odvod tržby", FormatOptional(closing.TransferAmount)));
            lines.Add(Row("Konečný stav", FormatOptional(closing.ClosingAmount)));
            // Only denominations with a nonzero count are printed, but the total still comes from
            // DenominationsTotal.
            if (closing.HasDenominations)
            {
                lines.Add(s_separator);
                lines.Add("BANKOVKY A MINCE");
                foreach (CashDenominationRowViewModel row in
                    closing.Denominations.Where(row => row.Count > 0))
                {
                    // Example: value text "100 Kč" becomes "100 Kč ×" padded to 18 characters,
                    // then a space and the count right-aligned in 5 characters, so "    3"; with
                    // the indent the label is 26 characters wide before Row adds the amount.
                    string label = (row.ValueText.Replace('\u00A0', ' ') + " ×").PadRight(DENOMINATION_VALUE_WIDTH)
                                    + " " + row.Count.GetValueOrDefault().ToString(AppCulture.Czech).PadLeft(DENOMINATION_COUNT_WIDTH - 1);
                    lines.Add(Row(INDENT + label, FormatAmount(row.Amount)));
                }

                lines.Add(Row("Celkem", FormatAmount(closing.DenominationsTotal)));
            }
            if (closing.HasNote)
            {
                lines.Add(s_separator);
                // Line breaks in the note become spaces because Wrap splits only on spaces and
                // would otherwise keep them inside words.
                lines.AddRange(Wrap("Poznámka: " + closing.Note.Replace("\r\n", " ").Replace('\n', ' ')));
            }
            lines.Add(s_separator);
            return Join(lines);
        }

        /// <summary>
        /// A missing amount is shown as an en dash instead of 0.
        /// </summary>
        private static string FormatOptional(decimal? amount) =>
            amount == null ? "–" : FormatAmount(amount.Value);

        private static void AddRevenue(List<string> lines, JournalSummaryViewModel summary, bool includePayments = true)
        {
            lines.Add(Row("Počet účtenek", summary.ReceiptCount.ToString(AppCulture.Czech)));
            lines.Add(Row("Tržba celkem", FormatAmount(summary.TotalAmount)));
            // The refund line is indented as a part of the total, not an extra amount.
            if (summary.HasRefunds)
            {
                lines.Add(Row(
                    "  z toho vratky (" + summary.RefundCount.ToString(AppCulture.Czech) + ")",
                    FormatAmount(summary.RefundAmount)));
            }

            lines.Add(Row("Zaokrouhlení", FormatAmount(summary.RoundingAmount)));

            if (includePayments)
            {
                lines.Add(s_separator);
                lines.Add("PODLE ZPŮSOBU PLATBY");
                foreach (JournalSummaryPaymentRow payment in summary.Payments)
                {
                    AddPaymentBlock(lines, payment.Name, payment.IncomeCount, payment.IncomeAmount,
                        payment.ExpenseCount, payment.ExpenseAmount, payment.Amount);
                }

                AddPaymentBlock(lines, "Celkem", summary.PaymentIncomeCount, summary.PaymentIncomeAmount,
                    summary.PaymentExpenseCount, summary.PaymentExpenseAmount, summary.PaymentAmount);
            }

            // The warning is added even when the payment section was skipped, directly after the
            // rounding line.
            if (summary.HasPaymentDifference)
            {
                lines.AddRange(Wrap("UPOZORNĚNÍ: " + summary.PaymentDifferenceMessage));
            }

            if (summary.ShowVatSection)
            {
                lines.Add(s_separator);
                lines.Add("SAZBY DPH");
                // The VAT heading is still printed when there are no totals, with a note in place
                // of the rate blocks.
                if (!summary.HasVatTotals)
                {
                    lines.Add("  bez součtů DPH");
                }

                foreach (JournalSummaryVatRow vat in summary.VatTotals)
                {
                    AddVatBlock(lines, vat.RateText, vat.Amount, vat.BaseAmount, vat.VatAmount,
                        vat.SpecialSchemeAmount, summary.HasSpecialScheme);
                }

                // A total block only appears with two or more rates, since with one rate it would
                // repeat that rate's figures.
                if (summary.VatTotals.Count > 1)
                {
                    AddVatBlock(lines, "Celkem", summary.VatAmountTotal, summary.VatBaseTotal, summary.VatVatTotal,
                        summary.VatSpecialSchemeTotal, summary.HasSpecialScheme);
                }
            }
        }

        public static string FormatAmount(decimal amount)
        {
            // Non-breaking group separators from the N2 format are turned into plain spaces.
            return amount.ToString("N2", AppCulture.Czech).Replace('\u00A0', ' ') + " Kč";
        }

        private static void AddPaymentBlock(
            List<string> lines,
            string title,
            int incomeCount,
            decimal incomeAmount,
            int expenseCount,
            decimal expenseAmount,
            decimal amount)
        {
            lines.Add(title);
            lines.Add(Row("  Příjmy (" + incomeCount.ToString(AppCulture.Czech) + ")", FormatAmount(incomeAmount)));
            lines.Add(Row("  Výdaje (" + expenseCount.ToString(AppCulture.Czech) + ")", FormatAmount(expenseAmount)));
            lines.Add(Row("  Celkem", FormatAmount(amount)));
        }

        private static void AddVatBlock(
            List<string> lines,
            string title,
            decimal amount,
            decimal baseAmount,
            decimal vatAmount,
            decimal specialSchemeAmount,
            bool hasSpecialScheme)
        {
            lines.Add(title);
            lines.Add(Row("  Tržba", FormatAmount(amount)));
            lines.Add(Row("  Základ", FormatAmount(baseAmount)));
            lines.Add(Row("  DPH", FormatAmount(vatAmount)));
            // The special scheme line is printed for every block or for none, depending on the
            // summary-wide flag.
            if (hasSpecialScheme)
            {
                lines.Add(Row("  Zvláštní režim", FormatAmount(specialSchemeAmount)));
            }
        }

        private static string Row(string label, string value)
        {
            // At least one space is kept, so a label and value that together take 40 or more
            // characters make the line longer than WIDTH instead of being cut. Example: label of
            // 15 and value of 12 characters give 13 spaces and a line of exactly 40.
            int spaces = Math.Max(1, WIDTH - label.Length - value.Length);
            return label + new string(' ', spaces) + value;
        }

        private static IEnumerable<string> Wrap(string text)
        {
            var line = new StringBuilder();
            foreach (string word in (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Greedy wrap: a word goes to a new line when the current line plus one space and
                // the word would exceed WIDTH. A single word longer than WIDTH is never split and
                // stays on its own over-long line.
                if (line.Length > 0 && line.Length + 1 + word.Length > WIDTH)
                {
                    yield return line.ToString();
                    line.Clear();
                }

                if (line.Length > 0)
                {
                    line.Append(' ');
                }

                line.Append(word);
            }

            // Empty or null text yields no lines at all.
            if (line.Length > 0)
            {
                yield return line.ToString();
            }
        }

        private static string Join(IEnumerable<string> lines) => string.Join(Environment.NewLine, lines);

        private static readonly string s_separator = new string('-', WIDTH);
    }
}
