using System;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Uživatelské rozvržení jednoho sloupce seznamu:
	/// šířka a pořadí zobrazení. Sloupec je identifikovaný textovým klíčem.
	/// </summary>
	[Serializable]
	public sealed class ColumnLayout
	{
		/// <summary>
		/// Parameterless constructor for XML deserialization.
		/// </summary>
		public ColumnLayout()
		{
		}

		public ColumnLayout(string key, double? width, int displayIndex)
		{
			Key = key;
			Width = width;
			DisplayIndex = displayIndex;
		}

		/// <summary>Identifikátor odpovídající sloupci (vyplňuje volající kód, Model ho nevyhodnocuje).</summary>
		public string Key { get; set; }

		/// <summary>Šířka sloupce v px; null = automatická (Auto).</summary>
		public double? Width { get; set; }

		/// <summary>Pořadí zobrazení (0 = první sloupec).</summary>
		public int DisplayIndex { get; set; }
	}
}
