namespace WelreNex.MikroKasa.Contracts
{
    using System;

    /// <summary>
    /// Filtr pro výpis z deníku.
    /// </summary>
    public class JournalQuery
    {
        /// <summary>
        /// Začátek období dokladu včetně.
        /// </summary>
        public DateTime? From { get; set; }

        /// <summary>
        /// Konec období dokladu.
        /// </summary>
        public DateTime? To { get; set; }

        /// <summary>
        /// Začátek období zápisu dokladu do deníku včetně.
        /// </summary>
        public DateTime? RecordedAfter { get; set; }

        /// <summary>
        /// Konec období zápisu dokladu do deníku.
        /// </summary>
        public DateTime? RecordedUntil { get; set; }

        /// <summary>
        /// Hledaný text.
        /// </summary>
        public string SearchText { get; set; }

        /// <summary>
        /// Pole dokladu, ve kterém se text hledá.
        /// </summary>
        public JournalSearchField SearchField { get; set; }

        /// <summary>
        /// Místo vystavení dokladu.
        /// </summary>
        public ReceiptSource? Source { get; set; }

        /// <summary>
        /// Vyžadovaný druh platby.
        /// </summary>
        public PaymentMethod? PaymentMethod { get; set; }

        /// <summary>
        /// Vyžadované místo předání.
        /// </summary>
        public DeliveryTarget DeliveryTarget { get; set; }

        /// <summary>
        /// Předdefinovaný filtr předání.
        /// </summary>
        public DeliveryFilter DeliveryFilter { get; set; }

        /// <summary>
        /// Hranice pro předání po lhůtě.
        /// </summary>
        public DateTime? OverdueBefore { get; set; }

        /// <summary>
        /// Doplňující omezení týkající se dat předání.
        /// </summary>
        public DeliveryDataFilter DataFilter { get; set; }

        /// <summary>
        /// Horní omezení počtu výsledků.
        /// </summary>
        public int? Limit { get; set; }
    }
}
