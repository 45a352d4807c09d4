/*
 * Data carriers for cash-drawer accounting: single movements, counted denominations, the running
 * state since the last closing, and stored closings with the request that creates them.
 * CashState.Balance and CashClosingData.ExpectedAmount use the same formula, so a change to one
 * must be made in the other. A CashClosingRequest carries only what is counted and chosen at the
 * drawer, and IReceiptJournal.Close turns it into a full CashClosingData.
 */
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.Contracts
{
    public sealed class CashMovementData
    {
        public Guid Id { get; set; }

        public DateTime CreatedAt { get; set; }

        public CashMovementType Type { get; set; }

        public decimal Amount { get; set; }

        public string Note { get; set; }

        /// <summary>
        /// Nullable, so a movement can exist without a link to a closing.
        /// </summary>
        public Guid? ClosingId { get; set; }
    }

    public sealed class CashDenominationData
    {
        public decimal Value { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// Computed, not stored: Value 200 and Count 3 give 600.
        /// </summary>
        public decimal Amount => Value * Count;
    }

    public sealed class CashState
    {
        public int? LastClosingNumber { get; set; }

        public DateTime? LastClosingAt { get; set; }

        /// <summary>
        /// True exactly when LastClosingNumber has a value; LastClosingAt is not checked.
        /// </summary>
        public bool HasClosing => LastClosingNumber.HasValue;

        /// <summary>
        /// The current period starts at the last closing, and is null before the first one.
        /// </summary>
        public DateTime? PeriodFrom => LastClosingAt;

        public decimal OpeningAmount { get; set; }

        public int CashIncomeCount { get; set; }

        public decimal CashIncomeAmount { get; set; }

        public int CashRefundCount { get; set; }

        public decimal CashRefundAmount { get; set; }

        public decimal DepositsAmount { get; set; }

        public decimal WithdrawalsAmount { get; set; }

        public decimal CorrectionsAmount { get; set; }

        /// <summary>
        /// Refunds are added, not subtracted, so they must be negative to lower the balance:
        /// opening 1000, income 500, refunds -100, deposits 200, withdrawals 300 and corrections 0
        /// give 1300.
        /// </summary>
        public decimal Balance => OpeningAmount + CashIncomeAmount + CashRefundAmount + DepositsAmount - WithdrawalsAmount + CorrectionsAmount;
    }

    public sealed class CashClosingData
    {
        public Guid Id { get; set; }

        public int Number { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? PeriodFrom { get; set; }

        public DateTime PeriodTo => CreatedAt;

        /// <summary>
        /// Number 5 gives 4; a Number of 1 or less gives null.
        /// </summary>
        public int? PreviousNumber => Number > 1 ? Number - 1 : (int?)null;

        public decimal OpeningAmount { get; set; }

        public int CashIncomeCount { get; set; }

        public decimal CashIncomeAmount { get; set; }

        public int CashRefundCount { get; set; }

        public decimal CashRefundAmount { get; set; }

        public decimal DepositsAmount { get; set; }

        public decimal WithdrawalsAmount { get; set; }

        public decimal CorrectionsAmount { get; set; }

        public decimal ExpectedAmount =>
            OpeningAmount + CashIncomeAmount + CashRefundAmount + DepositsAmount - WithdrawalsAmount + CorrectionsAmount;

        public decimal CountedAmount { get; set; }

        /// <summary>
        /// Negative means a shortage: counted 1290 against expected 1300 gives -10.
        /// </summary>
        public decimal DifferenceAmount => CountedAmount - ExpectedAmount;

        public decimal TransferAmount { get; set; }

        /// <summary>
        /// What stays in the drawer after the transfer: counted 1290 and transfer 1000 leave 290.
        /// </summary>
        public decimal ClosingAmount => CountedAmount - TransferAmount;

        public string Note { get; set; }

        public JournalPeriodSummary Summary { get; set; } = new JournalPeriodSummary();

        public IList<CashDenominationData> Denominations { get; set; } = new List<CashDenominationData>();
    }

    public sealed class CashClosingRequest
    {
        public Guid Id { get; set; }

        public decimal CountedAmount { get; set; }

        public decimal TransferAmount { get; set; }

        public string Note { get; set; }

        public IList<CashDenominationData> Denominations { get; set; } = new List<CashDenominationData>();
    }
}
