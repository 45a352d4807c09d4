/*
 * Builds the journal detail of one receipt from its summary, the full receipt data when it is
 * available, and the receipt's delivery records. The constructor resolves every fallback once. A
 * missing receipt leaves subject, items and VAT totals empty and sets IsMissing, while dates,
 * source and amounts always come from the summary. Item lines and VAT totals are wrapped in
 * JournalReceiptLineViewModel and JournalVatTotalViewModel, which read their values from the
 * wrapped data on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    public sealed class JournalReceiptDetailViewModel
    {
        public JournalReceiptDetailViewModel(
            ReceiptSummary summary,
            ReceiptData receipt,
            IEnumerable<DeliveryRecord> deliveries)
        {
            // Only the summary is required; receipt and deliveries may be null.
            if (summary == null)
            {
                throw new ArgumentNullException(nameof(summary));
            }

            Title = "Účtenka " + summary.Number;
            // An empty SubjectData lets the identification fields below show empty values when the
            // receipt is missing.
            var subject = receipt?.Subject ?? new SubjectData();
            var deliveryRecords = (deliveries ?? Enumerable.Empty<DeliveryRecord>())
                .Where(delivery => delivery != null)
                .ToList();
            // Payments from the receipt win. The summary's list is used when the receipt or its
            // Payments is null, and null entries are dropped in either case.
            var payments = (receipt?.Payments
                    ?? summary.Payments
                    ?? new List<PaymentData>())
                .Where(payment => payment != null)
                .ToList();

            // Plátce DPH is null for a missing receipt, because the fallback subject's IsVatPayer
            // would otherwise show a value that came from no data. The last field joins the
            // non-empty payment notes with a comma, and gives an empty string when no payment has
            // one.
            Fields = new[]
            {
                new JournalDetailField(
                    "Vystaveno",
                    JournalFormat.FormatDateTime(summary.IssuedAt)),
                new JournalDetailField(
                    "Zapsáno",
                    JournalFormat.FormatDateTime(summary.CreatedAt)),
                new JournalDetailField(
                    "Režim tržby",
                    JournalReceiptItemViewModel.GetRevenueTypeText(
                        summary.RevenueType)),
                new JournalDetailField(
                    "Úhrada",
                    JournalReceiptItemViewModel.GetPaymentsText(
                        payments,
                        includeNotes: true)),
                new JournalDetailField("DIČ", subject.TaxIdNumber),
                new JournalDetailField("EIC", subject.Eic),
                new JournalDetailField("Provozovna", subject.BusinessId),
                new JournalDetailField("Pokladna", subject.CashRegisterId),
                new JournalDetailField(
                    "Plátce DPH",
                    receipt == null
                        ? null
                        : DeliveryTexts.GetYesNoText(subject.IsVatPayer)),
                new JournalDetailField(
                    "Zdroj",
                    DeliveryTexts.GetSourceText(summary.Source)),
                new JournalDetailField(
                    "Externí Id",
                    summary.ExternalId),
                GetDeliveryField(
                    deliveryRecords,
                    DeliveryTarget.Eet),
                GetDeliveryField(
                    deliveryRecords,
                    DeliveryTarget.PrireTra),
                new JournalDetailField(
                    "Poznámka k úhradě",
                    string.Join(
                        ", ",
                        payments
                            .Select(payment => payment.Note)
                            .Where(note => !string.IsNullOrEmpty(note))))
            };
            Items = (receipt?.Items ?? Enumerable.Empty<ReceiptItemData>())
                .Where(item => item != null)
                .Select(item => new JournalReceiptLineViewModel(item))
                .ToList();
            // Each VAT total is passed the summary's IsSpecialScheme flag; null totals are
            // skipped.
            VatTotals = (receipt?.VatTotals
                    ?? Enumerable.Empty<VatTotalData>())
                .Where(total => total != null)
                .Select(total => new JournalVatTotalViewModel(
                    total,
                    summary.IsSpecialScheme))
                .ToList();
            // Rounding and total come from the summary, so they are shown even when the receipt
            // itself is missing.
            RoundingAmount = summary.RoundingAmount;
            TotalAmount = summary.TotalAmount;
            // An empty string rather than null lets HasReceiptText test Length without a null
            // check.
            ReceiptText = receipt?.ReceiptText ?? string.Empty;
            IsMissing = receipt == null;
        }

        public string Title { get; }

        public IReadOnlyList<JournalDetailField> Fields { get; }

        public IReadOnlyList<JournalReceiptLineViewModel> Items { get; }

        public IReadOnlyList<JournalVatTotalViewModel> VatTotals { get; }

        public bool HasVatTotals => VatTotals.Count > 0;

        public decimal RoundingAmount { get; }

        /// <summary>
        /// True for any non-zero rounding, negative amounts included.
        /// </summary>
        public bool HasRounding => RoundingAmount != 0m;

        public decimal TotalAmount { get; }

        public string ReceiptText { get; }

        public bool HasReceiptText => ReceiptText.Length > 0;

        public bool IsMissing { get; }

        private static JournalDetailField GetDeliveryField(
            IEnumerable<DeliveryRecord> deliveries,
            DeliveryTarget target)
        {
            // If there are several records for the target, the first one wins; if there are none,
            // GetStatusText receives null.
            var delivery = deliveries.FirstOrDefault(
                item => item.Target == target);
            return new JournalDetailField(
                DeliveryService.GetTargetName(target),
                DeliveryTexts.GetStatusText(delivery));
        }
    }

    public sealed class JournalReceiptLineViewModel
    {
        public JournalReceiptLineViewModel(ReceiptItemData item)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
        }

        public ReceiptItemData Item { get; }

        public string Name => Item.Name;

        public decimal Quantity => Item.Quantity;

        public decimal UnitPrice => Item.UnitPrice;

        /// <summary>
        /// A line without a VAT percentage shows a dash instead of a rate.
        /// </summary>
        public string VatRateText =>
            Item.VatPercent.HasValue
                ? Item.VatPercent.Value.ToPercentString() + " %"
                : "—";

        public decimal Total => Item.Total;

        public decimal BaseAmount => Item.BaseAmount;

        public decimal VatAmount => Item.VatAmount;
    }

    public sealed class JournalVatTotalViewModel
    {
        public JournalVatTotalViewModel(
            VatTotalData total,
            bool isSpecialScheme)
        {
            // The total is required. IsSpecialScheme is stored as given and exposed for the view.
            Total = total ?? throw new ArgumentNullException(nameof(total));
            IsSpecialScheme = isSpecialScheme;
        }

        public VatTotalData Total { get; }

        public bool IsSpecialScheme { get; }

        public string RateText =>
            GetRateName(Total.VatRate) + " " +
            Total.Percent.ToPercentString() + " %";

        public decimal BaseAmount => Total.BaseAmount;

        public decimal VatAmount => Total.VatAmount;

        public decimal Amount => Total.Amount;

        /// <summary>
        /// Any code other than Base and Low, including values outside the named ones, is shown as
        /// Nulová.
        /// </summary>
        public static string GetRateName(VatRateCode rate)
        {
            switch (rate)
            {
                case VatRateCode.Base:
                    return "Základní";
                case VatRateCode.Low:
                    return "Snížená";
                default:
                    return "Nulová";
            }
        }
    }
}
