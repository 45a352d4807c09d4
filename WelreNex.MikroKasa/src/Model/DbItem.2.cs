/*
 * Immutable suggestion entry. Null text fields are stored as empty strings, while price and VAT
 * rate stay null when absent.
 */
namespace WelreNex.MikroKasa.Model
{
	public sealed class DbItem
	{
		public DbItem(string label, string name, string code, decimal? price, VatRate? rate)
		{
			Label = label ?? string.Empty;
			Name = name ?? string.Empty;
			Code = code ?? string.Empty;
			Price = price;
			Rate = rate;
		}

		public string Label { get; }

		public string Name { get; }

		public string Code { get; }

		public decimal? Price { get; }

		public VatRate? Rate { get; }
	}
}
