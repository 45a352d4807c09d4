using System;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Uložená poloha a velikost okna (ukládá se v nastavení aplikace).
	/// </summary>
	[Serializable]
	public sealed class WindowPlacement
	{
		/// <summary>
		/// Parameterless constructor for XML deserialization.
		/// </summary>
		public WindowPlacement()
		{
		}

		public WindowPlacement(int left, int top, int width, int height, bool isMaximized)
		{
			Left = left;
			Top = top;
			Width = width;
			Height = height;
			IsMaximized = isMaximized;
		}

		public int Left { get; set; }

		public int Top { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }

		public bool IsMaximized { get; set; }
	}
}
