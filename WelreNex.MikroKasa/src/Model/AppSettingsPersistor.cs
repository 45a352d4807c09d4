/*
 * Loads application settings lazily from an XML file, by default in the data directory, and writes
 * them back through AtomicXmlFile with temp-file swapping and a backup.
 */
using System;
using System.IO;

namespace WelreNex.MikroKasa.Model
{
	public sealed class AppSettingsPersistor : IAppSettingsStore
	{
		public const string FILE_NAME = "mikroKASA.settings";

		private readonly AtomicXmlFile<AppSettings> m_file;
		private AppSettings m_current;

		public AppSettingsPersistor(string filePath = null, Action<Exception> logError = null)
		{
			m_file = new AtomicXmlFile<AppSettings>(
				filePath ?? Path.Combine(AppPaths.DataDirectory, FILE_NAME),
				logError);
		}

		public AppSettings Current
		{
			// The first access loads and caches the settings; later edits made through Current are
			// what Save writes.
			get { return m_current ?? (m_current = Load()); }
		}

		public void Save()
		{
			AppSettings settings = Current;
			try {
				m_file.Write(settings);
			} catch (Exception ex) {
				throw new Exception("Při ukládání nastavení aplikace došlo k chybě.", ex);
			}
		}

		private AppSettings Load()
		{
			AppSettings settings;
			AtomicXmlReadStatus status = m_file.Read(out settings);
			// A missing or unreadable file, or a null result, yields fresh defaults instead of an
			// error.
			return status == AtomicXmlReadStatus.Loaded || status == AtomicXmlReadStatus.RestoredFromBackup
				? settings ?? new AppSettings()
				: new AppSettings();
		}
	}
}
