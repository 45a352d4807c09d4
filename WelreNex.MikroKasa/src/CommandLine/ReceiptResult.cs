/*
 * Describes the outcome of a command-line receipt request and maps it to a process exit code.
 * Factory methods build it from validation errors, from a successful preparation or from an
 * IssueResult. The constructor replaces missing error and delivery lists with empty arrays and a
 * blank warning with null, so readers need not test for null. FormatErrors turns the error list
 * into bullet lines for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

using Environment = System.Environment;

namespace WelreNex.MikroKasa.CommandLine {
    // Výsledek zpracování požadavku na vystavení účtenky.
    public sealed class ReceiptResult {
        /// <summary>
        /// Process exit codes returned through ExitCode; GetExitCode maps each status onto one of
        /// them.
        /// </summary>
        public const int EXIT_CODE_SUCCESS = 0;

        public const int EXIT_CODE_CANCELLED = 1;

        public const int EXIT_CODE_INVALID_INPUT = 2;

        /// <summary>
        /// Also returned for any status that has no case of its own in GetExitCode.
        /// </summary>
        public const int EXIT_CODE_ISSUE_FAILED = 3;

        // Vystavení nebo odeslání EET evidence bylo odmítnuto / zamítnuto (4).
        public const int EXIT_CODE_REJECTED = 4;

        public const int EXIT_CODE_NOT_FOUND = 5;

        public ReceiptResult( ReceiptResultStatus status,
                IReadOnlyList<string> errors = null,
                string warning = null,
                string subjectId = null,
                Guid? receiptId = null,
                string number = null,
                DateTime? issuedAt = null,
                decimal? total = null,
                IReadOnlyList<ReceiptDeliveryResult> deliveries = null,
                int? matchCount = null,
                UnsentSummary unsentSummary = null,
                PaymentMethod? paymentMethod = null ) {
            PaymentMethod = paymentMethod;
            MatchCount = matchCount;
            UnsentSummary = unsentSummary;
            Status = status;
            // Null lists become empty arrays and a whitespace-only warning becomes null.
            Errors = errors ?? new string[ 0 ];
            Warning = string.IsNullOrWhiteSpace( warning ) ? null : warning;
            SubjectId = subjectId;
            ReceiptId = receiptId;
            Number = number;
            IssuedAt = issuedAt;
            Total = total;
            Deliveries = deliveries ?? new ReceiptDeliveryResult[ 0 ];
        }

        public ReceiptResultStatus Status { get; }

        /// <summary>
        /// Derived from Status on every read, so it always matches the status.
        /// </summary>
        public int ExitCode {
            get { return GetExitCode( Status ); }
        }

        public IReadOnlyList<string> Errors { get; }

        // Doplňující upozornění.
        public string Warning { get; }

        public string SubjectId { get; }

        public Guid? ReceiptId { get; }

        public string Number { get; }

        public DateTime? IssuedAt { get; }

        public decimal? Total { get; }

        // Způsob platby vystavené účtenky.
        public PaymentMethod? PaymentMethod { get; }

        public IReadOnlyList<ReceiptDeliveryResult> Deliveries { get; }

        public int? MatchCount { get; }

        public UnsentSummary UnsentSummary { get; }

        /// <summary>
        /// Lists at most maxErrors errors, each with a bullet, one per line, and sums up the rest
        /// in one extra line. Example: 20 errors with the default of 15 give 15 bullet lines and "…
        /// a další chyby (5).". With no errors the result is an empty string.
        /// </summary>
        public string FormatErrors( int maxErrors = 15 ) {
            List<string> lines = Errors.Take( maxErrors ).Select( e => "• " + e ).ToList();
            if( Errors.Count > maxErrors ) {
                lines.Add( string.Format( "… a další chyby ({0}).", Errors.Count - maxErrors ) );
            }

            return string.Join( Environment.NewLine, lines );
        }

        /// <summary>
        /// Issued, Prepared and Queried all count as success (0), the other listed statuses get
        /// their own codes, and anything else yields 3.
        /// </summary>
        public static int GetExitCode( ReceiptResultStatus status ) {
            switch( status ) {
                case ReceiptResultStatus.Issued:
                case ReceiptResultStatus.Prepared:
                case ReceiptResultStatus.Queried:
                    return EXIT_CODE_SUCCESS;

                case ReceiptResultStatus.NotFound:
                    return EXIT_CODE_NOT_FOUND;

                case ReceiptResultStatus.Cancelled:
                    return EXIT_CODE_CANCELLED;

                case ReceiptResultStatus.InvalidInput:
                    return EXIT_CODE_INVALID_INPUT;

                case ReceiptResultStatus.Rejected:
                    return EXIT_CODE_REJECTED;

                default:
                    return EXIT_CODE_ISSUE_FAILED;
            }
        }

        // Chyby ověření nebo sestavení účtenky.
        public static ReceiptResult InvalidInput( IEnumerable<string> errors, string subjectId = null ) {
            // The errors are copied into a list; null leaves the error list empty.
            return new ReceiptResult( ReceiptResultStatus.InvalidInput, errors: errors != null ? errors.ToList() : null, subjectId: subjectId );
        }

        // Vstup je v pořádku.
        public static ReceiptResult Prepared( string subjectId ) {
            return new ReceiptResult( ReceiptResultStatus.Prepared, subjectId: subjectId );
        }

        // Výsledek vystavení účtenky.
        public static ReceiptResult FromIssueResult( IssueResult issueResult, string subjectId, IEnumerable<DeliveryRecord> deliveries = null, Func<DeliveryRecord, ReceiptDeliveryResult> createDelivery = null ) {
            if( issueResult == null ) {
                throw new ArgumentNullException( "issueResult" );
            }

            // The issue status alone selects the outcome.
            switch( issueResult.Status ) {
                case IssueStatus.Issued:
                    // For an issued receipt, Id, number, time and total come from the receipt and
                    // the issue message becomes the warning. The payment method is that of the
                    // first payment, or null when there is none.
                    Receipt receipt = issueResult.Receipt;
                    // Each delivery record is converted with createDelivery, or with
                    // ReceiptDeliveryResult.From when none is given; no records give an empty
                    // list.
                    return new ReceiptResult( ReceiptResultStatus.Issued,
                                              warning: issueResult.Message,
                                              subjectId: subjectId,
                                              receiptId: receipt.Id,
                                              number: receipt.Number,
                                              issuedAt: receipt.IssuedAt,
                                              total: receipt.Totals.TotalAmount,
                                              deliveries: deliveries != null ? deliveries.Select( createDelivery ?? ( record => ReceiptDeliveryResult.From( record ) ) ).ToList() : null,
                                              paymentMethod: receipt.Payments.FirstOrDefault()?.Method );

                case IssueStatus.Cancelled:
                    return new ReceiptResult( ReceiptResultStatus.Cancelled, subjectId: subjectId );

                default:
                    // Every other issue status is reported as Rejected (exit code 4), with the
                    // message as the only error when it is not blank.
                    return new ReceiptResult( ReceiptResultStatus.Rejected, errors: string.IsNullOrWhiteSpace( issueResult.Message ) ? null : new[] { issueResult.Message }, subjectId: subjectId );
            }
        }
    }
}
