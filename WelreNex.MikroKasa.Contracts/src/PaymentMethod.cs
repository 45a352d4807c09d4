namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Druhy plateb uložené s dokladem.
    /// </summary>
    public enum PaymentMethod
    {
        /// <summary>
        /// Platba v hotovosti.
        /// </summary>
        Cash = 0,

        /// <summary>
        /// Platba přes QR kód.
        /// </summary>
        QrCode = 1,

        /// <summary>
        /// Platba kartou a ostatní bezhotovostní platby.
        /// </summary>
        Card = 2,

        /// <summary>
        /// Bez platby.
        /// </summary>
        None = 3,
    }
}
