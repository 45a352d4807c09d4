/*
 * One sender per DeliveryTarget; Send gets the SenderConfiguration base type and reports its
 * outcome as a SendResult.
 */
using System.Threading;

namespace WelreNex.MikroKasa.Contracts
{
    public interface IReceiptSender
    {
        DeliveryTarget Target { get; }

        SendResult Send(ReceiptData receipt, DeliveryRecord delivery, SenderConfiguration configuration, CancellationToken cancellationToken);
    }
}
