/*
 * Serializable saved state of one list column, identified by Key, with an optional width and its
 * display position.
 */
using System;

namespace WelreNex.MikroKasa.Model
{
	[Serializable]
	public sealed class ColumnLayout
	{
		public ColumnLayout()
		{
		}

		public ColumnLayout(string key, double? width, int displayIndex)
		{
			Key = key;
			Width = width;
			DisplayIndex = displayIndex;
		}

		public string Key { get; set; }

		public double? Width { get; set; }

		public int DisplayIndex { get; set; }
	}
}
