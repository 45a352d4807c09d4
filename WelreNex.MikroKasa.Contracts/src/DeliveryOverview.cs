namespace WelreNex.MikroKasa.Contracts
{
    using System;

    /// <summary>
    /// Nedokončené předání s kontextem dokladu.
    /// </summary>
    public sealed class DeliveryOverview
    {
        /// <summary>
        /// Předání dokladu.
        /// </summary>
        public DeliveryRecord Delivery { get; set; }

        /// <summary>
        /// Číslo dokladu.
        /// </summary>
        public string ReceiptNumber { get; set; }

        /// <summary>
        /// Datum vystavení.
        /// </summary>
        public DateTime IssuedAt { get; set; }

        /// <summary>
        /// Konečná částka dokladu.
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Místo vytvoření dokladu.
        /// </summary>
        public ReceiptSource ReceiptSource { get; set; }

        /// <summary>
        /// Identifikátor dokladu v jiném programu.
        /// </summary>
        public string ExternalId { get; set; }
    }
}
