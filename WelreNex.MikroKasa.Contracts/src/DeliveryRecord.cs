namespace WelreNex.MikroKasa.Contracts
{
    using System;

    /// <summary>
    /// Zápis o předání jednoho dokladu jednomu dodavateli.
    /// </summary>
    public sealed class DeliveryRecord
    {
        /// <summary>
        /// Doklad, ke kterému se zápis vztahuje.
        /// </summary>
        public Guid ReceiptId { get; set; }

        /// <summary>
        /// Kam má být doklad předán.
        /// </summary>
        public DeliveryTarget Target { get; set; }

        /// <summary>
        /// Aktuální stav předání.
        /// </summary>
        public DeliveryStatus Status { get; set; }

        /// <summary>
        /// Počet pokusů o předání.
        /// </summary>
        public int Attempts { get; set; }

        /// <summary>
        /// Poslední chybový text.
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// Odpověď dodavatele.
        /// </summary>
        public string Response { get; set; }

        /// <summary>
        /// Upozornění k úspěšnému předání.
        /// </summary>
        public string Warning { get; set; }

        /// <summary>
        /// Forma předání s daty potřebnými pro další pokus.
        /// </summary>
        public DeliveryData Data { get; set; }

        /// <summary>
        /// Okamžik vyřízení mimo dodavatele.
        /// </summary>
        public DateTime? DismissedAt { get; set; }

        /// <summary>
        /// Doplňující text k vyřízení.
        /// </summary>
        public string DismissNote { get; set; }

        /// <summary>
        /// Okamžik vytvoření zápisu.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Okamžik poslední změny.
        /// </summary>
        public DateTime UpdatedAt { get; set; }
    }
}
