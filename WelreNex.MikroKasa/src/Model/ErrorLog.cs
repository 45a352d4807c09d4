using System;
using System.IO;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>
	/// Záznam výjimek do vlastního souboru v datovém adresáři aplikace.
	/// </summary>
	static class ErrorLog
	{
		/// <returns>Cesta k souboru, nebo null když se nepodařilo zapsat.</returns>
		public static string Write(Exception exception)
		{
			// Every failure returns null, so logging never throws into the caller's error
			// handling.
			try
			{
				Directory.CreateDirectory(AppPaths.DataDirectory);
				string path = Path.Combine(AppPaths.DataDirectory,
					$"crash-{DateTime.Now:yyyyMMdd-HHmmss}.log");
				File.WriteAllText(path, exception?.ToString() ?? string.Empty);
				return path;
			}
			catch (Exception)
			{
				// Zápis chybového hlášení nemá shodit další ošetřovací cestu.
				return null;
			}
		}
	}
}
