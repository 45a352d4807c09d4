namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Data konkrétního způsobu předání dokladu dodavateli.
    /// </summary>
    public abstract class DeliveryData
    {
        /// <summary>
        /// Only derived types can be instantiated; each delivery target adds its own data type.
        /// </summary>
        protected DeliveryData()
        {
        }
    }
}
