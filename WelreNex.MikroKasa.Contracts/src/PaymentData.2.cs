namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Částka zaplacená jedním druhem platby.
    /// </summary>
    public sealed class PaymentData
    {
        /// <summary>
        /// Druh platby.
        /// </summary>
        public PaymentMethod Method { get; set; }

        /// <summary>
        /// Zaplacená částka.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Poznámka.
        /// </summary>
        public string Note { get; set; }
    }
}
