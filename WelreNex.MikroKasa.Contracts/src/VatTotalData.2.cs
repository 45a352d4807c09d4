namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Standardizované sazby DPH.
    /// </summary>
    public enum VatRateCode
    {
        /// <summary>
        /// Základní sazba.
        /// </summary>
        Basic = 0,

        /// <summary>
        /// Snížená sazba.
        /// </summary>
        Reduced = 1,

        /// <summary>
        /// Nulová sazba.
        /// </summary>
        Zero = 2,
    }

    /// <summary>
    /// Souhrn DPH podle sazby.
    /// </summary>
    public sealed class VatTotalData
    {
        /// <summary>
        /// Standardizovaná sazba DPH.
        /// </summary>
        public VatRateCode VatRate { get; set; }

        /// <summary>
        /// Procentní sazba.
        /// </summary>
        public decimal Percent { get; set; }

        /// <summary>
        /// Částka včetně daně odpovídající této sazbě.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Základ daně.
        /// </summary>
        public decimal BaseAmount { get; set; }

        /// <summary>
        /// Částka daně.
        /// </summary>
        public decimal VatAmount { get; set; }

        /// <summary>
        /// Částka ve zvláštním režimu.
        /// </summary>
        public decimal SpecialSchemeAmount { get; set; }
    }
}
