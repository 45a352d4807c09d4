namespace WelreNex.MikroKasa.Contracts
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Výsledek uzávěrky a data potřebná k tisku.
    /// </summary>
    public sealed class CashClosingData
    {
        /// <summary>
        /// Identifikátor uzávěrky.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Pořadí uzávěrky.
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Datum a čas uzávěrky.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Začátek období.
        /// </summary>
        public DateTime? PeriodFrom { get; set; }

        /// <summary>
        /// Konec období.
        /// </summary>
        public DateTime PeriodTo
        {
            // The period always ends at the moment the closing was written; there is no separate
            // stored end value.
            get { return CreatedAt; }
        }

        /// <summary>
        /// Pořadí předchozí uzávěrky.
        /// </summary>
        public int? PreviousNumber
        {
            // Closing 1 (or a zero or negative number) has no predecessor, so this is null;
            // closing 5 gives 4.
            get { return Number <= 1 ? (int?)null : Number - 1; }
        }

        /// <summary>
        /// Přenos z předchozí uzávěrky.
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
        public decimal ExpectedAmount
        {
            // Refunds are added, not subtracted, so CashRefundAmount must already carry its own
            // sign (negative for money paid out). Withdrawals are the only term subtracted and
            // must be stored positive. Example: 1000 + 500 + (-100) + 200 - 300 + 0 = 1300.
            get { return OpeningAmount + CashIncomeAmount + CashRefundAmount + DepositsAmount - WithdrawalsAmount + CorrectionsAmount; }
        }

        /// <summary>
        /// Spočtená hotovost před převodem.
        /// </summary>
        public decimal CountedAmount { get; set; }

        /// <summary>
        /// Spočtená hotovost minus očekávaná hotovost.
        /// </summary>
        public decimal DifferenceAmount
        {
            // Positive means more cash was counted than expected. Counted 1250 against expected
            // 1300 gives -50.
            get { return CountedAmount - ExpectedAmount; }
        }

        /// <summary>
        /// Převod jinam.
        /// </summary>
        public decimal TransferAmount { get; set; }

        /// <summary>
        /// Spočtená hotovost minus částka převodu.
        /// </summary>
        public decimal ClosingAmount
        {
            // The transfer is taken from the counted cash, not the expected cash, so a difference
            // carries over into the next opening amount. Counted 1250 with transfer 1000 leaves
            // 250.
            get { return CountedAmount - TransferAmount; }
        }

        /// <summary>
        /// Souhrn dokladů a plateb v období.
        /// </summary>
        public JournalPeriodSummary Summary { get; set; } = new JournalPeriodSummary();

        /// <summary>
        /// Spočtené nominály.
        /// </summary>
        public IList<CashDenominationData> Denominations { get; set; } = new List<CashDenominationData>();

        /// <summary>
        /// Poznámka.
        /// </summary>
        public string Note { get; set; }
    }
}
