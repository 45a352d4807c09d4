/*
 * Immutable single payment. An undefined method value throws, the amount is not checked, and an
 * empty note is stored as null.
 */
using System;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
	public sealed class Payment
	{
		public Payment(PaymentMethod method, decimal amount, string note = null)
		{
			if (!Enum.IsDefined(typeof(PaymentMethod), method)) {
				throw new ArgumentOutOfRangeException(nameof(method), method, "Neznámý způsob platby.");
			}

			Method = method;
			Amount = amount;
			Note = string.IsNullOrEmpty(note) ? null : note;
		}

		public PaymentMethod Method { get; }

		public decimal Amount { get; }

		public string Note { get; }
	}
}
