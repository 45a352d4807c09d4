/*
 * Four payment methods, valued 0 to 3 in declared order.
 */
using System.ComponentModel.DataAnnotations;

namespace WelreNex.MikroKasa.Contracts
{
    public enum PaymentMethod
    {
        Cash,
        Card,
        Voucher,
        Pey,
    }
}
