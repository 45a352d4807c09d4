namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Součet dokladů ve filtru.
    /// </summary>
    public sealed class JournalTotals
    {
        /// <summary>
        /// Počet dokladů odpovídajících kompletnímu filtru.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Součet konečných částek těchto dokladů.
        /// </summary>
        public decimal TotalAmount { get; set; }
    }
}
