/*
 * Immutable outcome of archiving a receipt, built only through its factory members. Saved and
 * AlreadyExists carry a file path, Failed carries only a message, and SkippedByUser is one shared
 * instance with neither.
 */
namespace WelreNex.MikroKasa.Model
{
	public sealed class ArchiveResult
	{
		public static readonly ArchiveResult SkippedByUser
			= new ArchiveResult(ArchiveStatus.SkippedByUser, null, null);

		/// <summary>
		/// Being private, this constructor keeps each status paired only with the data its factory
		/// supplies.
		/// </summary>
		ArchiveResult(ArchiveStatus status, string filePath, string message)
		{
			Status = status;
			FilePath = filePath;
			Message = message;
		}

		public ArchiveStatus Status { get; }
		public string FilePath { get; }
		/// <summary>Text chyby u Failed; u ostatních stavů je vždy null.</summary>
		public string Message { get; }

		public static ArchiveResult Saved(string filePath)
		{
			return new ArchiveResult(ArchiveStatus.Saved, filePath, null);
		}
		public static ArchiveResult AlreadyExists(string filePath)
		{
			return new ArchiveResult(ArchiveStatus.AlreadyExists, filePath, null);
		}
		public static ArchiveResult Failed(string message)
		{
			return new ArchiveResult(ArchiveStatus.Failed, null, message);
		}
	}
}
