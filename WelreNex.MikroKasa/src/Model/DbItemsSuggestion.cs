/*
 * Supplies autocomplete suggestions from a semicolon-separated item file. The first line is
 * skipped as a header, and each non-blank line is split, honouring quotes, into label, name, code,
 * price and VAT percent. The parsed items then replace the current list. A filter matches as a
 * prefix of label, name or code, ignoring case and diacritics, and results are capped at
 * MaxSuggestionItems.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Components.AutoCompleteTextBox;

namespace WelreNex.MikroKasa.Model
{
	public class DbItemsSuggestion : ISuggestionProvider
	{
		private const char Separator = ';';
		private const char Quote = '"';
		private const int ColumnCount = 5;
		private const CompareOptions SearchOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

		private readonly IList<DbItem> m_items = new List<DbItem>();

		/// <summary>
		/// -1 disables the cap; any other value, including 0, is passed to Take.
		/// </summary>
		public int MaxSuggestionItems { get; set; } = 10;

		public bool HasData
		{
			get { return m_items.Count != 0; }
		}

		public void Load(string fileName, Encoding encoding, VatRateTable vatRateTable = null)
		{
			Load(File.ReadAllLines(fileName, encoding), vatRateTable);
		}

		public void Load(IReadOnlyList<string> lines, VatRateTable vatRateTable = null)
		{
			VatRateTable vatRates = vatRateTable ?? VatRateTable.Default;
			List<DbItem> parsedItems = new List<DbItem>();
			// Starting at 1 skips the header; i + 1 is the one-based line number shown in errors.
			for (int i = 1; i < lines.Count; i++) {
				if (!string.IsNullOrWhiteSpace(lines[i])) {
					parsedItems.Add(ParseLine(lines[i], i + 1, vatRates));
				}
			}

			// Items are replaced only after every line has parsed, so a FormatException leaves the
			// previous list intact.
			m_items.Clear();
			foreach (DbItem item in parsedItems) {
				m_items.Add(item);
			}
		}

		public IEnumerable GetSuggestions(string filter)
		{
			// A blank filter returns all items, still subject to the cap below.
			IEnumerable<DbItem> suggestions = string.IsNullOrWhiteSpace(filter)
				? m_items
				: m_items.Where(x => StartsWith(x.Label, filter)
					|| StartsWith(x.Name, filter)
					|| StartsWith(x.Code, filter));

			return MaxSuggestionItems != -1 ? suggestions.Take(MaxSuggestionItems) : suggestions;
		}

		private static bool StartsWith(string value, string filter)
		{
			// IgnoreNonSpace lets plain letters match accented ones, so "kava" matches "Káva".
			return CultureInfo.InvariantCulture.CompareInfo.IsPrefix(value, filter, SearchOptions);
		}

		private static DbItem ParseLine(string itemLine, int lineNumber, VatRateTable vatRateTable)
		{
			IList<string> columns = SplitLine(itemLine, lineNumber);
			// Columns beyond the fifth are ignored; fewer than five throws with the count found.
			if (columns.Count < ColumnCount) {
				throw new FormatException($"Řádek {lineNumber} souboru s položkami neobsahuje očekávaných"
					+ $" {ColumnCount} sloupců oddělených středníkem (nalezeno {columns.Count}).");
			}

			return new DbItem(
				columns[0].Trim(),
				columns[1].Trim(),
				columns[2].Trim(),
				ParsePrice(columns[3], lineNumber),
				ParseRate(columns[4], lineNumber, vatRateTable));
		}

		private static decimal? ParsePrice(string text, int lineNumber)
		{
			if (string.IsNullOrWhiteSpace(text)) {
				return null;
			}

			if (!AppCulture.TryParseFileDecimal(text, out decimal price)) {
				throw new FormatException($"Řádek {lineNumber} souboru s položkami obsahuje neplatnou cenu „{text.Trim()}“.");
			}

			return price;
		}

		private static VatRate? ParseRate(string text, int lineNumber, VatRateTable vatRateTable)
		{
			if (string.IsNullOrWhiteSpace(text)) {
				return null;
			}

			// Accepts a trailing percent sign, as in "21%". A number the table does not map to a
			// rate falls through to the same error as unparsable text.
			if (AppCulture.TryParseFileDecimal(text.Trim().TrimEnd('%'), out decimal percent)) {
				VatRate? rate = vatRateTable.FromPercent(percent);
				if (rate != null) {
					return rate;
				}
			}

			throw new FormatException($"Řádek {lineNumber} souboru s položkami obsahuje neplatnou sazbu DPH „{text.Trim()}“"
				+ $" (platné jsou {vatRateTable.GetPercent(VatRate.Basic)}, {vatRateTable.GetPercent(VatRate.Reduced)} a 0).");
		}

		private static IList<string> SplitLine(string line, int lineNumber)
		{
			List<string> columns = new List<string>();
			StringBuilder current = new StringBuilder();
			bool quoted = false;
			// A quote opens a quoted run anywhere in a field. Separators inside the run are kept,
			// a doubled quote yields one quote, and single quote characters are dropped. For
			// example, a;"b;""c""";d splits into a, b;"c" and d.
			for (int i = 0; i < line.Length; i++) {
				char c = line[i];
				if (quoted) {
					if (c != Quote) {
						current.Append(c);
					} else if (i + 1 < line.Length && line[i + 1] == Quote) {
						current.Append(Quote);
						i++;
					} else {
						quoted = false;
					}
				} else if (c == Quote) {
					quoted = true;
				} else if (c == Separator) {
					columns.Add(current.ToString());
					current.Clear();
				} else {
					current.Append(c);
				}
			}

			if (quoted) {
				throw new FormatException($"Řádek {lineNumber} souboru s položkami obsahuje neukončené uvozovky.");
			}

			// The last field is added after the loop, so a trailing separator gives an empty final
			// column.
			columns.Add(current.ToString());
			return columns;
		}
	}
}
