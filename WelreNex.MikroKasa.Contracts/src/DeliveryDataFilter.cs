namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Data konkrétního filtru předání dokladu dodavateli.
    /// </summary>
    public abstract class DeliveryDataFilter
    {
        /// <summary>
        /// Only derived types can be instantiated; each target adds its own filter type.
        /// </summary>
        protected DeliveryDataFilter()
        {
        }
    }
}
