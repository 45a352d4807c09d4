/*
 * Turns parsed command-line arguments into an OpenRequestReadResult when they name a window
 * (/okno) or only a subject (/subjekt), and returns null otherwise. Read copies the arguments' own
 * errors, then adds errors for any other parameter, an unknown window text or a blank subject; the
 * result's constructor then clears window and subject whenever any error exists. Parse strips case
 * and diacritics through RemoveDiacritics, so "Tržby" matches "trzby". Format maps a window back
 * to its canonical text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Čte parametry předané instanci běžící aplikace.
    ///
    /// Formáty parametru /okno: text „trzby“ (případně „tržby“ nebo uppercase varianty) pro Evidenci tržeb, text „neodeslane“ (případně „neodeslané“) pro Tržby k odeslání.
    /// </summary>
    public static class OpenRequestReader
    {
        /// <summary>
        /// Kanonická hodnota pro parametr /okno: Evidence tržeb.
        /// </summary>
        public const string WINDOW_RECEIPT_JOURNAL = "trzby";

        /// <summary>
        /// Kanonická hodnota pro parametr /okno: Tržby k odeslání.
        /// </summary>
        public const string WINDOW_UNSENT_RECEIPTS = "neodeslane";

        public static OpenRequestReadResult Read(CommandLineArguments arguments)
        {
            if (arguments == null) throw new ArgumentNullException(nameof(arguments));

            bool requestsWindow = arguments.Mentions("okno");
            // A subject-only request needs every mentioned name to be "subjekt"; /subjekt
            // mentioned alongside any other name, without /okno, makes Read return null.
            bool requestsSubject = !requestsWindow
                                 && arguments.Mentions("subjekt")
                                 && arguments.MentionedNames.All(name => string.Equals(name, "subjekt", StringComparison.OrdinalIgnoreCase));

            if (!requestsWindow && !requestsSubject) return null;

            var errors = new List<string>(arguments.Errors);

            // Collects every name other than okno and subjekt, sorted ordinally, with "soubor"
            // shown as "INI soubor". For example, names okno, tisk and soubor give "INI soubor,
            // /tisk".
            List<string> disallowed = arguments.Names
                .Where(name => !string.Equals(name, "okno", StringComparison.OrdinalIgnoreCase)
                               && !string.Equals(name, "subjekt", StringComparison.OrdinalIgnoreCase))
                .OrderBy(name => name, StringComparer.Ordinal)
                .Select(name => name == "soubor" ? "INI soubor" : "/" + name)
                .ToList();

            if (disallowed.Count > 0)
            {
                errors.Add("Parametr /okno nelze kombinovat s jinými parametry kromě /subjekt ("
                           + string.Join(", ", disallowed) + ").");
            }

            RequestedWindow? window = null;
            string windowText = arguments.GetValue("okno");

            if (windowText != null)
            {
                window = Parse(windowText);
                if (window == null)
                {
                    // Parsing stops at the first unknown value; window stays null and the error
                    // text repeats the raw input.
                    errors.Add("Parametr /okno: Neznámé okno „" + windowText + "“ (platné jsou trzby, neodeslane).");
                }
            }

            string subject = null;
            string subjectText = arguments.GetValue("subjekt");

            if (subjectText != null)
            {
                // A value made only of whitespace is treated as missing and reported as an error,
                // not silently ignored.
                subject = subjectText.Trim();
                if (subject.Length == 0)
                {
                    subject = null;
                    errors.Add("Parametr /subjekt: Zadejte Id, DIČ nebo EIC subjektu.");
                }
            }

            return new OpenRequestReadResult(window, subject, errors);
        }

        /// <summary>
        /// Vrátí kanonickou hodnotu parametru /okno předaného instanci běžící aplikace.
        /// </summary>
        public static string Format(RequestedWindow window)
        {
            switch (window)
            {
                case RequestedWindow.ReceiptJournal:
                    return WINDOW_RECEIPT_JOURNAL;
                case RequestedWindow.UnsentReceipts:
                    return WINDOW_UNSENT_RECEIPTS;
                default:
                    // Values outside the two known members, such as an integer cast to the enum,
                    // throw.
                    throw new ArgumentOutOfRangeException(nameof(window), window, null);
            }
        }

        private static RequestedWindow? Parse(string text)
        {
            // Trimming happens before diacritic removal, so " Neodeslané " becomes "Neodeslane"
            // and then matches case-insensitively.
            string normalized = RemoveDiacritics(text.Trim());

            if (string.Equals(normalized, WINDOW_RECEIPT_JOURNAL, StringComparison.OrdinalIgnoreCase))
                return RequestedWindow.ReceiptJournal;

            if (string.Equals(normalized, WINDOW_UNSENT_RECEIPTS, StringComparison.OrdinalIgnoreCase))
                return RequestedWindow.UnsentReceipts;

            return null;
        }

        private static string RemoveDiacritics(string text)
        {
            var sb = new StringBuilder(text.Length);
            // FormD splits letters like "ž" into a base letter plus a non-spacing mark, so
            // dropping those marks leaves "z"; FormC afterwards recomposes whatever remains.
            string normalized = text.Normalize(NormalizationForm.FormD);

            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
