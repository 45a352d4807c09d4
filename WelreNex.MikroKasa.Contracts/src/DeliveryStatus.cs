namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Pending is the only status the public DeliveryRequest constructor produces.
    /// </summary>
    public enum DeliveryStatus
    {
        Pending,
        Delivered,
        Failed,
        ActionRequired,
        Dismissed
    }
}
