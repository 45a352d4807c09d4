namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Údaje odesílatele ukládané v databázi penězenky.
    /// </summary>
    public sealed class SubjectData
    {
        /// <summary>
        /// Identifikátor odesílatele.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Obchodní firma nebo jméno a příjmení podnikajícího poplatníka.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Identifikační číslo daňového subjektu.
        /// </summary>
        public string TaxIdNumber { get; set; }

        /// <summary>
        /// Elektronický identifikační kód provozovny.
        /// </summary>
        public string Eic { get; set; }

        /// <summary>
        /// Identifikační číslo osoby.
        /// </summary>
        public string BusinessId { get; set; }

        /// <summary>
        /// Evidenční číslo pokladny.
        /// </summary>
        public string CashRegisterId { get; set; }

        /// <summary>
        /// Subjekt je plátcem DPH.
        /// </summary>
        public bool IsVatPayer { get; set; }
    }
}
