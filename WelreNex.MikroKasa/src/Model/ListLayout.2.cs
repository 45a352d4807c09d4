/*
 * Serializable saved layout of a list: its columns and the share of space the list takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{
	[Serializable]
	public sealed class ListLayout
	{
		public const double MIN_LIST_RATIO = 0.1;
		public const double MAX_LIST_RATIO = 0.9;

		public ListLayout()
		{
		}

		public List<ColumnLayout> Columns { get; set; } = new List<ColumnLayout>();

		public double? ListRatio { get; set; }

		public ColumnLayout FindColumn(string key)
		{
			var columns = Columns;
			if (columns == null) {
				return null;
			}

			// Null entries are skipped, keys compare case-sensitively, and with repeated keys the
			// first one wins.
			return columns.FirstOrDefault(column => column != null
				&& string.Equals(column.Key, key, StringComparison.Ordinal));
		}

		public static double? NormalizeRatio(double? ratio)
		{
			// Values outside the open range 0 to 1, and non-finite ones, become null. Values
			// inside it are clamped to 0.1–0.9, so 0.05 becomes 0.1.
			if (ratio == null || double.IsNaN(ratio.Value) || double.IsInfinity(ratio.Value)
				|| ratio.Value <= 0 || ratio.Value >= 1) {
				return null;
			}

			return Math.Max(MIN_LIST_RATIO, Math.Min(MAX_LIST_RATIO, ratio.Value));
		}
	}
}
