using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Formulář uzávěrky pokladny: spočítaná hotovost, odvod tržby a poznámka.
    /// Stejný formulář vzniká z náhledu uzávěrky ve chvíli „Provést uzávěrku" a z uložené
    /// uzávěrky v detailu – v detailu je zamknutý a <see cref="IsReadOnly"/> je true.
    /// </summary>
    public sealed class CashClosingViewModel : ViewModelBase
    {
        /// <summary>Nejdelší poznámka u uzávěrky.</summary>
        public const int NOTE_MAX_LENGTH = 500;
        /// <summary>Titulek okna a chybových hlášek.</summary>
        public const string CAPTION = "Uzávěrka pokladny";

        /// <summary>
        /// The journal is used only by Close; a detail gets null here, which is fine because
        /// commands stay disabled when IsReadOnly.
        /// </summary>
        private readonly IReceiptJournal m_journal;
        private readonly IDialogService m_dialogService;
        private bool m_isTransfer;
        private bool m_isCalculatorExpanded;
        private bool m_isApplyingCalculator;
        private string m_countedText = string.Empty;
        private string m_keepText = string.Empty;
        private string m_note = string.Empty;

        /// <summary>Formulář uzávěrky subjektu: náhled k potvrzení i uložená uzávěrka v detailu.</summary>
        private CashClosingViewModel(string subjectName, bool isVatPayer, CashClosingData closing, bool isReadOnly,
                                     IReceiptJournal journal, IDialogService dialogService,
                                     string deliveryWarning, string errorMessage)
        {
            SubjectName = subjectName ?? string.Empty;
            IsVatPayer = isVatPayer;
            IsReadOnly = isReadOnly;
            // A preview that failed to load passes null; an empty closing keeps every getter
            // working while ErrorMessage disables the form.
            Closing = closing ?? new CashClosingData();
            m_journal = journal;
            m_dialogService = dialogService;
            DeliveryWarning = deliveryWarning;
            ErrorMessage = errorMessage;
            Revenue = new JournalSummaryViewModel(SubjectName, isVatPayer,
                Closing.Summary ?? new JournalPeriodSummary(),
                new JournalQuery { RecordedAfter = Closing.PeriodFrom, RecordedUntil = Closing.PeriodTo },
                Closing.CreatedAt);

            // A saved closing shows its stored values; a preview starts with empty counts and asks
            // the cashier for the amounts.
            if (isReadOnly)
            {
                // Uložená uzávěrka: počty papírků i zadané částky přicházejí z uložených údajů.
                var denominations = Closing.Denominations ?? new List<CashDenominationData>();
                Denominations = denominations
                    .Select(d => new CashDenominationRowViewModel(d.Value, d.Count, OnDenominationChanged))
                    .ToList();
                m_countedText = FormatNumber(Closing.CountedAmount);
                // The saved closing stores no transfer flag, so it is derived: any positive stored
                // transfer means a transfer was made.
                m_isTransfer = Closing.TransferAmount > 0m;
                m_keepText = FormatNumber(Closing.ClosingAmount);
                m_note = Closing.Note ?? string.Empty;
            }
            else
            {
                Denominations = DenominationValues
                    .Select(value => new CashDenominationRowViewModel(value, null, OnDenominationChanged))
                    .ToList();
                // By default the drawer keeps what it opened with; the cashier can change this
                // once IsTransfer is ticked.
                m_keepText = FormatNumber(Closing.OpeningAmount);
            }

            // Agree and the calculator toggle need only an editable form. Close also needs
            // IsValid, so it stays disabled until both amounts can be computed.
            AgreeCommand = new RelayCommand(Agree, () => IsEditable);
            CloseCommand = new RelayCommand(Close, () => IsEditable && IsValid);
            ToggleCalculatorCommand = new RelayCommand(() => IsCalculatorExpanded = !IsCalculatorExpanded, () => IsEditable);
        }

        /// <summary>Náhled uzávěrky právě nabubnovaných tržeb subjektu – před „Provést uzávěrku".</summary>
        public static CashClosingViewModel CreatePreview(SubjectContext subject, IDialogService dialogService,
                                                         IDeliveryService deliveryService)
        {
            if (subject == null) throw new ArgumentNullException(nameof(subject));
            if (dialogService == null) throw new ArgumentNullException(nameof(dialogService));
            if (deliveryService == null) throw new ArgumentNullException(nameof(deliveryService));

            CashClosingData closing = null;
            string errorMessage = null;
            try
            {
                // A null preview is turned into an exception, so null and a thrown failure reach
                // the cashier through the same ErrorMessage.
                closing = subject.Journal.GetClosingPreview()
                          ?? throw new InvalidOperationException("Seznam tržeb nevrátil náhled uzávěrky.");
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the form still opens, showing the message, and
                // IsEditable is false.
                errorMessage = "Pokladnu subjektu " + subject.Name + " nelze načíst: " + ex.Message;
            }

            return new CashClosingViewModel(subject.Name, subject.PreferencesStore.Current.IsVatPayer,
                closing, isReadOnly: false, subject.Journal, dialogService,
                GetDeliveryWarning(subject, deliveryService), errorMessage);
        }

        /// <summary>Detail uložené uzávěrky subjektu: jen ke čtení, ve stavu z doby provedení.</summary>
        public static CashClosingViewModel CreateDetail(string subjectName, bool isVatPayer, CashClosingData closing)
        {
            if (closing == null) throw new ArgumentNullException(nameof(closing));
            return new CashClosingViewModel(subjectName, isVatPayer, closing, isReadOnly: true,
                null, null, null, null);
        }

        /// <summary>
        /// Účtenky dosud neodeslané subjektu. Uzávěrka se kvůli nim nezablokuje –
        /// účtenky se odešlou i po ní; proto se nabídka uzávěrky jen na toto upozorní.
        /// </summary>
        public static string GetDeliveryWarning(SubjectContext subject, IDeliveryService deliveryService)
        {
            IReadOnlyList<UnsentDelivery> unsent;
            try
            {
                // A failing delivery service yields a warning instead of an exception, so the
                // closing itself is never blocked by it.
                unsent = deliveryService.GetUnsentDeliveries() ?? new List<UnsentDelivery>();
            }
            catch (Exception ex)
            {
                return "Stav odeslání účtenek nelze zjistit: " + ex.Message;
            }

            // Only this subject's deliveries count, with one part per target, ordered by target so
            // the text stays stable between calls.
            var parts = unsent
                .Where(delivery => delivery.Key.SubjectId == subject.Id)
                .GroupBy(delivery => delivery.Key.Target)
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    int count = group.Count();
                    // A delivery needs attention when it is no longer merely queued, or when it is
                    // queued but overdue.
                    int toResolve = group.Count(delivery => delivery.Delivery.Status != DeliveryStatus.Queued || delivery.IsOverdue);
                    string text = DeliveryService.GetTargetName(group.Key) + ": " + count.ToString(AppCulture.Czech);
                    if (toResolve > 0)
                    {
                        text += " (k vyřešení: " + toResolve.ToString(AppCulture.Czech) + ")";
                    }
                    return text;
                })
                .ToList();

            // Null, not an empty string, means nothing to report; HasDeliveryWarning tests for
            // null.
            if (parts.Count == 0)
            {
                return null;
            }

            return "Neodeslané účtenky " + string.Join(", ", parts) + ". Uzávěrku to neblokuje – "
                 + "účtenky se odešlou i po ní; stav je v okně Neodeslané účtenky.";
        }

        /// <summary>Subjekt, o kterém uzávěrka je (do titulku a hlášek).</summary>
        public string SubjectName { get; }

        /// <summary>Plátce DPH.</summary>
        public bool IsVatPayer { get; }

        /// <summary>True u uložené uzávěrky v detailu; pak není co zadávat.</summary>
        public bool IsReadOnly { get; }

        /// <summary>Formulář lze vyplnit a provést jen u nového náhledu bez chyby.</summary>
        public bool IsEditable
        {
            get { return !IsReadOnly && !HasError; }
        }

        /// <summary>Uzávěrka připravovaná formulářem; po <see cref="Close"/> i uložená.</summary>
        public CashClosingData Closing { get; }

        /// <summary>
        /// Přehled tržeb za období od předchozí uzávěrky – u formuláře ke kontrole, v detailu
        /// k podívání.
        /// </summary>
        public JournalSummaryViewModel Revenue { get; }

        /// <summary>Později uložená uzávěrka; null, dokud uzávěrka neproběhne.</summary>
        public CashClosingData Result { get; private set; }

        /// <summary>Událost po provedení uzávěrky.</summary>
        public event EventHandler Completed;

        /// <summary>Titulek okna.</summary>
        public string Title
        {
            get { return IsReadOnly ? "Uzávěrka č. " + Number.ToString(AppCulture.Czech) : "Uzávěrka pokladny – " + SubjectName; }
        }

        /// <summary>Pořadí uzávěrky; u náhledu ještě nepřidělené (0).</summary>
        public int Number
        {
            get { return Closing.Number; }
        }

        /// <summary>„č. 12" pro popisky u borderu.</summary>
        public string NumberText
        {
            get { return "č. " + Number.ToString(AppCulture.Czech); }
        }

        /// <summary>Poznámka za číslem v záhlaví; jen u náhledu.</summary>
        public string NumberSuffix
        {
            get { return IsReadOnly ? string.Empty : "(náhled – zatím neuložená)"; }
        }

        /// <summary>Začátek období (od-do) výpisu tržeb.</summary>
        public string PeriodFromText
        {
            get
            {
                return Closing.PeriodFrom.HasValue ? JournalFormat.FormatDateTime(Closing.PeriodFrom) : "začátek seznamu tržeb";
            }
        }

        /// <summary>Konec období (od-do) výpisu tržeb – čas uzávěrky.</summary>
        public string PeriodToText
        {
            get { return JournalFormat.FormatDateTime(Closing.PeriodTo); }
        }

        /// <summary>Odkud období začíná – od předchozí uzávěrky, nebo jde o první uzávěrku.</summary>
        public string PeriodStartText
        {
            get
            {
                return Closing.PreviousNumber.HasValue
                    ? "od uzávěrky č. " + Closing.PreviousNumber.Value.ToString(AppCulture.Czech)
                    : "první uzávěrka";
            }
        }

        /// <summary>Období pro popisky u borderu a pro potvrzení uzávěrky.</summary>
        public string PeriodText
        {
            get { return PeriodFromText + " – " + PeriodToText + " (" + PeriodStartText + ")"; }
        }

        /// <summary>Počáteční stav hotovosti.</summary>
        public decimal OpeningAmount
        {
            get { return Closing.OpeningAmount; }
        }

        /// <summary>Očekávaná hotovost podle uzávěrky.</summary>
        public decimal ExpectedAmount
        {
            get { return Closing.ExpectedAmount; }
        }

        /// <summary>Rozpad tržeb podle forem úhrady.</summary>
        public IReadOnlyList<CashClosingPaymentRow> PaymentRows
        {
            get { return CashClosingPaymentRow.Create(Closing, DifferenceAmount, TransferAmount, ClosingAmount); }
        }

        /// <summary>
        /// Spočítaná hotovost jako zadaná ve formuláři. U uložené uzávěrky vrací uloženou částku.
        /// </summary>
        public string CountedText
        {
            get { return m_countedText; }
            set
            {
                if (!IsReadOnly && SetField(ref m_countedText, value ?? string.Empty))
                {
                    OnAmountsChanged();
                }
            }
        }

        /// <summary>Spočítaná hotovost; null, dokud není zadaná platná částka.</summary>
        public decimal? CountedAmount
        {
            get
            {
                if (IsReadOnly)
                {
                    return Closing.CountedAmount;
                }
                // CountedError is checked first, so an amount that parses but is negative or has
                // more than two decimals still gives null.
                return CountedError == null && TryParseAmount(CountedText, out decimal amount)
                    ? amount
                    : (decimal?)null;
            }
        }

        /// <summary>Hláška u spočítané hotovosti; bez chyby nebo u uložené uzávěrky null.</summary>
        public string CountedError
        {
            get { return IsReadOnly ? null : ValidateAmount(CountedText, "spočítanou hotovost"); }
        }

        /// <summary>Zobrazí se jen u vyplněného pole.</summary>
        public bool ShowCountedError
        {
            get { return CountedError != null && !string.IsNullOrWhiteSpace(CountedText); }
        }

        /// <summary>Rozdíl spočítané a očekávané hotovosti.</summary>
        public decimal? DifferenceAmount
        {
            get
            {
                decimal? counted = CountedAmount;
                decimal expectedAmount = ExpectedAmount;
                // For example, counted 4 950,00 against expected 5 000,00 gives -50,00, a
                // shortage; 5 020,00 gives +20,00, a surplus.
                return counted.HasValue ? counted.Value - expectedAmount : (decimal?)null;
            }
        }

        /// <summary>True, je-li spočítaná hotovost zadaná a lze z ní spočítat rozdíl.</summary>
        public bool HasDifferenceAmount
        {
            get { return DifferenceAmount.HasValue; }
        }

        /// <summary>Hotovosti je v pokladně méně, než by mělo být.</summary>
        public bool IsShortage
        {
            get
            {
                decimal? difference = DifferenceAmount;
                return difference.HasValue && difference.Value < 0m;
            }
        }

        /// <summary>Hotovosti je v pokladně více, než by mělo být.</summary>
        public bool IsSurplus
        {
            get
            {
                decimal? difference = DifferenceAmount;
                return difference.HasValue && difference.Value > 0m;
            }
        }

        /// <summary>Popisek rozdílu – „Manko", „Přebytek", a „Rozdíl", dokud není co porovnat.</summary>
        public string DifferenceLabel
        {
            get { return IsShortage ? "Manko" : IsSurplus ? "Přebytek" : "Rozdíl"; }
        }

        /// <summary>K čemu je rozdíl – že se z něj zapíše korekce.</summary>
        public string DifferenceHint
        {
            get
            {
                if (!DifferenceAmount.HasValue)
                {
                    return "Zadejte spočítanou hotovost.";
                }
                if (DifferenceAmount.Value == 0m)
                {
                    return "Hotovost souhlasí.";
                }
                return IsReadOnly ? "Zapsáno jako korekce." : "Zapíše se jako pokladní pohyb Korekce.";
            }
        }

        /// <summary>Bankovky a mince pro rychlé spočítání hotovosti.</summary>
        public IReadOnlyList<CashDenominationRowViewModel> Denominations { get; }

        /// <summary>Je zadaný alespoň jeden počet papírků.</summary>
        public bool HasDenominations
        {
            // A row with an invalid count has Count null, which does not compare greater than
            // zero, so it does not count as entered.
            get { return Denominations.Any(row => row.Count > 0); }
        }

        /// <summary>Součet vypočítaný z bankovek a mincí. U uložené uzávěrky z jejího seznamu.</summary>
        public decimal DenominationsTotal
        {
            get { return Denominations.Sum(row => row.Amount); }
        }

        /// <summary>Některý počet bankovek či mincí je neplatný.</summary>
        public bool HasDenominationError
        {
            get { return Denominations.Any(row => row.HasError); }
        }

        /// <summary>Bankovky a mince nesouhlasí se spočítanou hotovostí – upozornění, ne chyba.</summary>
        public bool HasDenominationMismatch
        {
            // Only a warning: the counted amount may be typed over the calculator total, and
            // IsValid ignores this.
            get { return HasDenominations && CountedAmount.HasValue && CountedAmount.Value != DenominationsTotal; }
        }

        /// <summary>Kalkulačka je rozbalená. U uložené uzávěrky jen jsou-li zadané počty.</summary>
        public bool IsCalculatorExpanded
        {
            // In the detail, the stored flag is ignored and the calculator opens exactly when
            // counts were saved.
            get { return IsReadOnly ? HasDenominations : m_isCalculatorExpanded; }
            set { SetField(ref m_isCalculatorExpanded, value); }
        }

        /// <summary>Část spočítané hotovosti se odvede jako tržba.</summary>
        public bool IsTransfer
        {
            get { return m_isTransfer; }
            set
            {
                if (!IsReadOnly && SetField(ref m_isTransfer, value))
                {
                    OnAmountsChanged();
                }
            }
        }

        /// <summary>Hotovost, která v pokladně zůstane.</summary>
        public string KeepText
        {
            get { return m_keepText; }
            set
            {
                if (!IsReadOnly && SetField(ref m_keepText, value ?? string.Empty))
                {
                    OnAmountsChanged();
                }
            }
        }

        /// <summary>Hláška u ponechané hotovosti; platí jen, je-li zaškrtnuté <see cref="IsTransfer"/>.</summary>
        public string KeepError
        {
            get
            {
                if (IsReadOnly || !IsTransfer)
                {
                    return null;
                }
                string error = ValidateAmount(KeepText, "částku, která zůstane v pokladně");
                if (error != null)
                {
                    return error;
                }
                decimal amount;
                TryParseAmount(KeepText, out amount);
                // A keep amount that failed validation already returned above, so the parse here
                // succeeds; keep must not exceed counted, e.g. keep 6 000 with counted 5 000 is
                // rejected.
                return CountedAmount.HasValue && amount > CountedAmount.Value
                    ? "V pokladně lze ponechat nejvýše spočítanou hotovost (" + FormatAmount(CountedAmount.Value) + ")."
                    : null;
            }
        }

        /// <summary>Zobrazí se u vyplněného pole, nebo je-li už zadaná spočítaná hotovost.</summary>
        public bool ShowKeepError
        {
            get { return KeepError != null && (!string.IsNullOrWhiteSpace(KeepText) || CountedAmount.HasValue); }
        }

        /// <summary>Odváděná tržba; null, dokud není validní spočítaná hotovost a ponechaná hotovost.</summary>
        public decimal? TransferAmount
        {
            get
            {
                if (IsReadOnly)
                {
                    return Closing.TransferAmount;
                }
                if (!IsTransfer)
                {
                    // Without a transfer, everything counted stays in the drawer, so the transfer
                    // is zero as soon as the counted amount is known.
                    return CountedAmount.HasValue ? decimal.Zero : (decimal?)null;
                }
                // For example, counted 12 340,50 and keep 2 000,00 give a transfer of 10 340,50
                // and a closing amount of 2 000,00. KeepError guarantees the result is never
                // negative.
                return CountedAmount.HasValue && KeepError == null && TryParseAmount(KeepText, out decimal kept)
                    ? CountedAmount.Value - kept
                    : (decimal?)null;
            }
        }

        /// <summary>True, je-li odvod tržby známý.</summary>
        public bool HasTransferAmount
        {
            get { return TransferAmount.HasValue; }
        }

        /// <summary>Konečný stav uzavřené pokladny – co v ní zůstane.</summary>
        public decimal? ClosingAmount
        {
            get
            {
                decimal? counted = CountedAmount;
                decimal? transfer = TransferAmount;
                // In a detail both values come from the stored closing, so the result matches what
                // was saved.
                return counted.HasValue && transfer.HasValue ? counted.Value - transfer.Value : (decimal?)null;
            }
        }

        /// <summary>True, je-li konečný stav znám (vždy i u uložené uzávěrky).</summary>
        public bool HasClosingAmount
        {
            get { return ClosingAmount.HasValue; }
        }

        /// <summary>Poznámka uzávěrky.</summary>
        public string Note
        {
            get { return m_note; }
            set
            {
                if (!IsReadOnly)
                {
                    SetField(ref m_note, value ?? string.Empty);
                }
            }
        }

        /// <summary>Zda je vyplněná poznámka – podle toho se zobrazí v detailu uzávěrky.</summary>
        public bool HasNote
        {
            get { return !string.IsNullOrWhiteSpace(Note); }
        }

        /// <summary>Varování o neodeslaných účtenkách; nemá vliv na provedení uzávěrky.</summary>
        public string DeliveryWarning { get; }

        /// <summary>Je co varovat o neodeslaných účtenkách.</summary>
        public bool HasDeliveryWarning
        {
            get { return DeliveryWarning != null; }
        }

        /// <summary>Hláška nepodařeného načtení náhledu uzávěrky.</summary>
        public string ErrorMessage { get; }

        /// <summary>Je co chybovat – formulář pak nejde provést.</summary>
        public bool HasError
        {
            get { return ErrorMessage != null; }
        }

        /// <summary>Je vyplněno tolik platných polí, aby se daly spočítat obě částky a provést uzávěrka.</summary>
        public bool IsValid
        {
            // Denomination errors block the closing even when the counted amount is typed
            // directly, so no invalid count is ever saved.
            get { return IsEditable && CountedAmount.HasValue && !HasDenominationError && TransferAmount.HasValue; }
        }

        /// <summary>Vyplní spočítanou hotovost očekávanou hotovostí.</summary>
        public RelayCommand AgreeCommand { get; }

        /// <summary>Provede uzávěrku a zavře okno.</summary>
        public RelayCommand CloseCommand { get; }

        /// <summary>Rozbalí či sbalí kalkulačku.</summary>
        public RelayCommand ToggleCalculatorCommand { get; }

        /// <summary>Textový zápis uzávěrky.</summary>
        public string Text
        {
            get { return JournalSummaryText.FormatClosing(this); }
        }

        /// <summary>Sestaví požadavek na uzávěrku z formuláře; null, není-li formulář validní.</summary>
        public CashClosingRequest CreateRequest()
        {
            if (!IsValid)
            {
                return null;
            }
            return new CashClosingRequest
            {
                Id = Guid.NewGuid(),
                CountedAmount = CountedAmount.GetValueOrDefault(),
                TransferAmount = TransferAmount.GetValueOrDefault(),
                Denominations = Denominations
                    .Where(row => row.Count > 0)
                    .Select(row => new CashDenominationData { Value = row.Value, Count = row.Count.GetValueOrDefault() })
                    .ToList(),
                Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()
            };
        }

        /// <summary>
        /// Formát částky pro obrazovku i ústřižek (delegát na <see cref="CashRegisterViewModel.FormatAmount"/>).
        /// </summary>
        public static string FormatAmount(decimal amount)
        {
            return CashRegisterViewModel.FormatAmount(amount);
        }

        /// <summary>Parsuje částku (delegát na <see cref="CashMovementDialogViewModel.TryParseAmount"/>).</summary>
        public static bool TryParseAmount(string text, out decimal amount)
        {
            return CashMovementDialogViewModel.TryParseAmount(text, out amount);
        }

        private static string FormatNumber(decimal amount)
        {
            return amount.ToString("N2", AppCulture.Czech);
        }

        private static string ValidateAmount(string text, string what)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "Zadejte " + what + ".";
            }
            if (!TryParseAmount(text, out decimal amount))
            {
                return "Částka není číslo.";
            }
            if (amount < 0)
            {
                return "Částka nesmí být záporná.";
            }
            // Rounding to two places and comparing rejects, for example, 10,005, while 10,5 and
            // 10,50 pass.
            return decimal.Round(amount, 2) != amount ? "Částka může mít nejvýše dvě desetinná místa." : null;
        }

        /// <summary>Vyplní spočítanou hotovost očekávanou hodnotou.</summary>
        private void Agree()
        {
            CountedText = FormatNumber(ExpectedAmount);
        }

        /// <summary>Souhrn z kalkulačky propíšeme do vstupu spočítané hotovosti.</summary>
        private void OnDenominationChanged()
        {
            OnPropertyChanged(nameof(DenominationsTotal));
            OnPropertyChanged(nameof(HasDenominations));
            OnPropertyChanged(nameof(HasDenominationError));
            // While any count is invalid, the counted text keeps what was typed. The flag is set
            // while the total is written, so a call arriving during that write does not write
            // again.
            if (!IsReadOnly && !m_isApplyingCalculator && !HasDenominationError)
            {
                m_isApplyingCalculator = true;
                try
                {
                    // The calculator overwrites a counted amount the cashier typed by hand
                    // whenever a count changes.
                    CountedText = FormatNumber(DenominationsTotal);
                }
                finally
                {
                    m_isApplyingCalculator = false;
                }
            }
            // This runs even when nothing was written, because the mismatch warning and IsValid
            // depend on the denominations.
            OnAmountsChanged();
        }

        /// <summary>
        /// Every amount-derived property is raised together because they all chain off
        /// CountedAmount, TransferAmount and KeepError; leaving one out leaves that binding stale.
        /// </summary>
        private void OnAmountsChanged()
        {
            OnPropertyChanged(nameof(CountedAmount));
            OnPropertyChanged(nameof(CountedError));
            OnPropertyChanged(nameof(ShowCountedError));
            OnPropertyChanged(nameof(DifferenceAmount));
            OnPropertyChanged(nameof(HasDifferenceAmount));
            OnPropertyChanged(nameof(IsShortage));
            OnPropertyChanged(nameof(IsSurplus));
            OnPropertyChanged(nameof(DifferenceLabel));
            OnPropertyChanged(nameof(DifferenceHint));
            OnPropertyChanged(nameof(HasDenominationMismatch));
            OnPropertyChanged(nameof(KeepError));
            OnPropertyChanged(nameof(ShowKeepError));
            OnPropertyChanged(nameof(TransferAmount));
            OnPropertyChanged(nameof(HasTransferAmount));
            OnPropertyChanged(nameof(ClosingAmount));
            OnPropertyChanged(nameof(HasClosingAmount));
            OnPropertyChanged(nameof(PaymentRows));
            OnPropertyChanged(nameof(IsValid));
        }

        /// <summary>Zapíše uzávěrku do pokladny po potvrzení a ohlásí její provedení.</summary>
        private void Close()
        {
            // CreateRequest returns null when the form is not valid, which covers a command
            // invoked past CanExecute.
            CashClosingRequest request = CreateRequest();
            if (request == null)
            {
                return;
            }
            // Confirmation comes before any write; declining leaves the form open and unchanged.
            if (!m_dialogService.Confirm(GetConfirmationMessage(request), CAPTION))
            {
                return;
            }

            try
            {
                // On failure Result stays null and Completed is not raised, so the form stays open
                // for another try.
                Result = m_journal.Close(request);
            }
            catch (Exception ex)
            {
                m_dialogService.ShowError("Uzávěrku se nepodařilo zapsat do seznamu tržeb: " + ex.Message, CAPTION);
                return;
            }

            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Co se zapíše do seznamu tržeb; uzávěrku už nelze vzít zpět.</summary>
        private string GetConfirmationMessage(CashClosingRequest request)
        {
            // The figures come from the request rather than the live properties, so the text
            // matches exactly what will be written.
            decimal difference = request.CountedAmount - ExpectedAmount;
            var parts = new List<string>
            {
                "Provést uzávěrku " + NumberText + " za období " + PeriodText + "?",
                string.Empty,
                "Očekávaná hotovost: " + FormatAmount(ExpectedAmount),
                "Spočítaná hotovost: " + FormatAmount(request.CountedAmount),
                difference == 0m
                    ? "Hotovost souhlasí."
                    : (difference < 0 ? "Manko" : "Přebytek") + ": " + FormatAmount(difference) + " – zapíše se jako korekce."
            };
            if (request.TransferAmount > 0m)
            {
                parts.Add("Odvod tržby: " + FormatAmount(request.TransferAmount) + " – zapíše se jako výběr.");
            }
            // This equals ClosingAmount, the amount left in the drawer, e.g. 12 340,50 counted
            // minus 10 340,50 transferred leaves 2 000,00.
            parts.Add("Konečný stav hotovosti: " + FormatAmount(request.CountedAmount - request.TransferAmount));
            if (HasDeliveryWarning)
            {
                parts.Add(string.Empty);
                parts.Add(DeliveryWarning);
            }
            parts.Add(string.Empty);
            parts.Add("Uzávěrku už nelze změnit ani zrušit.");
            return string.Join(Environment.NewLine, parts);
        }

        /// <summary>Hodnoty bankovek a mincí na kalkulačce hotovosti, od největší.</summary>
        public static readonly IReadOnlyList<decimal> DenominationValues =
            new decimal[] { 5000m, 2000m, 1000m, 500m, 200m, 100m, 50m, 20m, 10m, 5m, 2m, 1m };
    }

    /// <summary>Jeden druh bankovek či mincí na kalkulačce hotovosti.</summary>
    public sealed class CashDenominationRowViewModel : ViewModelBase
    {
        private readonly Action m_changed;
        private string m_countText;

        public CashDenominationRowViewModel(decimal value, int? count, Action changed)
        {
            Value = value;
            // A null count, as in a new preview, shows an empty field, which Count reads as 0.
            m_countText = count.HasValue ? count.Value.ToString(AppCulture.Czech) : string.Empty;
            m_changed = changed;
        }

        /// <summary>Hodnota jednoho papírku.</summary>
        public decimal Value { get; }

        /// <summary>„5 000 Kč", „200 Kč" apod.</summary>
        public string ValueText
        {
            get { return Value.ToString("#,0.##", AppCulture.Czech) + " Kč"; }
        }

        /// <summary>Bankovka (hodnota od 100 Kč), jinak mince.</summary>
        public bool IsBanknote
        {
            get { return Value >= 100m; }
        }

        /// <summary>Počet papírků jako zadaný; prázdné pole je 0.</summary>
        public string CountText
        {
            get { return m_countText; }
            set
            {
                if (SetField(ref m_countText, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(Count));
                    OnPropertyChanged(nameof(Amount));
                    OnPropertyChanged(nameof(HasError));
                    m_changed?.Invoke();
                }
            }
        }

        /// <summary>Počet papírků; null při neplatné hodnotě.</summary>
        public int? Count
        {
            get
            {
                string text = (CountText ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    return 0;
                }
                // NumberStyles.None accepts only digits, so a sign, a decimal part or a group
                // separator such as "1 000" makes the count invalid; counts above 100 000 are
                // invalid as well.
                return int.TryParse(text, NumberStyles.None, AppCulture.Czech, out int amount) && amount <= 100000
                    ? amount
                    : (int?)null;
            }
        }

        /// <summary>Neplatný počet papírků; prázdný ne.</summary>
        public bool HasError
        {
            get { return Count == null; }
        }

        /// <summary>Částka těchto papírků.</summary>
        public decimal Amount
        {
            // An invalid count adds 0 to the total; HasError reports it separately.
            get { return Value * Count.GetValueOrDefault(); }
        }
    }
}
