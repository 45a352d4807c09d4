/*
 * Immutable result types for delivery: an exception that carries the DeliveryData a delivery step
 * needs acted on, and a count of changed and skipped records with an optional error text.
 */
using WelreNex.MikroKasa.Contracts;
using System;

namespace WelreNex.MikroKasa.Services
{
	public sealed class DeliveryActionRequiredException : Exception
	{
		public DeliveryActionRequiredException(string message, DeliveryData deliveryData)
			: base(message)
		{
			this.DeliveryData = deliveryData;
		}

		public DeliveryData DeliveryData { get; }
	}

	public sealed class DeliveryChangeResult
	{
		public DeliveryChangeResult(int changed, int skipped, string error = null)
		{
			this.Changed = changed;
			this.Skipped = skipped;
			this.Error = error;
		}

		public int Changed { get; }

		public int Skipped { get; }

		public string Error { get; }
	}
}
