/*
 * Answers delivery queries whose subjects a validator has already resolved. It looks up each
 * subject id's context, then either tallies the unsent EET deliveries per subject or finds the
 * newest receipt with a given external id together with its delivery records. A journal that
 * cannot be read becomes a warning instead of aborting the query, so every outcome, including
 * partial failure, is reported through one ReceiptResult. How old a delivery must be to count as
 * overdue comes from the delivery service and is compared against one clock reading per query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Delivery queries – a read-only companion of the main processor. Executes the delivery-service queries (unsent counts, deliveries of
    /// a specific receipt) across subjects; writes no receipts, issues no numbers, sends nothing to
    /// the tax administration.
    /// </summary>
    public sealed class DeliveryQueryProcessor
    {
        public DeliveryQueryProcessor(ISubjectManager subjectManager, IDeliveryService deliveryService, IClock clock)
        {
            m_subjectManager = subjectManager ?? throw new ArgumentNullException(nameof(subjectManager));
            m_deliveryService = deliveryService ?? throw new ArgumentNullException(nameof(deliveryService));
            m_clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        private readonly ISubjectManager m_subjectManager;
        private readonly IDeliveryService m_deliveryService;
        private readonly IClock m_clock;

        /// <summary>Runs a validated delivery query; the receipt result describes the outcome.</summary>
        public ReceiptResult Process(DeliveryQueryValidation query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            // An invalid validation, or a valid one without a query type, yields InvalidInput
            // carrying the validation's errors.
            if (!query.IsValid || !query.Request.Query.HasValue)
            {
                return ReceiptResult.InvalidInput(query.Errors);
            }
            // Contexts follow the validator's order of SubjectIds, which sets both the order of
            // the per-subject results and the tie order in FindStatus.
            var subjects = query.SubjectIds.Select(m_subjectManager.GetContext).ToList();
            // Any query type other than Unsent is handled as a status lookup by external id.
            return query.Request.Query.Value == DeliveryQueryType.Unsent ? CountUnsent(subjects, query.Warning) : FindStatus(subjects, query.Request.ExternalId);
        }

        private ReceiptResult CountUnsent(IReadOnlyList<SubjectContext> subjects, string warning)
        {
            var warnings = new List<string>();
            // The validator's warning about an unmatched selector comes before any journal errors.
            if (warning != null)
            {
                warnings.Add(warning);
            }
            // Reading the clock once makes every overdue flag in this query use the same instant.
            var now = m_clock.Now;
            var subjectResults = new List<UnsentCounts>();
            foreach (var subject in subjects)
            {
                IList<DeliveryOverview> awaiting;
                try
                {
                    // A subject whose journal fails is left out of the summary entirely; only a
                    // warning records it.
                    awaiting = subject.Journal.GetUnsentOverview();
                }
                catch (Exception ex)
                {
                    warnings.Add(FormatJournalError(subject, ex));
                    continue;
                }
                var preferences = subject.PreferencesStore.Current;
                var subjectResult = new UnsentCounts { SubjectId = subject.Id, SubjectName = subject.Name, TaxIdNumber = preferences.TaxIdNumber, Eic = preferences.Eic };
                var overdueAge = GetOverdueAge(subject);
                // Only deliveries aimed at EET are counted; awaiting deliveries to other targets
                // are ignored.
                foreach (var item in awaiting.Where(o => o.Delivery.Target == DeliveryTarget.Eet))
                {
                    subjectResult.Add(item.Delivery.Status, IsOverdue(item.Delivery, overdueAge, now), item.IssuedAt);
                }
                subjectResults.Add(subjectResult);
            }
            // The subject id is filled only when exactly one subject was queried, even if its
            // journal could not be read. An empty warning list joins to "".
            return new ReceiptResult(ReceiptResultStatus.Queried, null, JoinWarnings(warnings), subjects.Count == 1 ? subjects[0].Id : null, unsentSummary: new UnsentSummary(subjectResults));
        }

        private ReceiptResult FindStatus(IReadOnlyList<SubjectContext> subjects, string externalId)
        {
            var warnings = new List<string>();
            var found = new List<KeyValuePair<SubjectContext, ReceiptData>>();
            foreach (var subject in subjects)
            {
                try
                {
                    // Matches from every readable journal are gathered and tagged with their
                    // subject, so the winner can be traced back to its journal.
                    found.AddRange(subject.Journal.FindByExternalId(externalId).Select(receipt => new KeyValuePair<SubjectContext, ReceiptData>(subject, receipt)));
                }
                catch (Exception ex)
                {
                    warnings.Add(FormatJournalError(subject, ex));
                }
            }
            // When no receipt was found and some journal could not be read, the receipt may be in
            // that journal. The result is therefore IssueFailed rather than NotFound.
            if (found.Count == 0)
            {
                return warnings.Count > 0
                    ? new ReceiptResult(ReceiptResultStatus.IssueFailed, warnings, null, null, null, null, null, null, null, 0)
                    : new ReceiptResult(ReceiptResultStatus.NotFound, null, null, null, null, null, null, null, null, 0);
            }
            // Newest by IssuedAt; because LINQ ordering is stable, a tie goes to the match found
            // first, in subject order and then journal order.
            var latest = found.OrderByDescending(pair => pair.Value.IssuedAt).First();
            var matchedSubject = latest.Key;
            var receipt = latest.Value;
            if (found.Count > 1)
            {
                // Inserted at the front so the note about duplicates leads any journal errors.
                warnings.Insert(0, $"Identifikátor {externalId} má {FormatReceiptCount(found.Count)}, vrácena nejnovější.");
            }
            IReadOnlyList<ReceiptDeliveryResult> deliveries = null;
            try
            {
                var now = m_clock.Now;
                // The overdue age is taken for each record's own target, not only EET. If reading
                // fails, deliveries stays null and the result is still Queried.
                deliveries = matchedSubject.Journal.GetDeliveries(receipt.Id).Select(record => ReceiptDeliveryResult.From(record, GetOverdueAge(matchedSubject, record.Target), now)).ToList();
            }
            catch (Exception ex)
            {
                warnings.Add($"Stav odeslání účtenky nelze přečíst ze seznamu tržeb subjektu {matchedSubject.Name}: {ex.Message}");
            }
            // Reports the total match count, and the payment method of the first payment, or null
            // when there are no payments.
            return new ReceiptResult(ReceiptResultStatus.Queried, null, JoinWarnings(warnings), matchedSubject.Id, receipt.Id, receipt.Number, receipt.IssuedAt, receipt.TotalAmount, deliveries, found.Count, paymentMethod: receipt.Payments?.FirstOrDefault()?.Method);
        }

        /// <summary>
        /// Defaults to EET, the target the unsent count uses.
        /// </summary>
        private TimeSpan? GetOverdueAge(SubjectContext subject, DeliveryTarget target = DeliveryTarget.Eet)
        {
            try
            {
                return m_deliveryService.GetOverdueAge(subject, target);
            }
            catch (Exception)
            {
                // A failure leaves the age unknown (nothing is reported as overdue).
                return null;
            }
        }

        private static bool IsOverdue(DeliveryRecord record, TimeSpan? overdueAge, DateTime now)
        {
            // With an age of 2 h, a record created at 10:00 is overdue at 12:00, since the check
            // uses ">="; an unknown age never counts as overdue.
            return overdueAge != null && now - record.CreatedAt >= overdueAge.Value;
        }

        private static string FormatJournalError(SubjectContext subject, Exception ex) => $"Seznam tržeb subjektu {subject.Name} nelze přečíst: {ex.Message}";

        private static string JoinWarnings(IEnumerable<string> warnings) => string.Join(" | ", warnings);

        private static string FormatReceiptCount(int count)
        {
            // Czech plural form: 2 to 4 takes "účtenky", any other count "účtenek". It is only
            // called with counts above one.
            return count >= 2 && count <= 4 ? $"{count} účtenky" : $"{count} účtenek";
        }
    }
}
