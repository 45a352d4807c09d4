/*
 * Builds the fixed fatal-error text and, when the program got arguments, writes it as an
 * IssueFailed result through ReceiptResultWriter for the request those arguments describe.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.CommandLine
{
    public static class FatalError
    {
        public const String MESSAGE = "V programu mikroKASA došlo k neočekávané chybě, program bude ukončen.";

        public static String FormatMessage(Exception? exception, String? logPath)
        {
            // GetBaseException yields the innermost exception, so a wrapped error reports its root
            // message; a blank message and a null log path each add nothing.
            var detail = exception == null ? null : exception.GetBaseException().Message;

            return MESSAGE +
                (String.IsNullOrWhiteSpace(detail) ? String.Empty : " " + detail) +
                (logPath == null ? String.Empty : " Podrobnosti jsou v souboru " + logPath + ".");
        }

        public static String? WriteOutput(IEnumerable<String> args, String message, String? baseDirectory = null)
        {
            var commandLine = CommandLineParser.Parse(args ?? new String[0]);

            // With no arguments nothing is written and the method returns null.
            if (commandLine.IsEmpty)
            {
                return null;
            }

            var request = ReceiptRequestReader.Read(commandLine, baseDirectory).Request;

            return ReceiptResultWriter.WriteOutput(new ReceiptResult(ReceiptResultStatus.IssueFailed, new[] { message }), request);
        }
    }
}
