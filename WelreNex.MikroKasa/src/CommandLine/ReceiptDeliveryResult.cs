using System;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Delivery result of one target system, with parsed system specific data.
    /// </summary>
    public sealed class ReceiptDeliveryResult
    {
        /// <summary>
        /// Target and status are required; response and error stay null when the target system gave
        /// none.
        /// </summary>
        public ReceiptDeliveryResult(DeliveryTarget target, DeliveryStatus status, string response = null, string error = null)
        {
            Target = target;
            Status = status;
            Response = response;
            Error = error;
        }

        /// <summary>
        /// Target system the delivery belongs to.
        /// </summary>
        public DeliveryTarget Target { get; }

        /// <summary>
        /// Queue state of the delivery. From leaves Reason and IsOverdue null for Delivered.
        /// </summary>
        public DeliveryStatus Status { get; }

        /// <summary>
        /// Raw response as received from the target system.
        /// </summary>
        public string Response { get; }

        /// <summary>
        /// Error message; set when the delivery failed.
        /// </summary>
        public string Error { get; }

        /// <summary>
        /// Receipt code returned by EET.
        /// </summary>
        public string Pok { get; set; }

        /// <summary>
        /// Time when the EET system received the receipt.
        /// </summary>
        public DateTimeOffset? ReceivedAt { get; set; }

        /// <summary>
        /// Environment the receipt was sent to.
        /// </summary>
        public EetEnvironment? Environment { get; set; }

        /// <summary>
        /// Indicate the receipt was evidenced in the test requests.
        /// </summary>
        public bool? IsTest { get; set; }

        /// <summary>
        /// Indicates the receipt was sent in verification mode.
        /// </summary>
        public bool? IsVerification { get; set; }

        /// <summary>
        /// Warnings given by EET, joined into one line.
        /// </summary>
        public string Warnings { get; set; }

        /// <summary>
        /// Reported problem code when the EET system rejected the receipt.
        /// </summary>
        public int? ErrorCode { get; set; }

        /// <summary>
        /// Global transaction id of the EET exchange.
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// ID of the prireTra draft the receipt was sent to.
        /// </summary>
        public string DraftId { get; set; }

        /// <summary>
        /// Number of delivery attempts to the target system.
        /// </summary>
        public int? Attempts { get; set; }

        /// <summary>
        /// Time of the last delivery attempt (local time).
        /// </summary>
        public DateTime? LastAttemptAt { get; set; }

        /// <summary>
        /// Set by From only for deliveries that are neither delivered nor dismissed. It is false
        /// there when no overdue age is configured, and null otherwise.
        /// </summary>
        public bool? IsOverdue { get; set; }

        /// <summary>
        /// Reason why a receipt is not delivered (and what to do next); set only for delivery
        /// that is not accepted.
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// Create delivery result from queued delivery record.
        /// Overdue age is the configured timespan after which is the delivery considered overdue (if set).
        /// </summary>
        public static ReceiptDeliveryResult From(DeliveryRecord record, TimeSpan? overdueAge = null, DateTime? now = null)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            ReceiptDeliveryResult delivery = new ReceiptDeliveryResult(record.Target, record.Status, record.Response, record.LastError)
            {
                Attempts = record.Attempts,
            };

            // Reason explains only receipts that are not delivered - a dismissed record with
            // the user's note, the others with a hint that the receipt is aging when overdue.
            if (record.Status == DeliveryStatus.Dismissed)
            {
                // Dismissed records get no overdue hint. Describe is called without an age here,
                // so IsOverdue stays null.
                delivery.Reason = DeliveryReason.Describe(record);
            }
            else if (record.Status != DeliveryStatus.Delivered)
            {
                // Age counts from the record creation, not from the last attempt, and the limit is
                // inclusive. Example: with an age of 3 days, a record created exactly 3 days
                // before now is overdue. Passing now lets one batch use a single reference time.
                delivery.IsOverdue = overdueAge.HasValue && (now ?? DateTime.Now) - record.CreatedAt >= overdueAge.Value;
                // The age is passed only when the record is overdue, so the day count appears in
                // the reason only then.
                delivery.Reason = DeliveryReason.Describe(record, delivery.IsOverdue == true ? overdueAge : null);
            }

            // EET - typed EET data with receipt response data.
            if (record.Data is EetDeliveryData eet)
            {
                // The newest attempt is taken by Max, not by position in the journal. A null or
                // empty journal leaves the time null.
                delivery.LastAttemptAt = eet.Attempts != null && eet.Attempts.Count > 0
                    ? ToLocal(eet.Attempts.Max(attempt => attempt.SentAt)) : (DateTime?)null;

                delivery.Pok = eet.Pok;
                delivery.ReceivedAt = eet.ReceivedAt;
                delivery.Environment = eet.Environment;
                delivery.IsTest = eet.IsTest;
                delivery.IsVerification = eet.IsVerification;
                // Multiple warnings become one line joined by " | ". No warnings give null, so the
                // written value is empty.
                delivery.Warnings = eet.Warnings == null || eet.Warnings.Count == 0
                    ? null : string.Join(" | ", eet.Warnings.Select(warning => warning.ToString()));
                delivery.ErrorCode = eet.ErrorCode;
                delivery.TransactionId = eet.GlobalTransactionId;
            }

            // prireTra - typed prireTra data with the affected draft.
            if (record.Data is PrireTraDeliveryData duel)
            {
                // Same rule as for EET: the newest attempt by Max, or null for an empty journal.
                delivery.LastAttemptAt = duel.Attempts != null && duel.Attempts.Count > 0
                    ? ToLocal(duel.Attempts.Max(attempt => attempt.SentAt)) : (DateTime?)null;

                // Format "D" writes 32 hex digits in hyphen-separated groups. No draft gives null.
                delivery.DraftId = duel.DraftId?.ToString("D");
            }

            return delivery;
        }

        /// <summary>
        /// Time stored as local time of this machine (attempt journal is kept in UTC).
        /// </summary>
        private static DateTime ToLocal(DateTime time)
        {
            // Only UTC values are converted. Local and Unspecified values are returned unchanged,
            // so a value already local is not shifted twice.
            return time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
        }
    }
}
