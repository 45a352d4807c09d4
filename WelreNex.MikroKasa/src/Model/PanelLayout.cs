using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Uživatelské rozvržení skupiny vzájemně posuvných částí okna: šířka každé
	/// části v pořadí, v jakém jsou části v okně umístěny.
	/// </summary>
	[Serializable]
	public sealed class PanelLayout
	{
		public const double MIN_WIDTH = 120.0;
		public const double MAX_WIDTH = 4000.0;

		public List<double> Widths { get; set; } = new List<double>();

		/// <returns>Šířka, nebo null pro část, jíž index není nebo nemá platnou šířku.</returns>
		public double? GetWidth(int index)
		{
			// An index outside the list, or a null list, gives null instead of throwing.
			return index < 0 || Widths == null || index >= Widths.Count ? (double?)null : NormalizeWidth(Widths[index]);
		}

		/// <summary>Ořízne neplatnou šířku a platnou omezí do <see cref="MIN_WIDTH"/>–<see cref="MAX_WIDTH"/>.</summary>
		public static double? NormalizeWidth(double width)
		{
			// Example: 50 → 120, 5000 → 4000; 0, a negative value or NaN → null.
			if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0.0)
				return null;
			return Math.Max(MIN_WIDTH, Math.Min(MAX_WIDTH, width));
		}
	}
}
