/*
 * Builds the read-only content of the EET delivery detail window from one delivery record. The
 * constructor reads the record's data once and fills three fixed lists: what was sent, how the
 * delivery ended, and one row per send attempt. When the record carries no EET data, an empty
 * EetDeliveryData stands in so that every field lookup still works, and HasData reports the gap.
 * Attempt rows format their own values on each property read and reuse FormatWarnings from the
 * detail class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Okno s odeslanými daty a pokusy o EET účtenky z deníku.
    ///
    /// Tři části. <see cref="SentFields"/> je to, <b>co se odeslalo</b>.
    /// <see cref="ResultFields"/> je, <b>jak to skončilo</b>. A <see cref="Attempts"/> jsou
    /// jednotlivé pokusy o odeslání.
    /// </summary>
    public sealed class JournalEetDetailViewModel
    {
        /// <summary>
        /// Only delivery is checked for null; a null receiptNumber just leaves the title ending
        /// after "účtenka ".
        /// </summary>
        public JournalEetDetailViewModel(string receiptNumber, DeliveryRecord delivery)
        {
            if (delivery == null)
            {
                throw new ArgumentNullException(nameof(delivery));
            }

            Title = "Odeslané údaje – účtenka " + receiptNumber;

            // The "as" cast gives null both when Data is missing and when it holds data of another
            // type, so both cases are handled as "no EET data".
            var data = delivery.Data as EetDeliveryData;
            // Any status other than Delivered counts as an error. Only then does the delivery's
            // LastError fill the Chyba field, and only when the data has no ErrorText.
            var hasError = delivery.Status != DeliveryStatus.Delivered;
            HasData = data != null;

            if (data == null)
            {
                data = new EetDeliveryData();
            }

            SentFields = new[]
            {
                new JournalDetailField("EIC", data.Eic),
                new JournalDetailField("Pověřující EIC", data.DelegatingEic),
                new JournalDetailField("Více poplatníků",
                    data.IsMultipleTaxpayers.HasValue ? DeliveryTexts.GetYesNoText(data.IsMultipleTaxpayers) : null),
                new JournalDetailField("Provozovna", data.UnitId),
                new JournalDetailField("Pokladna", data.CashRegisterId),
                new JournalDetailField("Pořadové číslo", data.SerialNumber),
                new JournalDetailField("Datum tržby", HasData ? JournalFormat.FormatDateTime(data.RevenueTime) : null),
                new JournalDetailField("Celková částka", HasData ? FormatAmount(data.TotalAmount) : null),
                new JournalDetailField("K čerpání", FormatAmount(data.AmountForLaterDrawing)),
                new JournalDetailField("Čerpáno", FormatAmount(data.LaterDrawingAmount)),
                new JournalDetailField("Prostředí",
                    HasData ? DeliveryTexts.GetEnvironmentText(data.Environment, data.IsVerification) : null),
                new JournalDetailField("Certifikát", data.CertificateThumbprint)
            };

            var results = new List<JournalDetailField>
            {
                new JournalDetailField("Stav", DeliveryTexts.GetStatusText(delivery.Status))
            };
            // The dismissal time and note are inserted right after Stav and only for dismissed
            // deliveries, so ResultFields changes length with the status.
            if (delivery.Status == DeliveryStatus.Dismissed)
            {
                results.Add(new JournalDetailField("Vyřazeno", JournalFormat.FormatDateTime(delivery.DismissedAt)));
                results.Add(new JournalDetailField("Poznámka k vyřazení", delivery.DismissNote));
            }
            results.AddRange(new[]
            {
                new JournalDetailField("Pokusy", delivery.Attempts.ToString(CultureInfo.InvariantCulture)),
                new JournalDetailField("POK", data.Pok),
                new JournalDetailField("Přijato", JournalFormat.FormatDateTime(data.ReceivedAt)),
                new JournalDetailField("Test",
                    data.IsTest.HasValue ? DeliveryTexts.GetYesNoText(data.IsTest) : null),
                new JournalDetailField("Kód chyby", data.ErrorCode?.ToString(CultureInfo.InvariantCulture)),
                new JournalDetailField("Chyba", data.ErrorText ?? (hasError ? delivery.LastError : null)),
                new JournalDetailField("Transaction Id", data.GlobalTransactionId),
                new JournalDetailField("Varování", FormatWarnings(data.Warnings)),
                new JournalDetailField("Nepotvrzené varování", delivery.Warning)
            });
            ResultFields = results;

            // A null attempt list becomes empty and null entries are skipped, so every row wraps a
            // non-null attempt and the row constructor never throws here.
            Attempts = (data.Attempts ?? Enumerable.Empty<EetAttemptData>())
                .Where(attempt => attempt != null)
                .Select(attempt => new EetAttemptItemViewModel(attempt))
                .ToList();
            Pok = data.Pok;
        }

        public string Title { get; }
        public bool HasData { get; }
        public IReadOnlyList<JournalDetailField> SentFields { get; }
        public IReadOnlyList<JournalDetailField> ResultFields { get; }
        public IReadOnlyList<EetAttemptItemViewModel> Attempts { get; }
        /// <summary>
        /// Count is fixed once the constructor finishes, so this value never changes.
        /// </summary>
        public bool HasAttempts => Attempts.Count > 0;

        /// <summary>
        /// POK, pokud jej EET vrátila.
        /// </summary>
        public string Pok { get; }

        /// <summary>
        /// Null input and null items are skipped; each remaining warning becomes "code: text" with
        /// the code in invariant form, joined by "; ". For example, codes 1 and 5 with texts A and
        /// B give "1: A; 5: B". With no warnings it returns null rather than an empty string, and
        /// Details relies on that null to leave out its warnings line.
        /// </summary>
        public static string FormatWarnings(IEnumerable<EetWarningData> warnings)
        {
            var texts = (warnings ?? Enumerable.Empty<EetWarningData>())
                .Where(warning => warning != null)
                .Select(warning => warning.Code.ToString(CultureInfo.InvariantCulture) + ": " + warning.Text)
                .ToList();
            return texts.Count == 0 ? null : string.Join("; ", texts);
        }

        private static string FormatAmount(decimal? amount)
        {
            // "C" formats the amount as currency in the Czech culture; null stays null so the
            // field is left blank.
            return amount.HasValue ? amount.Value.ToString("C", AppCulture.Czech) : null;
        }
    }

    /// <summary>
    /// Jeden řádek pokusů (<see cref="EetAttemptData"/>) v okně detailu.
    /// </summary>
    public sealed class EetAttemptItemViewModel
    {
        /// <summary>
        /// Rejects null at once, because every property below reads Attempt without its own check.
        /// </summary>
        public EetAttemptItemViewModel(EetAttemptData attempt)
        {
            Attempt = attempt ?? throw new ArgumentNullException(nameof(attempt));
        }

        /// <summary>
        /// The properties below are computed on each read, so they reflect Attempt at that moment.
        /// </summary>
        public EetAttemptData Attempt { get; }

        public string SentAtText => JournalFormat.FormatDateTime(Attempt.SentAt);
        public string ResultText => DeliveryTexts.GetAttemptResultText(Attempt.Result);
        public string FirstSendingText => DeliveryTexts.GetYesNoText(Attempt.IsFirstSending);
        public int? ErrorCode => Attempt.ErrorCode;
        public string ErrorText => Attempt.ErrorText;
        public string WarningsText => JournalEetDetailViewModel.FormatWarnings(Attempt.Warnings);
        public string GlobalTransactionId => Attempt.GlobalTransactionId;

        /// <summary>
        /// Podrobnosti pokusu.
        /// </summary>
        public string Details
        {
            get
            {
                // A missing UUID, thumbprint or transaction id is shown as "—" so every line keeps
                // its label. "D" prints the UUID as 32 hex digits separated by hyphens.
                var lines = new List<string>
                {
                    "UUID zprávy: " + (Attempt.MessageUuid?.ToString("D") ?? "—"),
                    "Certifikát: " + (Attempt.CertificateThumbprint ?? "—"),
                    "Transaction Id: " + (Attempt.GlobalTransactionId ?? "—")
                };
                // Each read of WarningsText formats the warnings again, here once for the test and
                // once more for the line.
                if (WarningsText != null)
                {
                    lines.Add("Varování: " + WarningsText);
                }
                return string.Join(Environment.NewLine, lines);
            }
        }
    }
}
