/*
 * Builds read-only display data for the journal detail of one delivery to the PrireTra target: a
 * title, an ordered list of labelled fields and a list of send attempts. The constructor reads the
 * DeliveryRecord together with its PrireTraDeliveryData payload, and computes the title and fields
 * once as strings. Each attempt is wrapped in PrireTraAttemptItemViewModel, which formats its
 * values from the wrapped attempt on every read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.ViewModels
{
    public sealed class JournalPrireTraDetailViewModel
    {
        public JournalPrireTraDetailViewModel(
            string receiptNumber,
            DeliveryRecord delivery)
        {
            // Only the delivery is required. A null receiptNumber just leaves the title ending in
            // a space, because string concatenation treats null as empty.
            if (delivery == null)
            {
                throw new ArgumentNullException(nameof(delivery));
            }

            Title = "Účetní polotovar – účtenka " + receiptNumber;
            // Data of another type, or none, gives an empty PrireTraDeliveryData, so the fields
            // below show empty values and no exception is thrown.
            var data = delivery.Data as PrireTraDeliveryData
                ?? new PrireTraDeliveryData();
            // Only a delivery that is not delivered may show the record's LastError in the error
            // field.
            var includesError = delivery.Status != DeliveryStatus.Delivered;
            // Stav is always the first field. For a dismissed delivery the two dismissal fields
            // follow it, so the list holds ten fields instead of eight.
            var fields = new List<JournalDetailField>
            {
                new JournalDetailField(
                    "Stav",
                    DeliveryTexts.GetStatusText(delivery.Status))
            };
            if (delivery.Status == DeliveryStatus.Dismissed)
            {
                fields.Add(new JournalDetailField(
                    "Vyřazeno",
                    JournalFormat.FormatDateTime(delivery.DismissedAt)));
                fields.Add(new JournalDetailField(
                    "Poznámka k vyřazení",
                    delivery.DismissNote));
            }

            // The error field prefers the payload's ErrorText and falls back to LastError only
            // when that is null, and then only for an undelivered record. The attempt count and
            // HTTP status use the invariant culture, so they never get culture-specific
            // formatting.
            fields.AddRange(new[]
            {
                new JournalDetailField(
                    "Id polotovaru",
                    data.DraftId?.ToString("D")),
                new JournalDetailField(
                    "Kompletní",
                    DeliveryTexts.GetYesNoText(data.IsCompleted)),
                new JournalDetailField(
                    "Dokončeno",
                    JournalFormat.FormatDateTime(data.CompletedAt)),
                new JournalDetailField(
                    "Pokusy",
                    delivery.Attempts.ToString(CultureInfo.InvariantCulture)),
                new JournalDetailField(
                    "HTTP stav",
                    data.LastHttpStatus?.ToString(
                        CultureInfo.InvariantCulture)),
                new JournalDetailField(
                    "Chyba",
                    data.ErrorText ?? (includesError ? delivery.LastError : null)),
                new JournalDetailField(
                    "Nepotvrzené varování",
                    delivery.Warning)
            });
            Fields = fields;
            // A null attempt list gives an empty list and null entries are dropped, so HasAttempts
            // is false when nothing usable was recorded.
            Attempts = (data.Attempts ?? Enumerable.Empty<PrireTraAttemptData>())
                .Where(attempt => attempt != null)
                .Select(attempt =>
                    new PrireTraAttemptItemViewModel(attempt))
                .ToList();
            // Same text as the Id polotovaru field, or null when the payload has no draft id.
            DraftId = data.DraftId?.ToString("D");
        }

        public string Title { get; }

        public IReadOnlyList<JournalDetailField> Fields { get; }

        public IReadOnlyList<PrireTraAttemptItemViewModel> Attempts { get; }

        public bool HasAttempts => Attempts.Count > 0;

        public string DraftId { get; }
    }

    /// <summary>
    /// Wraps one attempt. The attempt is required, and every text property is formatted from it on
    /// each read rather than stored.
    /// </summary>
    public sealed class PrireTraAttemptItemViewModel
    {
        public PrireTraAttemptItemViewModel(PrireTraAttemptData attempt)
        {
            Attempt = attempt ?? throw new ArgumentNullException(nameof(attempt));
        }

        public PrireTraAttemptData Attempt { get; }

        public string SentAtText =>
            JournalFormat.FormatDateTime(Attempt.SentAt);

        public string StepText =>
            DeliveryTexts.GetPrireTraStepText(Attempt.Step);

        public string ResultText =>
            DeliveryTexts.GetPrireTraAttemptResultText(Attempt.Result);

        public int? HttpStatus => Attempt.HttpStatus;

        public string DraftId =>
            Attempt.DraftId?.ToString("D");

        public string ErrorText => Attempt.ErrorText;
    }
}
