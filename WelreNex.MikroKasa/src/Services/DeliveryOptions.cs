namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Provozní parametry služby doručování výstupů.
    /// </summary>
    public sealed class DeliveryOptions
    {
        /// <summary>
        /// Pravidelný interval periodicky obnovovaného skenu provozních výstupů.
        /// </summary>
        public System.TimeSpan Interval { get; set; }
            = System.TimeSpan.FromMinutes(5);

        /// <summary>
        /// Časový limit jednoho odchozího kanálu včetně doručení vytvořeného eventu.
        /// </summary>
        public System.TimeSpan SendTimeout { get; set; }
            = System.TimeSpan.FromSeconds(30);

        /// <summary>
        /// Odklad retryho po chybě doručení nebo dočasné koalescenci.
        /// </summary>
        public System.TimeSpan RetryDelay { get; set; }
            = System.TimeSpan.FromMinutes(1);

        /// <summary>
        /// Čas čekání běžícího cyklu a doručování při zavření okna.
        /// </summary>
        public System.TimeSpan ShutdownWait { get; set; }
            = System.TimeSpan.FromSeconds(3);
    }
}
