using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Model;
using System.Windows.Input;
using WelreNex.MikroKasa.Extensions;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// ViewModel obrazovky editace polozek uctenky.
    /// </summary>
    public sealed class RevenueItemEditViewModel : ViewModelBase, IEditedItemSource
    {
        private readonly Revenue m_revenue;
        private readonly IAppContext m_appContext;
        private readonly SharedData m_sharedData;
        private RevenueItemDraftViewModel m_currentItem;
        private string m_revenueNumber;
        private RevenueType m_selectedRevenueType;

        /// <summary>
        /// Nove ViewModel obrazovky editace polozek uctenky.
        /// </summary>
        /// <param name="revenue">Rozpracovana uctenka.</param>
        /// <param name="appContext">Spolecna data a sluzby aplikace.</param>
        /// <param name="sharedData">Data sdilena mezi hlavni, polozkovou a vyslednou obrazovkou.</param>
        public RevenueItemEditViewModel(Revenue revenue, IAppContext appContext, SharedData sharedData)
        {
            m_revenue = revenue ?? throw new ArgumentNullException(nameof(revenue));
            m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            m_sharedData = sharedData ?? throw new ArgumentNullException(nameof(sharedData));
            // Only CanChangeRevenueType is forwarded, through this view model's own property.
            m_sharedData.PropertyChanged += OnSharedDataPropertyChanged;

            AddItemCommand = new RelayCommand(_ => AddRevenueItem());

            UpdateRevenueTypeFromPreferences();
            UpdatePropertiesByPreferences();
        }

        private void OnSharedDataPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SharedData.CanChangeRevenueType))
            {
                OnPropertyChanged(nameof(CanChangeRevenueType));
            }
        }

        /// <summary>
        /// Je mozne upravit druh uctenky.
        /// </summary>
        public bool CanChangeRevenueType => m_sharedData.CanChangeRevenueType;

        /// <summary>
        /// Rozpracovana polozka uctenky.
        /// </summary>
        public RevenueItemDraftViewModel CurrentItem
        {
            get => m_currentItem;
            private set => SetField(ref m_currentItem, value);
        }

        /// <summary>
        /// Cislo uctenky.
        /// </summary>
        public string RevenueNumber
        {
            get => m_revenueNumber;
            set => SetField(ref m_revenueNumber, value);
        }

        /// <summary>
        /// Aktualni preference aplikace.
        /// </summary>
        public Preferences Preferences => m_appContext.PreferencesStore.Current;

        /// <summary>
        /// Druhy uctenek.
        /// </summary>
        public IReadOnlyList<RevenueTypeInfo> RevenueTypes => RevenueTypeInfo.All;

        /// <summary>
        /// Vybrany druh rozpracovane uctenky; zmena se propise do sdilenych dat a preferenci.
        /// </summary>
        public RevenueType SelectedRevenueType
        {
            get => m_selectedRevenueType;
            set
            {
                if (!SetField(ref m_selectedRevenueType, value)) return;
                // Any real change of the selection marks the type as changeable in the shared
                // data, even when it matches the shared type.
                m_sharedData.CanChangeRevenueType = true;
                // Preferences are saved only when the shared type actually changes and differs
                // from the stored one.
                if (value == m_sharedData.RevenueType) return;
                m_sharedData.RevenueType = value;

                // Zmena se hned ulozi do preferenci.
                Preferences preferences = m_appContext.PreferencesStore.Current;
                if (preferences.RevenueType == value) return;
                preferences.RevenueType = value;
                m_appContext.PreferencesStore.Save();
            }
        }

        /// <summary>
        /// Prikaz pridani rozpracovane polozky uctenky.
        /// </summary>
        public ICommand AddItemCommand { get; }

        /// <summary>
        /// Zadost o zamereni konkretniho prvku formulare.
        /// </summary>
        public event Action<FocusTarget> FocusRequested;

        /// <summary>
        /// Rozpracovana polozka se prida na uctenku, pokud je kompletne vyplnena.
        /// Po uspesnem pridani se rozpracovana polozka vytvori z vychozich hodnot preferenci.
        /// </summary>
        public bool AddRevenueItem()
        {
            // The QR code is hidden on every attempt, including one rejected for an incomplete
            // draft.
            m_appContext.QrCodeService.Hide();

            if (!CurrentItem.IsComplete)
            {
                // Incomplete draft: focus moves to the field chosen by GetInvalidFocusTarget and
                // the revenue stays unchanged.
                FocusRequested?.Invoke(GetInvalidFocusTarget());
                return false;
            }

            // Druh uctenky se za rozpracovanou uctenku fixuje az prvni pridanou polozkou.
            m_sharedData.CanChangeRevenueType = false;
            // The displayed number is copied to the revenue with every added item.
            m_revenue.RevenueNumber = RevenueNumber;
            m_revenue.Add(CurrentItem.ToRevenueItem());
            // The draft is replaced by a new one from current preferences, so the quantity returns
            // to 1.
            ResetCurrentItem();
            FocusRequested?.Invoke(FocusTarget.Default);

            return true;
        }

        /// <inheritdoc />
        public bool HasChangedCompleteItem => CurrentItem.IsComplete
            && !CurrentItem.IsDefault(m_appContext.PreferencesStore.Current);

        /// <inheritdoc />
        public string EditedItemDescription => CurrentItem.Description;

        /// <inheritdoc />
        public void ResetEditedItem()
        {
            ResetCurrentItem();
            FocusRequested?.Invoke(FocusTarget.Default);
        }

        /// <summary>
        /// Nacte polozky do prazdne rozpracovane uctenky a nastavi jeji druh.
        /// </summary>
        /// <param name="revenueType">Druh uctenky.</param>
        /// <param name="items">Nacitane polozky.</param>
        public void LoadItems(RevenueType revenueType, IEnumerable<RevenueItem> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // Loading only starts an empty revenue; items are never merged into existing ones.
            if (m_revenue.Items.Count > 0)
            {
                throw new InvalidOperationException("Rozpracovaná účtenka už obsahuje položky.");
            }

            m_appContext.QrCodeService.Hide();
            // Druh se nastavi bez ulozeni do preferenci.
            SetField(ref m_selectedRevenueType, revenueType, nameof(SelectedRevenueType));
            m_sharedData.RevenueType = revenueType;
            m_revenue.RevenueNumber = RevenueNumber;
            foreach (RevenueItem item in items)
            {
                m_revenue.Add(item);
            }
            // The type stays changeable only if the sequence had no items.
            m_sharedData.CanChangeRevenueType = m_revenue.Items.Count == 0;
            FocusRequested?.Invoke(FocusTarget.Default);
        }

        /// <summary>
        /// Požádá o výchozí zaměření formuláře zadávání položky.
        /// </summary>
        public void RequestFocus()
        {
            FocusRequested?.Invoke(FocusTarget.Default);
        }

        /// <summary>
        /// Aktualizuje rozpracovanou položku a zobrazované číslo účtenky podle aktuálních preferenci.
        /// </summary>
        public void UpdatePropertiesByPreferences()
        {
            Preferences preferences = m_appContext.PreferencesStore.Current;
            // On the first call from the constructor there is no draft yet; later calls update the
            // existing draft, which keeps its quantity.
            var currentItem = CurrentItem ?? new RevenueItemDraftViewModel(preferences);
            currentItem.ApplyPreferences(preferences);
            RevenueNumber = preferences.DisplayReceiptNumber;

            if (preferences.IsDbEnabled)
            {
                var itemsSuggestion = new DbItemsSuggestion
                {
                    MaxSuggestionItems = preferences.DbItemsInList
                };
                // Load errors are only reported; the new provider is stored either way.
                try
                {
                    itemsSuggestion.Load(AppPaths.ResolveDataFile(preferences.DbFileName, m_appContext.SubjectManager.ActiveContext.Directory),
                        preferences.DbEncoding.ToEncoding());
                }
                catch (FormatException ex)
                {
                    // A FormatException carries a message worth showing; other errors get a
                    // generic hint about the file.
                    m_appContext.DialogService.ShowError($"Při zpracování souboru s položkami došlo k chybě. {ex.Message}",
                        "Chyba při načítání položek");
                }
                catch
                {
                    m_appContext.DialogService.ShowError("Při zpracování souboru s položkami došlo k chybě. Zkontrolujte, zda soubor existuje a je ve správném formátu.",
                        "Chyba při načítání položek");
                }
                    
                m_appContext.ItemsSuggestion = itemsSuggestion;
                currentItem.ItemsSuggestionProvider = m_appContext.ItemsSuggestion;
            }
            else
            {
                currentItem.ItemsSuggestionProvider = null;
            }

            // Assigned only after the provider is set, so a first draft is published fully
            // configured.
            CurrentItem = currentItem;
            OnPropertyChanged(nameof(Preferences));
            // Runs last, after the number and draft are updated; it may mark the type changeable
            // through the SelectedRevenueType setter.
            UpdateRevenueTypeFromPreferences();
        }

        private void ResetCurrentItem()
        {
            // Unlike UpdatePropertiesByPreferences, this reuses the last loaded provider instead
            // of reading the file again.
            Preferences preferences = m_appContext.PreferencesStore.Current;
            CurrentItem = new RevenueItemDraftViewModel(preferences)
            {
                ItemsSuggestionProvider = preferences.IsDbEnabled ? m_appContext.ItemsSuggestion : null
            };
        }

        /// <summary>
        /// Nastaví vybraný druh účtenky a druh ve sdílených datech podle preferencí.
        /// </summary>
        private void UpdateRevenueTypeFromPreferences()
        {
            Preferences preferences = m_appContext.PreferencesStore.Current;
            if (m_revenue.Items.Count > 0)
            {
                SetField(ref m_selectedRevenueType, m_sharedData.RevenueType, nameof(SelectedRevenueType));
                return;
            }
            SelectedRevenueType = preferences.RevenueType;
            // Needed because the setter returns early when the selection is unchanged and then
            // leaves the shared type alone.
            m_sharedData.RevenueType = SelectedRevenueType;
        }

        /// <summary>
        /// Určí pole, na které se má zaměřit po neúspěšném přidání položky.
        /// </summary>
        private FocusTarget GetInvalidFocusTarget()
        {
            Preferences preferences = m_appContext.PreferencesStore.Current;

            // Priority: quantity if it has the error and may be edited, then price, quantity and
            // name; the number field is the last resort.
            if (CurrentItem.HasQuantityError && preferences.CanChangeQuantity)
            {
                return FocusTarget.Quantity;
            }
            else if (preferences.CanChangePrice)
            {
                return FocusTarget.Amount;
            }
            else if (preferences.CanChangeQuantity)
            {
                return FocusTarget.Quantity;
            }
            else if (preferences.CanChangeName)
            {
                return FocusTarget.Name;
            }
            else
            {
                return FocusTarget.Number;
            }
        }

        /// <summary>
        /// Prvek, na ktery se ma formular zamerit.
        /// </summary>
        public enum FocusTarget
        {
            Number,
            Name,
            Quantity,
            Amount,
            Default
        }
    }
}
