using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.CommandLine {
	/// <summary>
	/// Převod argumentů příkazové řádky (<c>/nazev:hodnota</c>) na
	/// jejich slovník bez rozhodování, které parametr patří do INI souboru.
	/// </summary>
	public static class CommandLineParser {
		/// <summary>
		/// Převede argumenty na <see cref="CommandLineArguments"/>.
		/// Nepovolené parametry (ani chybně zadané) slovníkem nejsou -
		/// jsou hlášené v <see cref="CommandLineArguments.Errors"/>.
		/// </summary>
		public static CommandLineArguments Parse(IEnumerable<string> args) {
			Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			List<string> errors = new List<string>();
			HashSet<string> rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Null entries are dropped and a null args yields no values and no errors, so IsEmpty
			// is then true.
			List<string> argsList = (args ?? Enumerable.Empty<string>()).Where(a => a != null).ToList();
			for (int i = 0; i < argsList.Count; i++) {
				string arg = argsList[i].Trim();
				if (arg.Length == 0) {
					continue;
				}
				string name;
				string value;
				// A bare argument is the INI file path. Only the first one is accepted; any later
				// bare argument is reported as an error.
				if (!IsOption(arg)) {
					// This path skips the KnownNames check; it is still caught by the duplicate
					// check below if /soubor was also given.
					name = FILE;
					value = arg;
					if (values.ContainsKey(name)) {
						errors.Add("Neočekávaný argument „" + arg + "“ – INI soubor je už zadaný (parametry se zadávají jako /nazev:hodnota).");
						continue;
					}
				} else {
					string body = arg.Substring(1);
					// The first ':' or '=' splits the argument, so "/vystup:C:\a.txt" keeps
					// "C:\a.txt" whole as the value.
					int separator = body.IndexOfAny(SEPARATORS);
					if (separator >= 0) {
						name = body.Substring(0, separator).Trim();
						value = body.Substring(separator + 1);
					} else {
						name = body.Trim();
						// "/nazev hodnota" form: the next argument is taken as the value unless it
						// looks like an option itself. Otherwise the parameter is reported as
						// having no value.
						if (i + 1 < argsList.Count && !IsOption(argsList[i + 1].Trim())) {
							value = argsList[++i];
						} else {
							errors.Add("Parametr /" + name + " nemá hodnotu (zadejte /" + name + ":hodnota).");
							// Only known names are recorded as rejected, so Mentions reports them
							// as given even without a value.
							if (KnownNames.Contains(name, StringComparer.OrdinalIgnoreCase)) {
								rejected.Add(name.ToLowerInvariant());
							}
							continue;
						}
					}
					if (!KnownNames.Contains(name, StringComparer.OrdinalIgnoreCase)) {
						errors.Add("Neznámý parametr /" + name + ".");
						continue;
					}
				}
				// Keys are stored lower-case, so Names always returns lower-case names whatever
				// the input casing.
				name = name.ToLowerInvariant();
				// The first occurrence wins. A repeat is reported as an error and marked rejected,
				// but the first value stays in the dictionary.
				if (values.ContainsKey(name)) {
					errors.Add("Parametr /" + name + " je zadaný vícekrát.");
					rejected.Add(name);
					continue;
				}
				// The value is trimmed before unquoting, so ' "a b" ' becomes 'a b'. Inner quotes
				// are kept.
				values.Add(name, Unquote(value.Trim()));
			}
			return new CommandLineArguments(values, errors, rejected.ToList());
		}

		/// <summary>Je argument zadaný s předponou <c>/</c> nebo <c>-</c>?</summary>
		private static bool IsOption(string arg) {
			// The second character must be a letter, so "-5" or "/1" count as plain values (e.g. a
			// negative price), not options.
			return ((arg.Length >= 2) && ((arg[0] == '/') || (arg[0] == '-')) && char.IsLetter(arg[1]));
		}

		/// <summary>Odstraní z hodnoty okolní uvozovky (/nazev:"Hodně špatně").</summary>
		private static string Unquote(string value) {
			// Quotes are removed only when both ends are '"'. A lone '"' stays as it is.
			return ((value.Length >= 2) && (value[0] == '"') && (value[value.Length - 1] == '"')) ? value.Substring(1, value.Length - 2) : value;
		}

		/// <summary>Jména parametrů, které rozumí MikroKASA (i v INI souboru).</summary>
		public static IReadOnlyList<string> KnownNames { get; } = new string[] {FILE, MODE, OUTPUT, SUBJECT, REVENUE_TYPE, PRINT_MODE, NAME, QUANTITY, PRICE, VAT_RATE, EXTERNAL_ID, PAYMENT, EET, TAX_ID, EIC, NUMBER, BUSINESS_ID, CASH_REGISTER_ID, AMOUNT, DATE, CERTIFICATE, ENVIRONMENT, VERIFICATION, DELEGATING_EIC, MULTIPLE_TAXPAYERS, AMOUNT_FOR_LATER_DRAWING, LATER_DRAWING_AMOUNT, QUERY, WINDOW, PRIRETRA};

		/// <summary>Parametry položky účtenky.</summary>
		public static IReadOnlyList<string> ItemNames { get; } = new string[] {NAME, QUANTITY, PRICE, VAT_RATE};

		/// <summary>Soubor s nastavením (volba /soubor).</summary>
		public const string FILE = "soubor";
		/// <summary>Režim.</summary>
		public const string MODE = "rezim";
		/// <summary>Výstupní soubor.</summary>
		public const string OUTPUT = "vystup";
		/// <summary>Subjekt (Id, DIČ nebo EIC).</summary>
		public const string SUBJECT = "subjekt";
		/// <summary>Režim tržby.</summary>
		public const string REVENUE_TYPE = "rezimtrzby";
		/// <summary>Režim tisku.</summary>
		public const string PRINT_MODE = "tisk";
		/// <summary>Název položky účtenky.</summary>
		public const string NAME = "nazev";
		/// <summary>Množství položky účtenky.</summary>
		public const string QUANTITY = "mnozstvi";
		/// <summary>Cena položky účtenky.</summary>
		public const string PRICE = "cena";
		/// <summary>Sazba DPH položky účtenky.</summary>
		public const string VAT_RATE = "sazba";
		/// <summary>Externí identifikátor účtenky.</summary>
		public const string EXTERNAL_ID = "id";
		/// <summary>Platba.</summary>
		public const string PAYMENT = "platba";
		/// <summary>Dotaz na stav odeslání účtenek (<see cref="DeliveryQueryType"/>).</summary>
		public const string QUERY = "dotaz";
		/// <summary>Okno dialogu.</summary>
		public const string WINDOW = "okno";
		/// <summary>Evidence tržby (EET).</summary>
		public const string EET = "eet";
		/// <summary>DIČ poplatníka.</summary>
		public const string TAX_ID = "dic";
		/// <summary>EIC.</summary>
		public const string EIC = "eic";
		/// <summary>Číslo účtenky.</summary>
		public const string NUMBER = "cislo";
		/// <summary>Provozovna na účtence</summary>
		public const string BUSINESS_ID = "provozovna";
		/// <summary>Pokladna na účtence</summary>
		public const string CASH_REGISTER_ID = "pokladna";
		/// <summary>Částka.</summary>
		public const string AMOUNT = "castka";
		/// <summary>Datum.</summary>
		public const string DATE = "datum";
		/// <summary>Certifikát EET.</summary>
		public const string CERTIFICATE = "certifikat";
		/// <summary>Prostředí EET.</summary>
		public const string ENVIRONMENT = "prostredi";
		/// <summary>Ověřovací režim.</summary>
		public const string VERIFICATION = "overeni";
		/// <summary>PrireTra.</summary>
		public const string PRIRETRA = "priretra";
		/// <summary>EIC pověřujícího poplatníka.</summary>
		public const string DELEGATING_EIC = "eicpoverujiciho";
		/// <summary>Pověření jiného poplatníka.</summary>
		public const string MULTIPLE_TAXPAYERS = "povereni";
		/// <summary>Částka určená k následnému čerpání.</summary>
		public const string AMOUNT_FOR_LATER_DRAWING = "urcenocerpzuct";
		/// <summary>Částka následného čerpání.</summary>
		public const string LATER_DRAWING_AMOUNT = "cerpzuct";

		/// <summary>Oddělovače jména a hodnoty (/název:hodnota i /název=hodnota).</summary>
		private static readonly char[] SEPARATORS = { ':', '=' };
	}

	/// <summary>
	/// Argumenty příkazové řádky převedené na jejich jména (bez výchozích
	/// hodnot, rozhodování, co patří do INI souboru, je až na volajícím).
	/// </summary>
	public sealed class CommandLineArguments {
		/// <summary>Zadané hodnoty podle jména (bez rozlišení velkých a malých písmen).</summary>
		private readonly IReadOnlyDictionary<string, string> m_values;
		/// <summary>Jména zadaná bez hodnoty či vícenásobně, která jsou přesto hlášena jako zadaná.</summary>
		private readonly IReadOnlyCollection<string> m_rejectedNames;

		public CommandLineArguments(IReadOnlyDictionary<string, string> values, IReadOnlyList<string> errors, IReadOnlyCollection<string> rejectedNames = null) {
			m_values = values ?? throw new ArgumentNullException(nameof(values));
			Errors = errors ?? throw new ArgumentNullException(nameof(errors));
			// With no rejected names, Mentions and MentionedNames fall back to the values alone.
			m_rejectedNames = rejectedNames ?? (IReadOnlyCollection<string>)(new string[0]);
		}

		/// <summary>Není zadaná žádná hodnota ani chyba?</summary>
		public bool IsEmpty {
			get {
				return (m_values.Count == 0) && (Errors.Count == 0);
			}
		}

		/// <summary>Chyby argumentů (typicky neznámý parametr).</summary>
		public IReadOnlyList<string> Errors { get; }

		/// <summary>Jména zadaných hodnot (malými písmeny).</summary>
		public IEnumerable<string> Names {
			get {
				return m_values.Keys;
			}
		}

		/// <summary>Jména zadaná na povel - včetně těch, na které se hodnota nepřenesla.</summary>
		public IEnumerable<string> MentionedNames {
			get {
				// Distinct is needed because a duplicated name sits both in the values and among
				// the rejected names.
				return m_values.Keys.Concat(m_rejectedNames).Distinct(StringComparer.OrdinalIgnoreCase);
			}
		}

		/// <summary>Je zadaný parametr <paramref name="name"/> (bez rozlišení velkých a malých písmen)?</summary>
		public bool Contains(string name) {
			// Case-insensitivity relies on the dictionary's comparer, as created by Parse with
			// OrdinalIgnoreCase.
			return m_values.ContainsKey(name);
		}

		/// <summary>Je na povel zadaný parametr <paramref name="name"/> (i bez platné hodnoty)?</summary>
		public bool Mentions(string name) {
			return m_values.ContainsKey(name) || m_rejectedNames.Contains(name, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>Hodnota parametru <paramref name="name"/> (bez rozlišení velkých a malých písmen) nebo null.</summary>
		public string GetValue(string name) {
			return m_values.TryGetValue(name, out string value) ? value : null;
		}
	}
}
