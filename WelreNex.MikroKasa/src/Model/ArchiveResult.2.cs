/*
 * Immutable outcome of archiving a receipt, built only through its factories so each status
 * carries matching data: a path for Saved and AlreadyExists, and a message for Failed.
 */
namespace WelreNex.MikroKasa.Model
{
	public sealed class ArchiveResult
	{
		/// <summary>
		/// One shared instance serves every user skip, since it carries no path or message.
		/// </summary>
		public static readonly ArchiveResult SkippedByUser = new ArchiveResult(ArchiveStatus.SkippedByUser, null, null);

		private ArchiveResult(ArchiveStatus status, string filePath, string message)
		{
			Status = status;
			FilePath = filePath;
			Message = message;
		}

		public ArchiveStatus Status { get; }

		public string FilePath { get; }

		public string Message { get; }

		public static ArchiveResult Saved(string filePath) => new ArchiveResult(ArchiveStatus.Saved, filePath, null);

		public static ArchiveResult AlreadyExists(string filePath) => new ArchiveResult(ArchiveStatus.AlreadyExists, filePath, null);

		public static ArchiveResult Failed(string message) => new ArchiveResult(ArchiveStatus.Failed, null, message);
	}
}
