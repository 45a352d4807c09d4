/*
 * Builds the detail view of one journal receipt from its summary, the optional full receipt data
 * and its delivery records. The summary is required; when receipt is null, header fields fall back
 * to summary values or an empty SubjectData, items, VAT totals and receipt text come out empty,
 * and IsMissing is set. Nulls inside every input collection are dropped before wrapping, since the
 * line and VAT-total wrappers throw on null. Delivery state appears as one field each for the Eet
 * and PrireTra targets, and the Has* properties let a view hide empty sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Detail jedné účtenky v záložce „Účtenky".
    /// </summary>
    public sealed class JournalReceiptDetailViewModel
    {
        /// <summary>
        /// Only summary is checked; receipt and deliveries may be null and are handled by the
        /// fallbacks below.
        /// </summary>
        public JournalReceiptDetailViewModel(ReceiptSummary summary, ReceiptData receipt, IEnumerable<DeliveryRecord> deliveries)
        {
            if (summary == null)
                throw new ArgumentNullException("summary");

            Title = "Účtenka " + summary.Number;

            SubjectData subject = receipt != null ? receipt.Subject : null;
            // An empty SubjectData lets the subject fields be read without null checks when the
            // receipt or its subject is missing.
            subject = subject ?? new SubjectData();

            // Null records are dropped here so the Target lookup in GetDeliveryField never
            // dereferences null.
            List<DeliveryRecord> deliveryList = (deliveries ?? Enumerable.Empty<DeliveryRecord>())
                .Where(d => d != null)
                .ToList();

            IList<PaymentData> receiptPayments = receipt != null ? receipt.Payments : null;
            // Payments come from the receipt first, then the summary, then an empty list; for
            // example, with receipt null and two summary payments, those two are shown.
            receiptPayments = receiptPayments ?? summary.Payments ?? new List<PaymentData>();
            // This one filtered list feeds both the "Úhrada" text and the payment notes, so both
            // show the same payments.
            List<PaymentData> payments = receiptPayments.Where(p => p != null).ToList();
            // The VAT-payer row is null for a missing receipt instead of showing the empty
            // SubjectData's default; the notes row joins only non-empty notes with ", ", so notes
            // "A", null, "B" give "A, B" and no notes give an empty string.
            Fields = new[]
            {
                new JournalDetailField("Vystaveno", JournalFormat.FormatDateTime(summary.IssuedAt)),
                new JournalDetailField("Zapsáno", JournalFormat.FormatDateTime(summary.CreatedAt)),
                new JournalDetailField("Režim tržby", JournalReceiptItemViewModel.GetRevenueTypeText(summary.RevenueType)),
                new JournalDetailField("Úhrada", JournalReceiptItemViewModel.GetPaymentsText(payments, true)),
                new JournalDetailField("DIČ", subject.TaxIdNumber),
                new JournalDetailField("EIC", subject.Eic),
                new JournalDetailField("Provozovna", subject.BusinessId),
                new JournalDetailField("Pokladna", subject.CashRegisterId),
                new JournalDetailField("Plátce DPH", receipt == null ? null : DeliveryTexts.GetYesNoText(subject.IsVatPayer)),
                new JournalDetailField("Zdroj", DeliveryTexts.GetSourceText(summary.Source)),
                new JournalDetailField("Externí Id", summary.ExternalId),
                GetDeliveryField(deliveryList, DeliveryTarget.Eet),
                GetDeliveryField(deliveryList, DeliveryTarget.PrireTra),
                new JournalDetailField("Poznámka k úhradě", string.Join(", ", payments.Select(p => p.Note).Where(note => !string.IsNullOrEmpty(note))))
            };

            // With no receipt or no item list the detail has zero lines.
            IEnumerable<ReceiptItemData> receiptItems = receipt != null ? receipt.Items : null;
            Items = (receiptItems ?? Enumerable.Empty<ReceiptItemData>())
                .Where(i => i != null)
                .Select(i => new JournalReceiptLineViewModel(i))
                .ToList();

            // Every VAT-total row receives the summary's IsSpecialScheme flag, not a value from
            // the receipt.
            IEnumerable<VatTotalData> vatTotals = receipt != null ? receipt.VatTotals : null;
            VatTotals = (vatTotals ?? Enumerable.Empty<VatTotalData>())
                .Where(t => t != null)
                .Select(t => new JournalVatTotalViewModel(t, summary.IsSpecialScheme))
                .ToList();

            RoundingAmount = summary.RoundingAmount;
            TotalAmount = summary.TotalAmount;
            // Kept non-null so HasReceiptText can read Length directly.
            ReceiptText = (receipt != null ? receipt.ReceiptText : null) ?? string.Empty;
            IsMissing = receipt == null;
        }

        public string Title { get; }

        public IReadOnlyList<JournalDetailField> Fields { get; }

        public IReadOnlyList<JournalReceiptLineViewModel> Items { get; }

        public IReadOnlyList<JournalVatTotalViewModel> VatTotals { get; }

        public bool HasVatTotals
        {
            get { return VatTotals.Count > 0; }
        }

        public decimal RoundingAmount { get; }

        public bool HasRounding
        {
            // True for any non-zero rounding, negative amounts included.
            get { return RoundingAmount != 0m; }
        }

        public decimal TotalAmount { get; }

        public string ReceiptText { get; }

        public bool HasReceiptText
        {
            get { return ReceiptText.Length > 0; }
        }

        public bool IsMissing { get; }

        /// <summary>
        /// Takes the first record in sequence order whose Target matches; when none matches,
        /// FirstOrDefault yields null and that null is what GetStatusText receives.
        /// </summary>
        private static JournalDetailField GetDeliveryField(IEnumerable<DeliveryRecord> deliveries, DeliveryTarget target)
        {
            return new JournalDetailField(
                DeliveryService.GetTargetName(target),
                DeliveryTexts.GetStatusText(deliveries.FirstOrDefault(delivery => delivery.Target == target)));
        }
    }

    /// <summary>
    /// Jedna položka účtenky v detailu (název, množství, ceny a sazba DPH).
    /// </summary>
    public sealed class JournalReceiptLineViewModel
    {
        public JournalReceiptLineViewModel(ReceiptItemData item)
        {
            // Throws ArgumentNullException on null so the pass-through properties need no checks.
            Item = item ?? throw new ArgumentNullException("item");
        }

        public ReceiptItemData Item { get; }

        public string Name
        {
            get { return Item.Name; }
        }

        public decimal Quantity
        {
            get { return Item.Quantity; }
        }

        public decimal UnitPrice
        {
            get { return Item.UnitPrice; }
        }

        public string VatRateText
        {
            // Shows "—" when the item has no VAT percent; otherwise the ToPercentString result
            // followed by " %".
            get { return Item.VatPercent.HasValue ? Item.VatPercent.Value.ToPercentString() + " %" : "—"; }
        }

        public decimal Total
        {
            get { return Item.Total; }
        }

        public decimal BaseAmount
        {
            get { return Item.BaseAmount; }
        }

        public decimal VatAmount
        {
            get { return Item.VatAmount; }
        }
    }

    /// <summary>
    /// Jedna sazba DPH v detailu účtenky (základ daně, DPH a celkem v dané sazbě).
    /// </summary>
    public sealed class JournalVatTotalViewModel
    {
        public JournalVatTotalViewModel(VatTotalData total, bool isSpecialScheme)
        {
            // Throws ArgumentNullException on null; the flag is only stored.
            Total = total ?? throw new ArgumentNullException("total");
            IsSpecialScheme = isSpecialScheme;
        }

        public VatTotalData Total { get; }

        public bool IsSpecialScheme { get; }

        public string RateText
        {
            // Joins the rate name from GetRateName with the formatted percent, e.g. a Reduced rate
            // gives "Snížená " plus the percent text and " %".
            get { return GetRateName(Total.VatRate) + " " + Total.Percent.ToPercentString() + " %"; }
        }

        public decimal BaseAmount
        {
            get { return Total.BaseAmount; }
        }

        public decimal VatAmount
        {
            get { return Total.VatAmount; }
        }

        public decimal Amount
        {
            get { return Total.Amount; }
        }

        /// <summary>
        /// Public and static, so code outside this class can get the same rate labels that RateText
        /// uses.
        /// </summary>
        public static string GetRateName(VatRateCode rate)
        {
            switch (rate)
            {
                case VatRateCode.Basic:
                    return "Základní";
                case VatRateCode.Reduced:
                    return "Snížená";
                // Any code other than Basic or Reduced is labelled "Nulová".
                default:
                    return "Nulová";
            }
        }
    }
}
