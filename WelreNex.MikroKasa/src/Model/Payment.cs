using System;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Platba účtenky: způsob platby, uhrazená částka a volitelná poznámka.
	/// </summary>
	public sealed class Payment
	{
		public Payment(PaymentMethod method, decimal amount, string note = null)
		{
			// Rejects integers cast to PaymentMethod that are not defined members. Amount has no
			// range or sign check.
			if (!Enum.IsDefined(typeof(PaymentMethod), method))
				throw new ArgumentOutOfRangeException(nameof(method), method, "Neznámý způsob platby.");

			Method = method;
			Amount = amount;
			// An empty note becomes null; a whitespace-only note is kept.
			Note = String.IsNullOrEmpty(note) ? null : note;
		}

		public PaymentMethod Method { get; }
		public decimal Amount { get; }
		/// <summary>Volitelná poznámka; prázdná poznámka je null.</summary>
		public string Note { get; }
	}
}
