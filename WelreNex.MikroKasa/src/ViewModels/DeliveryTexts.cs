/*
 * Turns delivery-related enum values and flags into the Czech labels shown to the user.
 * GetStatusText, GetPrireTraStepText, GetPrireTraAttemptResultText, GetFilterText and
 * GetSearchFieldText throw ArgumentOutOfRangeException for a value they do not list.
 * GetAttemptResultText, GetSourceText and GetEnvironmentText fall back to a default label instead.
 * Status labels are reused by the filter labels, so a filter and the matching status read the
 * same.
 */
using System;

using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Texty stavů doručení a souvisejících údajů pro uživatele.
    /// </summary>
    public static class DeliveryTexts
    {
        /// <summary>
        /// Text doručení, které účtenku neodesílá.
        /// </summary>
        public const string NO_DELIVERY_TEXT = "Neodesílá se";

        /// <summary>
        /// Popisek stavu doručení.
        /// </summary>
        public static string GetStatusText(DeliveryStatus status)
        {
            // Every listed status has its own label; an unlisted value throws instead of yielding
            // an empty label.
            switch (status)
            {
                case DeliveryStatus.Pending: return "Čeká na odeslání";
                case DeliveryStatus.ActionRequired: return "Vyžaduje zásah";
                case DeliveryStatus.Failed: return "Odmítnuto";
                case DeliveryStatus.Delivered: return "Odesláno";
                case DeliveryStatus.Dismissed: return "Vyřazeno";
                default: throw new ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        /// <summary>
        /// Popisek stavu doručení; bez doručení se účtenka neodesílá.
        /// </summary>
        public static string GetStatusText(DeliveryRecord delivery)
        {
            // A receipt without a delivery record is one that is not sent, so null maps to
            // NO_DELIVERY_TEXT rather than throwing.
            return delivery == null ? NO_DELIVERY_TEXT : GetStatusText(delivery.Status);
        }

        /// <summary>
        /// Popisek zdroje účtenky.
        /// </summary>
        public static string GetSourceText(ReceiptSource source)
        {
            // Only CommandLine is singled out; every other source reads as the application.
            return source == ReceiptSource.CommandLine ? "Příkazová řádka" : "Aplikace";
        }

        /// <summary>
        /// Popisek výsledku pokusu o odeslání.
        /// </summary>
        public static string GetAttemptResultText(EetAttemptResult result)
        {
            switch (result)
            {
                case EetAttemptResult.Confirmed: return "Potvrzeno";
                case EetAttemptResult.Verified: return "Ověřeno";
                case EetAttemptResult.Rejected: return "Odmítnuto";
                case EetAttemptResult.NetworkFailure: return "Chyba sítě";
                // Any result not listed above is shown as invalid data, rather than throwing as
                // the other switches do.
                default: return "Chybná data";
            }
        }

        /// <summary>
        /// Popisek kroku odeslání.
        /// </summary>
        public static string GetPrireTraStepText(PrireTraStep step)
        {
            switch (step)
            {
                case PrireTraStep.Create: return "Založení";
                case PrireTraStep.Complete: return "Dokončení";
                // An unlisted step throws, so a new step cannot silently get no label.
                default: throw new ArgumentOutOfRangeException(nameof(step), step, null);
            }
        }

        /// <summary>
        /// Popisek výsledku pokusu o odeslání.
        /// </summary>
        public static string GetPrireTraAttemptResultText(PrireTraAttemptResult result)
        {
            switch (result)
            {
                case PrireTraAttemptResult.Succeeded: return "Provedeno";
                case PrireTraAttemptResult.Rejected: return "Odmítnuto";
                case PrireTraAttemptResult.Unauthorized: return "Neplatný klíč";
                case PrireTraAttemptResult.NotFound: return "Polotovar nenalezen";
                case PrireTraAttemptResult.ServerError: return "Chyba serveru";
                case PrireTraAttemptResult.NetworkFailure: return "Chyba sítě";
                case PrireTraAttemptResult.InvalidResponse: return "Neplatná odpověď";
                // As in the other switches, an unlisted result throws rather than showing a
                // generic text.
                default: throw new ArgumentOutOfRangeException(nameof(result), result, null);
            }
        }

        /// <summary>
        /// Popisek prostředí.
        /// </summary>
        public static string GetEnvironmentText(EetEnvironment environment, bool isVerification)
        {
            // Any environment other than Playground is labelled as production. The verification
            // flag adds a suffix, e.g. Playground with true gives "Playground (ověřovací)".
            string text = environment == EetEnvironment.Playground ? "Playground" : "Produkce";
            return isVerification ? text + " (ověřovací)" : text;
        }

        /// <summary>
        /// Popisek volby filtru deníku.
        /// </summary>
        public static string GetFilterText(DeliveryFilter filter)
        {
            switch (filter)
            {
                case DeliveryFilter.All: return "Vše";
                // Same text as a null delivery in GetStatusText, so this filter reads like the
                // status shown for such receipts.
                case DeliveryFilter.NoDelivery: return NO_DELIVERY_TEXT;
                case DeliveryFilter.Delivered: return GetStatusText(DeliveryStatus.Delivered);
                // Unsent, Overdue and WithWarning get their own labels, since none of them is tied
                // to a single status value.
                case DeliveryFilter.Unsent: return "Neodeslané";
                case DeliveryFilter.Pending: return GetStatusText(DeliveryStatus.Pending);
                case DeliveryFilter.ActionRequired: return GetStatusText(DeliveryStatus.ActionRequired);
                case DeliveryFilter.Failed: return GetStatusText(DeliveryStatus.Failed);
                case DeliveryFilter.Dismissed: return GetStatusText(DeliveryStatus.Dismissed);
                case DeliveryFilter.Overdue: return "Staré neodeslané";
                case DeliveryFilter.WithWarning: return "S varováním";
                default: throw new ArgumentOutOfRangeException(nameof(filter), filter, null);
            }
        }

        /// <summary>
        /// Popisek hledaného pole seznamu tržeb.
        /// </summary>
        public static string GetSearchFieldText(JournalSearchField field)
        {
            switch (field)
            {
                case JournalSearchField.All: return "Vše";
                case JournalSearchField.Number: return "Číslo";
                case JournalSearchField.ExternalId: return "Externí Id";
                case JournalSearchField.TaxIdNumber: return "DIČ";
                case JournalSearchField.Eic: return "EIC";
                case JournalSearchField.BusinessId: return "Provozovna";
                case JournalSearchField.CashRegisterId: return "Pokladna";
                // An unlisted field throws instead of showing an empty option.
                default: throw new ArgumentOutOfRangeException(nameof(field), field, null);
            }
        }

        /// <summary>
        /// Text boolean příznaku, Null se zobrazí jako pomlčka.
        /// </summary>
        public static string GetYesNoText(bool? value)
        {
            // Null shows an em dash, the same placeholder JournalDetailField uses for empty
            // values.
            return value.HasValue ? (value.Value ? "Ano" : "Ne") : "—";
        }
    }
}
