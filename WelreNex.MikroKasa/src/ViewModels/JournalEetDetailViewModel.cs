/*
 * Builds the read-only detail view of one receipt's EET delivery from a DeliveryRecord. The
 * constructor uses the record's Data only when it is EetDeliveryData, and splits it into two field
 * lists: what was sent and what came back. It also makes one item per recorded attempt. Each
 * EetAttemptItemViewModel wraps one attempt and recomputes its texts on every property read. Both
 * types share FormatWarnings, so warnings read the same in the result list and in each attempt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    public sealed class JournalEetDetailViewModel
    {
        public JournalEetDetailViewModel(string receiptNumber, DeliveryRecord delivery)
        {
            if (delivery == null)
                throw new ArgumentNullException("delivery");

            this.Title = "Odeslané údaje – účtenka " + receiptNumber;

            // The as cast yields null when Data is missing or of another type. HasData records
            // that before the next steps replace it with an empty object, so the field lists below
            // can read members without null checks.
            var data = delivery.Data as EetDeliveryData;
            // Any status other than Delivered counts as an error. LastError is shown only in that case,
            // and only when the data carries no error text of its own.
            var hasError = delivery.Status != DeliveryStatus.Delivered;
            this.HasData = data != null;
            data = data ?? new EetDeliveryData();

            this.SentFields = new[]
            {
                new JournalDetailField("EIC", data.Eic),
                new JournalDetailField("Pověřující EIC", data.DelegatingEic),
                new JournalDetailField("Více poplatníků", data.IsMultipleTaxpayers.HasValue
                    ? DeliveryTexts.GetYesNoText(data.IsMultipleTaxpayers.Value)
                    : null),
                new JournalDetailField("Provozovna", data.UnitId),
                new JournalDetailField("Pokladna", data.CashRegisterId),
                new JournalDetailField("Pořadové číslo", data.SerialNumber),
                new JournalDetailField("Datum tržby", this.HasData ? JournalFormat.FormatDateTime(data.RevenueTime) : null),
                new JournalDetailField("Celková částka", this.HasData ? FormatAmount(data.TotalAmount) : null),
                new JournalDetailField("K čerpání", FormatAmount(data.AmountForLaterDrawing)),
                new JournalDetailField("Čerpáno", FormatAmount(data.LaterDrawingAmount)),
                new JournalDetailField("Prostředí", this.HasData ? DeliveryTexts.GetEnvironmentText(data.Environment, data.IsVerification) : null),
                new JournalDetailField("Certifikát", data.CertificateThumbprint)
            };

            var resultFields = new List<JournalDetailField> { new JournalDetailField("Stav", DeliveryTexts.GetStatusText(delivery.Status)) };
            // Dismissal time and note are inserted right after Stav, and only for Dismissed
            // records. All other records keep the same field order without them.
            if (delivery.Status == DeliveryStatus.Dismissed)
            {
                resultFields.Add(new JournalDetailField("Vyřazeno", JournalFormat.FormatDateTime(delivery.DismissedAt)));
                resultFields.Add(new JournalDetailField("Poznámka k vyřazení", delivery.DismissNote));
            }
            resultFields.AddRange(new[]
            {
                new JournalDetailField("Pokusy", delivery.Attempts.ToString(CultureInfo.InvariantCulture)),
                new JournalDetailField("POK", data.Pok),
                new JournalDetailField("Přijato", JournalFormat.FormatDateTime(data.ReceivedAt)),
                new JournalDetailField("Test", data.IsTest.HasValue ? DeliveryTexts.GetYesNoText(data.IsTest.Value) : null),
                new JournalDetailField("Kód chyby", data.ErrorCode.HasValue ? data.ErrorCode.Value.ToString(CultureInfo.InvariantCulture) : null),
                new JournalDetailField("Chyba", data.ErrorText ?? (hasError ? delivery.LastError : null)),
                new JournalDetailField("Transaction Id", data.GlobalTransactionId),
                new JournalDetailField("Varování", FormatWarnings(data.Warnings)),
                new JournalDetailField("Nepotvrzené varování", delivery.Warning)
            });
            this.ResultFields = resultFields;

            // A null attempt collection gives an empty list. Null entries are dropped first,
            // because the EetAttemptItemViewModel constructor throws on null.
            this.Attempts = (data.Attempts ?? Enumerable.Empty<EetAttemptData>())
                .Where(attempt => attempt != null)
                .Select(attempt => new EetAttemptItemViewModel(attempt))
                .ToList();
            this.Pok = data.Pok;
        }

        public string Title { get; }

        public bool HasData { get; }

        public IReadOnlyList<JournalDetailField> SentFields { get; }

        public IReadOnlyList<JournalDetailField> ResultFields { get; }

        public IReadOnlyList<EetAttemptItemViewModel> Attempts { get; }

        public bool HasAttempts
        {
            get { return this.Attempts.Count > 0; }
        }

        public string Pok { get; }

        /// <summary>
        /// Each non-null warning becomes "code: text", joined with "; ". For example, code 1 with
        /// text A and code 5 with text B give "1: A; 5: B". A null or empty input, or one holding
        /// only nulls, returns null rather than an empty string, so callers can test for null.
        /// </summary>
        public static string FormatWarnings(IEnumerable<EetWarningData> warnings)
        {
            var items = (warnings ?? Enumerable.Empty<EetWarningData>())
                .Where(warning => warning != null)
                .Select(warning => warning.Code.ToString(CultureInfo.InvariantCulture) + ": " + warning.Text)
                .ToList();

            return items.Count == 0 ? null : string.Join("; ", items);
        }

        private static string FormatAmount(decimal? amount)
        {
            // The "C" format with the Czech culture renders the amount as currency in that
            // culture's style. A missing amount stays null instead of becoming zero.
            return amount.HasValue ? amount.Value.ToString("C", AppCulture.Czech) : null;
        }
    }

    public sealed class EetAttemptItemViewModel
    {
        public EetAttemptItemViewModel(EetAttemptData attempt)
        {
            // A null attempt is rejected here because every property below dereferences Attempt.
            this.Attempt = attempt ?? throw new ArgumentNullException("attempt");
        }

        public EetAttemptData Attempt { get; }

        public string SentAtText
        {
            // Formatted on each read; a null SentAt shows as an empty string through
            // JournalFormat.
            get { return JournalFormat.FormatDateTime(this.Attempt.SentAt); }
        }

        public string ResultText
        {
            get { return DeliveryTexts.GetAttemptResultText(this.Attempt.Result); }
        }

        public string FirstSendingText
        {
            get { return DeliveryTexts.GetYesNoText(this.Attempt.IsFirstSending); }
        }

        public int? ErrorCode
        {
            get { return this.Attempt.ErrorCode; }
        }

        public string ErrorText
        {
            get { return this.Attempt.ErrorText; }
        }

        public string WarningsText
        {
            get { return JournalEetDetailViewModel.FormatWarnings(this.Attempt.Warnings); }
        }

        public string GlobalTransactionId
        {
            get { return this.Attempt.GlobalTransactionId; }
        }

        /// <summary>
        /// Combines message UUID, certificate thumbprint and transaction id into one multi-line
        /// text. Each missing value shows as a dash, so every line keeps its label.
        /// </summary>
        public string Details
        {
            get
            {
                var parts = new List<string>();
                parts.Add("UUID zprávy: " + (this.Attempt.MessageUuid.HasValue
                    ? this.Attempt.MessageUuid.Value.ToString("D")
                    : "—"));
                parts.Add("Certifikát: " + (this.Attempt.CertificateThumbprint ?? "—"));
                parts.Add("Transaction Id: " + (this.Attempt.GlobalTransactionId ?? "—"));
                // The warnings line appears only when FormatWarnings found at least one warning.
                // WarningsText is recomputed on each read, so it is formatted twice here.
                if (this.WarningsText != null)
                    parts.Add("Varování: " + this.WarningsText);
                return string.Join(Environment.NewLine, parts);
            }
        }
    }
}
