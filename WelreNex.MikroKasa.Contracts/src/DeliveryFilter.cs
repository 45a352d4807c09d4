namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Předdefinovaný filtr stavu předání.
    /// </summary>
    public enum DeliveryFilter
    {
        /// <summary>
        /// Nepoužít filtr.
        /// </summary>
        All = 0,

        /// <summary>
        /// Bez předání.
        /// </summary>
        NoDelivery = 1,

        /// <summary>
        /// Všechna dokončená předání.
        /// </summary>
        Delivered = 2,

        /// <summary>
        /// Nedokončená předání.
        /// </summary>
        Unsent = 3,

        /// <summary>
        /// Nedokončená předání připravená k předání.
        /// </summary>
        Pending = 4,

        /// <summary>
        /// Nedokončená předání vyžadující zásah obsluhy.
        /// </summary>
        ActionRequired = 5,

        /// <summary>
        /// Závažné problémy předání.
        /// </summary>
        Failed = 6,

        /// <summary>
        /// Nedokončená předání vyřízená mimo dodavatele.
        /// </summary>
        Dismissed = 7,

        /// <summary>
        /// Nedokončená předání po lhůtě.
        /// </summary>
        Overdue = 8,

        /// <summary>
        /// Doklady s upozorněním.
        /// </summary>
        WithWarning = 9,
    }
}
