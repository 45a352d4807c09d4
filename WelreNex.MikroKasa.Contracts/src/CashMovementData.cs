namespace WelreNex.MikroKasa.Contracts
{
    using System;

    /// <summary>
    /// Pohyb hotovosti mimo doklady.
    /// </summary>
    public sealed class CashMovementData
    {
        /// <summary>
        /// Identifikátor pohybu.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Okamžik zápisu.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Druh pohybu.
        /// </summary>
        public CashMovementType Type { get; set; }

        /// <summary>
        /// Částka.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Poznámka.
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Uzávěrka, ke které pohyb patří.
        /// </summary>
        public Guid? ClosingId { get; set; }
    }
}
