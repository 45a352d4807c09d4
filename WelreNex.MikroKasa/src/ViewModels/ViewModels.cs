namespace WelreNex.MikroKasa.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;

    using WelreNex.MikroKasa.Contracts;
    using WelreNex.MikroKasa.Extensions;
    using WelreNex.MikroKasa.Model;
    using WelreNex.MikroKasa.Services;

    /// <summary>
    /// Jednoduchá implementace ICommand pro MVVM.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> m_execute;
        private readonly Predicate<object> m_canExecute;

        /// <summary>
        /// Vytvoří příkaz s výkonnou akcí bez parametru.
        /// </summary>
        /// <param name="execute">Akce provedená příkazem.</param>
        /// <exception cref="ArgumentNullException"><paramref name="execute"/> je prázdný.</exception>
        public RelayCommand(Action execute)
            : this(_ => execute(), null)
        {
        }

        /// <summary>
        /// Vytvoří příkaz s výkonnou akcí a s podmínkou provádění bez parametru.
        /// </summary>
        /// <param name="execute">Akce provedená příkazem.</param>
        /// <param name="canExecute">Podmínka provádění bez parametru; při <see langword="null"/> je příkaz vždy proveditelný.</param>
        /// <exception cref="ArgumentNullException"><paramref name="execute"/> je prázdný.</exception>
        public RelayCommand(Action execute, Func<bool> canExecute)
            : this(_ => execute(), canExecute == null ? (Predicate<object>)null : _ => canExecute())
        {
        }

        /// <summary>
        /// Vytvoří příkaz s výkonnou akcí a volitelnou podmínkou provádění.
        /// </summary>
        /// <param name="execute">Akce provedená příkazem.</param>
        /// <param name="canExecute">Podmínka provádění; při <see langword="null"/> je příkaz vždy proveditelný.</param>
        /// <exception cref="ArgumentNullException"><paramref name="execute"/> je prázdný.</exception>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            m_execute = execute;
            m_canExecute = canExecute;
        }

        /// <summary>
        /// Nastane, když se může změnit proveditelnost příkazu.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Proveditelnost is re-queried through WPF's global requery, which is raised after
            // user input. No explicit raise exists in this type.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Určuje, zda lze příkaz provést.
        /// </summary>
        /// <param name="parameter">Parametr příkazu.</param>
        /// <returns>
        /// <see langword="true" />, pokud tento příkaz může být proveden, jinak <see langword="false" />.
        /// </returns>
        public bool CanExecute(object parameter)
        {
            // A null predicate means the command is always executable, whatever the parameter.
            return m_canExecute == null || m_canExecute(parameter);
        }

        /// <summary>
        /// Provede příkaz.
        /// </summary>
        /// <param name="parameter">Parametr příkazu.</param>
        public void Execute(object parameter)
        {
            m_execute(parameter);
        }
    }

    /// <summary>
    /// View-model účtenky a její platby.
    /// </summary>
    public sealed class ResultViewModel : ViewModelBase
    {
        private const string ADD_EDITED_ITEM_CAPTION = "Přidat položku";

        private readonly IReceiptService m_receiptService;
        private readonly ISubjectManager m_subjectManager;
        private readonly IDialogService m_dialogService;
        private readonly IDeliveryService m_deliveryService;
        private readonly IEditedItemSource m_editedItem;
        private readonly Action<string> m_updateRevenueNumber;
        private IReadOnlyList<PaymentButtonViewModel> m_paymentButtons = Array.Empty<PaymentButtonViewModel>();

        /// <summary>
        /// Inicializuje instanci tohoto typu.
        /// </summary>
        /// <param name="revenue">Účtenka.</param>
        /// <param name="receiptService">Služba pro vystavování účtenek.</param>
        /// <param name="subjectManager">Správce subjektů.</param>
        /// <param name="dialogService">Služba pro zobrazování dialogů.</param>
        /// <param name="editedItem">Dodavatel rozpracované položky účtenky.</param>
        /// <param name="updateRevenueNumber">Aktualizuje UI hodnotu čísla účtenky.</param>
        /// <param name="deliveryService">Služba doručení účtenky; může být <see langword="null"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="revenue"/> je prázdný.</exception>
        public ResultViewModel(Revenue revenue, IReceiptService receiptService, ISubjectManager subjectManager, IDialogService dialogService, IEditedItemSource editedItem, Action<string> updateRevenueNumber, IDeliveryService deliveryService = null)
        {
            Revenue = revenue ?? throw new ArgumentNullException(nameof(revenue));
            m_receiptService = receiptService ?? throw new ArgumentNullException(nameof(receiptService));
            m_subjectManager = subjectManager ?? throw new ArgumentNullException(nameof(subjectManager));
            m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            m_editedItem = editedItem ?? throw new ArgumentNullException(nameof(editedItem));
            m_updateRevenueNumber = updateRevenueNumber ?? throw new ArgumentNullException(nameof(updateRevenueNumber));
            m_deliveryService = deliveryService;

            DeleteItemCommand = new RelayCommand(DeleteItem);
            // CanExecute checks that the parameter is a PaymentMethod. Execute casts it directly,
            // so it assumes WPF queried CanExecute first.
            PayCommand = new RelayCommand(
                o => AddEditedItemAndPay((PaymentMethod)o),
                o => o is PaymentMethod method && IsPaymentMethodEnabled(method));
            // This is enabled only when the preferences give a default method. The pattern match
            // repeats that check because preferences can change between query and execution.
            PayDefaultCommand = new RelayCommand(
                () => { if (DefaultPaymentMethod is PaymentMethod method) AddEditedItemAndPay(method); },
                () => DefaultPaymentMethod != null);

            // This subscribes to the receipt for the receipt's lifetime and is never unsubscribed.
            // The receipt therefore keeps this view-model alive.
            Revenue.PropertyChanged += OnRevenuePropertyChanged;
            UpdatePaymentMethods();
        }

        /// <summary>
        /// Získá účtenku.
        /// </summary>
        public Revenue Revenue { get; }

        /// <summary>
        /// Příkaz pro odstranění položky.
        /// </summary>
        public ICommand DeleteItemCommand { get; }

        /// <summary>
        /// Příkaz pro platbu.
        /// </summary>
        public ICommand PayCommand { get; }

        /// <summary>
        /// Příkaz pro platbu výchozím způsobem.
        /// </summary>
        public ICommand PayDefaultCommand { get; }

        /// <summary>
        /// Viditelná a povolená tlačítka platby podle přednastavení.
        /// </summary>
        public IReadOnlyList<PaymentButtonViewModel> PaymentButtons
        {
            get => m_paymentButtons;
            private set => SetField(ref m_paymentButtons, value);
        }

        /// <summary>
        /// Výchozí způsob platby podle předvoleb.
        /// </summary>
        public PaymentMethod? DefaultPaymentMethod => PaymentMethodInfo.GetDefault(Preferences);

        /// <summary>
        /// The preferences are read fresh from the active subject on every access, so switching
        /// subjects takes effect without rebuilding this view-model.
        /// </summary>
        private Preferences Preferences => m_subjectManager.ActiveContext.PreferencesStore.Current;

        /// <summary>
        /// Znovu sestaví tlačítka povolená podle aktuálních předvoleb.
        /// </summary>
        public void UpdatePaymentMethods()
        {
            Preferences preferences = Preferences;
            // A missing delivery service counts as having no targets. This only changes the button
            // text.
            bool hasDeliveryTargets = m_deliveryService != null && m_deliveryService.GetEnabledTargets(preferences).Count > 0;
            // Buttons are rebuilt rather than updated. Call this after preferences or the active
            // subject change, or the list stays stale.
            PaymentButtons = PaymentMethodInfo.GetEnabled(preferences)
                .Select(info => new PaymentButtonViewModel(info, info.GetButtonText(hasDeliveryTargets), PayCommand, Revenue.IsRefund))
                .ToList();
            // DefaultPaymentMethod is computed on every read, so it needs an explicit notification
            // whenever the buttons are rebuilt.
            OnPropertyChanged(nameof(DefaultPaymentMethod));
        }

        private void OnRevenuePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsRefund affects the buttons. Other receipt changes are ignored.
            if (e.PropertyName != nameof(Model.Revenue.IsRefund))
            {
                return;
            }

            foreach (PaymentButtonViewModel button in PaymentButtons)
            {
                button.UpdateRefund(Revenue.IsRefund);
            }
        }

        private bool IsPaymentMethodEnabled(PaymentMethod method)
        {
            return PaymentMethodInfo.Get(method).IsEnabled(Preferences);
        }

        /// <summary>
        /// Přidá kompletně vyplněnou rozpracovanou položku a provede platbu.
        /// </summary>
        /// <param name="method">Způsob platby.</param>
        public void AddEditedItemAndPay(PaymentMethod method)
        {
            // This rechecks that the method is enabled, because the method can come from a direct
            // call and not only from the command.
            if (!IsPaymentMethodEnabled(method))
            {
                return;
            }

            // On an empty receipt the draft is added without asking. If the draft is incomplete,
            // AddRevenueItem adds nothing and asks for focus, and Pay then returns false because
            // the receipt is still empty.
            if (Revenue.Items.Count == 0)
            {
                // Účtenka je prázdná; přidá se rozpracovaná položka a hned se zaplatí.
                m_editedItem.AddRevenueItem();
                Pay(method);
                return;
            }

            // A draft that is incomplete, or still equal to the preference defaults, is ignored
            // without asking.
            if (!m_editedItem.HasChangedCompleteItem)
            {
                Pay(method);
                return;
            }

            bool? answer = m_dialogService.AskYesNoCancel("Ve formuláři je kompletně vyplněná položka " + m_editedItem.EditedItemDescription + ". Chcete ji přidat na účtenku?", ADD_EDITED_ITEM_CAPTION);
            // Null means the dialog was cancelled, so nothing is added and nothing is paid.
            if (!answer.HasValue)
            {
                return;
            }

            if (answer.Value)
            {
                m_editedItem.AddRevenueItem();
                Pay(method);
            }
            else if (Pay(method))
            {
                // Platba proběhla; rozpracovaná položka se zahodí.
                m_editedItem.ResetEditedItem();
            }
        }

        /// <summary>
        /// Vystaví účtenku zvoleným způsobem platby.
        /// </summary>
        /// <param name="method">Způsob platby.</param>
        /// <returns><see langword="true"/>, pokud účtenka byla vydána.</returns>
        public bool Pay(PaymentMethod method)
        {
            // Pay on an empty receipt is a silent no-op returning false. AddEditedItemAndPay
            // relies on this when the draft could not be added.
            if (Revenue.Items.Count == 0)
            {
                return false;
            }

            string error = Revenue.GetIssueError(method);
            if (error != null)
            {
                m_dialogService.ShowWarning(error, "Účtenku nelze vystavit");
                return false;
            }

            string paymentNote = null;
            bool isRefund = Revenue.IsRefund;
            // A note is required for every refund, and for NoPayment only when the preferences
            // enable it. A null from the prompt means the cashier cancelled, which aborts issuing.
            // An empty string still proceeds.
            if (isRefund || (method == PaymentMethod.NoPayment && Preferences.IsNoPaymentNoteEnabled))
            {
                paymentNote = m_dialogService.PromptPaymentNote(isRefund);
                if (paymentNote == null)
                {
                    return false;
                }
            }

            IssueOptions options = new IssueOptions
            {
                PaymentMethod = method,
                PaymentNote = paymentNote
            };
            IssueResult result = m_receiptService.Issue(m_subjectManager.ActiveContext, Revenue, options);
            switch (result.Status)
            {
                case IssueStatus.Issued:
                    // This runs only after a successful issue, so the UI shows whatever number the
                    // receipt holds now.
                    m_updateRevenueNumber(Revenue.RevenueNumber);
                    if (result.Message != null)
                    {
                        m_dialogService.ShowWarning(result.Message, "Účtenka vystavena");
                    }

                    return true;

                case IssueStatus.Failed:
                    m_dialogService.ShowError(result.Message, "Účtenku nelze vystavit");
                    return false;

                // Any other status returns false without a dialog. Callers treat it like a failure
                // and keep the draft.
                default:
                    return false;
            }
        }

        private void DeleteItem(object parameter)
        {
            if (parameter is RevenueItem item)
            {
                Revenue.Remove(item);
            }
        }
    }

    /// <summary>
    /// Rozpracovaná položka účtenky.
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
        /// Inicializuje instanci tohoto typu.
        /// </summary>
        /// <param name="preferences">Předvolby.</param>
        public RevenueItemDraftViewModel(Preferences preferences)
        {
            // ApplyPreferences does not set the quantity, so the default of 1 must be set here.
            // IsDefault later expects exactly 1.
            Quantity = 1;
            ApplyPreferences(preferences);
        }

        /// <summary>
        /// Získá nebo nastaví jméno.
        /// </summary>
        public string Name
        {
            get => m_name;
            set => SetField(ref m_name, value);
        }

        /// <summary>
        /// Získá nebo nastaví množství.
        /// </summary>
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

        /// <summary>
        /// Získá nebo nastaví jednotkovou cenu.
        /// </summary>
        public decimal? UnitPrice
        {
            get => m_unitPrice;
            set
            {
                if (SetField(ref m_unitPrice, value))
                {
                    OnQuantityErrorChanged();
                }
            }
        }

        /// <summary>
        /// Získá chybu množství (<c>null</c>, pokud není).
        /// </summary>
        public string QuantityError
        {
            get
            {
                if (!Quantity.HasValue)
                {
                    return null;
                }

                // When the price is missing or zero, the quantity is still checked against a price
                // of 1, so the quantity error shows before a price is entered. For example,
                // quantity 3 with no price is checked as Validate(3, 1). With no quantity at all
                // there is no error to show.
                decimal price = UnitPrice.HasValue && UnitPrice.Value != 0m ? UnitPrice.Value : 1m;
                return RevenueItem.Validate(Quantity.Value, price);
            }
        }

        /// <summary>
        /// Získá hodnotu true pokud existuje chyba množství.
        /// </summary>
        public bool HasQuantityError => QuantityError != null;

        /// <summary>
        /// Získá nebo nastaví hodnotu sazby DPH.
        /// </summary>
        public VatRate? VatRate
        {
            get => m_vatRate;
            set
            {
                // The three rate flags are derived from the rate, so they are notified only on a
                // real change.
                if (!SetField(ref m_vatRate, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsVatRateBasic));
                OnPropertyChanged(nameof(IsVatRateReduced));
                OnPropertyChanged(nameof(IsVatRateZero));
            }
        }

        /// <summary>
        /// Získá nebo nastaví hodnotu true, pokud je zvolena základní sazba.
        /// </summary>
        public bool IsVatRateBasic
        {
            get => m_vatRate == Model.VatRate.Basic;
            set => SelectVatRate(Model.VatRate.Basic, value);
        }

        /// <summary>
        /// Získá nebo nastaví hodnotu true, pokud je zvolena snížená sazba.
        /// </summary>
        public bool IsVatRateReduced
        {
            get => m_vatRate == Model.VatRate.Reduced;
            set => SelectVatRate(Model.VatRate.Reduced, value);
        }

        /// <summary>
        /// Získá nebo nastaví hodnotu true, pokud je zvolena nulová sazba.
        /// </summary>
        public bool IsVatRateZero
        {
            get => m_vatRate == Model.VatRate.Zero;
            set => SelectVatRate(Model.VatRate.Zero, value);
        }

        /// <summary>
        /// Získá hodnotu true pokud je plátce DPH.
        /// </summary>
        public bool IsVatPayer
        {
            get => m_isVatPayer;
            private set => SetField(ref m_isVatPayer, value);
        }

        /// <summary>
        /// Získá hodnotu true pokud je možné změnit jméno.
        /// </summary>
        public bool CanChangeName
        {
            get => m_canChangeName;
            private set => SetField(ref m_canChangeName, value);
        }

        /// <summary>
        /// Získá hodnotu true pokud je možné změnit množství.
        /// </summary>
        public bool CanChangeQuantity
        {
            get => m_canChangeQuantity;
            private set => SetField(ref m_canChangeQuantity, value);
        }

        /// <summary>
        /// Získá hodnotu true pokud je možné změnit cenu.
        /// </summary>
        public bool CanChangePrice
        {
            get => m_canChangePrice;
            private set => SetField(ref m_canChangePrice, value);
        }

        /// <summary>
        /// Získá hodnotu true pokud je možné změnit sazbu DPH.
        /// </summary>
        public bool CanChangeVatRate
        {
            get => m_canChangeVatRate;
            private set => SetField(ref m_canChangeVatRate, value);
        }

        /// <summary>
        /// Získá hodnotu true, pokud se soubor s položkami používá.
        /// </summary>
        public bool IsDbEnabled
        {
            get => m_isDbEnabled;
            set
            {
                // HasSuggestions depends on this flag and on the provider, so a change to either
                // must notify it.
                if (SetField(ref m_isDbEnabled, value))
                {
                    OnPropertyChanged(nameof(HasSuggestions));
                }
            }
        }

        /// <summary>
        /// Získá nebo nastaví zdroj návrhů položek ze souboru.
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
        /// Získá hodnotu true, pokud jsou k dispozici položky ze souboru.
        /// </summary>
        public bool HasSuggestions => m_isDbEnabled && m_itemsSuggestionProvider != null && m_itemsSuggestionProvider.HasData;

        /// <summary>
        /// Získá nebo nastaví vybranou položku ze souboru.
        /// </summary>
        public DbItem SelectedItem
        {
            get => m_selectedItem;
            set
            {
                // Clearing the selection, or re-selecting the same item, changes nothing. The name
                // is never taken from the item.
                if (!SetField(ref m_selectedItem, value) || value == null)
                {
                    return;
                }

                // Only the values the file item provides overwrite the draft. A missing price or
                // rate keeps the current value.
                if (value.Price.HasValue)
                {
                    UnitPrice = value.Price;
                }

                // Non-payers never get a VAT rate from the file.
                if (IsVatPayer && value.Rate.HasValue)
                {
                    VatRate = value.Rate;
                }
            }
        }

        /// <summary>
        /// Získá hodnotu true pokud je kompletní.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                // A complete item needs a non-empty name, both numbers, and no validation error
                // with the real price. This is stricter than QuantityError, which substitutes a
                // price of 1.
                return !string.IsNullOrEmpty(Name) && Quantity.HasValue && UnitPrice.HasValue &&
                    RevenueItem.Validate(Quantity.Value, UnitPrice.Value) == null;
            }
        }

        /// <summary>
        /// Získá popis položky; <c>null</c>, pokud není kompletní.
        /// </summary>
        public string Description
        {
            get
            {
                if (!IsComplete)
                {
                    return null;
                }

                decimal quantity = Quantity.Value;
                decimal price = UnitPrice.Value;
                // This uses Czech formatting. For example, Káva with quantity 2 and price 45 gives
                // "Káva (2 × 45,00 Kč)".
                return Name + " (" + quantity.ToString(AppCulture.Czech) + " × " + price.ToString("C", AppCulture.Czech) + ")";
            }
        }

        /// <summary>
        /// Vrátí hodnotu true, pokud je výchozí.
        /// </summary>
        /// <param name="preferences">Předvolby.</param>
        /// <returns>true, pokud odpovídá výchozímu nastavení z předvoleb.</returns>
        public bool IsDefault(Preferences preferences)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }

            // A null name and an empty name count as equal here.
            if (!string.Equals(Name ?? string.Empty, preferences.ItemName ?? string.Empty, StringComparison.Ordinal))
            {
                return false;
            }

            // The comparisons are nullable, so a missing quantity or price counts as changed
            // unless the preference price is also null.
            if (Quantity != 1m || UnitPrice != preferences.ItemPrice)
            {
                return false;
            }

            // For non-payers the VAT rate is ignored when comparing.
            return !IsVatPayer || VatRate == preferences.DefaultVatRate.ToVatRate();
        }

        /// <summary>
        /// Aplikuje předvolby.
        /// </summary>
        /// <param name="preferences">Předvolby.</param>
        /// <exception cref="ArgumentNullException"><paramref name="preferences"/> je prázdný.</exception>
        public void ApplyPreferences(Preferences preferences)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }

            Name = preferences.ItemName;
            UnitPrice = preferences.ItemPrice;
            IsVatPayer = preferences.IsVatPayer;
            CanChangeName = preferences.CanChangeName;
            CanChangeQuantity = preferences.CanChangeQuantity;
            CanChangePrice = preferences.CanChangePrice;
            CanChangeVatRate = preferences.CanChangeVatRate;
            // Non-payers always have a null rate, so no rate radio button appears selected.
            VatRate = preferences.IsVatPayer ? preferences.DefaultVatRate.ToVatRate() : (VatRate?)null;
            IsDbEnabled = preferences.IsDbEnabled;
        }

        /// <summary>
        /// Převede se na položku účtenky.
        /// </summary>
        /// <returns>Převedená položka účtenky.</returns>
        /// <exception cref="InvalidOperationException">Položka není kompletně vyplněna.</exception>
        public RevenueItem ToRevenueItem()
        {
            if (!IsComplete)
            {
                throw new InvalidOperationException("Položka účtenky není kompletně vyplněná.");
            }

            // The rate is dropped for non-payers even if one is set.
            return new RevenueItem(Name, Quantity.Value, UnitPrice.Value, IsVatPayer ? VatRate : (VatRate?)null);
        }

        private void OnQuantityErrorChanged()
        {
            OnPropertyChanged(nameof(QuantityError));
            OnPropertyChanged(nameof(HasQuantityError));
        }

        private void SelectVatRate(VatRate vatRate, bool isSelected)
        {
            // Deselecting a radio button never clears the rate, and non-payers cannot pick one.
            // The rate only changes when another option is selected.
            if (isSelected && IsVatPayer)
            {
                VatRate = vatRate;
            }
        }
    }

    /// <summary>
    /// View-model úprav položek účtenky.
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
        /// Inicializuje instanci tohoto typu.
        /// </summary>
        /// <param name="revenue">Účtenka.</param>
        /// <param name="appContext">Kontext aplikace.</param>
        /// <param name="sharedData">Sdílená data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="revenue"/> je prázdný.</exception>
        public RevenueItemEditViewModel(Revenue revenue, IAppContext appContext, SharedData sharedData)
        {
            m_revenue = revenue ?? throw new ArgumentNullException(nameof(revenue));
            m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            m_sharedData = sharedData ?? throw new ArgumentNullException(nameof(sharedData));
            // Shared data holds this subscription for as long as it lives.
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
        /// Určuje, zda lze typ účtenky změnit.
        /// </summary>
        public bool CanChangeRevenueType => m_sharedData.CanChangeRevenueType;

        /// <summary>
        /// Aktuální rozpracovaná položka.
        /// </summary>
        public RevenueItemDraftViewModel CurrentItem
        {
            get => m_currentItem;
            private set => SetField(ref m_currentItem, value);
        }

        /// <summary>
        /// Získá nebo nastaví číslo účtenky.
        /// </summary>
        public string RevenueNumber
        {
            get => m_revenueNumber;
            set => SetField(ref m_revenueNumber, value);
        }

        /// <summary>
        /// Získá předvolby.
        /// </summary>
        public Preferences Preferences => m_appContext.PreferencesStore.Current;

        /// <summary>
        /// Získá všechny typy účtenek.
        /// </summary>
        public IReadOnlyList<RevenueTypeInfo> RevenueTypes => RevenueTypeInfo.All;

        /// <summary>
        /// Získá nebo nastaví typ vybrané účtenky.
        /// </summary>
        public RevenueType SelectedRevenueType
        {
            get => m_selectedRevenueType;
            set
            {
                if (!SetField(ref m_selectedRevenueType, value))
                {
                    return;
                }

                // Choosing a type re-enables type changes. The preferences are saved only when the
                // type really differs, to avoid a save on every refresh.
                m_sharedData.CanChangeRevenueType = true;
                if (value == m_sharedData.RevenueType)
                {
                    return;
                }

                m_sharedData.RevenueType = value;
                Preferences preferences = m_appContext.PreferencesStore.Current;
                if (preferences.RevenueType != value)
                {
                    preferences.RevenueType = value;
                    m_appContext.PreferencesStore.Save();
                }
            }
        }

        /// <summary>
        /// Získá příkaz pro přidání položky.
        /// </summary>
        public ICommand AddItemCommand { get; }

        /// <summary>
        /// Nastane, když je potřeba zaostřit pole formuláře.
        /// </summary>
        public event Action<FocusTarget> FocusRequested;

        /// <summary>
        /// Přidá položku na účtenku.
        /// </summary>
        /// <returns>
        /// <see langword="true"/>, pokud byla položka přidána, <see langword="false"/>, pokud je položka neúplná.
        /// </returns>
        public bool AddRevenueItem()
        {
            // The QR code is hidden before any change, even when the draft turns out to be
            // incomplete.
            m_appContext.QrCodeService.Hide();

            if (!CurrentItem.IsComplete)
            {
                FocusRequested?.Invoke(GetInvalidFocusTarget());
                return false;
            }

            // After the first item is added, the receipt type is locked.
            m_sharedData.CanChangeRevenueType = false;
            m_revenue.RevenueNumber = RevenueNumber;
            m_revenue.Add(CurrentItem.ToRevenueItem());
            ResetCurrentItem();
            FocusRequested?.Invoke(FocusTarget.Default);
            return true;
        }

        /// <summary>
        /// Získá hodnotu true, pokud je rozpracovaná položka kompletní a liší se od výchozího stavu (předvoleb).
        /// </summary>
        public bool HasChangedCompleteItem => CurrentItem.IsComplete && !CurrentItem.IsDefault(m_appContext.PreferencesStore.Current);

        /// <summary>
        /// Získá popis rozpracované položky účtenky.
        /// </summary>
        public string EditedItemDescription => CurrentItem.Description;

        /// <summary>
        /// Zahodí rozpracovanou položku (návrat k výchozím předvolbám).
        /// </summary>
        public void ResetEditedItem()
        {
            ResetCurrentItem();
            FocusRequested?.Invoke(FocusTarget.Default);
        }

        /// <summary>
        /// Načte položky do rozpracované účtenky.
        /// </summary>
        /// <param name="revenueType">Typ účtenky.</param>
        /// <param name="items">Načítané položky účtenek.</param>
        /// <exception cref="InvalidOperationException">Na účtence jsou již položky.</exception>
        public void LoadItems(RevenueType revenueType, IEnumerable<RevenueItem> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // Loading is allowed only into an empty receipt, so loaded items never mix with
            // existing ones.
            if (m_revenue.Items.Count > 0)
            {
                throw new InvalidOperationException("Rozpracovaná účtenka už obsahuje položky.");
            }

            m_appContext.QrCodeService.Hide();
            // The backing field is set directly so the setter does not save preferences or
            // re-enable type changes while loading.
            SetField(ref m_selectedRevenueType, revenueType, nameof(SelectedRevenueType));
            m_sharedData.RevenueType = revenueType;
            m_revenue.RevenueNumber = RevenueNumber;
            foreach (RevenueItem item in items)
            {
                m_revenue.Add(item);
            }

            // The type stays changeable only if nothing was loaded. An empty sequence leaves the
            // receipt editable.
            m_sharedData.CanChangeRevenueType = m_revenue.Items.Count == 0;
            FocusRequested?.Invoke(FocusTarget.Default);
        }

        /// <summary>
        /// Vyžádá zaostření výchozího pole.
        /// </summary>
        public void RequestFocus()
        {
            FocusRequested?.Invoke(FocusTarget.Default);
        }

        /// <summary>
        /// Aktualizuje rozpracovanou položku účtenky a další vlastnosti podle předvoleb.
        /// </summary>
        public void UpdatePropertiesByPreferences()
        {
            Preferences preferences = m_appContext.PreferencesStore.Current;
            // The existing draft is reused so the cashier's current bindings stay attached. A new
            // draft is created only on the first call.
            RevenueItemDraftViewModel draft = CurrentItem ?? new RevenueItemDraftViewModel(preferences);
            draft.ApplyPreferences(preferences);
            RevenueNumber = preferences.DisplayReceiptNumber;

            if (preferences.IsDbEnabled)
            {
                // Načtení souboru s položkami.
                DbItemsSuggestion suggestion = new DbItemsSuggestion
                {
                    MaxSuggestionItems = preferences.DbItemsInList
                };
                try
                {
                    suggestion.Load(AppPaths.ResolveDataFile(preferences.DbFileName, m_appContext.SubjectManager.ActiveContext.Directory), preferences.DbEncoding.ToEncoding());
                }
                catch (FormatException ex)
                {
                    m_appContext.DialogService.ShowError("Při zpracování souboru s položkami došlo k chybě. " + ex.Message, "Chyba při načítání položek");
                }
                catch
                {
                    m_appContext.DialogService.ShowError("Při zpracování souboru s položkami došlo k chybě. Zkontrolujte, zda soubor existuje a je ve správném formátu.", "Chyba při načítání položek");
                }

                // The suggestion source is published even when loading failed. It then holds
                // whatever was loaded, which may be nothing, instead of keeping the old file.
                m_appContext.ItemsSuggestion = suggestion;
                draft.ItemsSuggestionProvider = m_appContext.ItemsSuggestion;
            }
            else
            {
                draft.ItemsSuggestionProvider = null;
            }

            CurrentItem = draft;
            OnPropertyChanged(nameof(Preferences));
            // The type is re-read last, so a type stored in the new preferences replaces the
            // current selection.
            UpdateRevenueTypeFromPreferences();
        }

        private void ResetCurrentItem()
        {
            Preferences preferences = m_appContext.PreferencesStore.Current;
            // The suggestion source is reused from the application context, so resetting does not
            // reload the file.
            CurrentItem = new RevenueItemDraftViewModel(preferences)
            {
                ItemsSuggestionProvider = preferences.IsDbEnabled ? m_appContext.ItemsSuggestion : null
            };
        }

        private void UpdateRevenueTypeFromPreferences()
        {
            Preferences preferences = m_appContext.PreferencesStore.Current;
            if (m_revenue.Items.Count > 0)
            {
                SetField(ref m_selectedRevenueType, m_sharedData.RevenueType, nameof(SelectedRevenueType));
                return;
            }
            SelectedRevenueType = preferences.RevenueType;
            // This is set explicitly, because the setter skips updating shared data when the value
            // has not changed.
            m_sharedData.RevenueType = SelectedRevenueType;
        }

        private FocusTarget GetInvalidFocusTarget()
        {
            Preferences preferences = m_appContext.PreferencesStore.Current;
            // Focus order: the quantity field if the quantity is wrong and editable, then price,
            // quantity, name, and finally the receipt number when nothing else is editable.
            if (CurrentItem.HasQuantityError && preferences.CanChangeQuantity)
            {
                return FocusTarget.Quantity;
            }

            if (preferences.CanChangePrice)
            {
                return FocusTarget.Amount;
            }

            if (preferences.CanChangeQuantity)
            {
                return FocusTarget.Quantity;
            }

            if (preferences.CanChangeName)
            {
                return FocusTarget.Name;
            }

            return FocusTarget.Number;
        }

        /// <summary>
        /// Pole, které se má zaostřit.
        /// </summary>
        public enum FocusTarget
        {
            /// <summary>
            /// Číslo účtenky.
            /// </summary>
            Number,

            /// <summary>
            /// Název položky.
            /// </summary>
            Name,

            /// <summary>
            /// Množství položky.
            /// </summary>
            Quantity,

            /// <summary>
            /// Jednotková cena položky.
            /// </summary>
            Amount,

            /// <summary>
            /// Výchozí pole podle okolností.
            /// </summary>
            Default
        }
    }

    /// <summary>
    /// Položka seznamu subjektů.
    /// </summary>
    public sealed class SubjectItemViewModel
    {
        /// <summary>
        /// Inicializuje instanci tohoto typu.
        /// </summary>
        /// <param name="id">Identifikátor subjektu/profilu.</param>
        /// <param name="name">Název subjektu/profilu.</param>
        /// <param name="isActive">Zda je profil aktivní.</param>
        /// <exception cref="ArgumentNullException"><paramref name="id"/> je prázdný.</exception>
        public SubjectItemViewModel(string id, string name, bool isActive)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            // A null name becomes empty, so ToString never returns null.
            Name = name ?? string.Empty;
            IsActive = isActive;
        }

        /// <summary>
        /// Získá identifikátor subjektu.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Získá název subjektu.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Získá hodnotu true, pokud je subjekt aktivní.
        /// </summary>
        public bool IsActive { get; }

        /// <summary>
        /// Vrátí textovou reprezentaci.
        /// </summary>
        /// <returns>Název subjektu.</returns>
        public override string ToString()
        {
            return Name;
        }
    }
}
