/*
 * Loads templates as text from one directory, which defaults to the application directory; a
 * missing template file yields null rather than an exception.
 */
using System.IO;

namespace WelreNex.MikroKasa.Model
{
	public sealed class FileTemplateProvider : ITemplateProvider
	{
		readonly string m_directory;

		/// <param name="directory">null =&gt; adresář aplikace (AppPaths.TemplatesDirectory)</param>
		public FileTemplateProvider(string directory = null)
		{
			m_directory = directory ?? AppPaths.TemplatesDirectory;
		}

		public string Load(string templateName)
		{
			var fileName = GetLocation(templateName);
			// GetLocation only builds the path; whether the file exists is checked here.
			return File.Exists(fileName) ? File.ReadAllText(fileName) : null;
		}

		public string GetLocation(string templateName)
		{
			return Path.Combine(m_directory, templateName);
		}
	}
}
