/*
 * Reads template text by name from a directory, by default the application's base directory, and
 * returns null when the file does not exist.
 */
using System.IO;

namespace WelreNex.MikroKasa.Model
{
	public sealed class FileTemplateProvider : ITemplateProvider
	{
		private readonly string m_directory;

		public FileTemplateProvider(string directory = null)
		{
			m_directory = directory ?? AppPaths.TemplatesDirectory;
		}

		public string Load(string templateName)
		{
			string location = GetLocation(templateName);
			return File.Exists(location) ? File.ReadAllText(location) : null;
		}

		public string GetLocation(string templateName)
		{
			return Path.Combine(m_directory, templateName);
		}
	}
}
