using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Undelivered receipts of one subject - one count per delivery state in the queue.
    /// </summary>
    public sealed class UnsentCounts
    {
        /// <summary>
        /// Subject the counts belong to (Null for a total over all subjects).
        /// </summary>
        public string SubjectId { get; set; } = null!;

        /// <summary>
        /// Name of the subject.
        /// </summary>
        public string SubjectName { get; set; } = null!;

        /// <summary>
        /// Tax identification number of the subject.
        /// </summary>
        public string TaxIdNumber { get; set; } = null!;

        /// <summary>
        /// EIC of the subject.
        /// </summary>
        public string Eic { get; set; } = null!;

        /// <summary>
        /// All undelivered receipts (not accepted by the target systems yet).
        /// </summary>
        public int Unsent => Pending + ActionRequired + Failed;

        /// <summary>
        /// Receipts that need a decision in the application - undelivered or aging without
        /// activity (overdue).
        /// </summary>
        public int ToResolve { get; private set; }

        /// <summary>
        /// Waiting for the delivery itself.
        /// </summary>
        public int Pending { get; private set; }

        /// <summary>
        /// Stopped delivery after an unrecoverable error (operator decision needed).
        /// </summary>
        public int ActionRequired { get; private set; }

        /// <summary>
        /// The target system refused the receipt (operator decision needed).
        /// </summary>
        public int Failed { get; private set; }

        /// <summary>
        /// Undelivered receipts aging without activity for longer than the configured
        /// overdue timespan (subset of the undelivered receipts).
        /// </summary>
        public int Overdue { get; private set; }

        /// <summary>
        /// Creation time of the oldest undelivered receipt.
        /// </summary>
        public DateTime? OldestIssuedAt { get; private set; }

        /// <summary>
        /// Add a queued delivery (dismissed and accepted receipts do not count).
        /// </summary>
        public void Add(DeliveryStatus status, bool isOverdue, DateTime issuedAt)
        {
            // Only the three undelivered states are counted. Delivered, Dismissed and any other
            // status fall to default and change nothing, not even Overdue or OldestIssuedAt.
            switch (status)
            {
                case DeliveryStatus.Pending:
                    Pending++;
                    break;

                case DeliveryStatus.ActionRequired:
                    ActionRequired++;
                    break;

                case DeliveryStatus.Failed:
                    Failed++;
                    break;

                default:
                    return;
            }

            // Overdue counts only receipts counted above, so it stays a subset of Unsent.
            if (isOverdue)
            {
                Overdue++;
            }

            // Every undelivered receipt (Pending waits for delivery only while on time) and
            // every aging receipt need the user's decision.
            if (status != DeliveryStatus.Pending || isOverdue)
            {
                // An on-time Pending receipt is left to the automatic retry. Example: 3 pending
                // with 1 overdue plus 2 failed give ToResolve 3.
                ToResolve++;
            }

            // Comparing with a null nullable is false, so the explicit null check is what lets the
            // first receipt set the value.
            if (OldestIssuedAt == null || issuedAt < OldestIssuedAt)
            {
                OldestIssuedAt = issuedAt;
            }
        }

        /// <summary>
        /// Sum another counts into this instance (the total for all subjects).
        /// </summary>
        public void Add(UnsentCounts other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            // Unsent is derived from these three counts, so it needs no summing of its own.
            Pending += other.Pending;
            ActionRequired += other.ActionRequired;
            Failed += other.Failed;
            Overdue += other.Overdue;
            ToResolve += other.ToResolve;

            // An empty other (null OldestIssuedAt) leaves the oldest time unchanged.
            if (other.OldestIssuedAt != null && (OldestIssuedAt == null || other.OldestIssuedAt < OldestIssuedAt))
            {
                OldestIssuedAt = other.OldestIssuedAt;
            }
        }
    }

    /// <summary>
    /// Undelivered receipts by subjects with their total.
    /// </summary>
    public sealed class UnsentSummary
    {
        public UnsentSummary(IEnumerable<UnsentCounts> subjects)
        {
            // A null argument gives an empty summary: all counts are zero and OldestIssuedAt is
            // null. ToList takes a snapshot, so the total matches the list that was summed.
            Subjects = (subjects ?? Enumerable.Empty<UnsentCounts>()).ToList();

            // The total keeps its subject fields null, unlike the per-subject counts.
            Total = new UnsentCounts();
            foreach (UnsentCounts counts in Subjects)
            {
                Total.Add(counts);
            }
        }

        /// <summary>
        /// Total over all subjects.
        /// </summary>
        public UnsentCounts Total { get; }

        /// <summary>
        /// Counts of the individual subjects.
        /// </summary>
        public IReadOnlyList<UnsentCounts> Subjects { get; }
    }
}
