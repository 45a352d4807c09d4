/*
 * Holds the outcome of a print attempt. The shared Printed instance has no message. Failed creates
 * a new instance that holds the given message.
 */
using WelreNex.MikroKasa.Extensions;
using System.Drawing.Printing;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Výsledek tisku: stav a případná zpráva o chybě.
    /// </summary>
    public sealed class PrintResult
    {
        /// <summary>
        /// Private, so instances come only from Printed and Failed.
        /// </summary>
        private PrintResult(PrintStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public PrintStatus Status { get; }

        public string Message { get; }

        public static readonly PrintResult Printed = new PrintResult(PrintStatus.Printed, null);

        public static PrintResult Failed(string message) => new PrintResult(PrintStatus.Failed, message);
    }
}
