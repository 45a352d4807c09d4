namespace WelreNex.MikroKasa.Contracts
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Nastavení předání přes PrireTra.
    /// </summary>
    public sealed class PrireTraSenderConfiguration : SenderConfiguration
    {
        /// <summary>
        /// Adresa serveru.
        /// </summary>
        public string ServerUrl { get; set; }

        /// <summary>
        /// Klíč API.
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Názvy druhů tržby.
        /// </summary>
        public IDictionary<string, string> RevenueTypeNames { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Názvy míst vytvoření dokladu.
        /// </summary>
        public IDictionary<ReceiptSource, string> SourceNames { get; set; } = new Dictionary<ReceiptSource, string>();

        /// <summary>
        /// Názvy druhů platby.
        /// </summary>
        public IDictionary<PaymentMethod, string> PaymentMethodNames { get; set; } = new Dictionary<PaymentMethod, string>();

        /// <summary>
        /// Cesta k záznamu komunikace.
        /// </summary>
        public string LogFilePath { get; set; }

        /// <summary>
        /// Čekací doba na odpověď serveru.
        /// </summary>
        public TimeSpan? RequestTimeout { get; set; }
    }
}
