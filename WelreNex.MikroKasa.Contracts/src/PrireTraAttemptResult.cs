namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Výsledek jednoho HTTP pokusu v PrireTrau.
    /// </summary>
    public enum PrireTraAttemptResult
    {
        /// <summary>
        /// Úspěch.
        /// </summary>
        Succeeded = 0,

        /// <summary>
        /// Server odpověděl chybou.
        /// </summary>
        Rejected = 1,

        /// <summary>
        /// Server odmítl přístup.
        /// </summary>
        Unauthorized = 2,

        /// <summary>
        /// Prodejní záznam nebo cesta serveru nebyla nalezena.
        /// </summary>
        NotFound = 3,

        /// <summary>
        /// Server vrátil dočasnou chybu.
        /// </summary>
        ServerError = 4,

        /// <summary>
        /// Spojení selhalo.
        /// </summary>
        NetworkFailure = 5,

        /// <summary>
        /// Odpověď serveru byla neplatná.
        /// </summary>
        InvalidResponse = 6,
    }
}
