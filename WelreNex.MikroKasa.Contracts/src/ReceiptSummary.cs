namespace WelreNex.MikroKasa.Contracts
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Doklad v deníku.
    /// </summary>
    public sealed class ReceiptSummary
    {
        /// <summary>
        /// Identifikátor dokladu.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Číslo vystaveného dokladu.
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Datum vystavení dokladu.
        /// </summary>
        public DateTime IssuedAt { get; set; }

        /// <summary>
        /// Druh tržby.
        /// </summary>
        public string RevenueType { get; set; }

        /// <summary>
        /// Doklad je vystaven podle zvláštního režimu.
        /// </summary>
        public bool IsSpecialScheme { get; set; }

        /// <summary>
        /// Konečná částka dokladu včetně DPH a včetně haléřového zaokrouhlení.
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Haléřové zaokrouhlení dokladu.
        /// </summary>
        public decimal RoundingAmount { get; set; }

        /// <summary>
        /// Místo, kde byl doklad vytvořen.
        /// </summary>
        public ReceiptSource Source { get; set; }

        /// <summary>
        /// Identifikátor dokladu v jiném programu.
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Okamžik zápisu do penězenky.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Způsoby úhrady a jejich částky.
        /// </summary>
        public IList<PaymentData> Payments { get; set; } = new List<PaymentData>();

        /// <summary>
        /// Předání do jednotlivých systémů.
        /// </summary>
        public IList<DeliveryRecord> Deliveries { get; set; } = new List<DeliveryRecord>();
    }
}
