namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Položka dokladu.
    /// </summary>
    public sealed class ReceiptItemData
    {
        /// <summary>
        /// Název položky.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Množství.
        /// </summary>
        public decimal Quantity { get; set; }

        /// <summary>
        /// Jednotková cena.
        /// </summary>
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Částka položky.
        /// </summary>
        public decimal Total { get; set; }

        /// <summary>
        /// Standardizovaná sazba DPH.
        /// </summary>
        public VatRateCode? VatRate { get; set; }

        /// <summary>
        /// Procentní sazba DPH.
        /// </summary>
        public decimal? VatPercent { get; set; }

        /// <summary>
        /// Základ daně položky.
        /// </summary>
        public decimal BaseAmount { get; set; }

        /// <summary>
        /// Daň položky.
        /// </summary>
        public decimal VatAmount { get; set; }
    }
}
