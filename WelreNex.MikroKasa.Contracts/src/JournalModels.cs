/*
 * Models for browsing the receipt journal: search and delivery-filter enums, the JournalQuery
 * passed to the listing and totals methods of IReceiptJournal, and the summaries they return.
 * PaymentTotalData and JournalPeriodSummary aggregate by payment method and by VAT rate.
 * DeliveryOverview pairs a delivery record with the receipt fields needed to list it.
 */
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.Contracts
{
    public enum JournalSearchField
    {
        All,
        Number,
        ExternalId,
        TaxIdNumber,
        Eic,
        BusinessId,
        CashRegisterId
    }

    public enum DeliveryFilter
    {
        All,
        NoDelivery,
        Delivered,
        Unsent,
        Pending,
        ActionRequired,
        Failed,
        Dismissed,
        Overdue,
        WithWarning
    }

    public enum PaymentMethod
    {
        Cash,
        QrCode,
        Card,
        None
    }

    public enum ReceiptSource
    {
        Application,
        CommandLine
    }

    public sealed class PaymentTotalData
    {
        public PaymentMethod Method { get; set; }

        public int IncomeCount { get; set; }

        public decimal IncomeAmount { get; set; }

        public int ExpenseCount { get; set; }

        public decimal ExpenseAmount { get; set; }

        /// <summary>
        /// Counts are summed as they are.
        /// </summary>
        public int Count => IncomeCount + ExpenseCount;

        /// <summary>
        /// Expense is added, not subtracted, so it must be negative to lower the total: income 500
        /// with expense -100 gives 400.
        /// </summary>
        public decimal Amount => IncomeAmount + ExpenseAmount;
    }

    public sealed class JournalPeriodSummary
    {
        public int Count { get; set; }

        public decimal TotalAmount { get; set; }

        public int RefundCount { get; set; }

        public decimal RefundAmount { get; set; }

        public decimal RoundingAmount { get; set; }

        public IList<PaymentTotalData> Payments { get; set; } = new List<PaymentTotalData>();

        public IList<VatTotalData> VatTotals { get; set; } = new List<VatTotalData>();
    }

    public sealed class DeliveryOverview
    {
        public DeliveryRecord Delivery { get; set; }

        public string ReceiptNumber { get; set; }

        public DateTime IssuedAt { get; set; }

        public decimal TotalAmount { get; set; }

        public string ExternalId { get; set; }

        /// <summary>
        /// Defaults to Application when not set.
        /// </summary>
        public ReceiptSource ReceiptSource { get; set; } = ReceiptSource.Application;
    }

    public class JournalQuery
    {
        public DateTime? From { get; set; }

        public DateTime? To { get; set; }

        public DateTime? RecordedAfter { get; set; }

        public DateTime? RecordedUntil { get; set; }

        public string SearchText { get; set; }

        /// <summary>
        /// By default the search runs across all fields.
        /// </summary>
        public JournalSearchField SearchField { get; set; } = JournalSearchField.All;

        public ReceiptSource? Source { get; set; }

        public PaymentMethod? PaymentMethod { get; set; }

        /// <summary>
        /// Defaults to Eet, so set it before filtering deliveries of another target.
        /// </summary>
        public DeliveryTarget DeliveryTarget { get; set; } = DeliveryTarget.Eet;

        public DeliveryFilter DeliveryFilter { get; set; } = DeliveryFilter.All;

        public DateTime? OverdueBefore { get; set; }

        /// <summary>
        /// Typed as the base class so that a target-specific filter such as EetDeliveryDataFilter
        /// fits here; it is null unless set.
        /// </summary>
        public DeliveryDataFilter DataFilter { get; set; }

        /// <summary>
        /// Null by default, which sets no row limit in the query.
        /// </summary>
        public int? Limit { get; set; }
    }

    public sealed class JournalTotals
    {
        public int Count { get; set; }

        public decimal TotalAmount { get; set; }
    }
}
