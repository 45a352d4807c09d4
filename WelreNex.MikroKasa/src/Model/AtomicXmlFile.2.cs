/*
 * Stores one XML-serialized object per file without writing the main file in place. Write
 * serializes to a .tmp sibling, flushes it to disk, then swaps it in with File.Replace, keeping
 * the previous file as .bak. Read falls back to that backup when the main file is missing or
 * unreadable, and copies the backup back over it. Read errors are logged, to ErrorLog by default,
 * and reported as a status rather than thrown.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace WelreNex.MikroKasa.Model
{
	public sealed class AtomicXmlFile<T> where T : class
	{
		private const string TEMP_EXTENSION = ".tmp";
		private const string BACKUP_EXTENSION = ".bak";

		private readonly Action<Exception> m_logError;

		public AtomicXmlFile(string filePath, Action<Exception> logError = null)
		{
			FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
			m_logError = logError ?? ((Exception ex) => ErrorLog.Write(ex));
		}

		public string FilePath { get; }

		private string TempFilePath
		{
			get { return FilePath + TEMP_EXTENSION; }
		}

		private string BackupFilePath
		{
			get { return FilePath + BACKUP_EXTENSION; }
		}

		public void Write(T value)
		{
			if (value == null) {
				throw new ArgumentNullException(nameof(value));
			}

			// GetFullPath is needed because GetDirectoryName returns an empty string for a bare
			// file name, which CreateDirectory would reject.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			using (FileStream stream = new FileStream(TempFilePath, FileMode.Create, FileAccess.Write)) {
				serializer.Serialize(stream, value);
				// Flush(true) pushes the data to disk before the swap below.
				stream.Flush(true);
			}

			// File.Replace needs an existing destination, so the first write uses a plain Move
			// instead.
			if (File.Exists(FilePath)) {
				File.Replace(TempFilePath, FilePath, BackupFilePath);
			} else {
				File.Move(TempFilePath, FilePath);
			}
		}

		public AtomicXmlReadStatus Read(out T value)
		{
			value = default(T);

			bool mainExists = File.Exists(FilePath);
			if (!mainExists && !File.Exists(BackupFilePath)) {
				return AtomicXmlReadStatus.NotFound;
			}

			// A main file that exists but fails to deserialize falls through to the backup.
			if (mainExists && TryRead(FilePath, out value)) {
				return AtomicXmlReadStatus.Loaded;
			}

			// This is also reached when only the backup exists.
			if (TryRead(BackupFilePath, out value)) {
				RestoreMainFileFromBackup();
				return AtomicXmlReadStatus.RestoredFromBackup;
			}

			return AtomicXmlReadStatus.Failed;
		}

		private bool TryRead(string path, out T value)
		{
			value = default(T);
			try {
				XmlSerializer serializer = new XmlSerializer(typeof(T));
				using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read)) {
					value = (T)serializer.Deserialize(stream);
				}

				// A document that deserializes to null counts as a failed read.
				return value != null;
			}
			catch (Exception ex) {
				m_logError(ex);
				return false;
			}
		}

		// Zdroj zálohy zůstává; obnova je best-effort a nesmí zablokovat načtení zálohy.
		private void RestoreMainFileFromBackup()
		{
			try {
				File.Copy(BackupFilePath, FilePath, true);
			}
			catch (Exception ex) {
				m_logError(ex);
			}
		}
	}
}
