/*
 * Builds a plain-text report from a journal summary or cash-closing view model, as lines of WIDTH
 * characters joined into one string. Format and FormatClosing each gather a header, then either
 * the wrapped error message or the full body, using shared helpers: AddRevenue for revenue,
 * payment and VAT blocks, Row to right-align a value against a label, and Wrap to break long text.
 * Amounts always pass through FormatAmount, so every figure has two decimals and the currency
 * suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels {
	/// <summary>
	/// Textová podoba souhrnu tržeb a uzávěrky pokladny s řádky široké
	/// <see cref="WIDTH" /> znaků.
	/// </summary>
	public static class JournalSummaryText {
		/// <summary>
		/// Target line width for Row, Wrap and the separator; lines can still run past it when a
		/// label and value together exceed it or a single word is longer.
		/// </summary>
		public const int WIDTH = 40;
		public const string TITLE = "SOUHRN TRŽEB";
		public const string CLOSING_TITLE = "UZÁVĚRKA POKLADNY";
		public const string CLOSING_PREVIEW_TITLE = "PŘEHLED POKLADNY (bez uzávěrky)";

		static readonly string s_separator = new string('-', WIDTH);
		/// <summary>
		/// The denomination label is INDENT (2) + this padded part (18) + a space + a count padded
		/// to 5, which is 26 characters and leaves room for the amount.
		/// </summary>
		const int DENOMINATION_VALUE_WIDTH = 18;	// "1 000 Kč ×"
		const int DENOMINATION_COUNT_WIDTH = 6;		// mezera a až pěticiferný počet
		const string INDENT = "  ";

		/// <summary>
		/// Throws on null; when HasError is set, the error text replaces the revenue section and no
		/// closing separator is added.
		/// </summary>
		public static string Format(JournalSummaryViewModel summary) {
			if (summary == null) {
				throw new ArgumentNullException("summary");
			}

			var lines = new List<string> {
				TITLE,
				"Subjekt: " + summary.SubjectName,
			};
			lines.AddRange(summary.Filters.Select(field => field.ToString()));
			lines.Add("Vytvořeno: " + summary.CreatedAtText);
			lines.Add(s_separator);

			if (summary.HasError) {
				lines.AddRange(Wrap(summary.ErrorMessage));
				return Join(lines);
			}

			AddRevenue(lines, summary);
			lines.Add(s_separator);
			return Join(lines);
		}

		/// <summary>Text uzávěrky pokladny (<see cref="CashClosingViewModel" />) nebo přehledu bez uzávěrky: období, tržby, způsoby úhrady, inventura hotovosti, bankovky a mince a poznámka.</summary>
		public static string FormatClosing(CashClosingViewModel closing) {
			if (closing == null) {
				throw new ArgumentNullException("closing");
			}

			// IsReadOnly selects a numbered closing title and the "Uzávěrka:" label, otherwise the
			// preview title and "Stav k:".
			var lines = new List<string> {
				closing.IsReadOnly ? "UZÁVĚRKA POKLADNY " + closing.NumberText.ToUpperInvariant() : CLOSING_PREVIEW_TITLE,
				"Subjekt: " + closing.SubjectName,
				"Období od: " + closing.PeriodFromText,
				"  (" + closing.PeriodStartText + ")",
				(closing.IsReadOnly ? "Uzávěrka: " : "Stav k: ") + closing.PeriodToText,
				s_separator,
			};

			if (closing.HasError) {
				lines.AddRange(Wrap(closing.ErrorMessage));
				return Join(lines);
			}

			// The revenue block is printed without the payment breakdown, because the
			// payment-method section below takes its place.
			AddRevenue(lines, closing.Revenue, false);
			lines.Add(s_separator);

			// Způsoby úhrady a inventura se vypisují celé.
			lines.Add("PODLE ZPŮSOBU ÚHRADY");
			foreach (var row in closing.PaymentRows) {
				lines.Add(row.Name);
				lines.Add(Row(INDENT + "Počáteční stav", FormatOptional(row.OpeningAmount)));
				// Cash rows list each detail under income or expense by IsIncome; other methods
				// show only counts and totals.
				if (row.IsCash) {
					lines.Add(Row(INDENT + "Příjmy", FormatAmount(row.IncomeAmount)));
					lines.AddRange(row.Details.Where(detail => detail.IsIncome)
						.Select(detail => Row(INDENT + INDENT + detail.Label, FormatAmount(detail.Amount))));
					lines.Add(Row(INDENT + "Výdaje", FormatAmount(row.ExpenseAmount)));
					lines.AddRange(row.Details.Where(detail => !detail.IsIncome)
						.Select(detail => Row(INDENT + INDENT + detail.Label, FormatAmount(detail.Amount))));
				} else {
					lines.Add(Row(INDENT + "Příjmy (" + row.IncomeCount.ToString(AppCulture.Czech) + ")", FormatAmount(row.IncomeAmount)));
					lines.Add(Row(INDENT + "Výdaje (" + row.ExpenseCount.ToString(AppCulture.Czech) + ")", FormatAmount(row.ExpenseAmount)));
				}
				lines.Add(Row(INDENT + "Konečný stav", FormatOptional(row.ClosingAmount)));
			}
			lines.Add(s_separator);

			lines.Add("INVENTURA HOTOVOSTI");
			lines.Add(Row("Očekávaná hotovost", FormatAmount(closing.ExpectedAmount)));
			lines.Add(Row("Spočítaná hotovost", FormatOptional(closing.CountedAmount)));
			lines.Add(Row(closing.DifferenceLabel, FormatOptional(closing.DifferenceAmount)));
			lines.Add(Row("Odvod tržby", FormatOptional(closing.TransferAmount)));
			lines.Add(Row("Konečný stav", FormatOptional(closing.ClosingAmount)));
			if (closing.HasDenominations) {
				// Jen vyplněné počty – nulové řádky se vynechávají.
				lines.Add(s_separator);
				lines.Add("BANKOVKY A MINCE");
				// Rows with a count of zero or none are skipped, since Count > 0 is false for a
				// null count.
				foreach (var row in closing.Denominations.Where(row => row.Count > 0)) {
					// No-break spaces in the value text become ordinary spaces so padding counts
					// visible columns; counts of more than five digits are not cut and push the
					// line wider.
					string label = INDENT + (row.ValueText.Replace('\u00A0', ' ') + " ×").PadRight(DENOMINATION_VALUE_WIDTH) + " " + row.Count.GetValueOrDefault().ToString(AppCulture.Czech).PadLeft(DENOMINATION_COUNT_WIDTH - 1);
					lines.Add(Row(label, FormatAmount(row.Amount)));
				}
				lines.Add(Row("Celkem", FormatAmount(closing.DenominationsTotal)));
			}
			if (closing.HasNote) {
				lines.Add(s_separator);
				// Line breaks in the note become spaces first, because Wrap splits only on spaces
				// and would otherwise keep a newline inside a word.
				lines.AddRange(Wrap("Poznámka: " + closing.Note.Replace("\r\n", " ").Replace('\n', ' ')));
			}
			lines.Add(s_separator);
			return Join(lines);
		}

		/// <summary>
		/// A missing amount prints as a dash instead of a zero amount.
		/// </summary>
		static string FormatOptional(decimal? amount) => amount.HasValue ? FormatAmount(amount.Value) : "–";

		/// <param name="includePayments">
		/// Zda vypsat rozpis podle způsobu platby; uzávěrka má vlastní rozpis podle způsobu úhrady.
		/// </param>
		static void AddRevenue(List<string> lines, JournalSummaryViewModel summary, bool includePayments = true) {
			lines.Add(Row("Počet účtenek", summary.ReceiptCount.ToString(AppCulture.Czech)));
			lines.Add(Row("Tržba celkem", FormatAmount(summary.TotalAmount)));
			// Both the refund count and the refund amount come from the summary; nothing is
			// recomputed here.
			if (summary.HasRefunds) {
				// Řádek jen při existenci vratek – jinak je informací navíc
				// a normální výpis by se zbytečně prodlužoval.
				lines.Add(Row("  z toho vratky (" + summary.RefundCount.ToString(AppCulture.Czech) + ")", FormatAmount(summary.RefundAmount)));
			}
			lines.Add(Row("Zaokrouhlení", FormatAmount(summary.RoundingAmount)));

			if (includePayments) {
				lines.Add(s_separator);
				lines.Add("PODLE ZPŮSOBU PLATBY");
				foreach (var payment in summary.Payments) {
					AddPaymentBlock(lines, payment.Name, payment.IncomeCount, payment.IncomeAmount, payment.ExpenseCount, payment.ExpenseAmount, payment.Amount);
				}
				// Součet za všechny způsoby platby se vypisuje vždycky.
				AddPaymentBlock(lines, "Celkem", summary.PaymentIncomeCount, summary.PaymentIncomeAmount, summary.PaymentExpenseCount, summary.PaymentExpenseAmount, summary.PaymentAmount);
			}
			// The warning is printed even when the payment breakdown is left out, as in the
			// closing text.
			if (summary.HasPaymentDifference) {
				lines.AddRange(Wrap("UPOZORNĚNÍ: " + summary.PaymentDifferenceMessage));
			}

			if (summary.ShowVatSection) {
				lines.Add(s_separator);
				lines.Add("SAZBY DPH");
				// With the VAT section shown but no totals, an explanatory line keeps the heading
				// from standing empty.
				if (!summary.HasVatTotals) {
					lines.Add("  bez součtů DPH");
				}
				foreach (var row in summary.VatTotals) {
					AddVatBlock(lines, row.RateText, row.Amount, row.BaseAmount, row.VatAmount, row.SpecialSchemeAmount, summary.HasSpecialScheme);
				}
				// The combined block appears only with two or more rate rows; a single rate is
				// printed alone.
				if (summary.VatTotals.Count > 1) {
					AddVatBlock(lines, "Celkem", summary.VatAmountTotal, summary.VatBaseTotal, summary.VatVatTotal, summary.VatSpecialSchemeTotal, summary.HasSpecialScheme);
				}
			}
		}

		/// <summary>
		/// N2 gives grouping and two decimals in AppCulture.Czech; no-break group separators become
		/// ordinary spaces, e.g. 1234.5 becomes "1 234,50 Kč" when the culture groups with a
		/// no-break space and uses a decimal comma.
		/// </summary>
		public static string FormatAmount(decimal amount) => amount.ToString("N2", AppCulture.Czech).Replace('\u00A0', ' ') + " Kč";

		static void AddPaymentBlock(List<string> lines, string title, int incomeCount, decimal incomeAmount, int expenseCount, decimal expenseAmount, decimal amount) {
			lines.Add(title);
			lines.Add(Row("  Příjmy (" + incomeCount.ToString(AppCulture.Czech) + ")", FormatAmount(incomeAmount)));
			lines.Add(Row("  Výdaje (" + expenseCount.ToString(AppCulture.Czech) + ")", FormatAmount(expenseAmount)));
			lines.Add(Row("  Celkem", FormatAmount(amount)));
		}

		static void AddVatBlock(List<string> lines, string title, decimal amount, decimal baseAmount, decimal vatAmount, decimal specialSchemeAmount, bool hasSpecialScheme) {
			lines.Add(title);
			lines.Add(Row("  Tržba", FormatAmount(amount)));
			lines.Add(Row("  Základ", FormatAmount(baseAmount)));
			lines.Add(Row("  DPH", FormatAmount(vatAmount)));
			if (hasSpecialScheme) {
				lines.Add(Row("  Zvláštní režim", FormatAmount(specialSchemeAmount)));
			}
		}

		static string Row(string label, string value) {
			// The gap fills the line to WIDTH but is at least one space; e.g. "Počet účtenek" (13)
			// and "5" (1) get 26 spaces for 40 characters.
			int gap = Math.Max(1, WIDTH - label.Length - value.Length);
			return label + new string(' ', gap) + value;
		}

		/// <summary>
		/// Greedy word wrap: null or blank text yields no lines, repeated spaces collapse, and a
		/// word longer than WIDTH is put on its own line unbroken.
		/// </summary>
		static IEnumerable<string> Wrap(string text) {
			var line = new StringBuilder();
			foreach (string word in (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
				// A line is flushed before a word that would overflow; e.g. 35 characters + 1
				// space + a 5-letter word = 41 > 40.
				if (line.Length > 0 && line.Length + 1 + word.Length > WIDTH) {
					yield return line.ToString();
					line.Clear();
				}
				if (line.Length > 0) {
					line.Append(' ');
				}
				line.Append(word);
			}
			if (line.Length > 0) {
				yield return line.ToString();
			}
		}

		/// <summary>
		/// Lines are joined with the platform newline and the result has no trailing newline.
		/// </summary>
		static string Join(IEnumerable<string> lines) => string.Join(Environment.NewLine, lines);
	}
}
