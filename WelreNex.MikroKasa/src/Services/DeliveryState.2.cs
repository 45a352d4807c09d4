/*
 * Holds an immutable snapshot of the delivery queue: document counts per status, the overdue count
 * and age, the last error, whether sending is running, and warnings. Two values are derived on
 * every read rather than stored: UnsentCount and NeedsAttention.
 */
using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Neměnný stav fronty odeslání: počty podle stavu, nejstarší čekající, poslední chyba a
    /// probíhající odesílání.
    /// </summary>
    public sealed class DeliveryState
    {
        public DeliveryState(int pendingCount, int failedCount, int actionRequiredCount, int overdueCount,
            TimeSpan? overdueAge, string lastError, bool isSending, int warningCount = 0,
            IReadOnlyList<DeliveryTarget> warningTargets = null)
        {
            WarningCount = warningCount;
            // A null list becomes an empty array, so readers can enumerate WarningTargets without
            // a null check.
            WarningTargets = warningTargets ?? new DeliveryTarget[0];
            PendingCount = pendingCount;
            FailedCount = failedCount;
            ActionRequiredCount = actionRequiredCount;
            OverdueCount = overdueCount;
            OverdueAge = overdueAge;
            LastError = lastError;
            IsSending = isSending;
        }

        /// <summary>Prázdný stav fronty bez čekajících dokladů a bez chyb.</summary>
        public static readonly DeliveryState Empty = new DeliveryState(0, 0, 0, 0, null, null, false);

        public int PendingCount { get; }
        public int FailedCount { get; }
        public int ActionRequiredCount { get; }
        public int OverdueCount { get; }
        public TimeSpan? OverdueAge { get; }

        /// <summary>
        /// Overdue and warning counts are not added. For example, 2 pending, 1 failed and 0
        /// action-required give 3 whatever OverdueCount is.
        /// </summary>
        public int UnsentCount { get { return PendingCount + FailedCount + ActionRequiredCount; } }
        /// <summary>
        /// Pending documents alone do not raise attention, and neither do warnings. Any non-zero
        /// failed, action-required or overdue count does.
        /// </summary>
        public bool NeedsAttention { get { return FailedCount > 0 || ActionRequiredCount > 0 || OverdueCount > 0; } }
        public string LastError { get; }
        public bool IsSending { get; }

        /// <summary>Počet dokladů s varováním.</summary>
        public int WarningCount { get; }

        /// <summary>Cíle dokladů s varováním.</summary>
        public IReadOnlyList<DeliveryTarget> WarningTargets { get; }
    }
}
