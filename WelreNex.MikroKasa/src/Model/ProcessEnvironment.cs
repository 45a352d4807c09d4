using System;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Doplnění proměnných prostředí procesu, které mohou chybět.
    /// </summary>
    public static class ProcessEnvironment
    {
        /// <summary>
        /// Název proměnné prostředí Windows <c>windir</c>.
        /// </summary>
        public const string WINDOWS_DIRECTORY_VARIABLE = "windir";

        /// <summary>
        /// Název proměnné prostředí <c>SystemRoot</c>.
        /// </summary>
        public const string SYSTEM_ROOT_VARIABLE = "SystemRoot";

        /// <summary>
        /// Doplní proměnnou prostředí <c>windir</c>, když chybí.
        /// </summary>
        /// <returns>Použitá cesta, nebo <c>null</c>, není-li co nastavit (<c>windir</c> už je,
        /// nebo není ani co ze systému vzít).</returns>
        public static string EnsureWindowsDirectory()
        {
            return EnsureWindowsDirectory(Environment.GetEnvironmentVariable,
                                          Environment.SetEnvironmentVariable,
                                          () => Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        }

        /// <summary>
        /// Doplní proměnnou prostředí <c>windir</c>, když chybí; závislosti jsou
        /// injektovány kvůli testovatelnosti.
        /// </summary>
        /// <param name="getVariable">Čtení proměnné prostředí.</param>
        /// <param name="setVariable">Nastavení proměnné prostředí.</param>
        /// <param name="getWindowsDirectory">Adresář Windows ze systému.</param>
        /// <returns>Použitá cesta, nebo <c>null</c>, není-li co nastavit.</returns>
        public static string EnsureWindowsDirectory(Func<string, string> getVariable,
                                                    Action<string, string> setVariable,
                                                    Func<string> getWindowsDirectory)
        {
            if (getVariable == null) throw new ArgumentNullException(nameof(getVariable));
            if (setVariable == null) throw new ArgumentNullException(nameof(setVariable));
            if (getWindowsDirectory == null) throw new ArgumentNullException(nameof(getWindowsDirectory));

            // A whitespace-only windir counts as missing and is overwritten. Any other existing
            // value is left as is, and null is returned.
            if (!string.IsNullOrWhiteSpace(getVariable(WINDOWS_DIRECTORY_VARIABLE)))
                return null;

            // Přednostně adresář Windows ze systému; když chybí, použije se SystemRoot.
            // Koncové lomítko se ořízne.
            var windowsDirectory = getWindowsDirectory();
            // SystemRoot is used only when the system folder lookup returns nothing usable.
            if (string.IsNullOrWhiteSpace(windowsDirectory))
                windowsDirectory = getVariable(SYSTEM_ROOT_VARIABLE);
            if (string.IsNullOrWhiteSpace(windowsDirectory))
                return null;

            // Surrounding spaces go first, then trailing backslashes, e.g. " C:\Windows\ " becomes
            // "C:\Windows".
            windowsDirectory = windowsDirectory.Trim().TrimEnd('\\');
            setVariable(WINDOWS_DIRECTORY_VARIABLE, windowsDirectory);

            return windowsDirectory;
        }
    }
}
