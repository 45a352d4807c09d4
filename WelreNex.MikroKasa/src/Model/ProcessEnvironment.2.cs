using System;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Okolí procesu ovlivňující některé knihovní volání.
    /// </summary>
    public static class ProcessEnvironment
    {
        /// <summary>Proměnná prostředí s cestou do adresáře Windows.</summary>
        public const string WINDOWS_DIRECTORY_VARIABLE = "windir";

        /// <summary>Systémová proměnná prostředí záložní – cesta typicky "C:\Windows".</summary>
        public const string SYSTEM_ROOT_VARIABLE = "SystemRoot";

        /// <summary>
        /// Zajistí proměnnou prostředí <see cref="WINDOWS_DIRECTORY_VARIABLE"/> procesu.
        /// Je-li prázdná, doplní se adresářem Windows, případně hodnotou <see cref="SYSTEM_ROOT_VARIABLE"/>.
        /// </summary>
        public static string EnsureWindowsDirectory()
            => EnsureWindowsDirectory(
                Environment.GetEnvironmentVariable,
                Environment.SetEnvironmentVariable,
                () => Environment.GetFolderPath(Environment.SpecialFolder.Windows));

        /// <summary>
        /// Zajistí proměnnou prostředí <see cref="WINDOWS_DIRECTORY_VARIABLE"/> – jádro
        /// <see cref="EnsureWindowsDirectory()"/> se zadanými funkcemi pro čtení a zápis proměnných.
        /// </summary>
        /// <param name="getVariable">Čtení proměnné prostředí podle názvu.</param>
        /// <param name="setVariable">Zápis proměnné prostředí podle názvu a hodnoty.</param>
        /// <param name="getWindowsDirectory">Zjištění adresáře Windows.</param>
        /// <returns>
        /// Doplněná hodnota <see cref="WINDOWS_DIRECTORY_VARIABLE"/>, nebo <see langword="null"/> nebylo-li
        /// třeba doplňovat (proměnná je nastavená) nebo nejde-li hodnotu zjistit (adresář Windows ani
        /// <see cref="SYSTEM_ROOT_VARIABLE"/> nejsou dostupné).
        /// </returns>
        public static string EnsureWindowsDirectory(
            Func<string, string> getVariable, Action<string, string> setVariable, Func<string> getWindowsDirectory)
        {
            if (getVariable == null) throw new ArgumentNullException(nameof(getVariable));
            if (setVariable == null) throw new ArgumentNullException(nameof(setVariable));
            if (getWindowsDirectory == null) throw new ArgumentNullException(nameof(getWindowsDirectory));

            // A value already present is never overwritten. Only a missing or blank windir is
            // filled.
            if (!string.IsNullOrWhiteSpace(getVariable.Invoke(WINDOWS_DIRECTORY_VARIABLE)))
            {
                return null;
            }
            string directory = getWindowsDirectory.Invoke();
            if (string.IsNullOrWhiteSpace(directory))
            {
                // SystemRoot is read only when the Windows folder lookup returns blank.
                directory = getVariable.Invoke(SYSTEM_ROOT_VARIABLE);
            }
            if (string.IsNullOrWhiteSpace(directory))
            {
                return null;
            }
            // Trailing backslashes are removed, so "C:\Windows\ " becomes "C:\Windows" before it
            // is written.
            directory = directory.Trim().TrimEnd('\\');
            // This changes only the current process environment, through the given delegate.
            setVariable.Invoke(WINDOWS_DIRECTORY_VARIABLE, directory);
            return directory;
        }
    }
}
