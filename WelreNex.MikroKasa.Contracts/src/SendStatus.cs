/*
 * Outcome of one IReceiptSender.Send call, carried by SendResult.
 */
namespace WelreNex.MikroKasa.Contracts
{
    public enum SendStatus
    {
        Delivered,
        TemporaryError,
        PermanentError,
        ActionRequired
    }
}
