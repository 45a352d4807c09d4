using System.Threading;

namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Rozhraní předávače dokladu do externího systému.
    /// </summary>
    public interface IReceiptSender
    {
        /// <summary>
        /// Systém obsluhovaný touto třídou.
        /// </summary>
        DeliveryTarget Target { get; }

        /// <summary>
        /// Předání jednoho dokladu a vrácení výsledku obsluze.
        /// </summary>
        SendResult Send(ReceiptData receipt, DeliveryRecord delivery, SenderConfiguration configuration, CancellationToken cancellationToken);
    }
}
