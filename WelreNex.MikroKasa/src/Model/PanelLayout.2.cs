/*
 * Serializable saved widths of adjacent panels, addressed by index, with every width read through
 * GetWidth clamped.
 */
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.Model
{
	[Serializable]
	public sealed class PanelLayout
	{
		public const double MIN_WIDTH = 120.0;
		public const double MAX_WIDTH = 4000.0;

		public PanelLayout()
		{
		}

		public List<double> Widths { get; set; } = new List<double>();

		public double? GetWidth(int index)
		{
			if (Widths == null || index < 0 || index >= Widths.Count) {
				return null;
			}
			return NormalizeWidth(Widths[index]);
		}

		public static double? NormalizeWidth(double width)
		{
			// A non-finite or non-positive width means no saved width. Other widths are clamped to
			// 120–4000, so 50 becomes 120.
			if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0) {
				return null;
			}
			return Math.Max(MIN_WIDTH, Math.Min(MAX_WIDTH, width));
		}
	}
}
