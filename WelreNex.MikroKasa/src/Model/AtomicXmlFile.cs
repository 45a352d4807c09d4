using System;
using System.IO;
using System.Xml.Serialization;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Atomický zápis XML dokumentu na disk. Zápis nejdříve jde do pomocného
	/// souboru; hlavní soubor se mění až po kompletním zapsání a uzavření
	/// pomocného souboru (zavření = flush na disk, viz Write). Předchozí verze
	/// je před zápisem uložena do zálohy – pokud je pomocný soubor zapsaný,
	/// ale hlavní soubor nakonec poškozený, při čtení se vrátí záloha.
	/// </summary>
	public sealed class AtomicXmlFile<T> where T : class
	{
		const string TEMP_EXTENSION = ".tmp";
		const string BACKUP_EXTENSION = ".bak";

		readonly Action<Exception> m_logError;

		public AtomicXmlFile(string filePath, Action<Exception> logError = null)
		{
			FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
			m_logError = logError ?? (ex => ErrorLog.Write(ex));
		}

		/// <summary>Cesta k hlavnímu (ne pomocnému) souboru.</summary>
		public string FilePath { get; }

		string TempFilePath { get { return FilePath + TEMP_EXTENSION; } }

		string BackupFilePath { get { return FilePath + BACKUP_EXTENSION; } }

		/// <summary>
		/// Atomicky zapíše dokument. Výjimka při serializaci ani při zavírání
		/// zdroje ani při přesouvání nenahrazuje existující hlavní soubor.
		/// </summary>
		public void Write(T value)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));

			// GetFullPath is needed because GetDirectoryName of a bare file name is empty, and
			// creating an empty directory path throws.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));

			var serializer = new XmlSerializer(typeof(T));
			// FileMode.Create truncates a temp file left behind by an interrupted write.
			using (var output = new FileStream(TempFilePath, FileMode.Create, FileAccess.Write))
			{
				serializer.Serialize(output, value);
				// Flush(true) pushes OS buffers to disk before the swap, so the file that gets
				// renamed is complete.
				output.Flush(true);
			}

			// File.Replace needs an existing destination, so the first write uses Move instead.
			if (File.Exists(FilePath))
			{
				// Přesun nad existující cíl: stará verze jde do zálohy.
				File.Replace(TempFilePath, FilePath, BackupFilePath);
			}
			else
			{
				File.Move(TempFilePath, FilePath);
			}
		}

		/// <summary>
		/// Načte dokument; při poškozeném hlavním souboru zkusí zálohu
		/// a hlavní soubor z ní obnoví.
		/// </summary>
		public AtomicXmlReadStatus Read(out T value)
		{
			value = null;
			bool mainExists = File.Exists(FilePath);
			bool backupExists = File.Exists(BackupFilePath);

			if (!mainExists && !backupExists)
				return AtomicXmlReadStatus.NotFound;

			// If the main file is missing or unreadable, the backup is tried. A missing backup is
			// logged by TryRead and ends as Failed.
			if (mainExists && TryRead(FilePath, out value))
				return AtomicXmlReadStatus.Loaded;

			if (TryRead(BackupFilePath, out value))
			{
				// If restoring fails, it is only logged; the value read from the backup is still
				// returned.
				RestoreMainFileFromBackup();
				return AtomicXmlReadStatus.RestoredFromBackup;
			}

			return AtomicXmlReadStatus.Failed;
		}

		bool TryRead(string path, out T value)
		{
			value = null;
			try
			{
				var serializer = new XmlSerializer(typeof(T));
				using (var input = new FileStream(path, FileMode.Open, FileAccess.Read))
					value = (T)serializer.Deserialize(input);
				// A deserializer that returns null counts as a failed read.
				return value != null;
			}
			catch (Exception e)
			{
				m_logError(e);
				return false;
			}
		}

		void RestoreMainFileFromBackup()
		{
			try
			{
				File.Copy(BackupFilePath, FilePath, overwrite: true);
			}
			catch (Exception e)
			{
				m_logError(e);
			}
		}
	}
}
