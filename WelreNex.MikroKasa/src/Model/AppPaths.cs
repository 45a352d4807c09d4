/*
 * Resolves the app's on-disk locations from one AppDataLocation, detected once from the
 * executable's base directory. Data, subject and archive folders derive from it, while templates
 * come from the base directory. Receipt archives go to the path set in Preferences or to a
 * per-subject folder under an archive root, named after the sanitized subject name. The unique
 * variant probes existing folders through a caller-supplied check.
 */
using System;
using System.IO;

namespace WelreNex.MikroKasa.Model
{
	public static class AppPaths
	{
		public static bool IsPortable
		{
			get { return Location.IsPortable; }
		}

		public static string DataDirectory
		{
			get { return Location.DataDirectory; }
		}

		public static string SubjectsDirectory
		{
			get { return Path.Combine(DataDirectory, "Subjekty"); }
		}

		public static string GetSubjectDirectory(string subjectId)
		{
			return Path.Combine(SubjectsDirectory, subjectId);
		}

		public static string TemplatesDirectory
		{
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}

		public static string DefaultArchiveDirectory
		{
			get { return Location.ArchiveRootDirectory; }
		}

		// Fallback při chybějícím názvu subjektu.
		private const string SUBJECT_ARCHIVE_FALLBACK_FOLDER = "Subjekt";

		/// <summary>
		/// Returns an empty string for a blank name. Otherwise it returns the sanitized name,
		/// trimmed, without trailing spaces or dots, or "Subjekt" when nothing is left after that.
		/// </summary>
		public static string GetSubjectArchiveFolderName(string subjectName)
		{
			if (string.IsNullOrWhiteSpace(subjectName)) {
				return string.Empty;
			}

			string folderName = ReceiptArchiver.FileNameToSafeVersion(subjectName).Trim().TrimEnd(' ', '.');
			return folderName.Length > 0 ? folderName : SUBJECT_ARCHIVE_FALLBACK_FOLDER;
		}

		public static string GetSubjectArchiveDirectory(string subjectName)
		{
			return GetSubjectArchiveDirectory(subjectName, DefaultArchiveDirectory);
		}

		public static string GetSubjectArchiveDirectory(string subjectName, string archiveRoot)
		{
			string folderName = GetSubjectArchiveFolderName(subjectName);
			// A blank subject name yields the archive root itself instead of a subfolder.
			return folderName.Length > 0 ? Path.Combine(archiveRoot, folderName) : archiveRoot;
		}

		public static string GetArchiveDirectory(Preferences preferences, string archiveRoot)
		{
			if (preferences == null) {
				throw new ArgumentNullException(nameof(preferences));
			}
			// An explicit SaveReceiptPath wins over the folder derived from the subject name.
			return !string.IsNullOrWhiteSpace(preferences.SaveReceiptPath)
				? preferences.SaveReceiptPath
				: GetSubjectArchiveDirectory(preferences.SubjectName, archiveRoot);
		}

		public static string GetUniqueSubjectArchiveDirectory(string subjectName, string archiveRoot, Func<string, bool> directoryExists)
		{
			string folderName = GetSubjectArchiveFolderName(subjectName);
			if (folderName.Length == 0) {
				folderName = SUBJECT_ARCHIVE_FALLBACK_FOLDER;
			}

			string directory = Path.Combine(archiveRoot, folderName);
			// Suffixes start at 2, so if "X" is taken the candidates are "X (2)", then "X (3)" and
			// so on.
			int suffix = 2;
			while (directoryExists(directory)) {
				directory = Path.Combine(archiveRoot, string.Format("{0} ({1})", folderName, suffix));
				suffix++;
			}

			return directory;
		}

		public static string ResolveDataFile(string fileName, string subjectDirectory)
		{
			// A blank name is returned unchanged, with null staying null, instead of being
			// combined into the subject directory itself.
			return string.IsNullOrWhiteSpace(fileName) ? fileName : Path.Combine(subjectDirectory, fileName);
		}

		/// <summary>
		/// File.Exists is handed to Detect as its file probe; the result is computed once, when the
		/// class is first used.
		/// </summary>
		public static AppDataLocation Location { get; } = AppDataLocation.Detect(
			AppDomain.CurrentDomain.BaseDirectory, File.Exists);
	}
}
