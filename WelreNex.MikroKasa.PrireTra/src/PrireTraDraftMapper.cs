/*
 * Turns a receipt and the sender configuration into a prireTra request that creates an accounting
 * draft. Map copies the header fields, converts each receipt item with MapItem, adds a separate
 * rounding line when there is rounding, and builds the VAT table by adding up the receipt's VAT
 * totals for each rate with Sum. GetName looks up display names in the configuration's
 * dictionaries and falls back to the receipt's own value. ToVatRateType turns rate codes into the
 * API's rate type values. All members are static and keep no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.PrireTra.Api;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Převod účtenky na účetní polotovar prireTra. Názvy druhu tržby, místa vytvoření
    /// a druhů platby se berou z nastavení; chybí-li tam název, použije se hodnota z účtenky.
    /// </summary>
    public static class PrireTraDraftMapper
    {
        public const string ROUNDING_TEXT = "Zaokrouhlení";

        public static CreateDuelAccountingDraft Map(ReceiptData receipt, PrireTraSenderConfiguration configuration)
        {
            if (receipt == null) throw new ArgumentNullException("receipt");

            // The same UTC text is used for the issue date, the draft date and both VAT table
            // dates.
            string date = PrireTraTime.ToUtcText(receipt.IssuedAt);
            // Without a revenue type the name stays null, so the description gets no suffix and
            // FreeTextA is sent as null. An unconfigured type falls back to its own text.
            string revenueTypeName = receipt.RevenueType == null ? null : GetName(configuration.RevenueTypeNames, receipt.RevenueType, receipt.RevenueType);

            List<CreateDuelAccountingDraftItem> items = receipt.Items.Select(MapItem).ToList();
            // A zero rounding adds no line. For example, items totalling 99.60 with a rounding of
            // 0.40 get a line with Amount and Total of 0.40 and no VAT rate, so the lines add up
            // to the total of 100.00. A negative rounding is added the same way.
            if (receipt.RoundingAmount != 0)
            {
                // The rounding is a line of its own, so the lines add up to the total.
                items.Add(new CreateDuelAccountingDraftItem { Description = ROUNDING_TEXT, Amount = receipt.RoundingAmount, Total = receipt.RoundingAmount, VatRateType = PrireTraEnums.VatRateType.Empty });
            }

            // A negative total becomes a dispensing, and zero or more becomes income. FreeTextC
            // lists the payments with invariant two-place amounts, e.g. "Cash 100.00, Card 50.50"
            // when no names are configured. IsCompleted is false, so the draft is completed by the
            // separate set-as-completed request in PrireTraClient. Without any VAT totals,
            // VatTable is null. At zero rate only the base is sent.
            return new CreateDuelAccountingDraft
            {
                DateOfIssue  = date,
                Date         = date,
                PairingLabel = receipt.Number,
                Description  = "Účtenka " + receipt.Number + (revenueTypeName == null ? "" : " – " + revenueTypeName),
                TypeCash     = receipt.TotalAmount < 0 ? PrireTraEnums.TypeCash.Dispensing : PrireTraEnums.TypeCash.Income,
                Total        = receipt.TotalAmount,
                Note         = receipt.ReceiptText,
                FreeTextA    = revenueTypeName,
                FreeTextB    = GetName(configuration.SourceNames, receipt.Source, receipt.Source.ToString()),
                FreeTextC    = string.Join(", ", receipt.Payments.Select(payment => GetName(configuration.PaymentMethodNames, payment.Method, payment.Method.ToString()) + " " + payment.Amount.ToString("0.00", CultureInfo.InvariantCulture))),
                IsCompleted  = false,
                Items        = items,
                VatTable     = receipt.VatTotals.Count == 0 ? null : new DuelVatTable
                {
                    VatDate             = date,
                    DateOfTaxableSupply = date,
                    TaxStandardBase     = Sum(receipt.VatTotals, VatRateCode.Basic, total => total.BaseAmount),
                    TaxStandard         = Sum(receipt.VatTotals, VatRateCode.Basic, total => total.VatAmount),
                    TaxStandardTotal    = Sum(receipt.VatTotals, VatRateCode.Basic, total => total.Amount),
                    TaxReducedBase      = Sum(receipt.VatTotals, VatRateCode.Reduced, total => total.BaseAmount),
                    TaxReduced          = Sum(receipt.VatTotals, VatRateCode.Reduced, total => total.VatAmount),
                    TaxReducedTotal     = Sum(receipt.VatTotals, VatRateCode.Reduced, total => total.Amount),
                    TaxZeroBase         = Sum(receipt.VatTotals, VatRateCode.Zero, total => total.BaseAmount)
                }
            };
        }

        /// <summary>
        /// Copies one item to one draft line: the base amount without VAT becomes Amount, the
        /// numeric percent becomes VatRate, and the rate code becomes the rate type value.
        /// </summary>
        private static CreateDuelAccountingDraftItem MapItem(ReceiptItemData item)
        {
            return new CreateDuelAccountingDraftItem
            {
                Description  = item.Name,
                Quantity     = item.Quantity,
                PricePerUnit = item.UnitPrice,
                Amount       = item.BaseAmount,
                Vat          = item.VatAmount,
                Total        = item.Total,
                VatRate      = item.VatPercent,
                VatRateType  = ToVatRateType(item.VatRate)
            };
        }

        /// <summary>
        /// A null code or any code not listed below maps to the empty rate type.
        /// </summary>
        private static string ToVatRateType(VatRateCode? vatRate)
        {
            switch (vatRate)
            {
                case VatRateCode.Basic:   return PrireTraEnums.VatRateType.Basic;
                case VatRateCode.Reduced: return PrireTraEnums.VatRateType.Reduced;
                case VatRateCode.Zero:    return PrireTraEnums.VatRateType.Zero;
            }
            // Položka bez sazby (neplátce DPH).
            return PrireTraEnums.VatRateType.Empty;
        }

        /// <summary>Součet za jednu sazbu, <c>null</c>, když účtenka sazbu nemá (pole se pak neposílá).</summary>
        private static decimal? Sum(IEnumerable<VatTotalData> totals, VatRateCode vatRate, Func<VatTotalData, decimal> value)
        {
            // Several totals with the same rate are added together, e.g. two basic totals with
            // bases of 100 and 50 give 150. Returning null rather than 0 when no total matches
            // keeps an absent rate apart from a zero amount.
            List<VatTotalData> matching = totals.Where(total => total.VatRate == vatRate).ToList();
            return matching.Count == 0 ? (decimal?)null : matching.Sum(value);
        }

        /// <summary>
        /// A missing dictionary, a missing key or a blank configured name (such as " ") all give
        /// the fallback.
        /// </summary>
        private static string GetName<TKey>(IDictionary<TKey, string> names, TKey key, string fallback)
        {
            string name;
            return names != null && names.TryGetValue(key, out name) && !string.IsNullOrWhiteSpace(name) ? name : fallback;
        }
    }
}
