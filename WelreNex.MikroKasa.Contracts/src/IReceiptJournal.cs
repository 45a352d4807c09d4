/*
 * Storage contract for receipts, their per-target delivery records, cash movements and closings.
 * Save stores a receipt together with its initial delivery requests. UpdateDelivery writes back a
 * changed DeliveryRecord, and both report success as a bool. Close turns a CashClosingRequest into
 * a stored CashClosingData, while GetClosingPreview returns closing data without taking a request.
 */
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.Contracts
{
    public interface IReceiptJournal
    {
        bool Save(ReceiptData receipt, IEnumerable<DeliveryRequest> deliveries);

        ReceiptData GetReceipt(Guid receiptId);

        /// <summary>
        /// Returns a list, so one external id can match several receipts.
        /// </summary>
        IList<ReceiptData> FindByExternalId(string externalId);

        /// <summary>
        /// With null, the default, the list is not narrowed to a single receipt.
        /// </summary>
        IList<DeliveryRecord> GetPendingDeliveries(Guid? receiptId = null);

        IList<DeliveryRecord> GetFailedDeliveries();

        IList<DeliveryRecord> GetDeliveries(Guid receiptId);

        IList<DeliveryOverview> GetUnsentOverview();

        IList<DeliveryOverview> GetWarnings();

        IList<ReceiptSummary> GetReceipts(JournalQuery query);

        JournalTotals GetReceiptTotals(JournalQuery query);

        JournalPeriodSummary GetPeriodSummary(JournalQuery query);

        bool UpdateDelivery(DeliveryRecord delivery);

        int CountPending();

        int CountFailed();

        int CountActionRequired();

        bool SaveCashMovement(CashMovementData movement);

        CashClosingData Close(CashClosingRequest request);

        CashClosingData GetClosingPreview();

        IList<CashClosingData> GetClosings();

        CashClosingData GetClosing(Guid closingId);

        IList<CashMovementData> GetCashMovements(DateTime? from = null);

        CashState GetCashState();

        void BackupTo(string filePath);
    }
}
