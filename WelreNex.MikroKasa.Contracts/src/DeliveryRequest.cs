namespace WelreNex.MikroKasa.Contracts
{
    using System;

    /// <summary>
    /// Předání nového dokladu.
    /// </summary>
    public sealed class DeliveryRequest
    {
        /// <summary>
        /// Nové předání.
        /// </summary>
        public DeliveryRequest(DeliveryTarget target, DeliveryData data = null)
            : this(target, data, DeliveryStatus.Pending, null)
        {
        }

        /// <summary>
        /// Status and LastError are fixed at construction. Only For, ActionRequired and the public
        /// constructor choose them, so a request is either Pending with no error or ActionRequired
        /// with a message.
        /// </summary>
        private DeliveryRequest(DeliveryTarget target, DeliveryData data, DeliveryStatus status, string lastError)
        {
            Target = target;
            Data = data;
            Status = status;
            LastError = lastError;
        }

        /// <summary>
        /// Místo předání.
        /// </summary>
        public DeliveryTarget Target { get; }

        /// <summary>
        /// Data použitá při předání.
        /// </summary>
        public DeliveryData Data { get; }

        /// <summary>
        /// Výchozí stav nového předání.
        /// </summary>
        public DeliveryStatus Status { get; }

        /// <summary>
        /// Výchozí poslední chybová zpráva.
        /// </summary>
        public string LastError { get; }

        /// <summary>
        /// Nová předání bez vlastních dat pro zadaná místa.
        /// </summary>
        public static DeliveryRequest[] For(params DeliveryTarget[] targets)
        {
            // A null array is rejected; an empty array yields an empty result.
            if (targets == null) throw new ArgumentNullException("targets");

            // Each target gets a Pending request with no data. Duplicate targets are not removed,
            // so the same target listed twice produces two requests.
            return Array.ConvertAll(targets, delegate(DeliveryTarget target) { return new DeliveryRequest(target); });
        }

        /// <summary>
        /// Nové předání, které bylo předem vyhodnoceno jako takové, že čeká na zásah obsluhy.
        /// </summary>
        public static DeliveryRequest ActionRequired(DeliveryTarget target, string reason, DeliveryData data = null)
        {
            // A blank or null reason is replaced by a fixed text, so an ActionRequired request
            // always carries an error message.
            return new DeliveryRequest(
                target,
                data,
                DeliveryStatus.ActionRequired,
                string.IsNullOrWhiteSpace(reason) ? "Neznámá chyba." : reason);
        }
    }
}
