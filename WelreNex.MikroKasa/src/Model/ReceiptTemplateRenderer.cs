/*
 * Fills a receipt text template with values from a Receipt, the Preferences and optional extra
 * key/value pairs, then wraps the result to the configured print width. The constructor rejects
 * extra keys that match a built-in placeholder. RenderTemplate first computes every built-in
 * value. Lines holding only $UHRADA$ or $VRATKA$ are deleted when their value is empty. It then
 * replaces the built-in placeholders in table order, then the extra ones, and finally wraps the
 * lines. The static table s_builtInValues maps each placeholder to a lambda that reads the
 * renderer instance, and BuiltInPlaceholders and the collision set are both derived from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WelreNex.MikroKasa.Extensions;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Dosadí do textové šablony účtenky aktuální hodnoty a z nich vytvoří finální text.
	/// </summary>
	public sealed class ReceiptTemplateRenderer
	{
		public const string PAYMENTS_PLACEHOLDER = "$UHRADA$";
		public const string REFUND_PLACEHOLDER = "$VRATKA$";
		public const string REFUND_TEXT = "VRATKA";

		public ReceiptTemplateRenderer(
			Receipt receipt,
			Preferences preferences,
			IReadOnlyDictionary<string, string> additionalValues = null)
		{
			m_receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
			m_preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
			// The revenue type info is resolved once here, so TemplateName and $ZVLASTNI_PRODEJ$
			// reflect the receipt's type at construction time.
			m_revenueType = RevenueTypeInfo.Get(receipt.RevenueType);
			m_additionalValues = additionalValues ?? new Dictionary<string, string>();

			// The set compares ordinally, so only an exact built-in name is rejected; a key
			// differing in letter case passes.
			string? overriddenPlaceholder = m_additionalValues.Keys
				.FirstOrDefault(s_builtInPlaceholderSet.Contains);

			if (overriddenPlaceholder != null)
			{
				throw new ArgumentException(
					"Vestavěný placeholder " + overriddenPlaceholder + " nelze přepsat.",
					nameof(additionalValues));
			}
		}

		/// <summary>Jméno šablony účtenky odpovídající tržbě.</summary>
		public string TemplateName => m_revenueType.GetTemplateFileName(m_preferences.IsVatPayer);

		/// <summary>Placeholdery, které text šablony (i vlastní) obsahuje.</summary>
		public static IReadOnlyCollection<string> FindPlaceholders(string receiptTemplate)
		{
			// Only uppercase letters, digits and underscores between two dollar signs count as a
			// placeholder, so "$Dph$" is not found. A null template yields an empty collection,
			// and repeated placeholders are reported once.
			return s_placeholderPattern.Matches(receiptTemplate ?? string.Empty)
				.Cast<Match>()
				.Select(match => match.Value)
				.Distinct(StringComparer.Ordinal)
				.ToList();
		}

		/// <summary>
		/// Vrátí text šablony s dosazenými hodnotami, zalomený podle nastavené šířky tisku:
		/// prázdné nepovinné řádky jako $UHRADA$ a $VRATKA$ se odstraní, zbylé neznámé
		/// placeholdery zůstanou v textu beze změny.
		/// </summary>
		public string RenderTemplate(string receiptTemplate)
		{
			// Hodnoty vestavěných placeholderů spočítáme předem, aby bylo možné zjistit,
			// které nepovinné řádky zůstanou prázdné.
			Dictionary<string, string> builtInValues = s_builtInValues.ToDictionary(
				value => value.Key,
				value => value.Value(this),
				StringComparer.Ordinal);

			// Nepovinné řádky se prázdnou hodnotou nemají zůstat v účtence holé jako osiřelé
			// zbytky – celý řádek včetně odřádkování odstraníme.
			foreach (KeyValuePair<string, Regex> omittableLine in s_omittableLinePatterns)
			{
				// The indexer cannot miss, because every placeholder in s_omittableLinePatterns
				// also has an entry in s_builtInValues.
				if (string.IsNullOrEmpty(builtInValues[omittableLine.Key]))
				{
					// For an ordinary sale $VRATKA$ is empty, so a template line "$VRATKA$\r\n"
					// disappears together with its line break. A line like "Stav: $VRATKA$" does
					// not match the anchored pattern; its placeholder is later replaced by an
					// empty string, and the line stays.
					receiptTemplate = omittableLine.Value.Replace(receiptTemplate, string.Empty);
				}
			}

			// Replacement runs sequentially in table order, so placeholder text inside an already
			// inserted value (for example a header containing $DIC$) is itself replaced if its
			// entry comes later in the table.
			foreach (KeyValuePair<string, Func<ReceiptTemplateRenderer, string>> value in s_builtInValues)
			{
				receiptTemplate = receiptTemplate.Replace(value.Key, builtInValues[value.Key]);
			}

			foreach (KeyValuePair<string, string> value in m_additionalValues)
			{
				// Extra values go in after all built-ins, and a null value is written as an empty
				// string.
				receiptTemplate = receiptTemplate.Replace(value.Key, value.Value ?? string.Empty);
			}

			return WrapLines(receiptTemplate);
		}

		private static KeyValuePair<string, Func<ReceiptTemplateRenderer, string>> Value(
			string placeholder,
			Func<ReceiptTemplateRenderer, string> getValue)
		{
			return new KeyValuePair<string, Func<ReceiptTemplateRenderer, string>>(placeholder, getValue);
		}

		private static KeyValuePair<string, Regex> OmittableLine(string placeholder)
		{
			// Escaping is needed because '$' is a regex end-of-line anchor.
			string escapedPlaceholder = Regex.Escape(placeholder);

			return new KeyValuePair<string, Regex>(
				placeholder,
				new Regex(
					@"^" + escapedPlaceholder + @"[ \t]*(\r?\n|$)",
					RegexOptions.Multiline | RegexOptions.CultureInvariant));
		}

		/// <summary>
		/// Zalomí text podle šířky tisku z nastavení.
		/// </summary>
		private string WrapLines(string text)
		{
			var result = new StringBuilder();
			int printWidth = m_preferences.PrintWidth;
			// Carriage returns are dropped first, so CRLF and LF templates split identically.
			string[] lines = text.Replace("\r", "").Split(new[] { "\n" }, StringSplitOptions.None);

			foreach (string line in lines)
			{
				// Each output line is appended with AppendLine, so the result always ends with a
				// line break, even after the last line.
				if (printWidth >= line.Length)
				{
					result.AppendLine(line);
				}
				else
				{
					// Lines are cut hard at the width, not at word boundaries. With width 32, a
					// 70-character line gives 70/32 = 2.1875, which rounds up to 3 pieces:
					// characters 0–31, 32–63 and 64–69.
					float floatStringsCount = line.Length / (printWidth * 1f);
					int stringsCount = (int)Math.Ceiling(floatStringsCount);

					for (int j = 0; j < stringsCount; j++)
					{
						int startCharacter = j * printWidth;
						int count = printWidth;

						if (j == stringsCount - 1)
						{
							// The last piece takes only the remainder, so Substring never runs
							// past the end of the line.
							count = line.Length - startCharacter;
						}

						result.AppendLine(line.Substring(startCharacter, count));
					}
				}
			}

			return result.ToString();
		}

		private string BuildItems()
		{
			var result = new StringBuilder();

			foreach (RevenueItem revenueItem in m_receipt.Items)
			{
				if (m_preferences.IsVatPayer)
				{
					string vat = revenueItem.VatRate.ToDisplayString();
					// Inserting at position 0 reverses the order, so the text lists items from the
					// last in m_receipt.Items to the first. Each line carries its own line break,
					// so the block ends with one.
					result.Insert(
						0,
						Format("{0}x {1} {2}  {3:0.00} Kč{4}",
							revenueItem.Quantity,
							revenueItem.Name,
							vat,
							revenueItem.UnitPrice,
							Environment.NewLine));
				}
				else
				{
					// Non-VAT payers get the same line without the rate column.
					result.Insert(
						0,
						Format("{0}x {1}  {2:0.00} Kč{3}",
							revenueItem.Quantity,
							revenueItem.Name,
							revenueItem.UnitPrice,
							Environment.NewLine));
				}
			}

			return result.ToString();
		}

		/// <summary>
		/// Rozpis způsobů uhrazení. U vratky se zobrazují kladně – placené částky jsou
		/// v účtence uložené záporně kvůli obratům.
		/// </summary>
		private string BuildPayments()
		{
			bool isRefund = m_receipt.IsRefund;

			// Lines are joined without a trailing break. When there are no payments, or every
			// print text is null, the result is empty, and RenderTemplate then removes the
			// $UHRADA$ line.
			return string.Join(
				Environment.NewLine,
				m_receipt.Payments
					.Select(payment => new
					{
						Amount = isRefund ? Math.Abs(payment.Amount) : payment.Amount,
						PrintText = PaymentMethodInfo.Get(payment.Method).GetPrintText(isRefund)
					})
					.Where(payment => payment.PrintText != null)
					.Select(payment => Format("{0}: {1:0.00} Kč", payment.PrintText, payment.Amount)));
		}

		private static string Format(string format, params object?[] args)
		{
			// All numbers and dates are formatted with AppCulture.Czech, whatever the thread
			// culture is.
			return string.Format(AppCulture.Czech, format, args);
		}

		/// <summary>
		/// The order here sets the replacement order in RenderTemplate, and BuiltInPlaceholders
		/// keeps it as well.
		/// </summary>
		private static readonly IReadOnlyList<KeyValuePair<string, Func<ReceiptTemplateRenderer, string>>> s_builtInValues =
			new[]
			{
				Value("$ZAHLAVI$", r => r.m_preferences.PrintHeader),
				Value(REFUND_PLACEHOLDER, r => r.m_receipt.IsRefund ? REFUND_TEXT : string.Empty),
				Value("$ZAPATI$", r => r.m_preferences.PrintFooter),
				Value("$DIC$", r => r.m_preferences.TaxIdNumber),
				Value("$PROVOZOVNA$", r => r.m_preferences.BusinessId),
				Value("$POKLADNA$", r => r.m_preferences.CashRegisterId),
				Value("$ZVLASTNI_PRODEJ$", r => r.m_revenueType.GetPrintText(r.m_preferences)),
				Value("$POLOZKY$", r => r.BuildItems()),
				Value("$UCTENKA$", r => r.m_receipt.Number),
				Value("$DATUM$", r => Format("{0:dd.MM.yyyy HH:mm:ss}", r.m_receipt.IssuedAt)),
				Value("$TRZBA_Z$", r => Format("{0:0.00}", r.m_receipt.Totals.SumBasic)),
				Value("$TRZBA_S$", r => Format("{0:0.00}", r.m_receipt.Totals.SumReduced)),
				Value("$TRZBA_N$", r => Format("{0:0.00}", r.m_receipt.Totals.SumZero)),
				Value("$TRZBA$", r => Format("{0:0.00}", r.m_receipt.Totals.TotalAmount)),
				Value(PAYMENTS_PLACEHOLDER, r => r.BuildPayments()),
				Value("$ZAKLAD_Z$", r => Format("{0:0.00}", r.m_receipt.Totals.BaseBasic)),
				Value("$DPH_Z$", r => Format("{0:0.00}", r.m_receipt.Totals.VatBasic)),
				Value("$ZAKLAD_S$", r => Format("{0:0.00}", r.m_receipt.Totals.BaseReduced)),
				Value("$DPH_S$", r => Format("{0:0.00}", r.m_receipt.Totals.VatReduced)),
				Value("$REZIM_Z$", r => Format("{0:0.00}", r.m_receipt.Totals.SpecialSchemeBasic)),
				Value("$REZIM_S$", r => Format("{0:0.00}", r.m_receipt.Totals.SpecialSchemeReduced)),
				Value("$REZIM_N$", r => Format("{0:0.00}", r.m_receipt.Totals.SpecialSchemeZero)),
				Value("$SAZBA_Z$", _ => VatRateTable.Default.GetPercent(VatRate.Basic).ToPercentString()),
				Value("$SAZBA_S$", _ => VatRateTable.Default.GetPercent(VatRate.Reduced).ToPercentString())
			};

		private static readonly IReadOnlyList<KeyValuePair<string, Regex>> s_omittableLinePatterns =
			new[]
			{
				OmittableLine(PAYMENTS_PLACEHOLDER),
				OmittableLine(REFUND_PLACEHOLDER)
			};

		/// <summary>
		/// Static initializers run in textual order, so this set and BuiltInPlaceholders must stay
		/// below s_builtInValues, or they would read a null table.
		/// </summary>
		private static readonly HashSet<string> s_builtInPlaceholderSet = new HashSet<string>(
			s_builtInValues.Select(value => value.Key),
			StringComparer.Ordinal);

		private static readonly Regex s_placeholderPattern = new Regex(
			@"\$[A-Z0-9_]+\$",
			RegexOptions.CultureInvariant);

		/// <summary>
		/// Vestavěné placeholdery podle aktuální účtenky (dodává je
		/// <see cref="m_receipt"/>) a nastavení (<see cref="m_preferences"/>).
		/// </summary>
		public static IReadOnlyCollection<string> BuiltInPlaceholders { get; } = s_builtInValues
			.Select(value => value.Key)
			.ToList()
			.AsReadOnly();

		private readonly Receipt m_receipt;
		private readonly Preferences m_preferences;
		private readonly RevenueTypeInfo m_revenueType;
		private readonly IReadOnlyDictionary<string, string> m_additionalValues;
	}
}
