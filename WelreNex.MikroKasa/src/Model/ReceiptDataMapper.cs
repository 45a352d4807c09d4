/*
 * Flattens a finished receipt into the data objects passed to integration services. ToReceiptData
 * builds the subject part from preferences through ToSubjectData, maps each line through
 * ToItemData, builds per-rate totals in GetVatTotals and copies payments through ToPaymentData.
 * ToVatRateCode is shared by the lines and the totals. VAT percentages come from
 * VatRateTable.Default. Under a special scheme, line-level base and VAT amounts are written as
 * zero.
 */
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Převod <see cref="Model.Receipt"/> na data pro integrační služby; procenta sazeb DPH
    /// se berou z <see cref="VatRateTable.Default"/>.
    /// </summary>
    public static class ReceiptDataMapper
    {
        /// <summary>
        /// Uses the subject's preferences as they are at the moment of the call. A null receipt is
        /// rejected by the overload this one delegates to.
        /// </summary>
        public static ReceiptData ToReceiptData(Receipt receipt, SubjectContext subject, string receiptText)
        {
            if (subject is null) throw new ArgumentNullException(nameof(subject));

            return ToReceiptData(receipt, subject.Id, subject.PreferencesStore.Current, receiptText);
        }

        /// <summary>
        /// Převede účtenku na <see cref="ReceiptData"/>.
        /// </summary>
        public static ReceiptData ToReceiptData(Receipt receipt, string subjectId, Preferences preferences, string receiptText)
        {
            if (receipt is null) throw new ArgumentNullException(nameof(receipt));

            // Looked up once and passed to both the line mapping and the total mapping, so both
            // treat the special scheme the same way.
            var isSpecialScheme = RevenueTypeInfo.Get(receipt.RevenueType).IsSpecialScheme;
            // The rounding line is removed by reference and reported only as RoundingAmount, which
            // is zero without rounding. TotalAmount still includes that line because Totals were
            // computed with it. The remaining lines are emitted in reverse of their Items order,
            // e.g. Items [rounding, A, B] become [B, A].
            return new ReceiptData
            {
                Id = receipt.Id,
                Subject = ToSubjectData(subjectId, preferences),
                Number = receipt.Number,
                IssuedAt = receipt.IssuedAt,
                RevenueType = receipt.RevenueType.ToString(),
                IsSpecialScheme = isSpecialScheme,
                Items = receipt.Items
                    .Where(item => item != receipt.RoundingItem)
                    .Reverse()
                    .Select(item => ToItemData(item, isSpecialScheme))
                    .ToList(),
                VatTotals = GetVatTotals(receipt, isSpecialScheme),
                RoundingAmount = receipt.RoundingItem?.Total ?? 0,
                TotalAmount = receipt.Totals.TotalAmount,
                Payments = receipt.Payments.Select(ToPaymentData).ToList(),
                ReceiptText = receiptText,
                Source = receipt.Source,
                ExternalId = receipt.ExternalId
            };
        }

        /// <summary>
        /// Převede údaje subjektu z předvoleb na <see cref="SubjectData"/>.
        /// </summary>
        public static SubjectData ToSubjectData(string subjectId, Preferences preferences)
        {
            if (preferences is null) throw new ArgumentNullException(nameof(preferences));

            return new SubjectData
            {
                Id = subjectId,
                Name = preferences.SubjectName,
                TaxIdNumber = preferences.TaxIdNumber,
                Eic = preferences.Eic,
                BusinessId = preferences.BusinessId,
                CashRegisterId = preferences.CashRegisterId,
                IsVatPayer = preferences.IsVatPayer
            };
        }

        /// <summary>
        /// Převede sazbu DPH na kód sazby používaný v datech pro služby.
        /// </summary>
        public static VatRateCode ToVatRateCode(VatRate vatRate)
        {
            // Maps the three known rates. Any other enum value throws ArgumentOutOfRangeException,
            // which also propagates out of ToItemData and GetVatTotals.
            switch (vatRate)
            {
                case VatRate.Basic:
                    return VatRateCode.Level1;
                case VatRate.Reduced:
                    return VatRateCode.Level2;
                case VatRate.Zero:
                    return VatRateCode.Zero;
                default:
                    throw new ArgumentOutOfRangeException(nameof(vatRate), vatRate, "Neznámá sazba DPH.");
            }
        }

        private static PaymentData ToPaymentData(Payment payment) => new PaymentData
        {
            Method = payment.Method,
            Amount = payment.Amount,
            Note = payment.Note
        };

        /// <summary>
        /// Lines without a VAT rate get a null code and a null percent. Under a special scheme,
        /// base and VAT amounts are forced to zero while Total and UnitPrice are kept.
        /// </summary>
        private static ReceiptItemData ToItemData(RevenueItem item, bool isSpecialScheme) => new ReceiptItemData
        {
            Name = item.Name,
            Quantity = item.Quantity,
            VatRate = item.VatRate.HasValue ? ToVatRateCode(item.VatRate.Value) : (VatRateCode?)null,
            VatPercent = item.VatRate.HasValue ? VatRateTable.Default.GetPercent(item.VatRate.Value) : (decimal?)null,
            UnitPrice = item.UnitPrice,
            Total = item.Total,
            BaseAmount = isSpecialScheme ? 0 : item.BaseAmount,
            VatAmount = isSpecialScheme ? 0 : item.VatAmount
        };

        /// <summary>
        /// Rozpis součtů podle sazeb DPH; zahrnuje jen sazby, které se na účtence vyskytují.
        /// </summary>
        private static List<VatTotalData> GetVatTotals(Receipt receipt, bool isSpecialScheme)
        {
            // Rates are checked in the fixed order Basic, Reduced, Zero. A rate is listed only if
            // some item in Items, the rounding line included, carries it, so a receipt with only
            // reduced-rate lines yields a single entry.
            var totals = receipt.Totals;

            var result = new List<VatTotalData>();
            foreach (var vatRate in new[] { VatRate.Basic, VatRate.Reduced, VatRate.Zero })
            {
                if (!receipt.Items.Any(item => item.VatRate == vatRate))
                    continue;

                var vatTotal = new VatTotalData
                {
                    VatRate = ToVatRateCode(vatRate),
                    Percent = VatRateTable.Default.GetPercent(vatRate)
                };

                // Basic and Reduced copy their sums, bases, VAT and special-scheme amounts from
                // Totals. The zero rate has no VAT, so VatAmount is not assigned here. Its base
                // equals the zero-rate sum unless the special scheme applies, in which case the
                // base is 0.
                switch (vatRate)
                {
                    case VatRate.Basic:
                        vatTotal.Amount = totals.SumBasic;
                        vatTotal.BaseAmount = totals.BaseBasic;
                        vatTotal.VatAmount = totals.VatBasic;
                        vatTotal.SpecialSchemeAmount = totals.SpecialSchemeBasic;
                        break;
                    case VatRate.Reduced:
                        vatTotal.Amount = totals.SumReduced;
                        vatTotal.BaseAmount = totals.BaseReduced;
                        vatTotal.VatAmount = totals.VatReduced;
                        vatTotal.SpecialSchemeAmount = totals.SpecialSchemeReduced;
                        break;
                    default:
                        vatTotal.Amount = totals.SumZero;
                        vatTotal.BaseAmount = isSpecialScheme ? 0 : totals.SumZero;
                        vatTotal.SpecialSchemeAmount = totals.SpecialSchemeZero;
                        break;
                }

                result.Add(vatTotal);
            }

            return result;
        }
    }
}
