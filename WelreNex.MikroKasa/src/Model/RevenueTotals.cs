/*
 * A snapshot of item sums per VAT rate, computed once in the constructor. TotalAmount includes
 * every item, even those without a rate, while each per-rate sum includes only items with that
 * rate. Under a special scheme, the gross per-rate sums are copied into the SpecialScheme
 * properties and base and VAT stay 0. Otherwise base and VAT are split out for the basic and
 * reduced rates, and the SpecialScheme properties stay 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{

    public sealed class RevenueTotals
    {
        public RevenueTotals(IEnumerable<RevenueItem> items, bool isSpecialScheme)
        {
            // Materialized so the source is enumerated once and every sum uses the same set of
            // items.
            var materializedItems = items.ToList();
            TotalAmount = materializedItems.Sum(item => item.Total);
            SumBasic = SumOfVatItems(materializedItems, VatRate.Basic, item => item.Total);
            SumReduced = SumOfVatItems(materializedItems, VatRate.Reduced, item => item.Total);
            SumZero = SumOfVatItems(materializedItems, VatRate.Zero, item => item.Total);

            // The zero rate gets no base/VAT split in either branch.
            if (isSpecialScheme)
            {
                SpecialSchemeBasic = SumBasic;
                SpecialSchemeReduced = SumReduced;
                SpecialSchemeZero = SumZero;
                return;
            }

            BaseBasic = SumOfVatItems(materializedItems, VatRate.Basic, item => item.BaseAmount);
            VatBasic = SumOfVatItems(materializedItems, VatRate.Basic, item => item.VatAmount);
            BaseReduced = SumOfVatItems(materializedItems, VatRate.Reduced, item => item.BaseAmount);
            VatReduced = SumOfVatItems(materializedItems, VatRate.Reduced, item => item.VatAmount);
        }

        public decimal TotalAmount { get; }
        public decimal SumBasic { get; }
        public decimal SumReduced { get; }
        public decimal SumZero { get; }
        public decimal BaseBasic { get; }
        public decimal VatBasic { get; }
        public decimal BaseReduced { get; }
        public decimal VatReduced { get; }
        public decimal SpecialSchemeBasic { get; }
        public decimal SpecialSchemeReduced { get; }
        public decimal SpecialSchemeZero { get; }

        /// <summary>
        /// Items with a null VatRate never equal vatRate and are excluded; an empty match sums to
        /// 0.
        /// </summary>
        private static decimal SumOfVatItems(
            IEnumerable<RevenueItem> items, VatRate vatRate, System.Func<RevenueItem, decimal> selector)
        {
            return items
                .Where(item => item.VatRate == vatRate)
                .Sum(selector);
        }
    }

}
