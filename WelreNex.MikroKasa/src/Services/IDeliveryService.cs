/*
 * Contract for sending receipts to delivery targets. It covers starting and stopping, sending one
 * receipt or pending, all or selected deliveries, listing unsent deliveries and warnings,
 * dismissing and restoring, and reporting state through a property and the StateChanged event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    public interface IDeliveryService
    {
        IReadOnlyList<DeliveryTarget> GetEnabledTargets(Preferences preferences);
        void Start();
        Task SendReceiptAsync(SubjectContext subject, Guid receiptId);
        Task SendPendingAsync();
        Task SendAllAsync();
        Task SendSelectedAsync(IEnumerable<DeliveryKey> deliveries);
        /// <summary>
        /// Warnings go into the caller's collection; only the requests are returned.
        /// </summary>
        IReadOnlyList<DeliveryRequest> CreateDeliveryRequests(ReceiptIssueContext context, ICollection<string> warnings);
        IReadOnlyList<UnsentDelivery> GetUnsentDeliveries();
        /// <summary>
        /// Nullable result, so no age may be reported for a subject and target.
        /// </summary>
        TimeSpan? GetOverdueAge(SubjectContext subject, DeliveryTarget target);
        IReadOnlyList<UnsentDelivery> GetWarnings();
        void AcknowledgeWarnings(IEnumerable<DeliveryKey> deliveries);
        IReadOnlyList<DeliveryTargetAction> GetActions();
        void ExecuteAction(DeliveryTargetAction action, IEnumerable<DeliveryKey> deliveries);
        /// <summary>
        /// includePending defaults to false; both this and RestoreAsync return a
        /// DeliveryChangeResult.
        /// </summary>
        Task<DeliveryChangeResult> DismissAsync(IEnumerable<DeliveryKey> deliveries, string note, bool includePending = false);
        Task<DeliveryChangeResult> RestoreAsync(IEnumerable<DeliveryKey> deliveries);
        /// <summary>
        /// Stop returns a bool, while Start returns nothing.
        /// </summary>
        bool Stop();
        DeliveryState State { get; }
        event EventHandler StateChanged;
    }
}
