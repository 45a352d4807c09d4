namespace WelreNex.MikroKasa.Contracts
{
    using System;

    /// <summary>
    /// Stav hotovosti v penězence.
    /// </summary>
    public sealed class CashState
    {
        /// <summary>
        /// Pořadí poslední uzávěrky.
        /// </summary>
        public int? LastClosingNumber { get; set; }

        /// <summary>
        /// Okamžik poslední uzávěrky.
        /// </summary>
        public DateTime? LastClosingAt { get; set; }

        /// <summary>
        /// Je uložena alespoň jedna uzávěrka.
        /// </summary>
        public bool HasClosing
        {
            // Any stored closing number, zero included, counts as having a closing.
            get { return LastClosingNumber.HasValue; }
        }

        /// <summary>
        /// Začátek nezapočteného období.
        /// </summary>
        public DateTime? PeriodFrom
        {
            // The uncounted period starts at the last closing; null when no closing exists,
            // meaning the period has no lower bound.
            get { return LastClosingAt; }
        }

        /// <summary>
        /// Přenos z uzávěrky.
        /// </summary>
        public decimal OpeningAmount { get; set; }

        /// <summary>
        /// Doklady hotovost – příjem.
        /// </summary>
        public int CashIncomeCount { get; set; }

        /// <summary>
        /// Částka hotovost – příjem.
        /// </summary>
        public decimal CashIncomeAmount { get; set; }

        /// <summary>
        /// Doklady hotovost – výdej.
        /// </summary>
        public int CashRefundCount { get; set; }

        /// <summary>
        /// Částka hotovost – výdej.
        /// </summary>
        public decimal CashRefundAmount { get; set; }

        /// <summary>
        /// Vklady.
        /// </summary>
        public decimal DepositsAmount { get; set; }

        /// <summary>
        /// Výběry a výdaje.
        /// </summary>
        public decimal WithdrawalsAmount { get; set; }

        /// <summary>
        /// Opravy v penězence.
        /// </summary>
        public decimal CorrectionsAmount { get; set; }

        /// <summary>
        /// Očekávaná hotovost.
        /// </summary>
        public decimal Balance
        {
            // Same formula as CashClosingData.ExpectedAmount, so refunds must be signed negative
            // here too. Keep both formulas identical or the preview and the stored closing will
            // disagree.
            get { return OpeningAmount + CashIncomeAmount + CashRefundAmount + DepositsAmount - WithdrawalsAmount + CorrectionsAmount; }
        }
    }
}
