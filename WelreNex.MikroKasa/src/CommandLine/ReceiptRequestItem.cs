/*
 * Holds one receipt line from the command line: a required source text plus a name, quantity, unit
 * price and VAT rate, each of which may be null.
 */
using System;

namespace WelreNex.MikroKasa.CommandLine
{
    public sealed class ReceiptRequestItem
    {
        public ReceiptRequestItem(string source, string name, decimal? quantity, decimal? unitPrice, Model.VatRate? vatRate)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
            Name = name;
            Quantity = quantity;
            UnitPrice = unitPrice;
            VatRate = vatRate;
        }

        public string Source { get; }

        public string Name { get; }

        public decimal? Quantity { get; }

        public decimal? UnitPrice { get; }

        public Model.VatRate? VatRate { get; }
    }
}
