using System;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>Doručení nelze dokončit bez zásahu uživatele.</summary>
    public sealed class DeliveryActionRequiredException : Exception
    {
        /// <summary>
        /// deliveryData is stored as given and may be null.
        /// </summary>
        public DeliveryActionRequiredException(string message, DeliveryData deliveryData)
            : base(message)
        {
            DeliveryData = deliveryData;
        }

        /// <summary>Data doručení, kterých se zásah týká.</summary>
        public DeliveryData DeliveryData { get; }
    }
}
