/*
 * Receipt models: the full ReceiptData saved to and read from IReceiptJournal, its line items, and
 * the lighter ReceiptSummary that journal listings return with the receipt's delivery records
 * attached. Collections start as empty lists and Source starts as Application, so a new object
 * needs neither set before use.
 */
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.Contracts
{
    public sealed class ReceiptData
    {
        public Guid Id { get; set; }

        public SubjectData Subject { get; set; }

        public string Number { get; set; }

        public DateTime IssuedAt { get; set; }

        public DateTime CreatedAt { get; set; }

        public string RevenueType { get; set; }

        public bool IsSpecialScheme { get; set; }

        public decimal RoundingAmount { get; set; }

        public decimal TotalAmount { get; set; }

        public string ReceiptText { get; set; }

        public string ExternalId { get; set; }

        public ReceiptSource Source { get; set; } = ReceiptSource.Application;

        public IList<ReceiptItemData> Items { get; set; } = new List<ReceiptItemData>();

        public IList<VatTotalData> VatTotals { get; set; } = new List<VatTotalData>();

        public IList<PaymentData> Payments { get; set; } = new List<PaymentData>();
    }

    public sealed class ReceiptItemData
    {
        public string Name { get; set; }

        public decimal Quantity { get; set; }

        public decimal UnitPrice { get; set; }

        public decimal Total { get; set; }

        /// <summary>
        /// Both rate fields are nullable, so an item may carry no VAT rate at all.
        /// </summary>
        public VatRateCode? VatRate { get; set; }

        public decimal? VatPercent { get; set; }

        public decimal BaseAmount { get; set; }

        public decimal VatAmount { get; set; }
    }

    public sealed class ReceiptSummary
    {
        public Guid Id { get; set; }

        public string Number { get; set; }

        public DateTime IssuedAt { get; set; }

        public string RevenueType { get; set; }

        public bool IsSpecialScheme { get; set; }

        public decimal TotalAmount { get; set; }

        public decimal RoundingAmount { get; set; }

        public string ExternalId { get; set; }

        public ReceiptSource Source { get; set; } = ReceiptSource.Application;

        public IList<PaymentData> Payments { get; set; } = new List<PaymentData>();

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Filled per receipt in listings; an empty list can mean there were no deliveries.
        /// </summary>
        public IList<DeliveryRecord> Deliveries { get; set; } = new List<DeliveryRecord>();
    }
}
