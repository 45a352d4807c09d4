/*
 * Immutable record of an archive folder move caused by a subject rename, with both paths required
 * and whether the old folder existed.
 */
using System;

namespace WelreNex.MikroKasa.Model
{
	// Výsledek přejmenování složky archivu při přejmenování subjektu.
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
