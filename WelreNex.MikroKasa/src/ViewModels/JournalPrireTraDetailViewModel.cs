/*
 * Builds the read-only detail shown for one delivery of a receipt to the PrireTra target: a title,
 * a list of labelled fields and a list of per-attempt rows. The constructor does all the work
 * once, reading the DeliveryRecord and its PrireTraDeliveryData payload, and the properties
 * afterwards only return what it built. Each attempt row wraps one PrireTraAttemptData and formats
 * its values again on every property read, with nothing cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Detail doručení do účetního polotovaru pro okno detailu v záložce „Účtenky".
    /// </summary>
    public sealed class JournalPrireTraDetailViewModel
    {
        /// <summary>
        /// Throws ArgumentNullException for a null delivery; receiptNumber is not checked, and a
        /// null one just leaves the title ending after "účtenka ".
        /// </summary>
        public JournalPrireTraDetailViewModel(string receiptNumber, DeliveryRecord delivery)
        {
            if (delivery == null)
                throw new ArgumentNullException("delivery");

            Title = "Účetní polotovar – účtenka " + receiptNumber;

            // If Data is null or of another type, an empty PrireTraDeliveryData is used, so every
            // data-based field below shows as empty and nothing throws.
            PrireTraDeliveryData data =
                (delivery.Data as PrireTraDeliveryData) ?? new PrireTraDeliveryData();

            // Once the delivery is Delivered, a LastError left over from earlier failed attempts is no
            // longer shown. data.ErrorText still takes precedence whenever it is set.
            bool hideLastError = delivery.Status == DeliveryStatus.Delivered;

            var fields = new List<JournalDetailField>();
            fields.Add(new JournalDetailField("Stav", DeliveryTexts.GetStatusText(delivery.Status)));
            // The dismissal time and note follow the status row only for dismissed deliveries, so
            // no empty dismissal rows appear in other states.
            if (delivery.Status == DeliveryStatus.Dismissed)
            {
                fields.Add(new JournalDetailField("Vyřazeno", JournalFormat.FormatDateTime(delivery.DismissedAt)));
                fields.Add(new JournalDetailField("Poznámka k vyřazení", delivery.DismissNote));
            }

            fields.AddRange(new[]
            {
                new JournalDetailField("Id polotovaru", data.DraftId.HasValue ? data.DraftId.Value.ToString("D") : null),
                new JournalDetailField("Kompletní", DeliveryTexts.GetYesNoText(data.IsCompleted)),
                new JournalDetailField("Dokončeno", JournalFormat.FormatDateTime(data.CompletedAt)),
                new JournalDetailField("Pokusy", delivery.Attempts.ToString(CultureInfo.InvariantCulture)),
                new JournalDetailField("HTTP stav", data.LastHttpStatus.HasValue ? data.LastHttpStatus.Value.ToString(CultureInfo.InvariantCulture) : null),
                new JournalDetailField("Chyba", data.ErrorText ?? (hideLastError ? null : delivery.LastError)),
                new JournalDetailField("Nepotvrzené varování", delivery.Warning),
            });

            Fields = fields;

            // A null list gives no rows, and null entries are skipped because the row constructor
            // throws on null; the remaining entries keep their order.
            Attempts = (data.Attempts ?? Enumerable.Empty<PrireTraAttemptData>())
                .Where(a => a != null)
                .Select(a => new PrireTraAttemptItemViewModel(a))
                .ToList();

            // Formatted the same way as the "Id polotovaru" field, but exposed on its own.
            DraftId = data.DraftId.HasValue ? data.DraftId.Value.ToString("D") : null;
        }

        public string Title { get; }

        public IReadOnlyList<JournalDetailField> Fields { get; }

        public IReadOnlyList<PrireTraAttemptItemViewModel> Attempts { get; }

        /// <summary>
        /// False when data.Attempts was null, empty or held only nulls.
        /// </summary>
        public bool HasAttempts
        {
            get { return Attempts.Count > 0; }
        }

        public string DraftId { get; }
    }

    /// <summary>
    /// Jeden záznam jednoho pokusu doručení do účetního polotovaru.
    /// </summary>
    public sealed class PrireTraAttemptItemViewModel
    {
        public PrireTraAttemptItemViewModel(PrireTraAttemptData attempt)
        {
            // Throws ArgumentNullException on null, which lets every property below read Attempt
            // without checks.
            Attempt = attempt ?? throw new ArgumentNullException("attempt");
        }

        public PrireTraAttemptData Attempt { get; }

        public string SentAtText
        {
            get { return JournalFormat.FormatDateTime(Attempt.SentAt); }
        }

        public string StepText
        {
            get { return DeliveryTexts.GetPrireTraStepText(Attempt.Step); }
        }

        public string ResultText
        {
            get { return DeliveryTexts.GetPrireTraAttemptResultText(Attempt.Result); }
        }

        public int? HttpStatus
        {
            get { return Attempt.HttpStatus; }
        }

        public string DraftId
        {
            get
            {
                // Null when the attempt carries no DraftId; otherwise the same "D" format as the
                // detail's DraftId.
                Guid? id = Attempt.DraftId;
                return id.HasValue ? id.Value.ToString("D") : null;
            }
        }

        public string ErrorText
        {
            get { return Attempt.ErrorText; }
        }
    }
}
