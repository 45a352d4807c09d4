namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Krok práce s prodejním záznamem v PrireTrau.
    /// </summary>
    public enum PrireTraStep
    {
        /// <summary>
        /// Založení prodejního záznamu.
        /// </summary>
        Create = 0,

        /// <summary>
        /// Dokončení založeného prodejního záznamu.
        /// </summary>
        Complete = 1,
    }
}
