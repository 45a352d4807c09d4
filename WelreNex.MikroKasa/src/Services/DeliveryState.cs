/*
 * Holds an immutable snapshot of receipt delivery counters, the last error and whether sending is
 * in progress; two computed properties derive a total and an attention flag from the stored
 * counts.
 */
using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Services
{
    public sealed class DeliveryState
    {
        public DeliveryState(int pendingCount, int failedCount, int actionRequiredCount, int overdueCount,
            TimeSpan? overdueAge, string lastError, bool isSending, int warningCount = 0,
            IReadOnlyList<DeliveryTarget> warningTargets = null)
        {
            WarningCount = warningCount;
            // A null list becomes an empty array, so WarningTargets is never null and can be
            // enumerated directly.
            WarningTargets = warningTargets ?? new DeliveryTarget[0];
            PendingCount = pendingCount;
            FailedCount = failedCount;
            ActionRequiredCount = actionRequiredCount;
            OverdueCount = overdueCount;
            OverdueAge = overdueAge;
            LastError = lastError;
            IsSending = isSending;
        }

        public int PendingCount { get; }
        public int FailedCount { get; }
        public int ActionRequiredCount { get; }
        public int OverdueCount { get; }
        public TimeSpan? OverdueAge { get; }
        /// <summary>
        /// Overdue receipts are not added here; for example 2 pending, 1 failed and 0
        /// action-required give 3.
        /// </summary>
        public int UnsentCount => PendingCount + FailedCount + ActionRequiredCount;
        /// <summary>
        /// Pending receipts alone do not raise this flag.
        /// </summary>
        public bool NeedsAttention => FailedCount > 0 || ActionRequiredCount > 0 || OverdueCount > 0;
        public string LastError { get; }
        public bool IsSending { get; }
        public int WarningCount { get; }
        public IReadOnlyList<DeliveryTarget> WarningTargets { get; }

        /// <summary>
        /// Shared instance with all counts zero, no error, no overdue age and no warning targets.
        /// </summary>
        public static readonly DeliveryState Empty =
            new DeliveryState(0, 0, 0, 0, null, null, false, 0, null);
    }
}
