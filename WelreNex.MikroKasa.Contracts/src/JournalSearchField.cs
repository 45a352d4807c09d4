namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Pole, ve kterém se doklad hledá.
    /// </summary>
    public enum JournalSearchField
    {
        /// <summary>
        /// Celý text.
        /// </summary>
        All = 0,

        /// <summary>
        /// Číslo dokladu.
        /// </summary>
        Number = 1,

        /// <summary>
        /// Identifikátor dokladu v jiném programu.
        /// </summary>
        ExternalId = 2,

        /// <summary>
        /// DIČ.
        /// </summary>
        TaxIdNumber = 3,

        /// <summary>
        /// EIČ.
        /// </summary>
        Eic = 4,

        /// <summary>
        /// IČ.
        /// </summary>
        BusinessId = 5,

        /// <summary>
        /// Evidenční číslo pokladny.
        /// </summary>
        CashRegisterId = 6,
    }
}
