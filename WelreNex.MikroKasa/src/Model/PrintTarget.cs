/*
 * Holds either printer settings or an error text for the user. The public constructor rejects null
 * settings and Failed rejects a null error, so exactly one of the two properties is set.
 */
using System;
using System.Drawing.Printing;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Tiskárna účtenky: buď <see cref="PrintTarget.PrinterSettings"/>, nebo
    /// <see cref="PrintTarget.Error"/> s hláškou pro uživatele.
    /// </summary>
    public sealed class PrintTarget
    {
        public PrintTarget(PrinterSettings printerSettings)
        {
            PrinterSettings = printerSettings ?? throw new ArgumentNullException(nameof(printerSettings));
        }

        /// <summary>
        /// Reached only through Failed, which performs the null check.
        /// </summary>
        private PrintTarget(string error)
        {
            Error = error;
        }

        public PrinterSettings PrinterSettings { get; }

        public string Error { get; }

        public static PrintTarget Failed(string error) => new PrintTarget(error ?? throw new ArgumentNullException(nameof(error)));
    }
}
