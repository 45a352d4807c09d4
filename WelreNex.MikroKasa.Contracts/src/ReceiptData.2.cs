namespace WelreNex.MikroKasa.Contracts
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Plně zapsaný doklad.
    /// </summary>
    public sealed class ReceiptData
    {
        /// <summary>
        /// Identifikátor dokladu.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Údaje odesílatele dokladu.
        /// </summary>
        public SubjectData Subject { get; set; }

        /// <summary>
        /// Číslo vystaveného dokladu.
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Datum vystavení dokladu.
        /// </summary>
        public DateTime IssuedAt { get; set; }

        /// <summary>
        /// Okamžik zápisu do penězenky.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Druh tržby.
        /// </summary>
        public string RevenueType { get; set; }

        /// <summary>
        /// Doklad je vystaven podle zvláštního režimu.
        /// </summary>
        public bool IsSpecialScheme { get; set; }

        /// <summary>
        /// Haléřové zaokrouhlení dokladu.
        /// </summary>
        public decimal RoundingAmount { get; set; }

        /// <summary>
        /// Konečná částka dokladu včetně DPH a haléřového zaokrouhlení.
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Text dokladu.
        /// </summary>
        public string ReceiptText { get; set; }

        /// <summary>
        /// Položky dokladu.
        /// </summary>
        public IList<ReceiptItemData> Items { get; set; } = new List<ReceiptItemData>();

        /// <summary>
        /// Souhrny DPH podle sazeb.
        /// </summary>
        public IList<VatTotalData> VatTotals { get; set; } = new List<VatTotalData>();

        /// <summary>
        /// Způsoby úhrady.
        /// </summary>
        public IList<PaymentData> Payments { get; set; } = new List<PaymentData>();

        /// <summary>
        /// Místo, kde byl doklad vytvořen.
        /// </summary>
        public ReceiptSource Source { get; set; }

        /// <summary>
        /// Identifikátor dokladu v jiném programu.
        /// </summary>
        public string ExternalId { get; set; }
    }
}
