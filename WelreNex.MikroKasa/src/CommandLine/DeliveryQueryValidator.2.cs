using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.CommandLine {
	/// <summary>
	/// Ověření smysluplnosti dotazu na stav odeslání účtenek
	/// <see cref="ReceiptRequest.Query"/> (/dotaz:) a doplnění subjektu.
	/// </summary>
	public static class DeliveryQueryValidator {
		/// <summary>Parametry platné u dotazu (ostatní se hlásí jako chyba).</summary>
		private static readonly string[] s_allowedKeys = new [] { "Dotaz", "Subjekt", "Dic", "Eic", "Id", "Vystup", "Kodovani" };

		/// <summary>
		/// Ověří smysluplnost dotazu a najde v <paramref name="subjectManager"/>
		/// subjekty, ke kterým se dotaz vztahuje.
		/// </summary>
		public static DeliveryQueryValidation Validate(ReceiptRequestReadResult readResult, ISubjectManager subjectManager) {
			if (readResult == null) {
				throw new System.ArgumentNullException(nameof(readResult));
			}
			if (subjectManager == null) {
				throw new System.ArgumentNullException(nameof(subjectManager));
			}
			ReceiptRequest request = readResult.Request;
			List<string> errors = new List<string>(readResult.Errors);
			HashSet<string> specifiedKeys = new HashSet<string>(readResult.SpecifiedKeys, System.StringComparer.OrdinalIgnoreCase);
			// Specified keys outside s_allowedKeys are each reported in FormatKey form. Comparison
			// ignores case.
			List<string> disallowedKeys = readResult.SpecifiedKeys.Where(key => !s_allowedKeys.Contains(key, System.StringComparer.OrdinalIgnoreCase)).Select(FormatKey).ToList();
			if (request.Items.Count > 0) {
				disallowedKeys.Add("položky účtenky (/nazev:, /cena:, …, [PolozkaN])");
			}
			if (disallowedKeys.Count > 0) {
				errors.Add("Dotaz (/dotaz:) nepovoluje: " + string.Join(", ", disallowedKeys) + ".");
			}
			bool isOutputMissing = request.OutputPath == null;
			// A specified Vystup that yields no OutputPath passes this check, and the result is
			// then flagged as missing output.
			if (isOutputMissing && !specifiedKeys.Contains("Vystup")) {
				errors.Add("Dotaz (/dotaz:) vyžaduje výstupní soubor (/vystup:, v INI Vystup=).");
			}
			ReceiptRequestValidator.CheckOutputPath(request.OutputPath, errors);
			// Id is required for Status and forbidden for Unsent. Other query types are not
			// checked here.
			if ((request.Query == DeliveryQueryType.Status) && !specifiedKeys.Contains("Id")) {
				errors.Add("Dotaz stav vyžaduje identifikátor účtenky (/id:, v INI Id=).");
			} else if ((request.Query == DeliveryQueryType.Unsent) && specifiedKeys.Contains("Id")) {
				errors.Add("Dotaz neodeslane nepovoluje identifikátor účtenky (/id:) – stav účtenky vrátí dotaz stav.");
			}
			string warning = null;
			// Subjects are looked up only when a query type is set. Lookup errors join the same
			// list and so make the query invalid.
			List<SubjectInfo> subjects = (request.Query != null) ? FindSubjects(request, subjectManager, errors, out warning) : new List<SubjectInfo>();
			bool isValidQuery = (errors.Count == 0) && (request.Query != null);
			// Subject Ids and the warning are passed on only when the query is valid; otherwise
			// they are empty or null.
			return new DeliveryQueryValidation(request, errors, isValidQuery ? subjects.Select(s => s.Id).ToList() : new List<string>(), isValidQuery ? warning : null, isOutputMissing);
		}

		/// <summary>
		/// Najde subjekty, ke kterým se dotaz vztahuje: bez zadaného subjektu
		/// a DIČ/EIC všechny, jinak podle Id subjektu, případně podle DIČ/EIC.
		/// Nenalezený subjekt je u dotazu neodeslane jen varováním
		/// <paramref name="warning"/>, u ostatních dotazů chybou.
		/// </summary>
		private static List<SubjectInfo> FindSubjects(ReceiptRequest request, ISubjectManager subjectManager, List<string> errors, out string warning) {
			warning = null;
			EetRequest eet = request.Eet;
			// With no Subjekt, DIČ or EIC given, the query covers all subjects.
			if ((request.Subject == null) && (eet.TaxIdNumber == null) && (eet.Eic == null)) {
				return Sort(subjectManager.Subjects);
			}
			string identifiers;
			List<SubjectInfo> subjects;
			if (request.Subject != null) {
				// A match by subject Id takes precedence; DIČ/EIC matching is tried only when no
				// Id matches.
				SubjectInfo match = SubjectLookup.FindById(subjectManager, request.Subject);
				if (match != null) {
					return new List<SubjectInfo> { match };
				}
				identifiers = request.Subject;
				subjects = SubjectLookup.FindByIdentifiers(subjectManager, new[] { request.Subject });
				// A value shaped like an EIC that matches nothing falls through to the shared
				// not-found handling below, which for Unsent is only a warning.
				if ((subjects.Count == 0) && !PreferenceValidator.IsEic(SubjectLookup.Normalize(request.Subject))) {
					errors.Add("Subjekt „" + request.Subject + "“ neexistuje (zadejte Id, DIČ nebo EIC subjektu).");
					return subjects;
				}
			} else {
				identifiers = string.Join(", ", new[] { eet.TaxIdNumber, eet.Eic }.Where(value => value != null).Distinct(System.StringComparer.OrdinalIgnoreCase));
				subjects = SubjectLookup.FindByIdentifiers(subjectManager, new[] { eet.TaxIdNumber, eet.Eic });
			}
			if (subjects.Count == 0) {
				// For Unsent a missing subject is only a warning, so the query stays valid with an
				// empty subject list.
				if (request.Query == DeliveryQueryType.Unsent) {
					warning = "Subjekt s DIČ/EIC " + identifiers + " neexistuje.";
				} else {
					errors.Add("Subjekt s DIČ/EIC " + identifiers + " neexistuje.");
				}
			}
			return Sort(subjects);
		}

		/// <summary>Subjekty setříděné stabilně podle názvu.</summary>
		private static List<SubjectInfo> Sort(IEnumerable<SubjectInfo> subjects) {
			// Id breaks ties between equal names, so the order is the same on every run.
			return subjects.OrderBy(s => s.Name, System.StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s.Id, System.StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>Klíč INI v podání vhodném pro chybovou hlášku (včetně volby příkazové řádky).</summary>
		private static string FormatKey(string key) {
			return (ReceiptRequestReader.ParameterNames.TryGetValue(key, out string name)) ? ("/" + name + ": (" + key + "=)") : (key + "=");
		}
	}
}
