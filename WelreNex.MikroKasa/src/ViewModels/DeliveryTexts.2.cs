/*
 * Maps delivery-related enum values to the Czech texts shown in the UI. Most switches throw
 * ArgumentOutOfRangeException for a value they do not list. GetAttemptResultText instead falls
 * back to a generic text, and GetSourceText and GetEnvironmentText treat every unlisted value as
 * the other option. Filters that correspond to a status reuse GetStatusText, so the filter list
 * and the status column always read the same.
 */
using System;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.ViewModels
{
    public static class DeliveryTexts
    {
        /// <summary>
        /// Shared by GetStatusText for a missing delivery record and by the WithoutDelivery filter,
        /// so both show the same wording.
        /// </summary>
        public const string NO_DELIVERY_TEXT = "Neodesílá se";

        public static string GetStatusText(DeliveryStatus status)
        {
            switch (status)
            {
                case DeliveryStatus.Pending: return "Čeká na odeslání";
                case DeliveryStatus.RequiresIntervention: return "Vyžaduje zásah";
                case DeliveryStatus.Rejected: return "Odmítnuto";
                case DeliveryStatus.Sent: return "Odesláno";
                case DeliveryStatus.Dismissed: return "Vyřazeno";
                // An unlisted status fails loudly instead of showing an empty text.
                default: throw new ArgumentOutOfRangeException("status", status, null);
            }
        }

        /// <summary>
        /// Účtenka bez záznamu o odesílání má text NO_DELIVERY_TEXT.
        /// </summary>
        public static string GetStatusText(DeliveryRecord delivery)
        {
            // A null record means the receipt has no delivery, not an error.
            return delivery == null ? NO_DELIVERY_TEXT : GetStatusText(delivery.Status);
        }

        public static string GetSourceText(ReceiptSource source)
        {
            // Any source other than CommandLine is shown as the application.
            return source == ReceiptSource.CommandLine ? "Příkazová řádka" : "Aplikace";
        }

        public static string GetAttemptResultText(EetAttemptResult result)
        {
            switch (result)
            {
                case EetAttemptResult.Confirmed: return "Potvrzeno";
                case EetAttemptResult.Verified: return "Ověřeno";
                case EetAttemptResult.Rejected: return "Odmítnuto";
                case EetAttemptResult.NetworkError: return "Chyba sítě";
                // Any result not listed above, including a value added later, falls back to the
                // invalid-data text instead of throwing.
                default: return "Chybná data";
            }
        }

        public static string GetPrireTraStepText(PrireTraStep step)
        {
            switch (step)
            {
                case PrireTraStep.Create: return "Založení";
                case PrireTraStep.Complete: return "Dokončení";
                default: throw new ArgumentOutOfRangeException("step", step, null);
            }
        }

        public static string GetPrireTraAttemptResultText(PrireTraAttemptResult result)
        {
            switch (result)
            {
                case PrireTraAttemptResult.Completed: return "Provedeno";
                case PrireTraAttemptResult.Rejected: return "Odmítnuto";
                case PrireTraAttemptResult.InvalidKey: return "Neplatný klíč";
                case PrireTraAttemptResult.ReceiptDraftNotFound: return "Polotovar nenalezen";
                case PrireTraAttemptResult.ServerError: return "Chyba serveru";
                case PrireTraAttemptResult.NetworkError: return "Chyba sítě";
                case PrireTraAttemptResult.InvalidResponse: return "Neplatná odpověď";
                default: throw new ArgumentOutOfRangeException("result", result, null);
            }
        }

        public static string GetEnvironmentText(EetEnvironment environment, bool isVerification)
        {
            // Only Playground keeps its own name; every other environment is shown as production.
            // For example, Playground with isVerification true gives "Playground (ověřovací)".
            string text = environment == EetEnvironment.Playground ? "Playground" : "Produkce";
            return isVerification ? text + " (ověřovací)" : text;
        }

        public static string GetFilterText(DeliveryFilter filter)
        {
            switch (filter)
            {
                case DeliveryFilter.All: return "Vše";
                // The status-based filters below delegate to GetStatusText so their labels stay
                // identical to the status texts.
                case DeliveryFilter.WithoutDelivery: return NO_DELIVERY_TEXT;
                case DeliveryFilter.Sent: return GetStatusText(DeliveryStatus.Sent);
                case DeliveryFilter.Unsettled: return "Neodeslané";
                case DeliveryFilter.PendingOrNotSent: return GetStatusText(DeliveryStatus.Pending);
                case DeliveryFilter.RequiresIntervention: return GetStatusText(DeliveryStatus.RequiresIntervention);
                case DeliveryFilter.Rejected: return GetStatusText(DeliveryStatus.Rejected);
                case DeliveryFilter.Dismissed: return GetStatusText(DeliveryStatus.Dismissed);
                // Filters with no matching status have their own texts.
                case DeliveryFilter.StalePending: return "Staré neodeslané";
                case DeliveryFilter.WithWarning: return "S varováním";
                default: throw new ArgumentOutOfRangeException("filter", filter, null);
            }
        }

        public static string GetSearchFieldText(JournalSearchField field)
        {
            switch (field)
            {
                case JournalSearchField.All: return "Vše";
                case JournalSearchField.ReceiptNumber: return "Číslo";
                case JournalSearchField.CashRegister: return "Pokladna";
                case JournalSearchField.ExternalId: return "Externí Id";
                case JournalSearchField.TaxId: return "DIČ";
                case JournalSearchField.Eic: return "EIC";
                case JournalSearchField.Place: return "Provozovna";
                default: throw new ArgumentOutOfRangeException("field", field, null);
            }
        }

        public static string GetYesNoText(bool? value)
        {
            // Three states: null shows a dash, true shows yes and false shows no.
            return value == null ? "—" : (value.Value ? "Ano" : "Ne");
        }
    }
}
