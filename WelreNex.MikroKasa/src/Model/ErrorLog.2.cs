/*
 * Writes an exception's full text to a crash-*.log file named with the local time in the data
 * directory. It returns the file's path, or null when writing fails, and swallows any failure.
 */
using System;
using System.IO;

namespace WelreNex.MikroKasa.Model
{
	internal static class ErrorLog
	{
		public static string Write(Exception exception)
		{
			try {
				Directory.CreateDirectory(AppPaths.DataDirectory);
				string fileName = Path.Combine(
					AppPaths.DataDirectory,
					"crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
				File.WriteAllText(fileName, exception != null ? exception.ToString() : string.Empty);
				return fileName;
			}
			catch (Exception) {
				// Nesmí maskovat nebo opakovat původní chybu.
				return null;
			}
		}
	}
}
