/*
 * Revenue holds the receipt being prepared: items in a private ObservableCollection exposed
 * read-only, a Guid replaced after each issue, and totals recomputed from a new RevenueTotals on
 * every read. Each item change raises PropertyChanged for all total properties and moves
 * DisplayTotalAmount to the new total. Emptying the list re-enables the revenue type choice in the
 * SharedData. RevenueItem validates input and computes a line total rounded to two decimals, with
 * its VAT split. RevenueTotals sums items per VAT rate, filling either the special-scheme sums or
 * the base and VAT sums.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>Aktuálně připravovaná účtenka.</summary>
	public sealed class Revenue : INotifyPropertyChanged
	{
		public const string ZERO_TOTAL_ERROR =
			"Účtenku s nulovou celkovou částkou nelze vystavit. Výměnu zboží vystavte jako vratku původního zboží a novou účtenku.";

		public Revenue(string revenueNumber, SharedData sharedData = null)
		{
			// Without a shared instance, the revenue type and its unlock flag live in a private
			// SharedData.
			m_sharedData = sharedData ?? new SharedData();
			Id = Guid.NewGuid();
			m_items = new ObservableCollection<RevenueItem>();
			// The wrapper follows m_items, so observers see each Insert, Remove and Clear without
			// the list being writable from outside.
			Items = new ReadOnlyObservableCollection<RevenueItem>(m_items);
			RevenueNumber = revenueNumber ?? string.Empty;
		}

		/// <summary>Vymaže položky připravované účtenky.</summary>
		public void ClearItems()
		{
			m_items.Clear();
			OnItemsChanged();
			UnlockRevenueTypeIfEmpty();
		}

		/// <summary>
		/// Po vystavení účtenky nastaví nový identifikátor a připraví
		/// následující revenue s novým číslem účtenky.
		/// </summary>
		public void Reset(Receipt issuedReceipt, string nextRevenueNumber)
		{
			if (issuedReceipt == null)
			{
				throw new ArgumentNullException(nameof(issuedReceipt));
			}

			Id = Guid.NewGuid();
			m_items.Clear();
			OnItemsChanged();

			// Zobrazený součet a číslo zůstávají u vystavené účtenky, dokuď uživatel nezačne
			// zadávat položky další.
			DisplayTotalAmount = issuedReceipt.Totals.TotalAmount;
			DisplayRevenueNumber = issuedReceipt.Number;

			RevenueNumber = nextRevenueNumber;
			UnlockRevenueTypeIfEmpty();
		}

		/// <summary>
		/// Identifikátor připravované účtenky. Mění se po každém vystavení.
		/// </summary>
		public Guid Id { get; private set; }
		public ReadOnlyObservableCollection<RevenueItem> Items { get; }
		public string RevenueNumber { get; set; }
		public RevenueType RevenueType => m_sharedData.RevenueType;

		/// <summary>
		/// Součet zobrazený v obrazovce pro nově vystavenou účtenkou. Zatímco je vystavena
		/// jiná účtenka než ta, která je připravovaná, ukazuje součet naposled vystavené
		/// účtenky – neukazuje se 0 Kč vedle čísla právě vystavené účtenky.
		/// </summary>
		public decimal DisplayTotalAmount
		{
			get => m_displayTotalAmount;
			private set
			{
				// The equality check keeps an unchanged value from raising events; IsDisplayRefund
				// is also notified because it is derived from this field.
				if (value == m_displayTotalAmount) return;
				m_displayTotalAmount = value;
				OnPropertyChanged(nameof(DisplayTotalAmount));
				OnPropertyChanged(nameof(IsDisplayRefund));
			}
		}

		public bool IsDisplayRefund => m_displayTotalAmount < 0;

		/// <summary>Číslo účtenky zobrazené v obrazovce (viz <see cref="DisplayTotalAmount"/>).</summary>
		public string? DisplayRevenueNumber
		{
			get => m_displayRevenueNumber;
			set
			{
				if (value == m_displayRevenueNumber) return;
				m_displayRevenueNumber = value;
				OnPropertyChanged(nameof(DisplayRevenueNumber));
			}
		}

		/// <summary>
		/// Each of these properties builds a new RevenueTotals over all items, so every read costs
		/// a full pass over the list.
		/// </summary>
		public decimal TotalAmount => Totals.TotalAmount;
		/// <summary>
		/// A zero total is neither a refund nor issuable (see GetIssueError).
		/// </summary>
		public bool IsRefund => TotalAmount < 0;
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
			// New items go to the front, so the newest item is listed first.
			m_items.Insert(0, item);
			OnItemsChanged();
		}

		public bool Remove(RevenueItem item)
		{
			// RevenueItem does not override Equals, so only this exact instance is removed, not
			// another item with the same values.
			if (!m_items.Remove(item))
			{
				return false;
			}

			OnItemsChanged();
			UnlockRevenueTypeIfEmpty();
			return true;
		}

		/// <summary>
		/// Vrátí text důvodu, proč nelze s touto účtenkou při zvoleném způsobu úhrady pokračovat,
		/// nebo <c>null</c>, lze-li. U vratky rozhoduje, zda ji lze zvoleným způsobem úhrady vyplatit.
		/// </summary>
		public string? GetIssueError(PaymentMethod paymentMethod)
		{
			// An exchange such as +100 and −100 totals 0 and is rejected whatever the payment
			// method.
			if (decimal.Zero == TotalAmount)
			{
				return ZERO_TOTAL_ERROR;
			}

			return IsRefund ? PaymentMethodInfo.Get(paymentMethod).RefundError : null;
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// This list must name every property derived from Totals; a missing name would leave that
		/// value stale in bound views after item changes.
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
			nameof(SpecialSchemeZero)
		};

		/// <summary>
		/// The special-scheme flag is read from the current revenue type on each access.
		/// </summary>
		private RevenueTotals Totals => new RevenueTotals(
			m_items,
			RevenueTypeInfo.Get(m_sharedData.RevenueType).IsSpecialScheme);

		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Po smazání všech položek už účtenka nemá druh tržby – uživatel ho může
		/// (stejně jako při čerstvém spuštění programu) změnit.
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

			// Set after the notifications, and skipped by the setter when unchanged.
			DisplayTotalAmount = TotalAmount;
		}

		private readonly SharedData m_sharedData;
		private readonly ObservableCollection<RevenueItem> m_items;
		private decimal m_displayTotalAmount;
		private string? m_displayRevenueNumber;
	}

	/// <summary>Položka účtenky.</summary>
	public sealed class RevenueItem
	{
		public const string ZERO_QUANTITY_ERROR = "Množství nesmí být nulové.";
		public const string ZERO_PRICE_ERROR = "Cena nesmí být nulová.";

		public const string NEGATIVE_QUANTITY_AND_PRICE_ERROR =
			"Záporné množství i cena zároveň nejsou povolené – vrácení zboží zadejte záporným množstvím, slevu zápornou cenou.";

		/// <summary>
		/// Checks run in order and the first failure is returned. (−1, 50) is a return and passes,
		/// (2, −10) is a discount and passes, and (−1, −10) fails.
		/// </summary>
		public static string? Validate(decimal quantity, decimal unitPrice)
		{
			if (0 == quantity)
			{
				return ZERO_QUANTITY_ERROR;
			}

			if (0 == unitPrice)
			{
				return ZERO_PRICE_ERROR;
			}

			// Vratka je záporné množství (prodej se zápornou cenou je sleva). Vracet zboží za zápornou cenu
			// nedává smysl.
			if (quantity < 0 && unitPrice < 0)
			{
				return NEGATIVE_QUANTITY_AND_PRICE_ERROR;
			}

			return null;
		}

		public RevenueItem(string name, decimal quantity, decimal unitPrice, VatRate? vatRate)
		{
			// Only the name is checked here; the constructor does not call Validate.
			Name = name ?? throw new ArgumentNullException(nameof(name));
			Quantity = quantity;
			UnitPrice = unitPrice;
			VatRate = vatRate;
		}

		public string Name { get; }
		public decimal Quantity { get; }
		public decimal UnitPrice { get; }
		public VatRate? VatRate { get; }
		/// <summary>
		/// Rounded to cents away from zero: 3 × 0.335 = 1.005 gives 1.01, and −1.005 gives −1.01.
		/// </summary>
		public decimal Total => decimal.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
		/// <summary>
		/// An item without a rate carries no VAT, so its base equals its total.
		/// </summary>
		public decimal VatAmount => VatRate is { } vatRate
			? VatRateTable.Default.GetVatAmount(Total, vatRate)
			: 0;
		public decimal BaseAmount => Total - VatAmount;

		public override string ToString()
		{
			string vat = VatRate is { } vatRate
				? VatRateTable.Default.GetPercent(vatRate).ToPercentString()
				: "nezadáno";
			return $"{Quantity} krát {Name} v sazbě {vat} procent za {Total} korun";
		}
	}

	/// <summary>Souhrn položek účtenky podle sazby DPH.</summary>
	public sealed class RevenueTotals
	{
		public RevenueTotals(System.Collections.Generic.IEnumerable<RevenueItem> items, bool isSpecialScheme)
		{
			// Materialized once because the list is enumerated by several sums.
			var itemsList = items.ToList();

			// TotalAmount includes items without a rate, while the per-rate sums leave them out.
			TotalAmount = itemsList.Sum(item => item.Total);
			SumBasic = SumOfVatItems(itemsList, VatRate.Basic, item => item.Total);
			SumReduced = SumOfVatItems(itemsList, VatRate.Reduced, item => item.Total);
			SumZero = SumOfVatItems(itemsList, VatRate.Zero, item => item.Total);

			// Exactly one group is filled. Under a special scheme, base and VAT stay 0; otherwise
			// the special-scheme sums stay 0. The zero rate never gets a base/VAT split.
			if (isSpecialScheme)
			{
				SpecialSchemeBasic = SumBasic;
				SpecialSchemeReduced = SumReduced;
				SpecialSchemeZero = SumZero;
			}
			else
			{
				BaseBasic = SumOfVatItems(itemsList, VatRate.Basic, item => item.BaseAmount);
				VatBasic = SumOfVatItems(itemsList, VatRate.Basic, item => item.VatAmount);
				BaseReduced = SumOfVatItems(itemsList, VatRate.Reduced, item => item.BaseAmount);
				VatReduced = SumOfVatItems(itemsList, VatRate.Reduced, item => item.VatAmount);
			}
		}

		public decimal TotalAmount { get; }
		public decimal SumBasic { get; }
		public decimal SumReduced { get; }
		public decimal SumZero { get; }
		public decimal BaseBasic { get; }
		public decimal VatBasic { get; }
		public decimal BaseReduced { get; }
		public decimal VatReduced { get; }
		public decimal SpecialSchemeBasic { get; }
		public decimal SpecialSchemeReduced { get; }
		public decimal SpecialSchemeZero { get; }

		private static decimal SumOfVatItems(
			System.Collections.Generic.IEnumerable<RevenueItem> items,
			VatRate vatRate,
			Func<RevenueItem, decimal> selector)
		{
			return items
				.Where(item => item.VatRate == vatRate)
				.Sum(selector);
		}
	}
}
