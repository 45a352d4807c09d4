namespace WelreNex.MikroKasa.Contracts
{
    using System.Collections.Generic;

    /// <summary>
    /// Souhrn dokladů a plateb v kontrolovaném období.
    /// </summary>
    public sealed class JournalPeriodSummary
    {
        /// <summary>
        /// Počet dokladů.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Konečná částka dokladů.
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Platby po druzích.
        /// </summary>
        public IList<PaymentTotalData> Payments { get; set; } = new List<PaymentTotalData>();

        /// <summary>
        /// Počet vratek.
        /// </summary>
        public int RefundCount { get; set; }

        /// <summary>
        /// Částka vratek.
        /// </summary>
        public decimal RefundAmount { get; set; }

        /// <summary>
        /// Součet zaokrouhlení dokladů.
        /// </summary>
        public decimal RoundingAmount { get; set; }

        /// <summary>
        /// Sazby DPH v období.
        /// </summary>
        public IList<VatTotalData> VatTotals { get; set; } = new List<VatTotalData>();
    }
}
