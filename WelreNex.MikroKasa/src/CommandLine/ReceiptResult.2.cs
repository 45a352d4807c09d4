/*
 * Describes the outcome of a command-line receipt run and maps it to a process exit code. The
 * factory methods build a result from invalid input, a prepared state, or the result of the shared
 * issuing service. GetExitCode holds the status-to-code mapping, and ExitCode applies it to the
 * current Status. FormatErrors turns the error list into a bounded bullet list for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.CommandLine
{
    public sealed class ReceiptResult
    {
        /// <summary>
        /// These values match the literals returned by GetExitCode. Changing one side alone makes
        /// them disagree.
        /// </summary>
        public const int EXIT_CODE_SUCCESS = 0;
        public const int EXIT_CODE_CANCELLED = 1;
        public const int EXIT_CODE_INVALID_INPUT = 2;
        public const int EXIT_CODE_ISSUE_FAILED = 3;
        public const int EXIT_CODE_REJECTED = 4;
        public const int EXIT_CODE_NOT_FOUND = 5;

        public ReceiptResult(ReceiptResultStatus status, IReadOnlyList<string> errors = null, string warning = null,
            string subjectId = null, Guid? receiptId = null, string number = null, DateTime? issuedAt = null, decimal? total = null, IReadOnlyList<ReceiptDeliveryResult> deliveries = null, int? matchCount = null, UnsentSummary unsentSummary = null, PaymentMethod? paymentMethod = null)
        {
            PaymentMethod = paymentMethod;
            MatchCount = matchCount;
            UnsentSummary = unsentSummary;
            Status = status;
            // Errors and Deliveries are never null after construction, so callers can count and
            // enumerate them without null checks.
            Errors = errors ?? new string[0];
            // A blank or whitespace-only warning becomes null, so callers only have to test for
            // null.
            Warning = string.IsNullOrWhiteSpace(warning) ? null : warning;
            SubjectId = subjectId;
            ReceiptId = receiptId;
            Number = number;
            IssuedAt = issuedAt;
            Total = total;
            Deliveries = deliveries ?? new ReceiptDeliveryResult[0];
        }

        public ReceiptResultStatus Status { get; private set; }
        /// <summary>How it works: converts the business/internal status into the documented command-line exit code.</summary>
        public int ExitCode { get { return GetExitCode(Status); } }
        public IReadOnlyList<string> Errors { get; private set; }

        public string Warning { get; private set; }
        public string SubjectId { get; private set; }
        public Guid? ReceiptId { get; private set; }
        public string Number { get; private set; }
        public DateTime? IssuedAt { get; private set; }
        public decimal? Total { get; private set; }
        public PaymentMethod? PaymentMethod { get; private set; }
        public IReadOnlyList<ReceiptDeliveryResult> Deliveries { get; private set; }

        public int? MatchCount { get; private set; }

        public UnsentSummary UnsentSummary { get; private set; }

        /// <summary>How it works: lists validation errors as bullets for a MessageBox without dumping an unbounded block.</summary>
        public string FormatErrors(int maxErrors = 15)
        {
            // For example, with 20 errors and the default limit of 15, this gives 15 bullets plus
            // one line reporting 5 more.
            var lines = Errors.Take(maxErrors).Select(e => "• " + e).ToList();
            if (Errors.Count > maxErrors)
                lines.Add(string.Format("… a další chyby ({0}).", Errors.Count - maxErrors));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>How it works: maps outcomes to 0,1,2,3,4 or 5.</summary>
        public static int GetExitCode(ReceiptResultStatus status)
        {
            // Issued, Prepared and Queried all count as success. Any status not listed here,
            // including ones added later, falls to 3, the issue-failed code.
            switch (status)
            {
                case ReceiptResultStatus.Issued:
                case ReceiptResultStatus.Prepared:
                case ReceiptResultStatus.Queried:
                    return 0;
                case ReceiptResultStatus.NotFound:
                    return 5;
                case ReceiptResultStatus.Cancelled:
                    return 1;
                case ReceiptResultStatus.InvalidInput:
                    return 2;
                case ReceiptResultStatus.Rejected:
                    return 4;
                default:
                    return 3;
            }
        }

        public static ReceiptResult InvalidInput(IEnumerable<string> errors, string subjectId = null)
        {
            // A null error sequence gives an empty Errors list, through the constructor default.
            return new ReceiptResult(ReceiptResultStatus.InvalidInput, errors == null ? null : errors.ToList(), subjectId: subjectId);
        }

        public static ReceiptResult Prepared(string subjectId)
        {
            return new ReceiptResult(ReceiptResultStatus.Prepared, subjectId: subjectId);
        }

        /// <summary>How it works: maps the shared receipt-issuing service status and snapshot subset to the command-line contract result.</summary>
        public static ReceiptResult FromIssueResult(IssueResult issueResult, string subjectId, IEnumerable<DeliveryRecord> deliveries = null, Func<DeliveryRecord, ReceiptDeliveryResult> createDelivery = null)
        {
            if (issueResult == null) throw new ArgumentNullException("issueResult");

            switch (issueResult.Status)
            {
                case IssueStatus.Issued:
                    // Only the issued branch reads the receipt, so the other statuses need not
                    // carry one.
                    var receipt = issueResult.Receipt;
                    // Deliveries are mapped with createDelivery when it is given, otherwise with
                    // ReceiptDeliveryResult.From. The payment method is the first payment's
                    // method, or null when the receipt has no payments.
                    return new ReceiptResult(ReceiptResultStatus.Issued, warning: issueResult.Message, subjectId: subjectId,
                        receiptId: receipt.Id, number: receipt.Number, issuedAt: receipt.IssuedAt, total: receipt.Totals.TotalAmount,
                        deliveries: deliveries == null ? null : deliveries.Select(record => (createDelivery == null ? ReceiptDeliveryResult.From(record) : createDelivery(record))).ToList(),
                        paymentMethod: receipt.Payments.FirstOrDefault()?.Method);
                case IssueStatus.Cancelled:
                    return new ReceiptResult(ReceiptResultStatus.Cancelled, subjectId: subjectId);
                // Every status other than Issued or Cancelled becomes Rejected, exit code 4. A
                // non-blank message becomes its single error.
                default:
                    return new ReceiptResult(ReceiptResultStatus.Rejected, errors: string.IsNullOrWhiteSpace(issueResult.Message) ? null : new[] { issueResult.Message }, subjectId: subjectId);
            }
        }
    }
}
