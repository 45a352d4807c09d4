/*
 * Converts a receipt and its subject's settings into the public receipt data objects. The
 * subject-context overload reads the subject id and the store's current preferences, then
 * delegates to the main overload. That overload resolves the special-scheme flag from the revenue
 * type once and passes it on. Item mapping uses the flag to zero base and VAT amounts, and the VAT
 * totals use it only for the zero-rate base. The rounding item is kept out of the item list and
 * reported as a separate amount, and VAT totals are produced only for rates that at least one item
 * carries.
 */
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Maps internal receipt domain model to public <see cref="WelreNex.MikroKasa.Contracts"/> DTO.
    /// </summary>
    public static class ReceiptDataMapper
    {
        public static ReceiptData ToReceiptData(Receipt receipt, SubjectContext subject, string receiptText)
        {
            if (subject == null)
                throw new ArgumentNullException(nameof(subject));

            // Preferences are taken from the store's current value at call time, so the result
            // reflects whatever settings are active when mapping runs.
            return ToReceiptData(receipt, subject.Id, subject.PreferencesStore.Current, receiptText);
        }

        public static ReceiptData ToReceiptData(Receipt receipt, string subjectId, Preferences preferences, string receiptText)
        {
            if (receipt == null)
                throw new ArgumentNullException(nameof(receipt));

            // Resolved once so that every item and the VAT totals use the same scheme flag.
            bool isSpecialScheme = RevenueTypeInfo.Get(receipt.RevenueType).IsSpecialScheme;

            // The rounding item is filtered out with != and its total becomes RoundingAmount, or
            // zero when the receipt has none. The remaining items are reversed, so the last one
            // added comes first, which is the same order in which the template renderer prints
            // them.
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
                RoundingAmount = receipt.RoundingItem?.Total ?? decimal.Zero,
                TotalAmount = receipt.Totals.TotalAmount,
                Payments = receipt.Payments.Select(ToPaymentData).ToList(),
                ReceiptText = receiptText,
                Source = receipt.Source,
                ExternalId = receipt.ExternalId,
            };
        }

        /// <summary>
        /// Only preferences is checked for null; subjectId is copied as given, even when null.
        /// </summary>
        public static SubjectData ToSubjectData(string subjectId, Preferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));

            return new SubjectData
            {
                Id = subjectId,
                Name = preferences.SubjectName,
                TaxIdNumber = preferences.TaxIdNumber,
                Eic = preferences.Eic,
                BusinessId = preferences.BusinessId,
                CashRegisterId = preferences.CashRegisterId,
                IsVatPayer = preferences.IsVatPayer,
            };
        }

        /// <summary>
        /// Any value outside the three known rates throws rather than mapping to a default code.
        /// </summary>
        public static VatRateCode ToVatRateCode(VatRate vatRate)
        {
            switch (vatRate)
            {
                case VatRate.Basic: return VatRateCode.Basic;
                case VatRate.Reduced: return VatRateCode.Reduced;
                case VatRate.Zero: return VatRateCode.Zero;
                default: throw new ArgumentOutOfRangeException(nameof(vatRate), vatRate, "Neznámá sazba DPH.");
            }
        }

        private static PaymentData ToPaymentData(Payment payment)
        {
            return new PaymentData
            {
                Method = payment.Method,
                Amount = payment.Amount,
                Note = payment.Note,
            };
        }

        /// <summary>
        /// An item with no VAT rate gets null for both code and percent. Under the special scheme,
        /// base and VAT amounts are reported as zero while Total keeps the item's full amount.
        /// </summary>
        private static ReceiptItemData ToItemData(RevenueItem item, bool isSpecialScheme)
        {
            return new ReceiptItemData
            {
                Name = item.Name,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Total = item.Total,
                VatRate = item.VatRate == null ? (VatRateCode?)null : ToVatRateCode(item.VatRate.GetValueOrDefault()),
                VatPercent = item.VatRate == null ? (decimal?)null : VatRateTable.Default.GetPercent(item.VatRate.GetValueOrDefault()),
                BaseAmount = isSpecialScheme ? decimal.Zero : item.BaseAmount,
                VatAmount = isSpecialScheme ? decimal.Zero : item.VatAmount,
            };
        }

        /// <summary>
        /// Rates are walked in the fixed order Basic, Reduced, Zero, and an entry is added only
        /// when some item has that rate; a receipt with only reduced-rate items yields a single
        /// Reduced entry.
        /// </summary>
        private static List<VatTotalData> GetVatTotals(Receipt receipt, bool isSpecialScheme)
        {
            var totals = receipt.Totals;
            var result = new List<VatTotalData>();
            foreach (var vatRate in new[] { VatRate.Basic, VatRate.Reduced, VatRate.Zero })
            {
                if (!receipt.Items.Any(item => item.VatRate == vatRate))
                    continue;

                var vatTotal = new VatTotalData
                {
                    VatRate = ToVatRateCode(vatRate),
                    Percent = VatRateTable.Default.GetPercent(vatRate),
                };

                switch (vatRate)
                {
                    // Basic and Reduced copy the precomputed receipt totals directly, with no
                    // special-scheme check here.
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

                    // Zero-rate entries leave VatAmount unset and report the sum itself as the
                    // base, except under the special scheme; e.g. SumZero 100 gives base 100
                    // normally and 0 under the scheme.
                    default:
                        vatTotal.Amount = totals.SumZero;
                        vatTotal.BaseAmount = isSpecialScheme ? decimal.Zero : totals.SumZero;
                        vatTotal.SpecialSchemeAmount = totals.SpecialSchemeZero;
                        break;
                }

                result.Add(vatTotal);
            }

            return result;
        }
    }
}
