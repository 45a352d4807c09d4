namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Stavy, ve kterých může zůstat předání.
    /// </summary>
    public enum DeliveryStatus
    {
        /// <summary>
        /// Čeká na předání.
        /// </summary>
        Pending = 0,

        /// <summary>
        /// Předání bylo dokončeno.
        /// </summary>
        Delivered = 1,

        /// <summary>
        /// Poslední pokus skončil chybou.
        /// </summary>
        Failed = 2,

        /// <summary>
        /// Pro pokračování vyžaduje zásah obsluhy.
        /// </summary>
        ActionRequired = 3,

        /// <summary>
        /// Předání nemá být dokončeno dodavatelem.
        /// </summary>
        Dismissed = 4,
    }
}
