/*
 * Builds the text shown for an unexpected failure. When the program was started with arguments, it
 * also reports the failure as an IssueFailed receipt result, through the same reader and writer
 * used for a normal request. Without arguments nothing is written.
 */
using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.CommandLine {
    /// <summary>
    /// Neočekávaná chyba programu: text pro chybové okno a zápis chybové odpovědi.
    /// </summary>
    public static class FatalError {
        public const string MESSAGE = "V programu mikroKASA došlo k neočekávané chybě, program bude ukončen.";

        public static string FormatMessage(Exception exception, string logPath) {
            // GetBaseException reaches the innermost exception, so a wrapped error shows its root
            // message. A null exception or a blank message adds no detail.
            string detail = exception?.GetBaseException().Message;
            return MESSAGE + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail)
                + (logPath != null ? " Podrobnosti jsou v souboru " + logPath + "." : string.Empty);
        }

        /// <summary>Jsou-li zadány argumenty, zapíše chybu jako odpověď na požadavek; bez argumentů vrátí null.</summary>
        public static string WriteOutput(IEnumerable<string> args, string message, string baseDirectory = null) {
            CommandLineArguments arguments = CommandLineParser.Parse(args ?? new string[0]);
            if (arguments.IsEmpty)
                return null;

            // Only the parsed Request is kept, so the writer can reply in the form the request
            // asked for; anything else Read returns is ignored here.
            ReceiptRequest request = ReceiptRequestReader.Read(arguments, baseDirectory, null).Request;
            return ReceiptResultWriter.WriteOutput(
                new ReceiptResult(ReceiptResultStatus.IssueFailed, new[] { message }, null, null, null, null, null, null, null, null, null, null),
                request);
        }
    }
}
