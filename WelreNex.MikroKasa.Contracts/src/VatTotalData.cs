/*
 * VAT rate codes and per-rate totals, used on receipts and in period summaries. The rate code is
 * nullable on ReceiptItemData but always present here.
 */
namespace WelreNex.MikroKasa.Contracts
{
    public enum VatRateCode
    {
        Basic,
        Reduced,
        Zero
    }

    public sealed class VatTotalData
    {
        public VatRateCode VatRate { get; set; }

        public decimal Percent { get; set; }

        public decimal Amount { get; set; }

        public decimal BaseAmount { get; set; }

        public decimal VatAmount { get; set; }

        public decimal SpecialSchemeAmount { get; set; }
    }
}
