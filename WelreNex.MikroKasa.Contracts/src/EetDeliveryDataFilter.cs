namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Doplňující EET omezení výpisu.
    /// </summary>
    public sealed class EetDeliveryDataFilter : DeliveryDataFilter
    {
        /// <summary>
        /// Omezení na prostředí.
        /// </summary>
        public EetEnvironment? Environment { get; set; }

        /// <summary>
        /// Omezení podle ověřovacího příznaku.
        /// </summary>
        public bool? IsVerification { get; set; }
    }
}
