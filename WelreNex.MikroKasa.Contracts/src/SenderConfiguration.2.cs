namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Údaje dodavatele nezbytné pro předání dokladu.
    /// </summary>
    public abstract class SenderConfiguration
    {
        /// <summary>
        /// Only derived types can be instantiated; each sender adds its own settings type.
        /// </summary>
        protected SenderConfiguration()
        {
        }
    }
}
