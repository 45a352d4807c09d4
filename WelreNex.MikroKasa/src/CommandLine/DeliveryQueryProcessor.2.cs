using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.CommandLine {
	/// <summary>
	/// Zpracování dotazu na stav odeslání účtenek (neodeslané / stav
	/// účtenky) ze seznamu tržeb subjektu.
	/// </summary>
	public sealed class DeliveryQueryProcessor {
		/// <summary>Správa subjektů.</summary>
		private readonly ISubjectManager m_subjectManager;
		/// <summary>Služba odesílání účtenek.</summary>
		private readonly IDeliveryService m_deliveryService;
		/// <summary>Hodiny modelu (aktuální dotazovací čas).</summary>
		private readonly IClock m_clock;

		public DeliveryQueryProcessor(ISubjectManager subjectManager, IDeliveryService deliveryService, IClock clock) {
			m_subjectManager = subjectManager ?? throw new ArgumentNullException(nameof(subjectManager));
			m_deliveryService = deliveryService ?? throw new ArgumentNullException(nameof(deliveryService));
			m_clock = clock ?? throw new ArgumentNullException(nameof(clock));
		}

		/// <summary>
		/// Zpracuje předem ověřený dotaz (položky <see cref="DeliveryQueryValidation.SubjectIds"/> jsou v době volání v správě subjektů).
		/// </summary>
		public ReceiptResult Process(DeliveryQueryValidation query) {
			if (query == null) {
				throw new ArgumentNullException(nameof(query));
			}
			// A query that is marked valid but has no Query type is still answered as invalid
			// input.
			if (!query.IsValid || (query.Request.Query == null)) {
				return ReceiptResult.InvalidInput(query.Errors, null);
			}
			List<SubjectContext> subjects = query.SubjectIds.Select(m_subjectManager.GetContext).ToList();
			// Every query type other than Unsent is treated as a status lookup by ExternalId.
			return (query.Request.Query.Value != DeliveryQueryType.Unsent) ? FindStatus(subjects, query.Request.ExternalId) : CountUnsent(subjects, query.Warning);
		}

		/// <summary>Započítá neodeslané rozsahy subjektů do výsledku.</summary>
		private ReceiptResult CountUnsent(IReadOnlyList<SubjectContext> subjects, string warning) {
			List<string> warnings = new List<string>();
			if (warning != null) {
				warnings.Add(warning);
			}
			DateTime now = m_clock.Now;
			List<UnsentCounts> subjectCounts = new List<UnsentCounts>();
			foreach (SubjectContext subject in subjects) {
				IList<DeliveryOverview> overview;
				// A journal that cannot be read adds a warning and skips only that subject. The
				// other subjects are still counted.
				try {
					overview = subject.Journal.GetUnsentOverview();
				} catch (Exception ex) {
					warnings.Add(FormatJournalError(subject, ex));
					continue;
				}
				Preferences preferences = subject.PreferencesStore.Current;
				UnsentCounts counts = new UnsentCounts {
					SubjectId = subject.Id,
					SubjectName = subject.Name,
					TaxIdNumber = preferences.TaxIdNumber,
					Eic = preferences.Eic,
				};
				TimeSpan? overdueAge = GetOverdueAge(subject);
				// Only deliveries to the EET target are counted as unsent.
				foreach (DeliveryOverview item in overview.Where(o => o.Delivery.Target == DeliveryTarget.Eet)) {
					counts.Add(item.Delivery.Status, IsOverdue(item.Delivery, overdueAge, now), item.IssuedAt);
				}
				subjectCounts.Add(counts);
			}
			// A subject Id is returned only when exactly one subject was queried.
			return new ReceiptResult(ReceiptResultStatus.Queried, null, JoinWarnings(warnings), subjects.Count == 1 ? subjects[0].Id : null, null, null, null, null, null, null, new UnsentSummary(subjectCounts), null);
		}

		/// <summary>Najde účtenku podle identifikátoru (nejnovější verze) a vrátí stav jejího odeslání.</summary>
		private ReceiptResult FindStatus(IReadOnlyList<SubjectContext> subjects, string externalId) {
			DateTime now;
			List<string> warnings = new List<string>();
			List<KeyValuePair<SubjectContext, ReceiptData>> matches = new List<KeyValuePair<SubjectContext, ReceiptData>>();
			foreach (SubjectContext subject in subjects) {
				try {
					matches.AddRange(subject.Journal.FindByExternalId(externalId).Select(receipt => new KeyValuePair<SubjectContext, ReceiptData>(subject, receipt)));
				} catch (Exception ex) {
					warnings.Add(FormatJournalError(subject, ex));
				}
			}
			if (matches.Count == 0) {
				// When nothing is found and some journal failed, IssueFailed is returned instead of
				// NotFound, because the failed journal may hold the receipt.
				return (warnings.Count > 0)
					? new ReceiptResult(ReceiptResultStatus.IssueFailed, warnings, null, null, null, null, null, null, null, 0, null, null)
					: new ReceiptResult(ReceiptResultStatus.NotFound, null, null, null, null, null, null, null, null, 0, null, null);
			}
			// The newest IssuedAt wins. OrderByDescending is stable, so on equal times the first
			// match in subject order wins.
			KeyValuePair<SubjectContext, ReceiptData> match = matches.OrderByDescending(pair => pair.Value.IssuedAt).First();
			SubjectContext matchedSubject = match.Key;
			ReceiptData matchedReceipt = match.Value;
			if (matches.Count > 1) {
				// This warning is inserted first so it precedes any journal-read warnings.
				warnings.Insert(0, "Identifikátor " + externalId + " má " + FormatReceiptCount(matches.Count) + ", vrácena nejnovější.");
			}
			IReadOnlyList<ReceiptDeliveryResult> deliveries = null;
			try {
				now = m_clock.Now;
				// The overdue age is looked up per delivery target, unlike CountUnsent, which
				// always uses EET.
				deliveries = matchedSubject.Journal.GetDeliveries(matchedReceipt.Id).Select(record => ReceiptDeliveryResult.From(record, GetOverdueAge(matchedSubject, record.Target), now)).ToList();
			} catch (Exception ex) {
				warnings.Add("Stav odeslání účtenky nelze přečíst ze seznamu tržeb subjektu " + matchedSubject.Name + ": " + ex.Message);
			}
			return new ReceiptResult(ReceiptResultStatus.Queried, null, JoinWarnings(warnings), matchedSubject.Id, matchedReceipt.Id, matchedReceipt.Number, matchedReceipt.IssuedAt, matchedReceipt.TotalAmount, deliveries, matches.Count, null, matchedReceipt.Payments?.FirstOrDefault()?.Method);
		}

		/// <summary>Doba režimu zpoždění subjektu (nebo null bez režimu nebo při chybném nastavení).</summary>
		private TimeSpan? GetOverdueAge(SubjectContext subject, DeliveryTarget target = DeliveryTarget.Eet) {
			try {
				return m_deliveryService.GetOverdueAge(subject, target);
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>Je záznam v době dotazu starší než doba režimu zpoždění?</summary>
		private static bool IsOverdue(DeliveryRecord record, TimeSpan? overdueAge, DateTime now) {
			// The boundary counts as overdue: with an age of 48 h, a record created exactly 48 h
			// before now is overdue.
			return (overdueAge != null) && (now - record.CreatedAt >= overdueAge.Value);
		}

		/// <summary>Text chyby čtení seznamu tržeb pro varování výsledku.</summary>
		private static string FormatJournalError(SubjectContext subject, Exception ex) {
			return "Seznam tržeb subjektu " + subject.Name + " nelze přečíst: " + ex.Message;
		}

		/// <summary>Spojí varování do jednoho textu.</summary>
		private static string JoinWarnings(IEnumerable<string> warnings) {
			return string.Join(" | ", warnings);
		}

		/// <summary>Vyjádří počet nalezených účtenek česky (2-4 účtenky, jinak účtenek).</summary>
		private static string FormatReceiptCount(int count) {
			// Czech plural: 3 gives "3 účtenky", 5 gives "5 účtenek". It is called only with a
			// count of 2 or more.
			return (count >= 2) && (count <= 4) ? count + " účtenky" : count + " účtenek";
		}
	}
}
