using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Components.AutoCompleteTextBox;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>Jeden řádek souboru s položkami pokladny.</summary>
	public sealed class DbItem
	{
		/// <summary>
		/// Null texts become empty strings, so the prefix search never receives null.
		/// </summary>
		public DbItem(string label, string name, string code, decimal? price, VatRate? rate)
		{
			Label = label ?? String.Empty;
			Name = name ?? String.Empty;
			Code = code ?? String.Empty;
			Price = price;
			Rate = rate;
		}

		public string Label { get; }
		public string Name { get; }
		public string Code { get; }
		/// <summary>Jednotková cena včetně DPH; null = cena položky není v souboru zadána.</summary>
		public decimal? Price { get; }
		/// <summary>Sazba DPH; null = sazba v souboru není zadána.</summary>
		public VatRate? Rate { get; }
	}

	/// <summary>
	/// Zdroj našeptávaných položek: soubor s položkami pokladny. První řádek
	/// souboru je záhlaví sloupců a přeskakuje se. Položka nese i jednotkovou
	/// cenu ve čtvrtém sloupci a sazbu DPH v pátém sloupci. Prázdná cena nebo
	/// sazba jsou povolené.
	/// </summary>
	public class DbItemsSuggestion : ISuggestionProvider
	{
		// Formát je CSV (stejný jako v Excelu): hodnoty jsou odděleny středníkem a hodnota
		// obsahující středník, uvozovky nebo konec řádku je v uvozovkách (uvozovka se zdvojuje).
		const char Separator = ';';
		const char Quote = '"';
		const int ColumnCount = 5;

		// Našeptávač hledá shodu ignorující velikost písmen i diakritiku.
		const CompareOptions SearchOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

		readonly IList<DbItem> m_items = new List<DbItem>();

		/// <summary>Kolik položek nejvýše nabízet; -1 = bez omezení.</summary>
		public int MaxSuggestionItems { get; set; } = 10;

		/// <summary>Načtena aspoň jedna položka.</summary>
		public bool HasData
		{
			get { return m_items.Count > 0; }
		}

		/// <summary>Načte položky ze souboru v daném kódování.</summary>
		public void Load(string fileName, Encoding encoding, VatRateTable vatRateTable = null)
		{
			Load(File.ReadAllLines(fileName, encoding), vatRateTable);
		}

		/// <summary>Načte položky z řádků (první řádek je záhlaví a přeskakuje se).</summary>
		public void Load(IReadOnlyList<string> lines, VatRateTable vatRateTable = null)
		{
			var vatTable = vatRateTable ?? VatRateTable.Default;
			var newItems = new List<DbItem>();
			// Starting at 1 skips the header. index + 1 is the 1-based line in the file. Blank
			// lines are skipped but still counted.
			for (int index = 1; index < lines.Count; ++index)
			{
				if (String.IsNullOrWhiteSpace(lines[index]))
					continue;

				newItems.Add(ParseLine(lines[index], index + 1, vatTable));
			}
			// Načítání nejdřív celé proběhne – při chybě zůstanou
			// naposledy načtené položky nedotčené.
			m_items.Clear();
			foreach (var newItem in newItems)
				m_items.Add(newItem);
		}

		/// <summary>Najdi položky odpovídající danému filtru.</summary>
		/// <param name="filter">Filtr, podle kterého se vyhledá seznam.</param>
		/// <returns>Seznam položek.</returns>
		public System.Collections.IEnumerable GetSuggestions(string filter)
		{
			// A blank filter lists every item, still capped by MaxSuggestionItems.
			var items = String.IsNullOrWhiteSpace(filter)
				? (IEnumerable<DbItem>)m_items
				: m_items.Where(x => StartsWith(x.Label, filter)
					|| StartsWith(x.Name, filter)
					|| StartsWith(x.Code, filter));
			// The query is lazy over m_items. Only −1 means unlimited; 0 or any other negative
			// value gives no suggestions, because Take then yields nothing.
			return -1 == MaxSuggestionItems ? items : items.Take(MaxSuggestionItems);
		}

		static bool StartsWith(string value, string filter)
		{
			// With IgnoreNonSpace, the filter "cafe" matches "Café" and "CAFÉ".
			return CultureInfo.InvariantCulture.CompareInfo.IsPrefix(value, filter, SearchOptions);
		}

		static DbItem ParseLine(string itemLine, int lineNumber, VatRateTable vatRateTable)
		{
			var columns = SplitLine(itemLine, lineNumber);
			// More than five columns is accepted; the extra columns are ignored.
			if (columns.Count < ColumnCount)
				throw new FormatException(
					$"Řádek {lineNumber} souboru s položkami neobsahuje očekávaných"
					+ $" {ColumnCount} sloupců oddělených středníkem (nalezeno {columns.Count}).");

			return new DbItem(
				columns[0].Trim(),
				columns[1].Trim(),
				columns[2].Trim(),
				ParsePrice(columns[3], lineNumber),
				ParseRate(columns[4], lineNumber, vatRateTable));
		}

		// Prázdná cena je v souboru povolená.
		static decimal? ParsePrice(string text, int lineNumber)
		{
			if (String.IsNullOrWhiteSpace(text))
				return null;

			if (!AppCulture.TryParseFileDecimal(text, out decimal price))
				throw new FormatException(
					$"Řádek {lineNumber} souboru s položkami obsahuje neplatnou cenu „{text.Trim()}“.");

			return price;
		}

		// Prázdná sazba je v souboru povolená.
		static VatRate? ParseRate(string text, int lineNumber, VatRateTable vatRateTable)
		{
			if (String.IsNullOrWhiteSpace(text))
				return null;

			// "21%" becomes "21". The percent must parse and also match a rate in the table,
			// otherwise the line is rejected.
			var number = text.Trim().TrimEnd('%');
			if (AppCulture.TryParseFileDecimal(number, out decimal percent)
				&& vatRateTable.FromPercent(percent) is VatRate rate)
				return rate;

			throw new FormatException(
				$"Řádek {lineNumber} souboru s položkami obsahuje neplatnou sazbu DPH „{text.Trim()}“"
				+ $" (platné jsou {vatRateTable.GetPercent(VatRate.Basic)}, {vatRateTable.GetPercent(VatRate.Reduced)} a 0).");
		}

		/// <summary>
		/// A quote opens or closes quoting anywhere in a field, so a"b"c gives abc. Inside quotes,
		/// "" gives one quote and ';' is kept as text. The input is a single line, so a quoted
		/// value that spans lines ends as unterminated quotes.
		/// </summary>
		static IList<string> SplitLine(string line, int lineNumber)
		{
			var columns = new List<string>();
			var builder = new StringBuilder();
			bool inQuotes = false;
			for (int index = 0; index < line.Length; ++index)
			{
				char ch = line[index];
				if (inQuotes)
				{
					if (ch != Quote)
						builder.Append(ch);
					else if (index + 1 < line.Length && line[index + 1] == Quote)
					{
						builder.Append(Quote);
						index++;
					}
					else
						inQuotes = false;
				}
				else if (ch == Quote)
					inQuotes = true;
				else if (ch == Separator)
				{
					columns.Add(builder.ToString());
					builder.Clear();
				}
				else
					builder.Append(ch);
			}
			if (inQuotes)
				throw new FormatException(
					$"Řádek {lineNumber} souboru s položkami obsahuje neukončené uvozovky.");

			// The last field is added after the loop, so "a;b" gives two columns and a trailing
			// ';' gives an empty last column.
			columns.Add(builder.ToString());
			return columns;
		}
	}
}
