/*
 * An immutable line item with a name, quantity, unit price, optional VAT rate and derived amounts.
 * Total is quantity × unit price, rounded to 2 decimals away from zero. VatAmount comes from
 * VatRateTable.Default applied to that rounded total, and BaseAmount is the remainder. Validate
 * checks raw input before an item is created, because the constructor accepts any numbers.
 */
using System;
using WelreNex.MikroKasa.Extensions;

namespace WelreNex.MikroKasa.Model
{

    public sealed class RevenueItem
    {
        /// <summary>
        /// Messages returned by Validate for display to the user.
        /// </summary>
        public const string ZERO_QUANTITY_ERROR = "Množství nesmí být nulové.";
        public const string ZERO_PRICE_ERROR = "Cena nesmí být nulová.";
        public const string NEGATIVE_QUANTITY_AND_PRICE_ERROR =
            "Záporné množství i cena zároveň nejsou povolené – vrácení zboží zadejte záporným množstvím, slevu zápornou cenou.";

        public RevenueItem(string name, decimal quantity, decimal unitPrice, VatRate? vatRate)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Quantity = quantity;
            UnitPrice = unitPrice;
            VatRate = vatRate;
        }

        public string Name { get; }
        public decimal Quantity { get; }
        public decimal UnitPrice { get; }
        public VatRate? VatRate { get; }
        /// <summary>
        /// For example, 3 × 0.335 = 1.005 gives 1.01, and -3 × 0.335 = -1.005 gives -1.01.
        /// </summary>
        public decimal Total => decimal.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);

        public decimal VatAmount
        {
            get
            {
                // An item without a rate has no VAT, so its whole total counts as base.
                if (!VatRate.HasValue)
                {
                    return 0m;
                }

                return VatRateTable.Default.GetVatAmount(Total, VatRate.Value);
            }
        }

        public decimal BaseAmount => Total - VatAmount;

        /// <summary>
        /// Checks run in order and the first failure is returned; null means valid. Quantity -1
        /// with price 50 is valid (a return), 2 with -10 is valid (a discount), and -1 with -10 is
        /// rejected.
        /// </summary>
        public static string Validate(decimal quantity, decimal unitPrice)
        {
            if (0m == quantity)
            {
                return ZERO_QUANTITY_ERROR;
            }

            if (0m == unitPrice)
            {
                return ZERO_PRICE_ERROR;
            }

            if (quantity < 0m && unitPrice < 0m)
            {
                return NEGATIVE_QUANTITY_AND_PRICE_ERROR;
            }

            return null;
        }

        public override string ToString()
        {
            // Builds a spoken-style Czech sentence; an item without a rate gets a placeholder word
            // instead of a percentage.
            var vat = !VatRate.HasValue
                ? "nezadáno"
                : VatRateTable.Default.GetPercent(VatRate.Value).ToPercentString();

            return
                Quantity.ToString() + " krát " +
                Name + " v sazbě " +
                vat + " procent za " +
                Total.ToString() + " korun";
        }

    }

}
