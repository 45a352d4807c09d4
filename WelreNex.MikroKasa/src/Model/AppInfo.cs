using System;
using System.Reflection;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Informace o sestavení aplikace, nezávislé na technologii UI.
    /// </summary>
    public static class AppInfo
    {
        private static readonly Assembly s_assembly = typeof(AppInfo).Assembly;

        /// <summary>
        /// Verze aplikace z <c>AssemblyInformationalVersion</c>; bez něj z <c>AssemblyVersion</c>
        /// oříznuté na major.minor.patch.
        /// </summary>
        public static string Version { get; } = GetVersion(s_assembly);

        /// <summary>
        /// Verze zadaného sestavení.
        /// </summary>
        public static string GetVersion(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            // The informational version is returned verbatim, including any suffix after the
            // numbers.
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(informational))
            {
                return informational!;
            }

            return assembly.GetName().Version?.ToString(3) ?? string.Empty;
        }

        /// <summary>
        /// Text autorského práva z atributu <c>AssemblyCopyright</c>.
        /// </summary>
        public static string Copyright { get; } = s_assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;
    }
}
