using System;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Neodeslané doručení účtenky jednoho subjektu (řádek fronty odeslání nebo varování).
    /// </summary>
    public sealed class UnsentDelivery
    {
        public UnsentDelivery(string subjectId, string subjectName, DeliveryOverview overview, string dataDescription, bool isOverdue)
        {
            Overview = overview ?? throw new ArgumentNullException(nameof(overview));
            Key = new DeliveryKey(subjectId, overview.Delivery.ReceiptId, overview.Delivery.Target);
            SubjectName = subjectName;
            DataDescription = dataDescription;
            IsOverdue = isOverdue;
        }

        public DeliveryKey Key { get; }

        public string SubjectName { get; }

        /// <summary>Účtenka a její doručení.</summary>
        public DeliveryOverview Overview { get; }

        public DeliveryRecord Delivery => Overview.Delivery;

        /// <summary>Popis odesílaných údajů od kanálu doručení; null, když ho kanál nedal.</summary>
        public string DataDescription { get; }

        /// <summary>Doručení čeká déle, než cíl dovoluje.</summary>
        public bool IsOverdue { get; }
    }
}
