namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Spočtené bankovky nebo mince.
    /// </summary>
    public sealed class CashDenominationData
    {
        /// <summary>
        /// Hodnota bankovky nebo mince.
        /// </summary>
        public decimal Value { get; set; }

        /// <summary>
        /// Počet kusů.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Částka.
        /// </summary>
        public decimal Amount
        {
            // Not stored; recomputed on every read. Five 200 notes give 1000.
            get { return Value * Count; }
        }
    }
}
