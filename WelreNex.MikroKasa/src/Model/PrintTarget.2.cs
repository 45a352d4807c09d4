using System;
using System.Drawing.Printing;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Tiskárna, na kterou půjde účtenka, nebo chybové hlášení, nelze-li tisknout.
    /// </summary>
    public sealed class PrintTarget
    {
        /// <param name="printerSettings">Nastavení tiskoveho zařízení.</param>
        public PrintTarget(PrinterSettings printerSettings)
        {
            PrinterSettings = printerSettings ?? throw new ArgumentNullException(nameof(printerSettings));
        }

        /// <summary>
        /// The error constructor leaves PrinterSettings null. Exactly one of PrinterSettings and
        /// Error is set.
        /// </summary>
        private PrintTarget(string error)
        {
            Error = error;
        }

        /// <summary>Nastavení tiskoveho zařízení, je-li tiskárna zvolena.</summary>
        public PrinterSettings PrinterSettings { get; }

        /// <summary>Chybové hlášení, jde-li o nepoužitelný výsledek.</summary>
        public string Error { get; }

        /// <summary>Vytvoří nepoužitelný výsledek s daným hlášením.</summary>
        public static PrintTarget Failed(string error)
            => new PrintTarget(error ?? throw new ArgumentNullException(nameof(error)));
    }
}
