using System;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// ViewModel rozpracovane polozky uctenky na obrazovce polozek.
    /// </summary>
    public sealed class RevenueItemDraftViewModel : ViewModelBase
    {
        private string m_name;
        private decimal? m_quantity;
        private decimal? m_unitPrice;
        private VatRate? m_vatRate;
        private bool m_isVatPayer;
        private bool m_canChangeName;
        private bool m_canChangeQuantity;
        private bool m_canChangePrice;
        private bool m_canChangeVatRate;
        private bool m_isDbEnabled;
        private DbItem m_selectedItem;
        private DbItemsSuggestion m_itemsSuggestionProvider;


        /// <summary>
        /// Nove ViewModel rozpracovane polozky uctenky na obrazovce polozek.
        /// </summary>
        /// <param name="preferences">Preference aplikace pro vychozi hodnoty polozky.</param>
        public RevenueItemDraftViewModel(Preferences preferences)
        {
            // Quantity is set before ApplyPreferences, which never touches it, so every new draft
            // starts at 1 as IsDefault expects.
            Quantity = 1;
            ApplyPreferences(preferences);
        }

        /// <summary>
        /// Nazev polozky.
        /// </summary>
        public string Name
        {
            get => m_name;
            set => SetField(ref m_name, value);
        }

        public decimal? Quantity
        {
            get => m_quantity;
            set
            {
                if (SetField(ref m_quantity, value))
                {
                    OnQuantityErrorChanged();
                }
            }
        }

        public decimal? UnitPrice
        {
            get => m_unitPrice;
            set
            {
                if (SetField(ref m_unitPrice, value))
                {
                    // QuantityError also reads the price, so a price change must refresh it too.
                    OnQuantityErrorChanged();
                }
            }
        }
        /// <summary>
        /// Chybove hlaseni odvozene z poctu a jednotkove ceny; <c>null</c>, pokud je polozka platna.
        /// Chybejici nebo nulova jednotkova cena se pri kontrole nahradi jednickou.
        /// </summary>
        public string QuantityError
        {
            get
            {
                // An empty quantity reports no error; IsComplete still rejects it.
                if (!(Quantity is decimal quantity))
                {
                    return null;
                }

                // The quantity is checked on its own before a price is entered: a missing or zero
                // price counts as 1, e.g. quantity 3 with no price validates as 3 × 1.
                decimal unitPrice = (UnitPrice is decimal value && value != decimal.Zero)
                    ? value : decimal.One;

                return RevenueItem.Validate(quantity, unitPrice);
            }
        }

        /// <summary>
        /// Polozka ma chybny pocet.
        /// </summary>
        public bool HasQuantityError => QuantityError != null;

        /// <summary>
        /// Sazba DPH polozky.
        /// </summary>
        public VatRate? VatRate
        {
            get => m_vatRate;
            set
            {
                // The three flags are derived from VatRate, so they change only when it does.
                if (!SetField(ref m_vatRate, value)) return;
                OnPropertyChanged(nameof(IsVatRateBasic));
                OnPropertyChanged(nameof(IsVatRateReduced));
                OnPropertyChanged(nameof(IsVatRateZero));
            }
        }

        /// <summary>
        /// These flags serve two-way bindings: setting one to false is ignored, so unchecking never
        /// clears the rate, and nothing is set for a non-payer.
        /// </summary>
        public bool IsVatRateBasic
        {
            get => m_vatRate == Model.VatRate.Basic;
            set => SelectVatRate(Model.VatRate.Basic, value);
        }

        public bool IsVatRateReduced
        {
            get => m_vatRate == Model.VatRate.Reduced;
            set => SelectVatRate(Model.VatRate.Reduced, value);
        }

        public bool IsVatRateZero
        {
            get => m_vatRate == Model.VatRate.Zero;
            set => SelectVatRate(Model.VatRate.Zero, value);
        }

        /// <summary>
        /// Zadava se sazba DPH polozky (platce DPH).
        /// </summary>
        public bool IsVatPayer
        {
            get => m_isVatPayer;
            private set => SetField(ref m_isVatPayer, value);
        }

        /// <summary>
        /// Je povolena zmena nazvu polozky.
        /// </summary>
        public bool CanChangeName
        {
            get => m_canChangeName;
            private set => SetField(ref m_canChangeName, value);
        }

        /// <summary>
        /// Je povolena zmena poctu.
        /// </summary>
        public bool CanChangeQuantity
        {
            get => m_canChangeQuantity;
            private set => SetField(ref m_canChangeQuantity, value);
        }

        /// <summary>
        /// Je povolena zmena jednotkove ceny.
        /// </summary>
        public bool CanChangePrice
        {
            get => m_canChangePrice;
            private set => SetField(ref m_canChangePrice, value);
        }

        /// <summary>
        /// Je povolena zmena sazby DPH.
        /// </summary>
        public bool CanChangeVatRate
        {
            get => m_canChangeVatRate;
            private set => SetField(ref m_canChangeVatRate, value);
        }

        /// <summary>
        /// Je povoleno naplnovani polozky z databaze.
        /// </summary>
        public bool IsDbEnabled
        {
            get => m_isDbEnabled;
            set
            {
                if (SetField(ref m_isDbEnabled, value))
                {
                    // HasSuggestions depends on both this flag and the provider, so each setter
                    // raises it.
                    OnPropertyChanged(nameof(HasSuggestions));
                }
            }
        }

        /// <summary>
        /// Zdroj naseptavani polozek nebo <c>null</c>.
        /// </summary>
        public DbItemsSuggestion ItemsSuggestionProvider
        {
            get => m_itemsSuggestionProvider;
            set
            {
                if (SetField(ref m_itemsSuggestionProvider, value))
                {
                    OnPropertyChanged(nameof(HasSuggestions));
                }
            }
        }

        /// <summary>
        /// Je povolen a nacten seznam polozek k naseptavani.
        /// </summary>
        public bool HasSuggestions => m_isDbEnabled && m_itemsSuggestionProvider != null && m_itemsSuggestionProvider.HasData;

        /// <summary>
        /// Zvolena polozka ze seznamu.
        /// </summary>
        public DbItem SelectedItem
        {
            get => m_selectedItem;
            set
            {
                // Reselecting the same item or clearing the selection changes nothing; the name is
                // never taken from the item.
                if (!SetField(ref m_selectedItem, value) || value == null)
                {
                    return;
                }

                // Only values the item carries overwrite the draft; a missing price or rate keeps
                // the current one.
                if (value.Price != null)
                {
                    UnitPrice = value.Price;
                }

                // A rate is taken only for VAT payers, matching the rate being ignored for others.
                if (IsVatPayer && value.Rate != null)
                {
                    VatRate = value.Rate;
                }
            }
        }



        /// <summary>
        /// Je polozka uctenky kompletne vyplnena a da se polozit na uctenku.
        /// </summary>
        public bool IsComplete => !string.IsNullOrEmpty(Name)
            && Quantity is decimal quantity && UnitPrice is decimal unitPrice
            && RevenueItem.Validate(quantity, unitPrice) == null;

        /// <summary>
        /// Popis kompletne vyplnene polozky uctenky (nazev, pocet a jednotkova cena).
        /// Pri neuplne polozce je <c>null</c>.
        /// </summary>
        public string Description => IsComplete
            ? $"{Name} ({Quantity.GetValueOrDefault().ToString(AppCulture.Czech)} × {UnitPrice.GetValueOrDefault().ToString("C", AppCulture.Czech)})"
            : null;

        /// <summary>
        /// Je rozpracovana polozka nezmenena proti vychozim hodnotam polozky
        /// z preferenci.
        /// </summary>
        public bool IsDefault(Preferences preferences)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }

            // Null and empty names count as equal; the quantity is compared with the 1 set in the
            // constructor, and the rate matters only for VAT payers.
            return string.Equals(Name ?? string.Empty, preferences.ItemName ?? string.Empty, StringComparison.Ordinal)
                && Quantity == decimal.One && UnitPrice == preferences.ItemPrice
                && (!IsVatPayer || VatRate == preferences.DefaultVatRate.ToVatRate());
        }

        /// <summary>
        /// Nastavi vychozi hodnoty polozky, povoleni zmen poli a dostupnost
        /// databaze polozek z preferenci.
        /// </summary>
        /// <param name="preferences">Preference aplikace.</param>
        public void ApplyPreferences(Preferences preferences)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }

            // Quantity is not reset here, so a draft that already exists keeps its quantity when
            // preferences change.
            Name = preferences.ItemName;
            UnitPrice = preferences.ItemPrice;
            IsVatPayer = preferences.IsVatPayer;
            CanChangeName = preferences.CanChangeName;
            CanChangeQuantity = preferences.CanChangeQuantity;
            CanChangePrice = preferences.CanChangePrice;
            CanChangeVatRate = preferences.CanChangeVatRate;
            // A non-payer's draft has no rate, and one left from earlier preferences is cleared.
            VatRate = preferences.IsVatPayer ? preferences.DefaultVatRate.ToVatRate() : (VatRate?)null;
            IsDbEnabled = preferences.IsDbEnabled;
        }

        /// <summary>
        /// Na zaklade rozpracovane polozky vytvori novou polozku uctenky.
        /// </summary>
        public RevenueItem ToRevenueItem()
        {
            // Callers must check IsComplete first; an incomplete draft throws.
            if (!IsComplete)
            {
                throw new InvalidOperationException("Položka účtenky není kompletně vyplněná.");
            }

            // A rate on a non-payer's draft is dropped from the item.
            return new RevenueItem(Name, Quantity.GetValueOrDefault(), UnitPrice.GetValueOrDefault(),
                IsVatPayer ? VatRate : null);
        }

        private void OnQuantityErrorChanged()
        {
            OnPropertyChanged(nameof(QuantityError));
            OnPropertyChanged(nameof(HasQuantityError));
        }

        private void SelectVatRate(VatRate vatRate, bool isSelected)
        {
            if (isSelected && IsVatPayer)
            {
                VatRate = vatRate;
            }
        }

    }
}
