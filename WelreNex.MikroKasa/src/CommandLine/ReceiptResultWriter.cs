using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// The writer of the receipt processing result to the input INI file.
    /// </summary>
    public static class ReceiptResultWriter
    {
        /// <summary>
        /// Name of result section in the receipt processing result file.
        /// </summary>
        public const string RESULT_SECTION = "Vysledek";

        /// <summary>
        /// Key of result status in the receipt processing result file.
        /// </summary>
        public const string STATUS_KEY = "Stav";

        /// <summary>
        /// Key of exit code in the receipt processing result file.
        /// </summary>
        public const string CODE_KEY = "Kod";

        /// <summary>
        /// Key of errors in the receipt processing result file.
        /// </summary>
        public const string ERROR_KEY = "Chyba";

        /// <summary>
        /// Key of warnings in the receipt processing result file.
        /// </summary>
        public const string WARNING_KEY = "Upozorneni";

        /// <summary>
        /// Key of subject Id in the receipt processing result file.
        /// </summary>
        public const string SUBJECT_KEY = "Subjekt";

        /// <summary>
        /// Key of receipt external Id in the receipt processing result file.
        /// </summary>
        public const string EXTERNAL_ID_KEY = "Id";

        /// <summary>
        /// Key of receipt Id in the receipt processing result file.
        /// </summary>
        public const string RECEIPT_ID_KEY = "ReceiptId";

        /// <summary>
        /// Key of receipt number in the receipt processing result file.
        /// </summary>
        public const string NUMBER_KEY = "Cislo";

        /// <summary>
        /// Key of issue time in the receipt processing result file.
        /// </summary>
        public const string TIME_KEY = "Cas";

        /// <summary>
        /// Key of total amount in the receipt processing result file.
        /// </summary>
        public const string TOTAL_KEY = "Celkem";

        /// <summary>
        /// Key of payment method in the receipt processing result file.
        /// </summary>
        public const string PAYMENT_KEY = "Platba";

        /// <summary>
        /// Key of delivery response in the receipt processing result file.
        /// </summary>
        public const string RESPONSE_KEY = "Odpoved";

        /// <summary>
        /// Key of EET receipt id in the receipt processing result file.
        /// </summary>
        public const string POK_KEY = "POK";

        /// <summary>
        /// Key of EET receipt arrival time in the receipt processing result file.
        /// </summary>
        public const string RECEIVED_KEY = "Prijato";

        /// <summary>
        /// Key of EET environment in the receipt processing result file.
        /// </summary>
        public const string ENVIRONMENT_KEY = "Prostredi";

        /// <summary>
        /// Key of EET test flag in the receipt processing result file.
        /// </summary>
        public const string TEST_KEY = "Test";

        /// <summary>
        /// Key of EET verification flag in the receipt processing result file.
        /// </summary>
        public const string VERIFICATION_KEY = "Overeni";

        /// <summary>
        /// Key of EET warnings in the receipt processing result file.
        /// </summary>
        public const string EET_WARNING_KEY = "Varovani";

        /// <summary>
        /// Key of EET error code in the receipt processing result file.
        /// </summary>
        public const string ERROR_CODE_KEY = "KodChyby";

        /// <summary>
        /// Key of EET global transaction id in the receipt processing result file.
        /// </summary>
        public const string TRANSACTION_ID_KEY = "TransactionId";

        /// <summary>
        /// Key of prireTra draft id in the receipt processing result file.
        /// </summary>
        public const string DRAFT_ID_KEY = "IdPolotovaru";

        /// <summary>
        /// Key of delivery attempt count in the receipt processing result file.
        /// </summary>
        public const string ATTEMPTS_KEY = "Pokusy";

        /// <summary>
        /// Key of the last delivery attempt time in the receipt processing result file.
        /// </summary>
        public const string LAST_ATTEMPT_KEY = "PosledniPokus";

        /// <summary>
        /// Key of overdue flag in the receipt processing result file.
        /// </summary>
        public const string OVERDUE_KEY = "Stara";

        /// <summary>
        /// Key of the reason the receipt is not delivered in the receipt processing result file.
        /// </summary>
        public const string REASON_KEY = "Duvod";

        /// <summary>
        /// Key of match count in the unsent receipts display result file.
        /// </summary>
        public const string MATCH_COUNT_KEY = "Pocet";

        /// <summary>
        /// Key of undelivered receipt count in the unsent receipts display result file.
        /// </summary>
        public const string UNSENT_KEY = "Neodeslano";

        /// <summary>
        /// Key of receipts needing a decision count in the unsent receipts display result file.
        /// </summary>
        public const string TO_RESOLVE_KEY = "KVyreseni";

        /// <summary>
        /// Key of pending delivery count in the unsent receipts display result file.
        /// </summary>
        public const string PENDING_KEY = "Ceka";

        /// <summary>
        /// Key of required action count in the unsent receipts display result file.
        /// </summary>
        public const string ACTION_REQUIRED_KEY = "VyzadujeZasah";

        /// <summary>
        /// Key of rejected receipt count in the unsent receipts display result file.
        /// </summary>
        public const string FAILED_KEY = "Odmitnuto";

        /// <summary>
        /// Key of overdue count in the unsent receipts display result file.
        /// </summary>
        public const string OVERDUE_COUNT_KEY = "Starych";

        /// <summary>
        /// Key of oldest issue time in the unsent receipts display result file.
        /// </summary>
        public const string OLDEST_KEY = "NejstarsiCas";

        /// <summary>
        /// Prefix of subject section name in the unsent receipts display result file.
        /// </summary>
        public const string SUBJECT_SECTION_PREFIX = "Subjekt";

        /// <summary>
        /// Key of subject Id in the unsent receipts display result file.
        /// </summary>
        public const string SUBJECT_ID_KEY = "Id";

        /// <summary>
        /// Key of subject name in the unsent receipts display result file.
        /// </summary>
        public const string SUBJECT_NAME_KEY = "Nazev";

        /// <summary>
        /// Key of tax identification number in the unsent receipts display result file.
        /// </summary>
        public const string TAX_ID_KEY = "DIC";

        /// <summary>
        /// Key of EIC in the unsent receipts display result file.
        /// </summary>
        public const string EIC_KEY = "EIC";

        /// <summary>
        /// Arrival time format in the receipt processing result file.
        /// </summary>
        public const string RECEIVED_FORMAT = "yyyy-MM-ddTHH:mm:sszzz";

        /// <summary>
        /// Separator of multiple errors in the receipt processing result file.
        /// </summary>
        public const string ERROR_SEPARATOR = " | ";

        /// <summary>
        /// Time format in the receipt processing result file.
        /// </summary>
        public const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Result status names in result file.
        /// </summary>
        public static IReadOnlyDictionary<ReceiptResultStatus, string> StatusNames { get; } = new Dictionary<ReceiptResultStatus, string>()
        {
            { ReceiptResultStatus.Issued, "Vystaveno" },
            { ReceiptResultStatus.Prepared, "Pripraveno" },
            { ReceiptResultStatus.Cancelled, "Zruseno" },
            { ReceiptResultStatus.InvalidInput, "ChybnyVstup" },
            { ReceiptResultStatus.IssueFailed, "ChybaVystaveni" },
            { ReceiptResultStatus.Rejected, "Odmitnuto" },
            { ReceiptResultStatus.Queried, "Zjisteno" },
            { ReceiptResultStatus.NotFound, "Nenalezeno" },
        };

        /// <summary>
        /// Name of target system section in the receipt processing result file.
        /// </summary>
        public static string GetSectionName(DeliveryTarget target)
        {
            // Every target other than prireTra is written into the EET section.
            return target == DeliveryTarget.PrireTra ? "prireTra" : "EET";
        }

        /// <summary>
        /// Write result to result file - beside the input INI file (contains OutputPath).
        /// Returns an error when it cannot be written.
        /// </summary>
        public static string? WriteOutput(ReceiptResult result, ReceiptRequest? request)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            string? outputPath = request?.OutputPath;
            // A missing request, output path or folder is not an error: nothing is written and
            // null is returned, the same as on success. Path.GetDirectoryName gives an empty
            // string for a bare file name, and Directory.Exists of that is false, so such a path
            // writes nothing.
            if (request == null || outputPath == null
                || !Directory.Exists(Path.GetDirectoryName(outputPath) ?? string.Empty))
            {
                return null;
            }

            try
            {
                // Write may still throw for reasons other than IO and access errors; those are not
                // turned into a message.
                Write(result, outputPath, request.OutputEncoding, request.ExternalId);
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IO and access errors become a message for the caller; any other exception
                // propagates.
                return "Výsledek se nepodařilo zapsat do souboru " + outputPath + ". " + ex.Message;
            }
        }

        /// <summary>
        /// Write result to result file - beside the input INI file.
        /// </summary>
        public static void Write(ReceiptResult result, string path, FileEncoding encoding, string? externalId = null)
        {
            string text = ToIni(result, externalId);
            // The replacement table runs before the encoder, so typographic quotes, dashes, the
            // ellipsis and the euro sign keep a readable form instead of a question mark.
            if (encoding == FileEncoding.Cp852)
            {
                // Text beyond CP852 is replaced by a question mark.
                File.WriteAllText(path, ToCp852Text(text), s_cp852Encoding);
                return;
            }

            // File.WriteAllText writes the encoding's preamble, so whether the file starts with a
            // byte order mark depends on the encoding returned by ToEncoding.
            File.WriteAllText(path, text, encoding.ToEncoding());
        }

        /// <summary>
        /// Text that is saved as CP852 - characters missing in CP852 are replaced by a
        /// reasonable equivalent and the other ones by a question mark (that is added by the writer).
        /// </summary>
        public static string ToCp852Text(string? text)
        {
            // Null gives an empty string, and an empty string is returned as is.
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            // The capacity is only a starting size; replacements such as "EUR" or "..." make the
            // text longer and the builder grows.
            var result = new StringBuilder(text!.Length);
            foreach (char ch in text)
            {
                // Characters missing in CP852 have reasonable equivalents.
                if (s_cp852Replacements.TryGetValue(ch, out string? replacement))
                {
                    result.Append(replacement);
                    continue;
                }

                // Other characters are handled by the CP852 encoder (replacing with a question mark).
                result.Append(ch);
            }

            return result.ToString();
        }

        /// <summary>
        /// Receipt processing result as an INI text.
        /// </summary>
        public static string ToIni(ReceiptResult result, string? externalId = null)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            var text = new StringBuilder();
            text.Append('[').Append(RESULT_SECTION).Append(']').Append("\r\n");
            // The StatusNames indexer throws KeyNotFoundException for a status missing from the
            // table, so every new status needs a name there.
            AppendValue(text, STATUS_KEY, StatusNames[result.Status]);
            AppendValue(text, CODE_KEY, result.ExitCode.ToString(CultureInfo.InvariantCulture));
            // Each error is flattened before joining, so a multi-line error cannot split the line.
            // The second pass in AppendValue then changes nothing but the outer trim.
            AppendValue(text, ERROR_KEY, string.Join(ERROR_SEPARATOR, result.Errors.Select(Sanitize)));
            AppendValue(text, WARNING_KEY, result.Warning);
            AppendValue(text, SUBJECT_KEY, result.SubjectId);
            // Written even without an external Id, as an empty value.
            AppendValue(text, EXTERNAL_ID_KEY, externalId);
            // Pocet is the only key here that is left out when unset; the other keys are written
            // empty.
            if (result.MatchCount != null)
            {
                AppendValue(text, MATCH_COUNT_KEY, result.MatchCount.Value.ToString(CultureInfo.InvariantCulture));
            }

            if (result.UnsentSummary != null)
            {
                // An unsent summary replaces the receipt keys and the delivery sections
                // completely.
                AppendUnsent(text, result.UnsentSummary);
                return text.ToString();
            }

            AppendValue(text, RECEIPT_ID_KEY, result.ReceiptId?.ToString("D"));
            AppendValue(text, NUMBER_KEY, result.Number);
            // Issue time has no offset, unlike Prijato in the EET section.
            AppendValue(text, TIME_KEY, result.IssuedAt?.ToString(TIME_FORMAT, CultureInfo.InvariantCulture));
            // At least two and at most four decimals: 12.5 is written as 12.50, and 1.23456 as
            // 1.2346.
            AppendValue(text, TOTAL_KEY, result.Total?.ToString("0.00##", CultureInfo.InvariantCulture));
            AppendValue(text, PAYMENT_KEY, result.PaymentMethod?.ToString());

            // Each delivery in its own section, ordered by the target system.
            foreach (ReceiptDeliveryResult delivery in result.Deliveries.OrderBy(d => d.Target))
            {
                // A blank line comes before each section header. OrderBy sorts by the enum value
                // and is stable, so the section order does not depend on the order of the list.
                text.Append("\r\n").Append('[').Append(GetSectionName(delivery.Target)).Append(']').Append("\r\n");
                // The section status is the enum name, not a name from StatusNames.
                AppendValue(text, STATUS_KEY, delivery.Status.ToString());
                AppendValue(text, RESPONSE_KEY, delivery.Response);
                AppendValue(text, ERROR_KEY, delivery.Error);

                // Data specific to the target system.
                if (delivery.Target == DeliveryTarget.Eet)
                {
                    AppendEet(text, delivery);
                }

                if (delivery.Target == DeliveryTarget.PrireTra)
                {
                    AppendValue(text, DRAFT_ID_KEY, delivery.DraftId);
                }

                AppendValue(text, ATTEMPTS_KEY, delivery.Attempts?.ToString(CultureInfo.InvariantCulture));
                AppendValue(text, LAST_ATTEMPT_KEY, delivery.LastAttemptAt?.ToString(TIME_FORMAT, CultureInfo.InvariantCulture));
                // Empty for delivered and dismissed deliveries, where IsOverdue is null.
                AppendValue(text, OVERDUE_KEY, FormatBool(delivery.IsOverdue));
                AppendValue(text, REASON_KEY, delivery.Reason);
            }

            return text.ToString();
        }

        /// <summary>
        /// Unsent receipts display result - total first, then subjects with undelivered
        /// receipts in their own sections.
        /// </summary>
        private static void AppendUnsent(StringBuilder text, UnsentSummary summary)
        {
            // The total goes into the [Vysledek] section, without a section of its own.
            AppendCounts(text, summary.Total);

            int index = 0;
            // Subjects without undelivered receipts are skipped, but the numbering runs only over
            // the written ones. Example: three subjects where the second has nothing give
            // [Subjekt1] and [Subjekt2].
            foreach (UnsentCounts counts in summary.Subjects.Where(s => s.Unsent > 0))
            {
                // The pre-increment makes the first section number 1, not 0.
                text.Append("\r\n").Append('[').Append(SUBJECT_SECTION_PREFIX).Append(++index).Append(']').Append("\r\n");
                AppendValue(text, SUBJECT_ID_KEY, counts.SubjectId);
                AppendValue(text, SUBJECT_NAME_KEY, counts.SubjectName);
                AppendValue(text, TAX_ID_KEY, counts.TaxIdNumber);
                AppendValue(text, EIC_KEY, counts.Eic);
                AppendCounts(text, counts);
            }
        }

        /// <summary>
        /// Counts of receipts by delivery states.
        /// </summary>
        private static void AppendCounts(StringBuilder text, UnsentCounts counts)
        {
            AppendValue(text, UNSENT_KEY, counts.Unsent.ToString(CultureInfo.InvariantCulture));
            AppendValue(text, TO_RESOLVE_KEY, counts.ToResolve.ToString(CultureInfo.InvariantCulture));
            AppendValue(text, PENDING_KEY, counts.Pending.ToString(CultureInfo.InvariantCulture));
            AppendValue(text, ACTION_REQUIRED_KEY, counts.ActionRequired.ToString(CultureInfo.InvariantCulture));
            AppendValue(text, FAILED_KEY, counts.Failed.ToString(CultureInfo.InvariantCulture));
            AppendValue(text, OVERDUE_COUNT_KEY, counts.Overdue.ToString(CultureInfo.InvariantCulture));
            AppendValue(text, OLDEST_KEY, counts.OldestIssuedAt?.ToString(TIME_FORMAT, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// EET response data of delivery result.
        /// </summary>
        private static void AppendEet(StringBuilder text, ReceiptDeliveryResult delivery)
        {
            AppendValue(text, POK_KEY, delivery.Pok);
            // The "zzz" specifier writes the offset with a colon, such as +01:00.
            AppendValue(text, RECEIVED_KEY, delivery.ReceivedAt?.ToString(RECEIVED_FORMAT, CultureInfo.InvariantCulture));
            // Every environment other than Playground is written as produkce.
            AppendValue(text, ENVIRONMENT_KEY, delivery.Environment == null ? null
                : delivery.Environment == EetEnvironment.Playground ? "playground" : "produkce");
            AppendValue(text, TEST_KEY, FormatBool(delivery.IsTest));
            AppendValue(text, VERIFICATION_KEY, FormatBool(delivery.IsVerification));
            AppendValue(text, EET_WARNING_KEY, delivery.Warnings);
            AppendValue(text, ERROR_CODE_KEY, delivery.ErrorCode?.ToString(CultureInfo.InvariantCulture));
            AppendValue(text, TRANSACTION_ID_KEY, delivery.TransactionId);
        }

        /// <summary>
        /// Boolean value in result text (yes / no).
        /// </summary>
        private static string? FormatBool(bool? value)
        {
            // Null becomes an empty value after AppendValue, so "unknown" is written differently
            // from "ne".
            return value == null ? null : value.Value ? "ano" : "ne";
        }

        /// <summary>
        /// Add value with key to result.
        /// </summary>
        private static void AppendValue(StringBuilder text, string key, string? value)
        {
            // Every key is written even when its value is null, as the key followed by "=" and
            // nothing.
            text.Append(key).Append('=').Append(Sanitize(value)).Append("\r\n");
        }

        /// <summary>
        /// Make value single line (the result is an INI file with one key on a line).
        /// </summary>
        private static string Sanitize(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // CRLF is replaced first, so a Windows line break becomes one space and not two.
            return value!.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// Encoding for writing result file in CP852 (replaces unmappable characters by a question mark).
        /// </summary>
        private static readonly Encoding s_cp852Encoding = Encoding.GetEncoding(852,
            new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);

        /// <summary>
        /// Reasonable equivalents of characters missing in CP852.
        /// </summary>
        private static readonly IReadOnlyDictionary<char, string> s_cp852Replacements = new Dictionary<char, string>()
        {
            { '\u201E', "\"" },
            { '\u201C', "\"" },
            { '\u201D', "\"" },
            { '\u201A', "'" },
            { '\u2018', "'" },
            { '\u2019', "'" },
            { '\u2013', "-" },
            { '\u2014', "-" },
            { '\u2026', "..." },
            { '\u20AC', "EUR" },
            { '\u00A0', " " },
        };
    }
}
