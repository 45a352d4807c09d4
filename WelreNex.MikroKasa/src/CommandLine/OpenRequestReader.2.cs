/*
 * Reads the /okno and /subjekt command-line parameters into a read result holding a window, a
 * subject and error messages, or returns null when the arguments are not an open request. Read
 * gathers errors from the arguments, from any other parameters given with them, from an unknown
 * window name and from a blank subject. Parse and RemoveDiacritics turn the window text into an
 * enum value, and Format turns it back. The result object drops window and subject whenever any
 * error is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelreNex.MikroKasa.CommandLine
{
    public static class OpenRequestReader
    {
        public const string WINDOW_RECEIPT_JOURNAL = "trzby";

        public const string WINDOW_UNSENT_RECEIPTS = "neodeslane";

        public static OpenRequestReadResult Read(CommandLineArguments arguments)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException(nameof(arguments));
            }

            bool windowMentioned = arguments.Mentions("okno");
            // A lone /subjekt counts only when no other parameter name is mentioned, so /subjekt
            // with anything else and without /okno returns null.
            bool subjectSelectionMentioned = !windowMentioned && arguments.Mentions("subjekt")
                && arguments.MentionedNames.All(name => string.Equals(name, "subjekt", StringComparison.OrdinalIgnoreCase));

            if (!windowMentioned && !subjectSelectionMentioned)
            {
                return null;
            }

            // A new list, so the additions below never change the arguments' own error collection.
            var errors = new List<string>(arguments.Errors);

            // Sorted ordinally so the message lists names in a stable order; "soubor" is shown as
            // INI soubor, and every other name gets a leading slash.
            var otherParameters = arguments.Names
                .Where(name => !string.Equals(name, "okno", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, "subjekt", StringComparison.OrdinalIgnoreCase))
                .OrderBy(name => name, StringComparer.Ordinal)
                .Select(name => name == "soubor" ? "INI soubor" : "/" + name)
                .ToList();

            if (otherParameters.Count > 0)
            {
                errors.Add("Parametr /okno nelze kombinovat s jinými parametry kromě /subjekt ("
                    + string.Join(", ", otherParameters) + ").");
            }

            RequestedWindow? window = null;
            string windowText = arguments.GetValue("okno");
            if (windowText != null)
            {
                window = Parse(windowText);
                if (!window.HasValue)
                {
                    errors.Add("Parametr /okno: Neznámé okno „" + windowText
                        + "“ (platné jsou " + WINDOW_RECEIPT_JOURNAL + ", " + WINDOW_UNSENT_RECEIPTS + ").");
                }
            }

            string subject = null;
            string subjectText = arguments.GetValue("subjekt");
            if (subjectText != null)
            {
                // Surrounding whitespace is trimmed, and an all-whitespace value is reported as an
                // error rather than passed on.
                subject = subjectText.Trim();
                if (subject.Length == 0)
                {
                    subject = null;
                    errors.Add("Parametr /subjekt: Zadejte Id, DIČ nebo EIC subjektu.");
                }
            }

            return new OpenRequestReadResult(window, subject, errors);
        }

        public static string Format(RequestedWindow window)
        {
            switch (window)
            {
                case RequestedWindow.ReceiptJournal:
                    return WINDOW_RECEIPT_JOURNAL;
                case RequestedWindow.UnsentReceipts:
                    return WINDOW_UNSENT_RECEIPTS;
                default:
                    // Only the two known windows have text; any other enum value throws.
                    throw new ArgumentOutOfRangeException(nameof(window), window, null);
            }
        }

        private static RequestedWindow? Parse(string text)
        {
            // Matching ignores case, surrounding spaces and diacritics, so "Tržby" and " TRZBY "
            // both give ReceiptJournal.
            string key = RemoveDiacritics(text.Trim());

            if (string.Equals(key, WINDOW_RECEIPT_JOURNAL, StringComparison.OrdinalIgnoreCase))
            {
                return RequestedWindow.ReceiptJournal;
            }
            if (string.Equals(key, WINDOW_UNSENT_RECEIPTS, StringComparison.OrdinalIgnoreCase))
            {
                return RequestedWindow.UnsentReceipts;
            }
            return null;
        }

        /// <summary>
        /// Odstraní diakritiku.
        /// </summary>
        private static string RemoveDiacritics(string text)
        {
            var textBuilder = new StringBuilder(text.Length);
            // FormD splits letters into a base letter plus combining marks, so dropping the
            // NonSpacingMark characters turns ž into z; FormC then recomposes what remains.
            string decomposed = text.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < decomposed.Length; i++)
            {
                char c = decomposed[i];
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    textBuilder.Append(c);
                }
            }
            return textBuilder.ToString().Normalize(NormalizationForm.FormC);
        }
    }

    public sealed class OpenRequestReadResult
    {
        public OpenRequestReadResult(RequestedWindow? window, string subject, IReadOnlyList<string> errors)
        {
            // Window and Subject are kept only when there are no errors, so a caller never sees a
            // half-parsed value next to error messages.
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));
            Window = Errors.Count == 0 ? window : (RequestedWindow?)null;
            Subject = Errors.Count == 0 ? subject : null;
        }

        public RequestedWindow? Window { get; }

        public string Subject { get; }

        public IReadOnlyList<string> Errors { get; }

        public bool IsValid
        {
            // Valid needs no errors and at least a window or a subject.
            get { return Errors.Count == 0 && (Window.HasValue || Subject != null); }
        }
    }
}
