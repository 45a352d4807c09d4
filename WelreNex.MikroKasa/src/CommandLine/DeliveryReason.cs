using System;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Human readable reason why a receipt is not delivered and what should be done.
    /// </summary>
    public static class DeliveryReason
    {
        // Format of the dismissal time.
        private const string DATE_TIME_FORMAT = "d. M. yyyy H:mm:ss";

        /// <summary>
        /// Reason for a delivery that is not accepted (Null for an accepted one).
        /// Overdue age is the configured timespan after which is the delivery considered overdue (if set).
        /// </summary>
        public static string? Describe(DeliveryRecord record, TimeSpan? overdueAge = null)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            // A blank error counts as none, so WithError never writes ": " with nothing after it.
            // Trimming makes the final punctuation check see the real last character.
            string? error = string.IsNullOrWhiteSpace(record.LastError) ? null : record.LastError!.Trim();

            string text;
            switch (record.Status)
            {
                // Accepted receipt - explanation serves unaccepted ones only.
                case DeliveryStatus.Delivered:
                    return null;

                // Waits for the first attempt, or a temporary error that the application
                // retries - by itself.
                case DeliveryStatus.Pending:
                    // The first-attempt text needs both zero attempts and no error. An error
                    // recorded before any attempt still reads as a temporary error.
                    text = record.Attempts == 0 && error == null
                        ? "Čeká na první odeslání."
                        : WithError("Dočasná chyba, odeslání se opakuje automaticky", error);
                    break;

                // The target system refused the stored data (operator decision needed).
                case DeliveryStatus.ActionRequired:
                    text = WithError("Vyžaduje zásah v programu mikroKASA", error);
                    break;

                // Dismissed by the user - with the time and the user's note.
                case DeliveryStatus.Dismissed:
                    // Returns directly, so a dismissed record never gets the overdue sentence even
                    // when an age is passed.
                    return DescribeDismissed(record);

                // The target system refused the receipt - with the EET error code when known.
                case DeliveryStatus.Failed:
                    // Only EET data carries an error code; a prireTra refusal has no code in the
                    // text.
                    int? code = (record.Data as EetDeliveryData)?.ErrorCode;
                    string refusal = WithError(DeliveryService.GetTargetName(record.Target)
                        + " účtenku odmítlo" + (code != null ? $" (kód {code})" : ""), error);

                    // Unresolved refusal: the receipt waits for a decision in the application.
                    text = refusal + " Znovu ji lze odeslat jen v programu (okno Neodeslané účtenky).";
                    break;

                default:
                    // A status without a case throws instead of returning an empty reason.
                    throw new ArgumentOutOfRangeException(nameof(record), record.Status, "Neznámý stav odeslání.");
            }

            // Receipt waiting longer than the configured time.
            if (overdueAge != null)
            {
                // Added as a second sentence after the dot that WithError already put at the end.
                text += $" Účtenka čeká déle než {FormatDays(overdueAge.Value)}.";
            }

            return text;
        }

        private static string DescribeDismissed(DeliveryRecord record)
        {
            string text = "Vyřazeno z odesílání v programu mikroKASA";
            if (record.DismissedAt != null)
            {
                text += " (" + record.DismissedAt.Value.ToString(DATE_TIME_FORMAT, AppCulture.Czech) + ")";
            }

            // A blank note is treated as none, so the text ends with a plain dot.
            string? note = string.IsNullOrWhiteSpace(record.DismissNote) ? null : record.DismissNote!.Trim();
            return WithError(text, note);
        }

        /// <summary>
        /// Connect a reason with an error text - the result is one sentence with a dot at the end.
        /// </summary>
        private static string WithError(string text, string? error)
        {
            if (error == null)
            {
                return text + ".";
            }

            // The error is never empty here, because both callers pass only trimmed non-blank text
            // or null, so the last index exists. A text ending in . ! or ? gets no extra dot.
            char lastChar = error[error.Length - 1];
            return text + ": " + error + (
                lastChar == '.' || lastChar == '!' || lastChar == '?' ? "" : ".");
        }

        private static string FormatDays(TimeSpan age)
        {
            // Rounded to whole days, with a minimum of 1. Math.Round rounds halves to even: 36
            // hours (1.5) gives 2, 60 hours (2.5) gives 2, and 6 hours (0.25) gives 1.
            int days = Math.Max(1, (int)Math.Round(age.TotalDays));
            // Czech plural forms: 1 den, 2 to 4 dny, 5 and more dní.
            return days == 1 ? "1 den" : days <= 4 ? $"{days} dny" : $"{days} dní";
        }
    }
}
