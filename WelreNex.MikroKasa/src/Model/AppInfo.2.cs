using System;
using System.Reflection;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Informace o programu (verze, autorská práva) z metadat sestavení.
    /// </summary>
    public static class AppInfo
    {
        private static readonly Assembly s_assembly = typeof(AppInfo).Assembly;

        public static string Version { get; } = GetVersion(s_assembly);

        public static string Copyright { get; } =
            s_assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

        public static string GetVersion(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }
            // The informational version takes precedence because it can carry a pre-release
            // suffix.
            string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrEmpty(informational))
            {
                return informational!;
            }
            Version? version = assembly.GetName().Version;
            return version?.ToString(3) ?? string.Empty;
        }
    }
}
