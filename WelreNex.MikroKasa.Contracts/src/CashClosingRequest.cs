namespace WelreNex.MikroKasa.Contracts
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Vstup pro uzavření penězenky.
    /// </summary>
    public sealed class CashClosingRequest
    {
        /// <summary>
        /// Identifikátor uzávěrky dodaný v žádosti.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Spočtená hotovost.
        /// </summary>
        public decimal CountedAmount { get; set; }

        /// <summary>
        /// Částka převodu jinam.
        /// </summary>
        public decimal TransferAmount { get; set; }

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
