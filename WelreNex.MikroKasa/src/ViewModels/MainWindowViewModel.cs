using WelreNex.MikroKasa.CommandLine;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Hlavní okno pro tvorbu a placeni účtenky
    /// </summary>
    public sealed class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Adresa webové nápovědy programu
        /// </summary>
        private const string HELP_URL = @"https://help.example/mikrokasa-napoveda";

        /// <summary>
        /// Základní název okna programu
        /// </summary>
        private const string APP_CAPTION = "mikroKASA";

        /// <summary>
        /// Označení okna programu v přenosné verzi
        /// </summary>
        public const string PORTABLE_CAPTION = "přenosná verze";

        /// <summary>
        /// Minimální šířka okna pro horizontální rozvržení formuláře
        /// </summary>
        private const double LANDSCAPE_MIN_WIDTH = 1024d;

        /// <summary>
        /// Minimální šířka okna pro vertikální rozvržení formuláře se širokým zobrazením výsledku
        /// </summary>
        private const double PORTRAIT_WIDE_MIN_WIDTH = 970d;

        /// <summary>
        /// Účtenka
        /// </summary>
        private readonly Revenue m_revenue;

        /// <summary>
        /// Kontext aplikace
        /// </summary>
        private readonly IAppContext m_appContext;

        /// <summary>
        /// Rozpracovaná účtenka
        /// </summary>
        public Revenue Revenue => m_revenue;

        /// <summary>
        /// Editor jednotlivé položky účtenky
        /// </summary>
        public RevenueItemEditViewModel RevenueItemEdit { get; }

        /// <summary>
        /// Výsledek dokončené účtenky
        /// </summary>
        public ResultViewModel ResultView { get; }

        /// <summary>
        /// Příkaz pro přidání položky do účtenky
        /// </summary>
        public RelayCommand AddItemCommand { get; }

        /// <summary>
        /// Výchozí průchod pokladnou podle nastavení
        /// </summary>
        public ICommand PayDefaultCommand => ResultView.PayDefaultCommand;

        /// <summary>
        /// Příkaz pro průchod pokladnou
        /// </summary>
        public ICommand PayCommand => ResultView.PayCommand;

        /// <summary>
        /// Příkaz pro otevření nastavení
        /// </summary>
        public RelayCommand OpenPreferencesCommand { get; }

        /// <summary>
        /// Příkaz pro otevření okna o programu
        /// </summary>
        public RelayCommand OpenAboutCommand { get; }

        /// <summary>
        /// Příkaz pro otevření webové nápovědy
        /// </summary>
        public RelayCommand OpenHelpCommand { get; }

        /// <summary>
        /// Příkaz pro přepnutí aktivního subjektu (Id jako CommandParameter)
        /// </summary>
        public RelayCommand SwitchSubjectCommand { get; }

        /// <summary>
        /// Příkaz pro otevření nabídky přepínače subjektu (z klávesové zkratky)
        /// </summary>
        public RelayCommand OpenSubjectMenuCommand { get; }

        /// <summary>
        /// Příkaz pro otevření správy subjektů
        /// </summary>
        public RelayCommand OpenSubjectsCommand { get; }

        /// <summary>
        /// Událost, kdy má být otevřena nabídka přepínače subjektu
        /// </summary>
        public event Action SubjectMenuRequested;

        /// <summary>
        /// Příkaz pro otevření okna se seznamem neodeslaných účtenek
        /// </summary>
        public RelayCommand OpenUnsentReceiptsCommand { get; }

        /// <summary>
        /// Příkaz pro otevření okna se seznamem uložených účtenek subjektu
        /// </summary>
        public RelayCommand OpenReceiptJournalCommand { get; }

        /// <summary>
        /// Příkaz pro otevření okna pokladny
        /// </summary>
        public RelayCommand OpenCashRegisterCommand { get; }

        /// <summary>
        /// Příkaz pro zobrazení varování od odesílaných účtenek
        /// </summary>
        public RelayCommand ShowDeliveryWarningsCommand { get; }

        /// <summary>
        /// Stav odesílání účtenek (neodeslané účtenky, fronta, doručovací služby)
        /// </summary>
        private DeliveryState m_deliveryState;

        /// <summary>
        /// Stav odesílání účtenek
        /// </summary>
        public DeliveryState DeliveryState => m_deliveryState;

        /// <summary>
        /// Zda existuje aspoň jedna neodeslaná účtenka
        /// </summary>
        public bool HasUnsentReceipts => m_deliveryState.UnsentCount > 0;

        /// <summary>
        /// Text pro stavový řádek s počtem neodeslaných účtenek
        /// </summary>
        public string UnsentReceiptsText => m_deliveryState.OverdueCount > 0
            ? string.Format("Neodesláno: {0} (starých: {1})", m_deliveryState.UnsentCount, m_deliveryState.OverdueCount)
            : string.Format("Neodesláno: {0}", m_deliveryState.UnsentCount);

        /// <summary>
        /// Popisek tlačítka s počtem neodeslaných účtenek
        /// </summary>
        public string DeliveryToolTip
        {
            get
            {
                // The state is read once, so every line comes from the same state object even if
                // an update replaces it meanwhile.
                DeliveryState state = m_deliveryState;
                List<string> lines = new List<string>();
                lines.Add("Účtenky, které se zatím nepodařilo odeslat (EET, prireTra).");
                lines.Add(UnsentReceiptsText);
                lines.Add(string.Format("Čeká na odeslání: {0}", state.PendingCount));
                if (state.FailedCount > 0)
                {
                    lines.Add(string.Format("Odmítnuto službou (trvalá chyba): {0}", state.FailedCount));
                }
                if (state.ActionRequiredCount > 0)
                {
                    lines.Add(string.Format("Vyžaduje zásah (např. chybí certifikát nebo přihlašovací údaje): {0}", state.ActionRequiredCount));
                }
                if (state.OverdueCount > 0)
                {
                    // Without an OverdueAge the line falls back to a count without an age.
                    lines.Add(state.OverdueAge.HasValue
                        ? string.Format("Z toho starších než {0}: {1}", FormatAge(state.OverdueAge.Value), state.OverdueCount)
                        : string.Format("Z toho starých: {0}", state.OverdueCount));
                }
                if (!string.IsNullOrEmpty(state.LastError))
                {
                    lines.Add("Poslední chyba: " + state.LastError);
                }
                // The empty entry becomes a blank line between the counts and the closing
                // sentence.
                lines.Add("");
                lines.Add(state.IsSending
                    ? "Probíhá odesílání…"
                    : "Program odeslání opakuje automaticky. Kliknutím otevřete okno Neodeslané účtenky, kde je odešlete hned (i odmítnuté – např. po opravě nastavení).");
                return string.Join(Environment.NewLine, lines);
            }
        }

        /// <summary>
        /// Zda existují varování od odesílaných účtenek (k potvrzení)
        /// </summary>
        public bool HasDeliveryWarnings => m_deliveryState.WarningCount > 0;

        /// <summary>
        /// Text pro stavový řádek s počtem varování
        /// </summary>
        public string DeliveryWarningsText
        {
            get
            {
                // With no warning targets a generic label is used. Otherwise the target names are
                // joined with "/".
                string targets = m_deliveryState.WarningTargets.Count == 0
                    ? "Odeslání"
                    : string.Join("/", m_deliveryState.WarningTargets.Select(DeliveryService.GetTargetName));
                return string.Format("{0}: varování ({1})", targets, m_deliveryState.WarningCount);
            }
        }

        /// <summary>
        /// Popisek tlačítka s počtem varování
        /// </summary>
        public string DeliveryWarningsToolTip =>
            DeliveryWarningsText + Environment.NewLine +
            "Služba vrátila k odeslaným účtenkám varování. Kliknutím zobrazíte podrobnosti a varování potvrdíte.";

        /// <summary>
        /// Text titulku okna odpovídající aktivnímu subjektu
        /// </summary>
        public string WindowTitle
        {
            get
            {
                // A missing DataLocation counts as the non-portable caption.
                bool isPortable = m_appContext.DataLocation?.IsPortable == true;
                return isPortable
                    ? APP_CAPTION + " (" + PORTABLE_CAPTION + ") – " + ActiveSubjectName
                    : APP_CAPTION + " – " + ActiveSubjectName;
            }
        }

        /// <summary>
        /// Název aktivního subjektu pro pracovní panel
        /// </summary>
        public string ActiveSubjectName => m_appContext.PreferencesStore.Current.SubjectName;

        /// <summary>
        /// Seznam založených subjektů pro přepínač v pracovním panelu
        /// </summary>
        private IReadOnlyList<SubjectItemViewModel> m_subjects;

        /// <summary>
        /// Seznam založených subjektů
        /// </summary>
        public IReadOnlyList<SubjectItemViewModel> Subjects
        {
            get => m_subjects;
            private set => SetField(ref m_subjects, value);
        }

        /// <summary>
        /// Zda lze přepnout aktivní subjekt – jen tehdy, když rozpracovaná účtenka neobsahuje žádnou položku
        /// </summary>
        public bool CanSwitchSubject => m_revenue.Items.Count == 0;

        /// <summary>
        /// Nápověda k přepínači subjektu v pracovním panelu
        /// </summary>
        public string SubjectToolTip => CanSwitchSubject
            ? "Přepnout subjekt, za který se vystavují účtenky (Ctrl+Shift+S)"
            : "Subjekt nelze přepnout, dokud rozpracovaná účtenka obsahuje položky. Účtenku vystavte nebo položky odeberte.";

        /// <summary>
        /// Rozvržení okna programu
        /// </summary>
        public MainWindowLayout Layout
        {
            get => m_layout;
            set => SetField(ref m_layout, value);
        }

        /// <summary>
        /// Vypočítá rozvržení okna programu podle jeho šířky
        /// </summary>
        /// <param name="windowWidth">Vnitřní šířka okna programu</param>
        public static MainWindowLayout GetLayout(double windowWidth)
        {
            // Both comparisons are strict. A width of 1025 gives Landscape, exactly 1024 gives
            // PortraitWide, and exactly 970 gives PortraitNarrow.
            if (windowWidth > LANDSCAPE_MIN_WIDTH)
            {
                return MainWindowLayout.Landscape;
            }
            else if (windowWidth > PORTRAIT_WIDE_MIN_WIDTH)
            {
                return MainWindowLayout.PortraitWide;
            }
            else
            {
                return MainWindowLayout.PortraitNarrow;
            }
        }

        /// <summary>
        /// Rozvržení okna programu
        /// </summary>
        private MainWindowLayout m_layout;

        /// <summary>
        /// Konstruktor nového viewmodelu
        /// </summary>
        /// <param name="revenue">Účtenka</param>
        /// <param name="appContext">Kontext aplikace</param>
        /// <param name="sharedData">Doposud zadané údaje propojené s prodejním místem</param>
        /// <param name="receiptService">Služba vystavení a tisku účtenky (výchoz ReceiptService; jako parametr kvůli testům)</param>
        public MainWindowViewModel(Revenue revenue, IAppContext appContext, SharedData sharedData, IReceiptService receiptService = null)
        {
            m_revenue = revenue ?? throw new ArgumentNullException(nameof(revenue));
            m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            if (sharedData == null)
            {
                throw new ArgumentNullException(nameof(sharedData));
            }
            // The item editor must exist first, because ResultView receives it.
            RevenueItemEdit = new RevenueItemEditViewModel(revenue, appContext, sharedData);
            // Whenever ResultView passes back a number, it goes into the item editor and the
            // drawer state is read again.
            ResultView = new ResultViewModel(revenue, receiptService ?? ReceiptService.CreateDefault(appContext), appContext.SubjectManager, appContext.DialogService, RevenueItemEdit, number =>
            {
                RevenueItemEdit.RevenueNumber = number;
                RefreshCashRegisterState();
            }, appContext.DeliveryService, appContext.QrCodeService);
            AddItemCommand = new RelayCommand(() => RevenueItemEdit.AddRevenueItem());
            OpenPreferencesCommand = new RelayCommand(OpenPreferences);
            OpenAboutCommand = new RelayCommand(() => m_appContext.WindowService.ShowAbout());
            OpenHelpCommand = new RelayCommand(() => m_appContext.WindowService.OpenUrl(HELP_URL));
            // A CommandParameter that is not a string becomes null and is ignored by
            // SwitchSubject.
            SwitchSubjectCommand = new RelayCommand(id => SwitchSubject(id as string), _ => CanSwitchSubject);
            OpenSubjectMenuCommand = new RelayCommand(() => SubjectMenuRequested?.Invoke());
            OpenSubjectsCommand = new RelayCommand(OpenSubjects);
            OpenUnsentReceiptsCommand = new RelayCommand(() => m_appContext.WindowService.ShowUnsentReceipts());
            OpenReceiptJournalCommand = new RelayCommand(() => m_appContext.WindowService.ShowReceiptJournal());
            OpenCashRegisterCommand = new RelayCommand(OpenCashRegister);
            ShowDeliveryWarningsCommand = new RelayCommand(ShowDeliveryWarnings);
            // Subjects and the drawer text are filled before any event is subscribed, so the bound
            // properties have values from the start.
            UpdateSubjects();
            RefreshCashRegisterState();
            var deliveryService = m_appContext.DeliveryService;
            // Without a delivery service the state is DeliveryState.Empty, so the delivery
            // properties never read a null state. The handler below is attached only when a
            // service exists.
            m_deliveryState = deliveryService?.State ?? DeliveryState.Empty;
            if (deliveryService != null)
            {
                // The handler reads the service's current State instead of data carried by the
                // event.
                deliveryService.StateChanged += (_, _) => UpdateDeliveryState(deliveryService.State);
            }
            m_appContext.PreferencesStore.Changed += OnPreferencesChanged;
            m_appContext.SubjectManager.ActiveSubjectChanged += OnActiveSubjectChanged;
            m_appContext.SubjectManager.SubjectsChanged += (_, _) => UpdateSubjects();
            ((INotifyCollectionChanged)m_revenue.Items).CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(CanSwitchSubject));
                OnPropertyChanged(nameof(SubjectToolTip));
            };
        }

        /// <summary>
        /// Zpracování změny aktuálních předvoleb
        /// </summary>
        private void OnPreferencesChanged(object sender, PreferencesChangedEventArgs e)
        {
            // A change of VAT-payer status drops the items entered so far. On the first
            // preferences (Old is null) nothing is cleared.
            if (e.Old != null && e.Old.IsVatPayer != e.New.IsVatPayer)
            {
                m_revenue.ClearItems();
            }
            RevenueItemEdit.UpdatePropertiesByPreferences();
            ResultView.UpdatePaymentMethods();
            RevenueItemEdit.RequestFocus();
            // The subject name in the panel and the title comes from the current preferences, so
            // it is refreshed here.
            UpdateSubjects();
        }

        /// <summary>
        /// Zpracování přepnutí aktivního subjektu
        /// </summary>
        private void OnActiveSubjectChanged(object sender, ActiveSubjectChangedEventArgs e)
        {
            m_appContext.QrCodeService.Hide();
            UpdateSubjects();
            // The cash journal belongs to the active subject's context, so the drawer text is read
            // again after a switch.
            RefreshCashRegisterState();
        }

        /// <summary>
        /// Aktuální stav pokladny (hotovost od poslední závěrky) pro pracovní panel
        /// </summary>
        private string m_cashRegisterText;

        /// <summary>
        /// Stav pokladny (hotovost od poslední závěrky) pro pracovní panel
        /// </summary>
        public string CashRegisterText
        {
            get => m_cashRegisterText;
            private set
            {
                // The tooltip and the automation name are built from this text. They are announced
                // only when SetField reports a change.
                if (SetField(ref m_cashRegisterText, value))
                {
                    OnPropertyChanged(nameof(CashRegisterToolTip));
                    OnPropertyChanged(nameof(CashRegisterAutomationName));
                }
            }
        }

        /// <summary>
        /// Nápověda k otevření okna pokladny v pracovním panelu (aktuální stav + vysvětlení tlačítka)
        /// </summary>
        public string CashRegisterToolTip => CashRegisterText + Environment.NewLine +
            "Pokladna – stav hotovosti, vklad a výběr hotovosti, uzávěrka.";

        /// <summary>
        /// Popisek tlačítka pokladny pro lupu v Inspect (název + aktuální stav)
        /// </summary>
        public string CashRegisterAutomationName => "Pokladna – " + CashRegisterText;

        /// <summary>
        /// Zjistí stav pokladny a aktualizuje pracovní panel a okno pokladny
        /// </summary>
        public void RefreshCashRegisterState()
        {
            // Any failure while reading the journal becomes panel text. The constructor and the
            // event handlers calling this method never throw because of it.
            try
            {
                CashRegisterText = CashRegisterViewModel.GetStateText(
                    m_appContext.SubjectManager.ActiveContext.Journal.GetCashState());
            }
            catch (Exception ex)
            {
                CashRegisterText = "Stav pokladny nelze zjistit: " + ex.Message;
            }
        }

        /// <summary>
        /// Požadavek o otevření okna pokladny
        /// </summary>
        private void OpenCashRegister()
        {
            m_appContext.WindowService.ShowCashRegister();
            // The state is read again after the window call returns, so changes made through that
            // window appear in the panel.
            RefreshCashRegisterState();
            RevenueItemEdit.RequestFocus();
        }

        /// <summary>
        /// Popis stáří do informačních popisů (den, dny, 5 dnů, hodina, hodiny, 5 hodin)
        /// </summary>
        public static string FormatAge(TimeSpan age)
        {
            // The cast truncates, so 1.9 days counts as 1 day. The Czech forms follow the count: 1
            // gives "den", 2–4 give "dny", 5 and more give "dní". The forms fit the text "starších
            // než".
            int days = (int)age.TotalDays;
            if (days >= 1)
            {
                return days == 1 ? "1 den" : days < 5 ? string.Format("{0} dny", days) : string.Format("{0} dní", days);
            }
            // Hours are rounded, not truncated, and never fall below 1. Math.Round uses banker's
            // rounding, so 2.5 h gives "2 hodiny" and 3.5 h gives "4 hodiny". 20 minutes gives "1
            // hodinu". Anything from 23.5 h up to just under one day gives "24 hodin", not "1
            // den". A negative age also lands here and gives "1 hodinu".
            int hours = Math.Max(1, (int)Math.Round(age.TotalHours));
            return hours == 1 ? "1 hodinu" : hours < 5 ? string.Format("{0} hodiny", hours) : string.Format("{0} hodin", hours);
        }

        /// <summary>
        /// Zobrazí varování od odesílaných účtenek (s možností potvrdit a skrýt)
        /// </summary>
        private void ShowDeliveryWarnings()
        {
            IDeliveryService service = m_appContext.DeliveryService;
            if (service == null)
            {
                return;
            }
            // When no warnings remain, no dialog is shown. The state is only refreshed so the
            // warning button can disappear.
            var warnings = service.GetWarnings();
            if (warnings.Count == 0)
            {
                UpdateDeliveryState(service.State);
                return;
            }
            List<string> lines = new List<string>();
            lines.Add("Služba při odeslání účtenek vrátila varování:");
            lines.Add("");
            foreach (UnsentDelivery warning in warnings)
            {
                lines.Add(DeliveryService.GetTargetName(warning.Delivery.Target) + " – " +
                    warning.SubjectName + ", účtenka " + warning.Overview.ReceiptNumber +
                    string.Format(" ({0:d. M. yyyy H:mm}):", warning.Overview.IssuedAt));
                lines.Add(warning.Delivery.Warning);
                lines.Add("");
            }
            lines.Add("Varování neznamenají, že účtenka nebyla odeslaná – upozorňují na možný problém v údajích nebo nastavení.");
            lines.Add("Potvrdit varování a skrýt je (OK), nebo je ponechat zobrazené (Storno)?");
            // Storno leaves every warning unacknowledged and still shown.
            if (!m_appContext.DialogService.Confirm(string.Join(Environment.NewLine, lines), "Varování z odeslání účtenek"))
            {
                return;
            }
            try
            {
                // Only the keys of the warnings listed in the dialog are acknowledged. Warnings
                // that arrive while the dialog is open stay pending.
                service.AcknowledgeWarnings(warnings.Select(warning => warning.Key));
            }
            catch (Exception ex)
            {
                // An acknowledgement failure is shown to the user and not rethrown.
                m_appContext.DialogService.ShowError("Varování se nepodařilo potvrdit: " + ex.Message,
                    "Varování z odeslání účtenek");
            }
        }

        /// <summary>
        /// Zpracování změny stavu odesílání účtenek
        /// </summary>
        private void UpdateDeliveryState(DeliveryState state)
        {
            // A null state is stored as Empty. Every property computed from m_deliveryState must
            // be announced here, or its binding keeps the old value.
            m_deliveryState = state ?? DeliveryState.Empty;
            OnPropertyChanged(nameof(DeliveryState));
            OnPropertyChanged(nameof(HasUnsentReceipts));
            OnPropertyChanged(nameof(UnsentReceiptsText));
            OnPropertyChanged(nameof(DeliveryToolTip));
            OnPropertyChanged(nameof(HasDeliveryWarnings));
            OnPropertyChanged(nameof(DeliveryWarningsText));
            OnPropertyChanged(nameof(DeliveryWarningsToolTip));
        }

        /// <summary>
        /// Aktualizuje seznam subjektů pro přepínač aktivního subjektu
        /// </summary>
        private void UpdateSubjects()
        {
            ISubjectManager manager = m_appContext.SubjectManager;
            // A new list is built each time, so the bound switcher receives a new reference. The
            // active entry is marked by comparing Ids.
            Subjects = manager.Subjects
                .Select(s => new SubjectItemViewModel(s.Id, s.Name, s.Id == manager.ActiveSubjectId))
                .ToList();
            // The active subject's name and the window title depend on the active subject's
            // preferences, so both are announced together with the list.
            OnPropertyChanged(nameof(ActiveSubjectName));
            OnPropertyChanged(nameof(WindowTitle));
        }

        /// <summary>
        /// Zpracování požadavku na přepnutí subjektu (z přepínače nebo Ctrl+Shift+S)
        /// </summary>
        private void SwitchSubject(string subjectId)
        {
            // An empty Id is ignored here, so the ArgumentException in TryActivateSubject is never
            // raised from the switcher. A blocked switch does nothing and shows no dialog.
            if (string.IsNullOrEmpty(subjectId) || !CanSwitchSubject)
            {
                return;
            }
            if (!TryActivateSubject(subjectId, out string error))
            {
                m_appContext.DialogService.ShowError(error, SWITCH_SUBJECT_CAPTION);
            }
            // Focus goes back to the item editor whether or not the switch succeeded.
            RevenueItemEdit.RequestFocus();
        }

        /// <summary>
        /// Titulek dialogu o nepřepnutelném aktivním subjektu
        /// </summary>
        public const string SWITCH_SUBJECT_CAPTION = "Přepnutí subjektu";

        /// <summary>
        /// Aktivuje subjekt podle Id (pásek subjektů, nabídka přepínače i požadavek z příkazové řádky)
        /// </summary>
        /// <param name="subjectId">Id aktivovaného subjektu</param>
        /// <param name="error">Popis chyby při neúspěchu</param>
        /// <returns>True, když je subjekt aktivovaný</returns>
        /// <exception cref="ArgumentException">Není zadané Id subjektu</exception>
        public bool TryActivateSubject(string subjectId, out string error)
        {
            // On success error stays null. It is set only on the two failure paths.
            error = null;
            if (string.IsNullOrEmpty(subjectId))
            {
                throw new ArgumentException("Zadejte Id subjektu.", nameof(subjectId));
            }
            ISubjectManager manager = m_appContext.SubjectManager;
            // Asking for the already active subject succeeds even when the receipt has items. This
            // check must stay before the CanSwitchSubject test.
            if (subjectId == manager.ActiveSubjectId)
            {
                return true;
            }
            if (!CanSwitchSubject)
            {
                error = "Subjekt nelze přepnout – rozpracovaná účtenka obsahuje položky." +
                    " Dokončete ji nebo ji zrušte.";
                return false;
            }
            try
            {
                manager.Activate(subjectId);
                return true;
            }
            catch (Exception ex)
            {
                error = "Subjekt se nepodařilo přepnout. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Připraví rozpracovanou účtenku podle požadavku z příkazové řádky a aktivuje cílový subjekt
        /// (nevystavuje ji). Neprázdnou rozpracovanou účtenku nahradí a (je-li to vyžádané) jiný subjekt
        /// přepne jen se souhlasem uživatele v dialogu.
        /// </summary>
        /// <param name="request">Požadavek již normalizovaný a ověřený před zobrazením</param>
        /// <param name="confirmSubjectSwitch">true, když se má před přepnutím subjektu zeptat i v běžném provozu</param>
        /// <returns>Stav přípravy účtenky</returns>
        /// <exception cref="ArgumentNullException">Není zadán požadavek</exception>
        public ReceiptResult PrepareReceipt(ReceiptRequestValidation request, bool confirmSubjectSwitch = false)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // An invalid request returns before any dialog, switch or clearing, so nothing in the
            // window changes.
            if (!request.IsValid)
            {
                return ReceiptResult.InvalidInput(request.Errors, request.SubjectId);
            }
            ISubjectManager manager = m_appContext.SubjectManager;

            // A receipt with items is exactly the case where switching is blocked, so this equals
            // Items.Count > 0.
            bool hasItems = !CanSwitchSubject;
            bool isOtherSubject = request.SubjectId != manager.ActiveSubjectId;
            // The dialog appears only when items would be lost, or when the caller asked for
            // confirmation and the target is not active. Otherwise, with an empty receipt, the
            // subject is switched without asking. Short-circuit evaluation means ConfirmReplace
            // runs only when one of these holds.
            if ((hasItems || (confirmSubjectSwitch && isOtherSubject)) && !ConfirmReplace(request.SubjectId, hasItems, isOtherSubject))
            {
                // A rejection reports the subject that is still active, not the requested one.
                return new ReceiptResult(ReceiptResultStatus.Rejected,
                    new[] { hasItems ? "Uživatel odmítl nahradit rozpracovanou účtenku." : "Uživatel odmítl přepnout subjekt." },
                    null, manager.ActiveSubjectId, null);
            }

            try
            {
                // Activation comes before clearing. If it throws, the current items stay and the
                // result carries the requested subject Id.
                manager.Activate(request.SubjectId);
            }
            catch (Exception ex)
            {
                return new ReceiptResult(ReceiptResultStatus.IssueFailed,
                    new[] { "Subjekt se nepodařilo přepnout. " + ex.Message },
                    null, request.SubjectId, null);
            }

            // Items are cleared only after a successful switch. They are cleared whether or not
            // the target subject was already active.
            m_revenue.ClearItems();
            RevenueItemEdit.LoadItems(request.RevenueType, request.Items);
            return ReceiptResult.Prepared(request.SubjectId);
        }

        /// <summary>
        /// Zeptá se uživatele, zda má z požadavku z příkazové řádky nahradit rozpracovanou účtenku
        /// a (bylo-li to vyžádané) přepnout subjekt
        /// </summary>
        /// <param name="subjectId">Cílový subjekt požadavku</param>
        /// <param name="hasItems">Zda je rozpracovaná účtenka neprázdná</param>
        /// <param name="isOtherSubject">Zda cílový subjekt není aktivní</param>
        /// <returns>True, když uživatel souhlasí</returns>
        private bool ConfirmReplace(string subjectId, bool hasItems, bool isOtherSubject)
        {
            ISubjectManager manager = m_appContext.SubjectManager;
            string message = "Z příkazové řádky přišel požadavek na novou účtenku.";
            if (hasItems)
            {
                message += Environment.NewLine + Environment.NewLine + string.Format(
                    "Rozpracovaná účtenka obsahuje položky ({0}) – nahrazením se odeberou.", m_revenue.Items.Count);
            }
            if (isOtherSubject)
            {
                // This lookup is outside PrepareReceipt's try block, so an exception here reaches
                // the caller of PrepareReceipt.
                var target = manager.GetContext(subjectId);
                string targetName = target.PreferencesStore.Current.SubjectName;
                message += Environment.NewLine + Environment.NewLine +
                    "Aktivní subjekt se přepne z „" + ActiveSubjectName + "“ na „" + targetName + "“.";
            }
            message += Environment.NewLine + Environment.NewLine +
                (hasItems ? "Chcete rozpracovanou účtenku nahradit účtenkou z požadavku?" :
                "Chcete přepnout subjekt a připravit účtenku z požadavku?") +
                " Pokud vyberete Storno, požadavek se odmítne a účtenka i subjekt zůstanou beze změny.";
            return m_appContext.DialogService.Confirm(message, "Požadavek z příkazové řádky");
        }

        /// <summary>
        /// Aktualizuje číslo účtenky v rozpracované účtence po změně prodejního místa
        /// (aby se získané číslo rovnou propsalo i do údajů účtenky, ne jen do editoru položek)
        /// </summary>
        /// <param name="subjectId">Id subjektu, kterého se změna čísla účtenky týká</param>
        public void RefreshRevenueNumber(string subjectId)
        {
            // A change for a subject other than the active one, or with a null Id, is ignored.
            // Otherwise the number is written to both the editor and the revenue, so the two
            // agree.
            if (subjectId == null || subjectId != m_appContext.SubjectManager.ActiveSubjectId)
            {
                return;
            }
            string number = m_appContext.PreferencesStore.Current.DisplayReceiptNumber;
            RevenueItemEdit.RevenueNumber = number;
            m_revenue.RevenueNumber = number;
            RefreshCashRegisterState();
        }

        /// <summary>
        /// Požadavek o otevření správy subjektů
        /// </summary>
        private void OpenSubjects()
        {
            // The windows receive whether switching is currently allowed, so they can respect a
            // receipt with items.
            m_appContext.WindowService.ShowSubjects(CanSwitchSubject, true);
            RevenueItemEdit.RequestFocus();
        }

        /// <summary>
        /// Požadavek o otevření daného okna pro nastavení
        /// </summary>
        private void OpenPreferences()
        {
            m_appContext.WindowService.ShowPreferences(CanSwitchSubject);
            RevenueItemEdit.RequestFocus();
        }
    }
}
