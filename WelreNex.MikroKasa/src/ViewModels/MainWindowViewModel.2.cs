using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using WelreNex.MikroKasa.CommandLine;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
	/// <summary>
	/// ViewModel hlavního okna.
	/// </summary>
	public sealed class MainWindowViewModel : ViewModelBase
	{
		private const string HELP_URL = "https://help.example/mikrokasa-napoveda";
		private const string APP_CAPTION = "mikroKASA";

		/// <summary>
		/// Text označující přenosnou verzi v názvu okna.
		/// </summary>
		public const string PORTABLE_CAPTION = "přenosná verze";

		/// <summary>
		/// Minimální šířka okna pro breviář vedle položek.
		/// </summary>
		private const double LANDSCAPE_MIN_WIDTH = 1024;

		/// <summary>
		/// Minimální šířka okna pro dvousloupcový breviář.
		/// </summary>
		private const double PORTRAIT_WIDE_MIN_WIDTH = 970;

		/// <summary>
		/// Doklad (účtenka) – model.
		/// </summary>
		private readonly Revenue m_revenue;

		/// <summary>
		/// Kontext aplikace.
		/// </summary>
		private readonly IAppContext m_appContext;

		/// <summary>
		/// Aktuální uspořádání okna.
		/// </summary>
		private MainWindowLayout m_layout;

		/// <summary>
		/// Dostupné subjekty pro přepnutí.
		/// </summary>
		private IReadOnlyList<SubjectItemViewModel> m_subjects;

		/// <summary>
		/// Stav odesílání neodeslaných účtenek.
		/// </summary>
		private DeliveryState m_deliveryState;

		/// <summary>
		/// Text ukazatele stavu pokladny.
		/// </summary>
		private string m_cashRegisterText;

		/// <summary>
		/// Konstruktor.
		/// </summary>
		/// <param name="revenue">Doklad (účtenka).</param>
		/// <param name="appContext">Kontext aplikace.</param>
		/// <param name="sharedData">Data sdílená mezi okny.</param>
		/// <param name="receiptService">Služba pro vystavení účtenky; <c>null</c> = výchozí implementace.</param>
		public MainWindowViewModel(Revenue revenue, IAppContext appContext, SharedData sharedData, IReceiptService receiptService = null)
		{
			m_revenue = revenue ?? throw new ArgumentNullException(nameof(revenue));
			m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
			if (sharedData == null) {
				throw new ArgumentNullException(nameof(sharedData));
			}
			// RevenueItemEdit has to exist before ResultView is built, because ResultView receives
			// it and the number callback below writes to it.
			RevenueItemEdit = new RevenueItemEditViewModel(revenue, appContext, sharedData);
			ResultView = new ResultViewModel(
				revenue,
				receiptService ?? ReceiptService.CreateDefault(appContext),
				appContext.SubjectManager,
				appContext.DialogService,
				RevenueItemEdit,
				revenueNumber => {
					// Whenever ResultView reports a revenue number, the edit area takes it over
					// and the cash indicator is read again.
					RevenueItemEdit.RevenueNumber = revenueNumber;
					RefreshCashRegisterState();
				},
				appContext.DeliveryService);
			AddItemCommand = new RelayCommand(() => RevenueItemEdit.AddRevenueItem());
			OpenPreferencesCommand = new RelayCommand(OpenPreferences);
			OpenAboutCommand = new RelayCommand(() => m_appContext.WindowService.ShowAbout());
			OpenHelpCommand = new RelayCommand(() => m_appContext.WindowService.OpenUrl(HELP_URL));
			// A parameter that is not a string arrives as null, and SwitchSubject then does
			// nothing. Whether the command can run follows CanSwitchSubject.
			SwitchSubjectCommand = new RelayCommand(id => SwitchSubject(id as string), _ => CanSwitchSubject);
			OpenSubjectMenuCommand = new RelayCommand(() => SubjectMenuRequested?.Invoke());
			OpenSubjectsCommand = new RelayCommand(OpenSubjects);
			OpenUnsentReceiptsCommand = new RelayCommand(() => m_appContext.WindowService.ShowUnsentReceipts());
			OpenReceiptJournalCommand = new RelayCommand(() => m_appContext.WindowService.ShowReceiptJournal());
			OpenCashRegisterCommand = new RelayCommand(OpenCashRegister);
			ShowDeliveryWarningsCommand = new RelayCommand(ShowDeliveryWarnings);
			// Initial values are set before the subscriptions below, so the events only have to
			// keep them current.
			UpdateSubjects();
			RefreshCashRegisterState();
			var deliveryService = m_appContext.DeliveryService;
			// The delivery service is optional. Without it the state stays Empty and every
			// delivery indicator shows zero.
			m_deliveryState = deliveryService?.State ?? DeliveryState.Empty;
			if (deliveryService is not null) {
				// The handler reads State from the service when the event fires, not from the
				// event arguments.
				deliveryService.StateChanged += (_, _) => UpdateDeliveryState(deliveryService.State);
			}
			m_appContext.PreferencesStore.Changed += OnPreferencesChanged;
			m_appContext.SubjectManager.ActiveSubjectChanged += OnActiveSubjectChanged;
			m_appContext.SubjectManager.SubjectsChanged += (_, _) => UpdateSubjects();
			// Data mohla do rozpracované účtenky přijít z příkazové řádky až po vytvoření ViewModelu.
			((INotifyCollectionChanged)m_revenue.Items).CollectionChanged += (_, _) => {
				// Both properties are computed from Items.Count, so they are raised on every
				// change of the draft's items.
				OnPropertyChanged(nameof(CanSwitchSubject));
				OnPropertyChanged(nameof(SubjectToolTip));
			};
		}

		/// <summary>
		/// Doklad (účtenka).
		/// </summary>
		public Revenue Revenue => m_revenue;

		/// <summary>
		/// ViewModel oblasti s přidaným dokladem (částí vlevo).
		/// </summary>
		public RevenueItemEditViewModel RevenueItemEdit
		{
			get;
		}

		/// <summary>
		/// ViewModel oblasti výsledků (breviáře).
		/// </summary>
		public ResultViewModel ResultView
		{
			get;
		}

		/// <summary>
		/// Příkaz pro přidání položky.
		/// </summary>
		public RelayCommand AddItemCommand
		{
			get;
		}

		/// <summary>
		/// Příkaz pro vystavení účtenky preferovaným způsobem = podle klávesové zkratky.
		/// </summary>
		public ICommand PayDefaultCommand => ResultView.PayDefaultCommand;

		/// <summary>
		/// Příkaz pro vystavení účtenky konkrétním způsobem úhrady = podle parametru.
		/// </summary>
		public ICommand PayCommand => ResultView.PayCommand;

		/// <summary>
		/// Příkaz na zobrazení okna nastavení.
		/// </summary>
		public RelayCommand OpenPreferencesCommand
		{
			get;
		}

		/// <summary>
		/// Příkaz na zobrazení dialogu O programu.
		/// </summary>
		public RelayCommand OpenAboutCommand
		{
			get;
		}

		/// <summary>
		/// Příkaz na otevření nápovědy v prohlížeči.
		/// </summary>
		public RelayCommand OpenHelpCommand
		{
			get;
		}

		/// <summary>
		/// Příkaz na přepnutí aktivního subjektu (parametr = ID subjektu).
		/// </summary>
		public RelayCommand SwitchSubjectCommand
		{
			get;
		}

		/// <summary>
		/// Příkaz na otevření rozbalovacího menu pro přepínání subjektů.
		/// </summary>
		public RelayCommand OpenSubjectMenuCommand
		{
			get;
		}

		/// <summary>
		/// Příkaz na otevření okna pro správu subjektů.
		/// </summary>
		public RelayCommand OpenSubjectsCommand
		{
			get;
		}

		/// <summary>
		/// Příkaz na otevření okna s neodeslanými účtenkami.
		/// </summary>
		public RelayCommand OpenUnsentReceiptsCommand
		{
			get;
		}

		/// <summary>
		/// Příkaz na otevření okna s evidencí vystavených účtenek.
		/// </summary>
		public RelayCommand OpenReceiptJournalCommand
		{
			get;
		}

		/// <summary>
		/// Příkaz na otevření okna pokladny.
		/// </summary>
		public RelayCommand OpenCashRegisterCommand
		{
			get;
		}

		/// <summary>
		/// Text ukazatele stavu pokladny pro aktivní subjekt.
		/// </summary>
		public string CashRegisterText
		{
			get => m_cashRegisterText;
			private set {
				// SetField reports true only for a changed value, so the tooltip and automation
				// name are raised only then.
				if (SetField(ref m_cashRegisterText, value)) {
					OnPropertyChanged(nameof(CashRegisterToolTip));
					OnPropertyChanged(nameof(CashRegisterAutomationName));
				}
			}
		}

		/// <summary>
		/// Nápověda ukazatele pokladny.
		/// </summary>
		public string CashRegisterToolTip => $"{CashRegisterText}{Environment.NewLine}Pokladna – stav hotovosti, vklad a výběr hotovosti, uzávěrka.";

		/// <summary>
		/// Název pokladny pro automation / čtečky obrazovky (zrakově postižení).
		/// </summary>
		public string CashRegisterAutomationName => $"Pokladna – {CashRegisterText}";

		/// <summary>
		/// Událost pro zobrazení rozbalovacího menu pro přepínání subjektů.
		/// </summary>
		public event Action SubjectMenuRequested;

		/// <summary>
		/// Příkaz na zobrazení varování z odesílání.
		/// </summary>
		public RelayCommand ShowDeliveryWarningsCommand
		{
			get;
		}

		/// <summary>
		/// Stav odesílání neodeslaných účtenek.
		/// </summary>
		public DeliveryState DeliveryState => m_deliveryState;

		/// <summary>
		/// Jsou nějaké neodeslané účtenky?
		/// </summary>
		public bool HasUnsentReceipts => m_deliveryState.UnsentCount > 0;

		/// <summary>
		/// Text ukazatele neodeslaných účtenek.
		/// </summary>
		public string UnsentReceiptsText
		{
			get {
				int immediate = m_deliveryState.OverdueCount;
				// Example: 7 unsent, 2 overdue gives "Neodesláno: 7 (starých: 2)". With 0 overdue
				// it gives "Neodesláno: 7".
				return immediate > 0 ? $"Neodesláno: {m_deliveryState.UnsentCount} (starých: {immediate})" : $"Neodesláno: {m_deliveryState.UnsentCount}";
			}
		}

		/// <summary>
		/// Nápověda ukazatele neodeslaných účtenek.
		/// </summary>
		public string DeliveryToolTip
		{
			get {
				// The field is read once, so every line comes from the same state object.
				DeliveryState state = m_deliveryState;
				var lines = new List<string> {
					"Účtenky, které se zatím nepodařilo odeslat (EET, prireTra).",
					UnsentReceiptsText,
					$"Čeká na odeslání: {state.PendingCount}"
				};
				if (state.FailedCount > 0) {
					lines.Add($"Odmítnuto službou (trvalá chyba): {state.FailedCount}");
				}
				if (state.ActionRequiredCount > 0) {
					lines.Add($"Vyžaduje zásah (např. chybí certifikát nebo přihlašovací údaje): {state.ActionRequiredCount}");
				}
				if (state.OverdueCount > 0) {
					lines.Add(state.OverdueAge is TimeSpan age
						? $"Z toho starších než {FormatAge(age)}: {state.OverdueCount}"
						: $"Z toho starých: {state.OverdueCount}");
				}
				if (!String.IsNullOrEmpty(state.LastError)) {
					lines.Add("Poslední chyba: " + state.LastError);
				}
				// The empty line separates the counts from the closing hint.
				lines.Add(string.Empty);
				lines.Add(state.IsSending
					? "Probíhá odesílání…"
					: "Program odeslání opakuje automaticky. Kliknutím otevřete okno Neodeslané účtenky, kde je odešlete hned (i odmítnuté – např. po opravě nastavení).");
				return string.Join(Environment.NewLine, lines);
			}
		}

		/// <summary>
		/// Je dostupné nějaké varování z odesílání?
		/// </summary>
		public bool HasDeliveryWarnings => m_deliveryState.WarningCount > 0;

		/// <summary>
		/// Text ukazatele varování z odesílání.
		/// </summary>
		public string DeliveryWarningsText
		{
			get {
				// With no warning targets a generic label is used. Otherwise the target names are
				// joined with "/", e.g. two targets and 3 warnings give "A/B: varování (3)".
				string names = m_deliveryState.WarningTargets.Count == 0
					? "Odeslání"
					: String.Join("/", m_deliveryState.WarningTargets.Select(DeliveryService.GetTargetName));
				return $"{names}: varování ({m_deliveryState.WarningCount})";
			}
		}

		/// <summary>
		/// Nápověda ukazatele varování z odesílání.
		/// </summary>
		public string DeliveryWarningsToolTip => $"{DeliveryWarningsText}{Environment.NewLine}Služba vrátila k odeslaným účtenkám varování. Kliknutím zobrazíte podrobnosti a varování potvrdíte.";

		/// <summary>
		/// Popisek titulku okna.
		/// </summary>
		public string WindowTitle
		{
			get {
				// A missing DataLocation counts as a non-portable installation.
				bool isPortable = m_appContext.DataLocation?.IsPortable ?? false;
				return isPortable
					? $"mikroKASA ({PORTABLE_CAPTION}) – {ActiveSubjectName}"
					: $"mikroKASA – {ActiveSubjectName}";
			}
		}

		/// <summary>
		/// Název aktivního subjektu.
		/// </summary>
		public string ActiveSubjectName => m_appContext.PreferencesStore.Current.SubjectName;

		/// <summary>
		/// Dostupné subjekty pro přepnutí.
		/// </summary>
		public IReadOnlyList<SubjectItemViewModel> Subjects
		{
			get => m_subjects;
			private set => SetField(ref m_subjects, value);
		}

		/// <summary>
		/// Lze přepnout aktivní subjekt (rozpracovaná účtenka je prázdná)?
		/// </summary>
		public bool CanSwitchSubject => m_revenue.Items.Count == 0;

		/// <summary>
		/// Nápověda pro menu přepínání subjektu.
		/// </summary>
		public string SubjectToolTip => CanSwitchSubject
			? "Přepnout subjekt, za který se vystavují účtenky (Ctrl+Shift+S)"
			: "Subjekt nelze přepnout, dokud rozpracovaná účtenka obsahuje položky. Účtenku vystavte nebo položky odeberte.";

		/// <summary>
		/// Titulek nabídky/dialogu pro přepnutí subjektu.
		/// </summary>
		public const string SWITCH_SUBJECT_CAPTION = "Přepnutí subjektu";

		/// <summary>
		/// Aktuální uspořádání okna.
		/// </summary>
		public MainWindowLayout Layout
		{
			get => m_layout;
			set => SetField(ref m_layout, value);
		}

		/// <summary>
		/// Určuje uspořádání okna pro danou šířku.
		/// </summary>
		public static MainWindowLayout GetLayout(double windowWidth)
		{
			// Both comparisons are strict. 1024 gives PortraitWide, 970 gives PortraitNarrow and
			// 1200 gives Landscape.
			return windowWidth > LANDSCAPE_MIN_WIDTH ? MainWindowLayout.Landscape :
				windowWidth > PORTRAIT_WIDE_MIN_WIDTH ? MainWindowLayout.PortraitWide :
				MainWindowLayout.PortraitNarrow;
		}

		/// <summary>
		/// Po změně nastavení aktualizuji odpovídající části okna.
		/// </summary>
		private void OnPreferencesChanged(object sender, PreferencesChangedEventArgs e)
		{
			// Při změně plátcovství DPH se rozpracovaný doklad vyčistí.
			if (e.Old != null && e.Old.IsVatPayer != e.New.IsVatPayer) {
				m_revenue.ClearItems();
			}
			// The subject list is reloaded last, so ActiveSubjectName and WindowTitle pick up a
			// changed subject name.
			RevenueItemEdit.UpdatePropertiesByPreferences();
			ResultView.UpdatePaymentMethods();
			RevenueItemEdit.RequestFocus();
			UpdateSubjects();
		}

		/// <summary>
		/// Po přepnutí aktivního subjektu se obnoví seznam subjektů.
		/// </summary>
		private void OnActiveSubjectChanged(object sender, ActiveSubjectChangedEventArgs e)
		{
			m_appContext.QrCodeService.Hide();
			UpdateSubjects();
			RefreshCashRegisterState();
		}

		/// <summary>
		/// Obnoví text ukazatele stavu pokladny.
		/// </summary>
		public void RefreshCashRegisterState()
		{
			// Any failure reading the journal turns into indicator text. It never propagates into
			// the constructor or the event handlers that call this.
			try {
				var state = m_appContext.SubjectManager.ActiveContext.Journal.GetCashState();
				CashRegisterText = CashRegisterViewModel.GetStateText(state);
			} catch (Exception ex) {
				CashRegisterText = "Stav pokladny nelze zjistit: " + ex.Message;
			}
		}

		private void OpenCashRegister()
		{
			// The state is read again after ShowCashRegister returns, so changes made in that
			// window show in the indicator.
			m_appContext.WindowService.ShowCashRegister();
			RefreshCashRegisterState();
			RevenueItemEdit.RequestFocus();
		}

		/// <summary>
		/// Formátuje stáří ("5 hodin", "3 dny") – stejně v hlavním okně i v okně neodeslaných.
		/// </summary>
		public static string FormatAge(TimeSpan age)
		{
			// Days are truncated, not rounded. For example, 1.9 days gives "1 den" and 2.9 days
			// gives "2 dny". The word form follows the count: 1, 2–4, then 5 and more.
			int days = (int)age.TotalDays;
			if (days >= 1) {
				return days == 1 ? "1 den" : days >= 5 ? days + " dní" : days + " dny";
			}
			// Below one day the hours are rounded with a floor of 1. So 20 minutes gives "1
			// hodinu", 4.6 hours gives "5 hodin", and 23.6 hours gives "24 hodin". A negative age
			// also ends up as "1 hodinu".
			int hours = Math.Max(1, (int)Math.Round(age.TotalHours));
			return hours == 1 ? "1 hodinu" : hours >= 5 ? hours + " hodin" : hours + " hodiny";
		}

		/// <summary>
		/// Zobrazí varování z odesílání účtenek a nabídne jejich potvrzení.
		/// </summary>
		private void ShowDeliveryWarnings()
		{
			IDeliveryService deliveryService = m_appContext.DeliveryService;
			if (deliveryService == null) {
				return;
			}
			IReadOnlyList<UnsentDelivery> warnings = deliveryService.GetWarnings();
			// Only the indicator is refreshed here, and no dialog is shown.
			if (warnings.Count == 0) {
				// Varování mezitím zmizela (potvrzená v jiném okně) = jen obnovím ukazatel.
				UpdateDeliveryState(deliveryService.State);
				return;
			}
			var lines = new List<string>
			{
				"Služba při odeslání účtenek vrátila varování:",
				string.Empty
			};
			foreach (UnsentDelivery warning in warnings) {
				lines.Add($"{DeliveryService.GetTargetName(warning.Delivery.Target)} – {warning.SubjectName}, účtenka {warning.Overview.ReceiptNumber} ({warning.Overview.IssuedAt:d. M. yyyy H:mm}):");
				lines.Add(warning.Delivery.Warning);
				lines.Add(string.Empty);
			}
			lines.Add("Varování neznamenají, že účtenka nebyla odeslaná – upozorňují na možný problém v údajích nebo nastavení.");
			lines.Add("Potvrdit varování a skrýt je (OK), nebo je ponechat zobrazené (Storno)?");
			// Cancel leaves the warnings unacknowledged, so the indicator keeps showing them.
			if (!m_appContext.DialogService.Confirm(String.Join(Environment.NewLine, lines), "Varování z odeslání účtenek")) {
				return;
			}
			try {
				// Only the keys from the list shown in the dialog are acknowledged. Warnings that
				// arrive while the dialog is open stay pending.
				deliveryService.AcknowledgeWarnings(warnings.Select(warning => warning.Key));
			} catch (Exception ex) {
				m_appContext.DialogService.ShowError("Varování se nepodařilo potvrdit: " + ex.Message, "Varování z odeslání účtenek");
			}
		}

		private void UpdateDeliveryState(DeliveryState state)
		{
			// A null state is treated as Empty. Every dependent property is computed from this
			// field, so all of them are raised.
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
		/// Znovu načte subjekty a upozorní na změnu popisků závislých vlastností.
		/// </summary>
		private void UpdateSubjects()
		{
			ISubjectManager subjectManager = m_appContext.SubjectManager;
			// A new list is built on each call. The active flag reflects ActiveSubjectId at that
			// moment.
			Subjects = subjectManager.Subjects
				.Select(s => new SubjectItemViewModel(s.Id, s.Name, s.Id == subjectManager.ActiveSubjectId))
				.ToList();
			OnPropertyChanged(nameof(ActiveSubjectName));
			OnPropertyChanged(nameof(WindowTitle));
		}

		/// <summary>
		/// Přepne aktivní subjekt podle požadavku z nabídky nebo klávesové zkratky.
		/// </summary>
		private void SwitchSubject(string subjectId)
		{
			// Unlike TryActivateSubject, invalid input or a non-empty draft is ignored silently
			// here.
			if (String.IsNullOrEmpty(subjectId) || !CanSwitchSubject) {
				return;
			}
			if (!TryActivateSubject(subjectId, out string error)) {
				m_appContext.DialogService.ShowError(error, SWITCH_SUBJECT_CAPTION);
			}
			// Focus goes back to the draft whether or not the switch succeeded.
			RevenueItemEdit.RequestFocus();
		}

		/// <summary>
		/// Přepne aktivní subjekt bez chybové hlášky a bez přenesení focusu. Vyhazuje výjimky.
		/// </summary>
		/// <param name="subjectId">Id subjektu, na který se přepíná.</param>
		/// <param name="error">Text chyby, když se nepodařilo přepnout.</param>
		/// <returns>Podařilo se subjekt přepnout?</returns>
		public bool TryActivateSubject(string subjectId, out string error)
		{
			error = null;
			// An empty Id is treated as a caller error and throws instead of returning false.
			if (String.IsNullOrEmpty(subjectId)) {
				throw new ArgumentException("Zadejte Id subjektu.", nameof(subjectId));
			}
			ISubjectManager subjectManager = m_appContext.SubjectManager;
			// Staying on the active subject succeeds even when the draft has items.
			if (subjectId == subjectManager.ActiveSubjectId) {
				return true;
			}
			if (!CanSwitchSubject) {
				error = "Subjekt nelze přepnout – rozpracovaná účtenka obsahuje položky. Dokončete ji nebo ji zrušte.";
				return false;
			}
			try {
				subjectManager.Activate(subjectId);
			} catch (Exception ex) {
				error = "Subjekt se nepodařilo přepnout. " + ex.Message;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Převede platný požadavek na účtenku do rozpracovaného dokladu.
		/// Vyhazuje výjimky.
		/// </summary>
		/// <param name="request">Validovaný požadavek na účtenku.</param>
		/// <param name="confirmSubjectSwitch">
		/// <c>true</c> = přepnutí na jiný subjekt se má potvrdit dotazem; <c>false</c> = přepne se rovnou.
		/// Nahrazení rozpracované účtenky se vždy potvrzuje.
		/// </param>
		/// <returns>Výsledek zpracování požadavku.</returns>
		public ReceiptResult PrepareReceipt(ReceiptRequestValidation request, bool confirmSubjectSwitch = false)
		{
			if (request == null) {
				throw new ArgumentNullException(nameof(request));
			}
			if (!request.IsValid) {
				return ReceiptResult.InvalidInput(request.Errors, request.SubjectId);
			}
			ISubjectManager subjectManager = m_appContext.SubjectManager;
			// A draft with items is always confirmed before being replaced. A subject switch alone
			// is confirmed only when confirmSubjectSwitch is set.
			bool needReplace = !CanSwitchSubject;
			bool needSwitch = request.SubjectId != subjectManager.ActiveSubjectId;
			if (needReplace || (confirmSubjectSwitch && needSwitch)) {
				if (!ConfirmReplace(request.SubjectId, needReplace, needSwitch)) {
					return new ReceiptResult(ReceiptResultStatus.Rejected,
						new[] { needReplace ? "Uživatel odmítl nahradit rozpracovanou účtenku." : "Uživatel odmítl přepnout subjekt." },
						null, subjectManager.ActiveSubjectId);
				}
			}
			try {
				subjectManager.Activate(request.SubjectId);
			} catch (Exception ex) {
				return new ReceiptResult(ReceiptResultStatus.IssueFailed,
					new[] { "Subjekt se nepodařilo přepnout. " + ex.Message },
					null, request.SubjectId);
			}
			// The draft is cleared only after activation succeeds. A rejected request or a failed
			// switch leaves both the draft and the active subject unchanged.
			m_revenue.ClearItems();
			RevenueItemEdit.LoadItems(request.RevenueType, request.Items);
			return ReceiptResult.Prepared(request.SubjectId);
		}

		/// <summary>
		/// Zeptá se uživatele, zda se smí přepnout aktivní subjekt / nahradit rozpracovaná účtenka.
		/// </summary>
		private bool ConfirmReplace(string subjectId, bool hasItems, bool isOtherSubject)
		{
			ISubjectManager subjectManager = m_appContext.SubjectManager;
			string message = "Z příkazové řádky přišel požadavek na novou účtenku.";
			if (hasItems) {
				message += Environment.NewLine + Environment.NewLine +
					$"Rozpracovaná účtenka obsahuje položky ({m_revenue.Items.Count}) – nahrazením se odeberou.";
			}
			if (isOtherSubject) {
				// The target name is read from that subject's own context. ActiveSubjectName still
				// names the current subject at this point.
				string targetName = subjectManager.GetContext(subjectId).PreferencesStore.Current.SubjectName;
				message += Environment.NewLine + Environment.NewLine +
					$"Aktivní subjekt se přepne z „{ActiveSubjectName}“ na „{targetName}“.";
			}
			message += Environment.NewLine + Environment.NewLine +
				(hasItems ? "Chcete rozpracovanou účtenku nahradit účtenkou z požadavku?" : "Chcete přepnout subjekt a připravit účtenku z požadavku?") +
				" Pokud vyberete Storno, požadavek se odmítne a účtenka i subjekt zůstanou beze změny.";
			return m_appContext.DialogService.Confirm(message, "Požadavek z příkazové řádky");
		}

		/// <summary>
		/// Obnoví pořadové číslo dokumentu ve svém ViewModelu i v <see cref="Revenue"/>.
		/// Pracuje pouze pro aktivní subjekt dokladu; pokud je doklad z jiného subjektu, nedělá nic.
		/// </summary>
		/// <param name="subjectId">Id subjektu, jehož se změna čísla týká.</param>
		public void RefreshRevenueNumber(string subjectId)
		{
			if (subjectId == null || subjectId != m_appContext.SubjectManager.ActiveSubjectId) {
				return;
			}
			// The number comes from the active subject's preferences. That is why the check above
			// ignores changes for any other subject.
			string revenueNumber = m_appContext.PreferencesStore.Current.DisplayReceiptNumber;
			// The edit area and the Revenue both get the same value, so the displayed number and
			// the document number match.
			RevenueItemEdit.RevenueNumber = revenueNumber;
			m_revenue.RevenueNumber = revenueNumber;
			RefreshCashRegisterState();
		}

		/// <summary>
		/// Otevře okno pro správu subjektů.
		/// </summary>
		private void OpenSubjects()
		{
			// The current CanSwitchSubject value is passed in, so the window gets whether the
			// draft is empty at the time it opens.
			m_appContext.WindowService.ShowSubjects(CanSwitchSubject, true);
			RevenueItemEdit.RequestFocus();
		}

		/// <summary>
		/// Otevře okno nastavení a po jeho zavření vrátí focus na doklad.
		/// </summary>
		private void OpenPreferences()
		{
			m_appContext.WindowService.ShowPreferences(CanSwitchSubject);
			RevenueItemEdit.RequestFocus();
		}
	}

	/// <summary>
	/// Pomocné metody pro editaci textu poznámky.
	/// </summary>
	public static class NoteEditing
	{
		/// <summary>
		/// Vloží <see cref="Environment.NewLine"/> na místo výběru v textu poznámky.
		/// </summary>
		/// <param name="text">Text poznámky.</param>
		/// <param name="selectionStart">Začátek nahrazovaného výběru.</param>
		/// <param name="selectionLength">Délka nahrazovaného výběru.</param>
		/// <param name="maxLength">
		/// Limit délky textu, nebo <c>0</c> = bez limitu. Při překročení se text nezmění.
		/// </param>
		/// <param name="result">Text po vložení.</param>
		/// <param name="caretIndex">Pozice kurzoru za vloženým odřádkováním.</param>
		/// <returns>Vložilo se odřádkování? Když <c>false</c>, smí se použít Enter jako běžné potvrzení.</returns>
		public static bool TryInsertNewLine(string text, int selectionStart, int selectionLength, int maxLength,
			out string result, out int caretIndex)
		{
			if (text == null) {
				text = String.Empty;
			}
			// Out-of-range input is clamped, not rejected. For "abc" with start 5 and length 2,
			// start becomes 3 and length becomes 0.
			selectionStart = Math.Max(0, Math.Min(selectionStart, text.Length));
			selectionLength = Math.Max(0, Math.Min(selectionLength, text.Length - selectionStart));
			// The selection is replaced, so its length is subtracted. Example: 9 characters, an
			// empty selection and a two-character newline give 11.
			int resultLength = text.Length - selectionLength + Environment.NewLine.Length;
			// A maxLength of 0 or below means no limit. With a limit of 10, the 11 characters from
			// the example above are refused.
			if (maxLength > 0 && resultLength > maxLength) {
				result = text;
				// On refusal the text is unchanged and the caret stays at the clamped start.
				// Returning false lets Enter act as a normal confirmation.
				caretIndex = selectionStart;
				return false;
			}
			result = text.Substring(0, selectionStart) + Environment.NewLine +
				text.Substring(selectionStart + selectionLength);
			// The caret lands right after the inserted newline, whatever its length on the
			// platform.
			caretIndex = selectionStart + Environment.NewLine.Length;
			return true;
		}
	}
}
