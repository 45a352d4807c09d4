/*
 * Immutable record of an archive directory rename: the old and new paths, both required to be
 * non-null, and a flag supplied by the caller saying whether the old directory exists.
 */
using System;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>Přejmenování adresáře archivu: původní a nový adresář.</summary>
	public sealed class ArchiveRename
	{
		public ArchiveRename(string oldDirectory, string newDirectory, bool oldDirectoryExists)
		{
			OldDirectory = oldDirectory ?? throw new ArgumentNullException(nameof(oldDirectory));
			NewDirectory = newDirectory ?? throw new ArgumentNullException(nameof(newDirectory));
			OldDirectoryExists = oldDirectoryExists;
		}

		public string OldDirectory { get; }
		public string NewDirectory { get; }
		public bool OldDirectoryExists { get; }
	}
}
