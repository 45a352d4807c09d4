namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Systém, do kterého se doklad předává.
    /// </summary>
    public enum DeliveryTarget
    {
        /// <summary>
        /// EET.
        /// </summary>
        Eet = 0,

        /// <summary>
        /// PrireTra.
        /// </summary>
        PrireTra = 1,
    }
}
