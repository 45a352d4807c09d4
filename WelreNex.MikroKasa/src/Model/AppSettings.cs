/*
 * Resolves where the application keeps its data, subject folders, templates and receipt archives,
 * and loads and saves window and list layouts as an XML settings file. AppPaths takes the data and
 * archive roots from an AppDataLocation detected once from the application directory, and builds
 * subject and archive paths from them. Archive folder names are made file-safe from the subject
 * name. AppSettingsPersistor loads AppSettings through AtomicXmlFile on first access to Current,
 * and Save writes that same cached instance back, so callers change Current in place before
 * saving.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace WelreNex.MikroKasa.Model
{
	static public class AppPaths
	{
		public static bool IsPortable => Location.IsPortable;

		public static string DataDirectory => Location.DataDirectory;

		public static string SubjectsDirectory => Path.Combine(DataDirectory, "Subjekty");

		public static string GetSubjectDirectory(string subjectId)
		{
			return Path.Combine(SubjectsDirectory, subjectId);
		}

		/// <summary>
		/// Adresář s HTML šablonami.
		/// </summary>
		public static string TemplatesDirectory
		{
			get
			{
				// Templates come from the application's base directory, not from the data
				// directory.
				return AppDomain.CurrentDomain.BaseDirectory;
			}
		}

		public static string DefaultArchiveDirectory
		{
			get { return Location.ArchiveRootDirectory; }
		}

		private const string SUBJECT_ARCHIVE_FALLBACK_FOLDER = "Subjekt";

		public static string GetSubjectArchiveFolderName(string subjectName)
		{
			// A blank name gives an empty folder name rather than the fallback, so
			// GetSubjectArchiveDirectory then uses the archive root itself.
			if (String.IsNullOrWhiteSpace(subjectName))
			{
				return String.Empty;
			}
			else
			{
				// Trailing dots and spaces are removed because Windows folder names cannot end
				// with them; if nothing remains, the "Subjekt" fallback is used.
				var result = ReceiptArchiver.FileNameToSafeVersion(subjectName).Trim().TrimEnd('.', ' ');
				return !(result.Length == 0) ? result : SUBJECT_ARCHIVE_FALLBACK_FOLDER;
			}
		}
		public static string GetSubjectArchiveDirectory(string subjectName)
		{
			return GetSubjectArchiveDirectory(subjectName, DefaultArchiveDirectory);
		}
		public static string GetSubjectArchiveDirectory(string subjectName, string archiveRoot)
		{
			var result = GetSubjectArchiveFolderName(subjectName);
			// An empty folder name means a blank subject name, so receipts go straight into
			// archiveRoot.
			if (!(result.Length == 0))
				return Path.Combine(archiveRoot, result);
			else
				return archiveRoot;
		}

		public static string GetArchiveDirectory(Preferences preferences, string archiveRoot)
		{
			if (preferences == null)
				throw new ArgumentNullException(nameof(preferences));

			// An explicit SaveReceiptPath overrides the per-subject folder, and archiveRoot is
			// then ignored.
			if (string.IsNullOrWhiteSpace(preferences.SaveReceiptPath))
				return GetSubjectArchiveDirectory(preferences.SubjectName, archiveRoot);
			else
				return preferences.SaveReceiptPath;
		}

		/// <summary>
		/// Najde pro subjekt volný adresář archivu – pokud základní název obsazuje
		/// jiný subjekt (kolize adresářů), použije suffix „(2)", „(3)", ….
		/// Kontrola existence je předaná jako delegát kvůli testovatelnosti.
		/// </summary>
		public static string GetUniqueSubjectArchiveDirectory(string subjectName, string archiveRoot, Func<string, bool> directoryExists)
		{
			var folderName = GetSubjectArchiveFolderName(subjectName);
			// Unlike GetSubjectArchiveDirectory, a blank subject name also gets the fallback here,
			// so the result is always a subfolder of archiveRoot.
			if (folderName.Length == 0)
				folderName = SUBJECT_ARCHIVE_FALLBACK_FOLDER;
			var candidate = Path.Combine(archiveRoot, folderName);
			// Example: if "Shop" and "Shop (2)" already exist, the loop returns "Shop (3)". It
			// stops only when directoryExists returns false.
			int suffix = 2;
			while (directoryExists(candidate))
			{
				candidate = Path.Combine(archiveRoot, $"{folderName} ({suffix})");
				suffix++;
			}
			return candidate;
		}

		/// <summary>
		/// Converts the file name to a path within the subject directory;
		/// an empty file name is returned unchanged.
		/// </summary>
		/// <param name="fileName">File name to convert</param>
		/// <param name="subjectDirectory">Directory where path is relative</param>
		/// <returns>Final file name with path</returns>
		public static string ResolveDataFile(string fileName, string subjectDirectory)
		{
			// A null or whitespace-only name is returned unchanged rather than being combined into
			// a directory path.
			return String.IsNullOrWhiteSpace(fileName) ? fileName : Path.Combine(subjectDirectory, fileName);
		}
		/// <summary>
		/// Detected once when AppPaths is initialized, with File.Exists as the probe; every path
		/// property above reads from it.
		/// </summary>
		public static AppDataLocation Location { get; } = AppDataLocation.Detect(
			AppDomain.CurrentDomain.BaseDirectory, File.Exists);
	}

	[Serializable]
	public sealed class AppSettings
	{
		public AppSettings()
		{
			// Only these three placements get defaults; the other placements and layouts stay null
			// until set, so readers must handle null.
			MainWindow			= new WindowPlacement(100, 100, 1266, 680, false);
			PreferenceWindow	= new WindowPlacement(100, 100, 700, 900, false);
			SubjectsWindow   	= new WindowPlacement(150, 150, 520, 420, false);
		}

		public WindowPlacement MainWindow { get; set; }
		public WindowPlacement PreferenceWindow { get; set; }
		public WindowPlacement QrCodeWindow { get; set; }
		public WindowPlacement PaymentQrCodeDialog { get; set; }
		public WindowPlacement SubjectsWindow { get; set; }
		public WindowPlacement ReceiptJournalWindow { get; set; }
		public ListLayout      ReceiptJournalList   { get; set; }
		public PanelLayout     ReceiptJournalDetailPanels { get; set; }
		public PanelLayout     ReceiptJournalEetPanels    { get; set; }
		public PanelLayout     ReceiptJournalPrireTraPanels { get; set; }
		public ListLayout      ReceiptJournalEetAttempts  { get; set; }
		public WindowPlacement JournalSummaryWindow { get; set; }
		public WindowPlacement CashRegisterWindow { get; set; }
		public WindowPlacement CashClosingWindow { get; set; }
		public ListLayout      CashRegisterMovementsList { get; set; }
		public ListLayout      CashRegisterClosingsList { get; set; }
		public WindowPlacement UnsentReceiptsWindow { get; set; }
		public ListLayout      UnsentReceiptsList { get; set; }
		public string          LastSubjectId { get; set; }
	}

	public sealed class AppSettingsPersistor : IAppSettingsStore
	{
		public const string FILE_NAME = "mikroKASA.settings";

		readonly AtomicXmlFile<AppSettings> m_file;
		AppSettings m_current;

		public AppSettingsPersistor(string filePath = null, Action<Exception> logError = null)
		{
			m_file = new AtomicXmlFile<AppSettings>(
				filePath ?? Path.Combine(AppPaths.DataDirectory, FILE_NAME), logError);
		}

		/// <summary>
		/// Loaded lazily and cached; a missing or unreadable file yields defaults instead of an
		/// exception.
		/// </summary>
		public AppSettings Current { get { return m_current = m_current ?? Load(); } }

		public void Save()
		{
			// If nothing has been loaded yet, Save first loads the settings (or defaults) and
			// writes those.
			var toSave = Current;
			try
			{
				m_file.Write(toSave);
			}
			catch (Exception e)
			{
				throw new Exception("Při ukládání nastavení aplikace došlo k chybě.", e);
			}
		}

		AppSettings Load()
		{
			var status = m_file.Read(out AppSettings loaded);
			// NotFound and Failed both produce fresh defaults, so a corrupt file is overwritten by
			// the next Save.
			if (status != AtomicXmlReadStatus.Loaded && status != AtomicXmlReadStatus.RestoredFromBackup)
			{
				return new AppSettings();
			}

			return loaded;
		}
	}
}
