/*
 * Holds the items of the receipt being composed and exposes its amounts for data binding. Items
 * live in a private observable list that is published read-only. Every change to that list goes
 * through OnItemsChanged, which raises change notifications for all total properties and copies
 * the new total into DisplayTotalAmount. The totals are never stored: each read builds a
 * RevenueTotals from the current items and from the revenue type held in SharedData. The same
 * SharedData receives CanChangeRevenueType = true whenever the list becomes empty. After a receipt
 * is issued, Reset starts the next revenue, while the display still shows the issued receipt's
 * number and total.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
    public sealed class Revenue: INotifyPropertyChanged
    {
        /// <summary>
        /// GetIssueError returns this when the items sum to exactly zero, e.g. one item of +100 and
        /// one of -100.
        /// </summary>
        public const string ZERO_TOTAL_ERROR =
            "Účtenku s nulovou celkovou částkou nelze vystavit. Výměnu zboží vystavte jako vratku původního zboží a novou účtenku.";

        private readonly SharedData m_sharedData;
        private readonly ObservableCollection<RevenueItem> m_items;

        private decimal m_displayTotalAmount;
        private string m_displayRevenueNumber;

        public Revenue(string revenueNumber, SharedData sharedData = null)
        {
            // Without a shared instance, the revenue gets its own SharedData, so its revenue type
            // and unlock flag are seen by no one else.
            m_sharedData = sharedData ?? new SharedData();

            Id = Guid.NewGuid();
            m_items = new ObservableCollection<RevenueItem>();
            // Callers observe changes through the wrapper but can only change the list through
            // Add, Remove, ClearItems and Reset, which keep the notifications and the display
            // total in step.
            Items = new ReadOnlyObservableCollection<RevenueItem>(m_items);
            // A null number is stored as an empty string.
            RevenueNumber = revenueNumber ?? string.Empty;
        }

        public void ClearItems()
        {
            m_items.Clear();
            OnItemsChanged();
            UnlockRevenueTypeIfEmpty();
        }

        /// <summary>
        /// Starts the next revenue after issuedReceipt: a new Id, no items and the next number,
        /// while the display keeps the issued receipt's total and number until the next item
        /// change.
        /// </summary>
        public void Reset(Receipt issuedReceipt, string nextRevenueNumber)
        {
            if (issuedReceipt is null)
            {
                throw new ArgumentNullException(nameof(issuedReceipt));
            }

            Id = Guid.NewGuid();
            m_items.Clear();
            // OnItemsChanged sets DisplayTotalAmount to 0 for the empty list, so the assignment
            // below must come after it or the issued total would be lost.
            OnItemsChanged();
            DisplayTotalAmount = issuedReceipt.Totals.TotalAmount;
            DisplayRevenueNumber = issuedReceipt.Number;
            RevenueNumber = nextRevenueNumber;
            UnlockRevenueTypeIfEmpty();
        }

        public Guid Id { get; private set; }
        public ReadOnlyObservableCollection<RevenueItem> Items { get; }
        /// <summary>
        /// Unlike DisplayRevenueNumber, this property raises no change notification.
        /// </summary>
        public string RevenueNumber { get; set; }
        public RevenueType RevenueType => m_sharedData.RevenueType;

        public decimal DisplayTotalAmount
        {
            get => m_displayTotalAmount;
            // The setter returns early on an unchanged value, so no redundant events are raised.
            // It also notifies IsDisplayRefund, because that value is derived from this field.
            private set
            {
                if (value == m_displayTotalAmount)
                {
                    return;
                }
                m_displayTotalAmount = value;
                OnPropertyChanged(nameof(DisplayTotalAmount));
                OnPropertyChanged(nameof(IsDisplayRefund));
            }
        }

        /// <summary>
        /// True while a negative total is shown, e.g. after a refund receipt of -250 has been
        /// issued and Reset has run.
        /// </summary>
        public bool IsDisplayRefund => m_displayTotalAmount < 0m;

        public string DisplayRevenueNumber
        {
            get => m_displayRevenueNumber;
            set
            {
                if (value == m_displayRevenueNumber)
                {
                    return;
                }
                m_displayRevenueNumber = value;
                OnPropertyChanged(nameof(DisplayRevenueNumber));
            }
        }

        /// <summary>
        /// Each of these properties builds a new RevenueTotals, so it reflects the current items
        /// and revenue type; a change of revenue type alone raises no notification from this class.
        /// </summary>
        public decimal TotalAmount => Totals.TotalAmount;

        public bool IsRefund => TotalAmount < 0m;

        public decimal SumBasic => Totals.SumBasic;

        public decimal SumReduced => Totals.SumReduced;

        public decimal SumZero => Totals.SumZero;

        public decimal BaseBasic => Totals.BaseBasic;

        public decimal VatBasic => Totals.VatBasic;

        public decimal BaseReduced => Totals.BaseReduced;

        public decimal VatReduced => Totals.VatReduced;

        public decimal SpecialSchemeBasic => Totals.SpecialSchemeBasic;

        public decimal SpecialSchemeReduced => Totals.SpecialSchemeReduced;

        public decimal SpecialSchemeZero => Totals.SpecialSchemeZero;

        public void Add(RevenueItem item)
        {
            // New items go to index 0, so the newest is listed first; Add leaves
            // CanChangeRevenueType untouched.
            m_items.Insert(0, item);
            OnItemsChanged();
        }

        public bool Remove(RevenueItem item)
        {
            // For an item not in the list, this returns false with no events and no unlock.
            if (!m_items.Remove(item))
            {
                return false;
            }
            OnItemsChanged();
            UnlockRevenueTypeIfEmpty();
            return true;
        }

        /// <summary>
        /// Returns a message that blocks issuing, or null if issuing is allowed. A zero total is
        /// always blocked, and a positive total is allowed for any payment method. A negative total
        /// defers to the payment method's RefundError, which may itself be null.
        /// </summary>
        public string GetIssueError(PaymentMethod paymentMethod)
        {
            if (0m == TotalAmount)
            {
                return ZERO_TOTAL_ERROR;
            }
            if (!IsRefund)
            {
                return null;
            }
            return PaymentMethodInfo.Get(paymentMethod).RefundError;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The special-scheme flag comes from RevenueTypeInfo.Get, which throws
        /// ArgumentOutOfRangeException for a type missing from its table.
        /// </summary>
        private RevenueTotals Totals =>
            new RevenueTotals(m_items, RevenueTypeInfo.Get(m_sharedData.RevenueType).IsSpecialScheme);
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only ever sets the flag to true; nothing in this class sets it back to false.
        /// </summary>
        private void UnlockRevenueTypeIfEmpty()
        {
            if (m_items.Count == 0)
            {
                m_sharedData.CanChangeRevenueType = true;
            }
        }

        private void OnItemsChanged()
        {
            foreach (string propertyName in s_totalPropertyNames)
            {
                OnPropertyChanged(propertyName);
            }
            // This runs after the notifications, and the setter raises its own event only if the
            // value changed.
            DisplayTotalAmount = TotalAmount;
        }

        /// <summary>
        /// These are the names notified by OnItemsChanged; a new total property must be listed here
        /// or its bindings will not refresh.
        /// </summary>
        private static readonly string[] s_totalPropertyNames =
        {
            nameof(TotalAmount),
            nameof(IsRefund),
            nameof(SumBasic),
            nameof(SumReduced),
            nameof(SumZero),
            nameof(BaseBasic),
            nameof(VatBasic),
            nameof(BaseReduced),
            nameof(VatReduced),
            nameof(SpecialSchemeBasic),
            nameof(SpecialSchemeReduced),
            nameof(SpecialSchemeZero),
        };
    }

}
