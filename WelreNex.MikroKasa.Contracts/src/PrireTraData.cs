namespace WelreNex.MikroKasa.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Trvalý záznam jednoho pokusu o prodejní záznam v PrireTrau.
    /// </summary>
    public sealed class PrireTraAttemptData
    {
        /// <summary>
        /// Okamžik odeslání.
        /// </summary>
        public DateTime SentAt { get; set; }

        /// <summary>
        /// Práce s prodejním záznamem.
        /// </summary>
        public PrireTraStep Step { get; set; }

        /// <summary>
        /// Prodejní záznam, se kterým pokus pracoval.
        /// </summary>
        public Guid? DraftId { get; set; }

        /// <summary>
        /// HTTP kód, není-li chyba síťová.
        /// </summary>
        public int? HttpStatus { get; set; }

        /// <summary>
        /// Zjištěný výsledek pokusu.
        /// </summary>
        public PrireTraAttemptResult Result { get; set; }

        /// <summary>
        /// Chybový text u závažné chyby.
        /// </summary>
        public string ErrorText { get; set; }

        /// <summary>
        /// Kopie tohoto pokusu.
        /// </summary>
        public PrireTraAttemptData Copy()
        {
            // A shallow copy is enough because every field is a value type, a nullable or an
            // immutable string.
            return (PrireTraAttemptData)MemberwiseClone();
        }
    }

    /// <summary>
    /// Data jednoho dokladu pro PrireTra.
    /// </summary>
    public sealed class PrireTraDeliveryData : DeliveryData
    {
        /// <summary>
        /// Prodejní záznam v PrireTrau.
        /// </summary>
        public Guid? DraftId { get; set; }

        /// <summary>
        /// Prodejní záznam byl dokončen.
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Okamžik dokončení.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// HTTP kód poslední odpovědi.
        /// </summary>
        public int? LastHttpStatus { get; set; }

        /// <summary>
        /// Chybový text poslední odpovědi.
        /// </summary>
        public string ErrorText { get; set; }

        /// <summary>
        /// Všechny doposud provedené pokusy v časovém pořadí.
        /// </summary>
        public IList<PrireTraAttemptData> Attempts { get; set; } = new List<PrireTraAttemptData>();

        /// <summary>
        /// Kopie včetně pokusů.
        /// </summary>
        public PrireTraDeliveryData Copy()
        {
            // The shallow clone still shares the Attempts list with the original until it is
            // replaced below.
            var delivery = (PrireTraDeliveryData)MemberwiseClone();
            // Each attempt is copied and null entries are dropped; a null list becomes empty, so
            // the copy never shares attempts with the original.
            delivery.Attempts = (Attempts ?? Enumerable.Empty<PrireTraAttemptData>())
                .Where(delegate(PrireTraAttemptData attempt) { return attempt != null; })
                .Select(delegate(PrireTraAttemptData attempt) { return attempt.Copy(); })
                .ToList();

            return delivery;
        }
    }
}
