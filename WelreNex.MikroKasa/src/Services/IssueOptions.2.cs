using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Volby vystavení účtenky – nevyplněné hodnoty se doplní z nastavení subjektu účtenky.
    /// </summary>
    public sealed class IssueOptions
    {
        /// <summary>Režim tisku; <c>null</c> = podle nastavení.</summary>
        public PrintMode? PrintMode { get; set; }

        /// <summary>Vlastní číslo účtenky; <c>null</c> = automatické očíslování.</summary>
        public string ReceiptNumber { get; set; }

        /// <summary>Čas vystavení účtenky; <c>null</c> = aktuální místní čas.</summary>
        public DateTime? IssuedAt { get; set; }

        /// <summary>Způsob platby.</summary>
        public PaymentMethod? PaymentMethod { get; set; }

        /// <summary>Poznámka k platbě.</summary>
        public string PaymentNote { get; set; }

        /// <summary>Zaokrouhlit částku účtenky; <c>null</c> = podle nastavení.</summary>
        public bool? IsRoundAmount { get; set; }

        /// <summary>Zdroj, ze kterého účtenka přišla.</summary>
        public ReceiptSource Source { get; set; }

        /// <summary>Identifikátor účtenky ve zdrojovém programu.</summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Kam má program účtenku po vystavení doručit.
        /// </summary>
        public IReadOnlyCollection<DeliveryTarget> DeliveryTargets { get; set; }

        /// <summary>
        /// Upřesnění údajů doručení podle cíle (např. <see cref="EetDeliveryInput"/> pro elektronickou evidenci tržeb).
        /// </summary>
        public IReadOnlyDictionary<DeliveryTarget, object> DeliveryInputs { get; set; }

        /// <summary>Upřesnění doručení pro daný cíl; <c>null</c>, není-li zadáno.</summary>
        public object GetDeliveryInput(DeliveryTarget target)
        {
            // Returns null both when there are no inputs and when the target is missing. The
            // caller must also check the type.
            return DeliveryInputs != null && DeliveryInputs.TryGetValue(target, out var input) ? input : null;
        }
    }
}
