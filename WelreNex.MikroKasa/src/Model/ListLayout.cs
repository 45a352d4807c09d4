using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Uživatelské rozvržení seznamu: poměr mezi horním panelem (seznam)
	/// a dolním panelem (detail) plus rozvržení jednotlivých sloupců seznamu.
	/// ListRatio = velikost horního panelu v poměru k celkové ploše. Poměr se omezuje
	/// hodnotami MIN_LIST_RATIO a MAX_LIST_RATIO (viz NormalizeRatio).
	/// </summary>
	[Serializable]
	public sealed class ListLayout
	{
		public const double MIN_LIST_RATIO = 0.1;
		public const double MAX_LIST_RATIO = 0.9;

		/// <summary>Velikost horního panelu (poměr mezi 0 a 1); null = výchozí.</summary>
		public double? ListRatio { get; set; }

		public List<ColumnLayout> Columns { get; set; } = new List<ColumnLayout>();

		/// <summary>Najde rozvržení sloupce podle klíče; null pokud není v uloženém seznamu.</summary>
		public ColumnLayout FindColumn(string key)
		{
			// Columns can be null after deserialization, and null entries are skipped. Keys match
			// case-sensitively.
			return Columns?.FirstOrDefault(column =>
				column != null && string.Equals(column.Key, key, StringComparison.Ordinal));
		}

		/// <summary>Ořízne neplatný poměr a platný omezí do <see cref="MIN_LIST_RATIO"/>–<see cref="MAX_LIST_RATIO"/>; neplatný = null.</summary>
		public static double? NormalizeRatio(double? ratio)
		{
			// Values of 0 or less, 1 or more, NaN and infinity become null. Values in between are
			// clamped: 0.05 → 0.1, 0.95 → 0.9.
			if (!ratio.HasValue || double.IsNaN(ratio.Value) || double.IsInfinity(ratio.Value) || ratio.Value <= 0.0 || ratio.Value >= 1.0)
				return null;
			return Math.Max(MIN_LIST_RATIO, Math.Min(MAX_LIST_RATIO, ratio.Value));
		}
	}
}
