namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Výsledek pokusu o odeslání EET zprávy.
    /// </summary>
    public enum EetAttemptResult
    {
        /// <summary>
        /// Zpráva byla přijata.
        /// </summary>
        Confirmed = 0,

        /// <summary>
        /// Ověřovací zpráva byla ověřena.
        /// </summary>
        Verified = 1,

        /// <summary>
        /// Zpráva byla odmítnuta.
        /// </summary>
        Rejected = 2,

        /// <summary>
        /// Odeslání selhalo.
        /// </summary>
        NetworkFailure = 3,

        /// <summary>
        /// Vytvoření zprávy selhalo.
        /// </summary>
        InvalidData = 4,
    }
}
