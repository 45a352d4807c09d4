namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Each target has its own DeliveryData subtype.
    /// </summary>
    public enum DeliveryTarget
    {
        Eet,
        PrireTra
    }
}
