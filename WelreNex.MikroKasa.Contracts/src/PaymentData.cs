/*
 * One payment on a receipt, by method and amount, with a note.
 */
namespace WelreNex.MikroKasa.Contracts
{
    public sealed class PaymentData
    {
        public PaymentMethod Method { get; set; }

        public decimal Amount { get; set; }

        public string Note { get; set; }
    }
}
