/*
 * Backs the receipt journal screen for one subject at a time. Each filter change builds a journal
 * query, loads at most JOURNAL_ROW_LIMIT summaries from the subject's journal, and then loads the
 * detail of the selected receipt. Refresh is the hub: the constructor, the filter setters, the
 * delivery service's StateChanged event and the send, dismiss and restore actions all lead into
 * it, and it calls LoadDetail once at its end. The m_isLoading flag stops Refresh and LoadDetail
 * from re-entering while the list and the selection are swapped. Detach must be called when the
 * screen closes, so that the delivery service stops holding and refreshing this instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Seznam účtenek vybraného subjektu: hlavní tabulka účtenek s výpočtem nad databází,
    /// detail vybrané účtenky (hlavička, položky, komu byla poslána) a hromadné odesílání
    /// neodeslaných záznamů.
    /// </summary>
    public sealed class ReceiptJournalViewModel : ViewModelBase
    {
        /// <summary>
        /// The query asks for one row more than this (see CreateReceiptQuery), so that an overflow
        /// can be detected without a separate count query.
        /// </summary>
        public const int JOURNAL_ROW_LIMIT = 1000;

        /// <summary>
        /// Indexes of the detail tabs, matching the values SelectedDetailTabIndex takes.
        /// </summary>
        public const int RECEIPT_DETAIL_TAB = 0;
        public const int EET_DETAIL_TAB = 1;
        public const int PRIRETRA_DETAIL_TAB = 2;
        private readonly ISubjectManager m_subjectManager;
        private readonly IDeliveryService m_deliveryService;
        private readonly IClock m_clock;
        private readonly IWindowService m_windowService;
        private readonly IDialogService m_dialogService;
        private readonly IReceiptPrinter m_printer;
        private readonly IReceiptArchive m_archive;
        /// <summary>
        /// Root directory passed to AppPaths.GetArchiveDirectory together with the subject's
        /// preferences when the archive folder is opened.
        /// </summary>
        private readonly string m_archiveRootDirectory;
        /// <summary>
        /// Clipboard writer, injected so that the POK and receipt-text copy commands do not depend
        /// on a UI clipboard API.
        /// </summary>
        private readonly Action<string> m_copyText;
        /// <summary>
        /// Re-entrancy guard, true only while Refresh assigns the new list and selection. Refresh
        /// and LoadDetail return immediately while it is set.
        /// </summary>
        private bool m_isLoading;
        private SubjectItemViewModel m_selectedSubject;
        private JournalFilterOption<JournalPeriod> m_selectedPeriod;
        private DateTime? m_dateFrom;
        private DateTime? m_dateTo;
        private JournalFilterOption<JournalSearchField> m_selectedSearchField;
        private string m_searchText;
        private JournalFilterOption<ReceiptSource?> m_selectedSource;
        private JournalFilterOption<PaymentMethod?> m_selectedPaymentMethod;
        private JournalFilterOption<DeliveryTarget> m_selectedDeliveryTarget;
        private JournalFilterOption<DeliveryFilter> m_selectedDeliveryFilter;
        private int m_selectedDetailTabIndex;
        private JournalReceiptItemViewModel m_selectedReceipt;
        private JournalReceiptDetailViewModel m_receiptDetail;
        private JournalEetDetailViewModel m_eetDetail;
        private JournalPrireTraDetailViewModel m_prireTraDetail;
        /// <summary>
        /// Starts as an empty array rather than null, because Refresh, the counters and
        /// HasNoReceipts read Receipts before the first load has finished.
        /// </summary>
        private IReadOnlyList<JournalReceiptItemViewModel> m_receipts = new JournalReceiptItemViewModel[0];
        private bool m_isReceiptLimitReached;
        /// <summary>
        /// Holds the count and sum of the whole filter result. When the row limit is hit, these
        /// come from the database and can exceed what Receipts holds.
        /// </summary>
        private JournalTotals m_receiptTotals = new JournalTotals();
        private string m_errorMessage;

        public ReceiptJournalViewModel(
            ISubjectManager subjectManager,
            IDeliveryService deliveryService,
            IClock clock,
            IWindowService windowService,
            IDialogService dialogService,
            IReceiptPrinter printer,
            IReceiptArchive archive,
            string archiveRootDirectory,
            Action<string> copyText,
            string subjectId = null)
        {
            // Every dependency is required. A null argument fails here rather than later inside a
            // command or the event handler.
            m_subjectManager = subjectManager ?? throw new ArgumentNullException("subjectManager");
            m_deliveryService = deliveryService ?? throw new ArgumentNullException("deliveryService");
            m_clock = clock ?? throw new ArgumentNullException("clock");
            m_windowService = windowService ?? throw new ArgumentNullException("windowService");
            m_dialogService = dialogService ?? throw new ArgumentNullException("dialogService");
            m_printer = printer ?? throw new ArgumentNullException("printer");
            m_archive = archive ?? throw new ArgumentNullException("archive");
            m_archiveRootDirectory = archiveRootDirectory ?? throw new ArgumentNullException("archiveRootDirectory");
            m_copyText = copyText ?? throw new ArgumentNullException("copyText");

            // Subjects are sorted by name with a case-insensitive current-culture comparison. The
            // active subject is flagged per item.
            Subjects = m_subjectManager.Subjects
                .Select(subject => new SubjectItemViewModel(subject.Id, subject.Name, subject.Id == m_subjectManager.ActiveSubjectId))
                .OrderBy(subject => subject.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            Periods = JournalFilters.CreatePeriods();
            SearchFields = JournalFilters.CreateSearchFields();
            Sources = JournalFilters.CreateSources();
            PaymentMethods = JournalFilters.CreatePaymentMethods();
            DeliveryTargets = JournalFilters.CreateDeliveryTargets();
            DeliveryFilters = JournalFilters.CreateDeliveryFilters();

            // Prefers the requested subjectId, then the manager's active subject, then the first
            // subject in name order. It stays null only when there are no subjects, and then
            // Refresh loads an empty list.
            m_selectedSubject = Subjects.FirstOrDefault(subject => subject.Id == (subjectId ?? m_subjectManager.ActiveSubjectId))
                ?? Subjects.FirstOrDefault();
            // First throws if the period list has no ThisMonth option, so that option must exist
            // in JournalFilters.CreatePeriods.
            m_selectedPeriod = Periods.First(option => option.Value == JournalPeriod.ThisMonth);
            m_selectedSearchField = SearchFields.First();
            m_selectedSource = Sources[0];
            m_selectedPaymentMethod = PaymentMethods[0];
            m_selectedDeliveryTarget = DeliveryTargets.First();
            m_selectedDeliveryFilter = DeliveryFilters.First();
            // The backing fields are set directly instead of through the properties, so no setter
            // triggers a Refresh. SetDatesFromPeriod fills DateFrom and DateTo for the default
            // period before the single Refresh at the end.
            SetDatesFromPeriod();

            RefreshCommand = new RelayCommand(Refresh);
            SendSelectedCommand = new RelayCommand(SendSelected, () => SelectedUnsentReceipts.Count > 0);
            // The async dismiss and restore methods are wrapped in a lambda because RelayCommand
            // takes a plain action. Their can-execute checks look at all selected receipts, not
            // only the unsent ones.
            DismissSelectedCommand = new RelayCommand(() => { DismissSelectedAsync(); }, () => SelectedReceipts.Any(item => item.CanDismiss));
            RestoreSelectedCommand = new RelayCommand(() => { RestoreSelectedAsync(); }, () => SelectedReceipts.Any(item => item.CanRestore));
            CopyPokCommand = new RelayCommand(CopyPok, () => !string.IsNullOrEmpty(EetDetail?.Pok));
            CopyReceiptTextCommand = new RelayCommand(CopyReceiptText, () => ReceiptDetail?.HasReceiptText == true);
            PrintReceiptCommand = new RelayCommand(PrintReceipt, () => ReceiptDetail?.HasReceiptText == true);
            OpenArchiveCommand = new RelayCommand(OpenArchive, () => m_selectedSubject != null);
            ShowSummaryCommand = new RelayCommand(ShowSummary, () => m_selectedSubject != null);
            // Subscribing gives the delivery service a reference to this instance. It stays
            // reachable and keeps refreshing until Detach removes the handler.
            m_deliveryService.StateChanged += OnDeliveryStateChanged;
            // This Refresh runs last, after every filter field and command exists, because Refresh
            // reads all selected filter options.
            Refresh();
        }

        public IReadOnlyList<SubjectItemViewModel> Subjects { get; }

        /// <summary>Vybrany subjekt.</summary>
        public SubjectItemViewModel SelectedSubject
        {
            get { return m_selectedSubject; }
            set
            {
                // Null is ignored, so the UI cannot clear the subject. A reload happens only when
                // SetField reports an actual change.
                if (value != null && SetField(ref m_selectedSubject, value))
                {
                    Refresh();
                }
            }
        }

        public IReadOnlyList<JournalFilterOption<JournalPeriod>> Periods { get; }

        /// <summary>Predvolene nastavení obdobi.</summary>
        public JournalFilterOption<JournalPeriod> SelectedPeriod
        {
            get { return m_selectedPeriod; }
            set
            {
                if (value != null && SetField(ref m_selectedPeriod, value))
                {
                    // IsCustomPeriod depends only on the selected period, so its notification is
                    // raised here by hand.
                    OnPropertyChanged("IsCustomPeriod");
                    // The dates must be recomputed before Refresh because CreateFilterQuery does
                    // not read DateFrom or DateTo for non-custom periods. The date pickers would
                    // otherwise show the old range.
                    SetDatesFromPeriod();
                    Refresh();
                }
            }
        }

        /// <summary>Dostupnost rozsahu uživatelskeho obdobi.</summary>
        public bool IsCustomPeriod
        {
            // Reads m_selectedPeriod without a null check. This relies on the constructor always
            // choosing a period and on the setter rejecting null.
            get { return m_selectedPeriod.Value == JournalPeriod.Custom; }
        }

        /// <summary>Uživatelske pole datumu od.</summary>
        public DateTime? DateFrom
        {
            get { return m_dateFrom; }
            set
            {
                // The time of day is dropped before storing, so only whole days reach
                // JournalPeriods.GetCustomRange. Outside the custom period the value is stored but
                // does not trigger a reload, because the query then takes its range from the
                // period instead.
                if (SetField(ref m_dateFrom, value == null ? (DateTime?)null : value.Value.Date) && IsCustomPeriod)
                {
                    Refresh();
                }
            }
        }

        /// <summary>Uživatelske pole datumu do.</summary>
        public DateTime? DateTo
        {
            get { return m_dateTo; }
            set
            {
                if (SetField(ref m_dateTo, value == null ? (DateTime?)null : value.Value.Date) && IsCustomPeriod)
                {
                    Refresh();
                }
            }
        }

        public IReadOnlyList<JournalFilterOption<JournalSearchField>> SearchFields { get; }

        /// <summary>Vybrane dotazovane pole.</summary>
        public JournalFilterOption<JournalSearchField> SelectedSearchField
        {
            get { return m_selectedSearchField; }
            set
            {
                // Changing only the search field triggers a reload only when there is non-blank
                // search text to apply it to.
                if (value != null && SetField(ref m_selectedSearchField, value) && !string.IsNullOrWhiteSpace(m_searchText))
                {
                    Refresh();
                }
            }
        }

        /// <summary>Textova hodnota dotazu.</summary>
        public string SearchText
        {
            get { return m_searchText; }
            set
            {
                // The list reloads on every text change. Blank and null text are passed to the
                // query as they are.
                if (SetField(ref m_searchText, value))
                {
                    Refresh();
                }
            }
        }

        public IReadOnlyList<JournalFilterOption<ReceiptSource?>> Sources { get; }

        /// <summary>Výběr zdroje vystavení.</summary>
        public JournalFilterOption<ReceiptSource?> SelectedSource
        {
            get { return m_selectedSource; }
            set
            {
                if (value != null && SetField(ref m_selectedSource, value))
                {
                    Refresh();
                }
            }
        }

        public IReadOnlyList<JournalFilterOption<PaymentMethod?>> PaymentMethods { get; }

        /// <summary>Výběr způsobu platby.</summary>
        public JournalFilterOption<PaymentMethod?> SelectedPaymentMethod
        {
            get { return m_selectedPaymentMethod; }
            set
            {
                if (value != null && SetField(ref m_selectedPaymentMethod, value))
                {
                    Refresh();
                }
            }
        }

        public IReadOnlyList<JournalFilterOption<DeliveryTarget>> DeliveryTargets { get; }

        /// <summary>Vyběr cíle odeslání pro filtrování a souhrny.</summary>
        public JournalFilterOption<DeliveryTarget> SelectedDeliveryTarget
        {
            get { return m_selectedDeliveryTarget; }
            set
            {
                if (value != null && SetField(ref m_selectedDeliveryTarget, value))
                {
                    Refresh();
                }
            }
        }

        public IReadOnlyList<JournalFilterOption<DeliveryFilter>> DeliveryFilters { get; }

        /// <summary>Vybrany stav odeslání.</summary>
        public JournalFilterOption<DeliveryFilter> SelectedDeliveryFilter
        {
            get { return m_selectedDeliveryFilter; }
            set
            {
                if (value != null && SetField(ref m_selectedDeliveryFilter, value))
                {
                    Refresh();
                }
            }
        }

        /// <summary>Načtené účtenky (omezene JOURNAL_ROW_LIMIT).</summary>
        public IReadOnlyList<JournalReceiptItemViewModel> Receipts
        {
            get { return m_receipts; }
            private set { SetField(ref m_receipts, value); }
        }

        /// <summary>Vybrana účtenka.</summary>
        public JournalReceiptItemViewModel SelectedReceipt
        {
            get { return m_selectedReceipt; }
            // SetField returns false for the same instance, so reselecting the current row does
            // not reload its detail. Inside Refresh the call to LoadDetail returns early because
            // m_isLoading is set.
            set { if (SetField(ref m_selectedReceipt, value)) { LoadDetail(); } }
        }

        /// <summary>
        /// Vybrane účtenky, které mají neodeslanou zprávu dle cíle.
        /// </summary>
        public IReadOnlyList<JournalReceiptItemViewModel> SelectedUnsentReceipts
        {
            // The list is rebuilt from the checkboxes on every read. It is recomputed, not cached,
            // so Refresh and OnReceiptPropertyChanged raise its change notification by hand.
            get { return Receipts.Where(item => item.IsSelected && item.IsUnsent).ToList(); }
        }

        /// <summary>Vybrane účtenky nezávisle na stavu odeslání (cíl rozhodne o odeslání a uzavření).</summary>
        public IReadOnlyList<JournalReceiptItemViewModel> SelectedReceipts
        {
            get { return Receipts.Where(item => item.IsSelected).ToList(); }
        }

        /// <summary>Počet účtenek ve výsledku filtru.</summary>
        public int ReceiptCount
        {
            // Taken from m_receiptTotals, which covers the whole filter result. The unsent and
            // overdue counters below count only the loaded rows, which are capped at
            // JOURNAL_ROW_LIMIT.
            get { return m_receiptTotals.Count; }
        }

        /// <summary>Součet celkových částek účtenek ve výsledku filtru.</summary>
        public decimal ReceiptTotalAmount
        {
            get { return m_receiptTotals.TotalAmount; }
        }

        /// <summary>Zobrazeni počtu neodeslaných EET záznamů.</summary>
        public int UnsentEetCount
        {
            // Counts only rows present in Receipts, so with more than JOURNAL_ROW_LIMIT matches
            // the figure covers the newest loaded rows only.
            get { return Receipts.Count(item => item.IsEetUnsent); }
        }

        /// <summary>Number of unsent EET records past the soft limit.</summary>
        public int OverdueEetCount
        {
            get { return Receipts.Count(item => item.IsEetOverdue); }
        }

        /// <summary>Zobrazeni počtu neodeslaných prireTra záznamů.</summary>
        public int UnsentPrireTraCount
        {
            get { return Receipts.Count(item => item.IsPrireTraUnsent); }
        }

        /// <summary>Number of unsent prireTra records past the soft limit.</summary>
        public int OverduePrireTraCount
        {
            get { return Receipts.Count(item => item.IsPrireTraOverdue); }
        }

        /// <summary>Souhrn neodeslaných záznamů pro EET i prireTra.</summary>
        public string DeliverySummary
        {
            get
            {
                // Each target adds its own segment, or nothing when its unsent count is zero. For
                // example, 3 unsent EET records with 1 overdue and no unsent prireTra records give
                // " · neodeslané EET 3 (starých 1)".
                string summary = FormatUnsent("EET", UnsentEetCount, OverdueEetCount)
                    + FormatUnsent("prireTra", UnsentPrireTraCount, OverduePrireTraCount);
                // Reads the delivery service's live state at the moment of the call. Refresh
                // raises DeliverySummary after every reload, including the reloads caused by
                // StateChanged.
                if (!m_deliveryService.State.IsSending)
                {
                    return summary;
                }

                return summary + " – probíhá odesílání…";
            }
        }

        private static string FormatUnsent(string target, int unsent, int overdue)
        {
            // An empty string lets DeliverySummary concatenate the segments without separator
            // logic. If nothing is unsent, the summary is empty.
            if (unsent == 0)
            {
                return string.Empty;
            }

            // The overdue part is appended only when at least one record is overdue, so a zero
            // count is never shown in parentheses.
            return string.Format(" · neodeslané {0} {1}", target, unsent)
                + (overdue > 0 ? string.Format(" (starých {0})", overdue) : string.Empty);
        }

        /// <summary>Příznak omezení výsledku filtru na limit řádků.</summary>
        public bool IsReceiptLimitReached
        {
            get { return m_isReceiptLimitReached; }
            private set { SetField(ref m_isReceiptLimitReached, value); }
        }

        /// <summary>Uživatelský text limitu.</summary>
        public string ReceiptLimitMessage
        {
            get { return string.Format("Zobrazeno {0} nejnovějších účtenek – zužte období nebo filtr.", JOURNAL_ROW_LIMIT); }
        }

        /// <summary>Příznak prázdného seznamu (žádné chyby a žádné řádky).</summary>
        public bool HasNoReceipts
        {
            // An error leaves Receipts empty, and this flag stays false so that the error text is
            // shown instead of the empty-list message.
            get { return Receipts.Count == 0 && !HasError; }
        }

        /// <summary>
        /// Index vybrane záložky detailu – uchovava se mezi přepnutími položek.
        /// </summary>
        public int SelectedDetailTabIndex
        {
            // LoadDetail never touches this value, so the chosen tab survives switching receipts
            // and reloading the list.
            get { return m_selectedDetailTabIndex; }
            set { SetField(ref m_selectedDetailTabIndex, value); }
        }

        /// <summary>Platební údaje účtenky</summary>
        public JournalReceiptDetailViewModel ReceiptDetail
        {
            get { return m_receiptDetail; }
            private set
            {
                // HasNoEetDelivery, HasNoPrireTraDelivery and ShowDetailHint depend on
                // m_receiptDetail as well, so their notifications are raised here together with
                // HasReceiptDetail.
                if (SetField(ref m_receiptDetail, value))
                {
                    OnPropertyChanged("HasReceiptDetail");
                    OnPropertyChanged("ShowDetailHint");
                    OnPropertyChanged("HasNoEetDelivery");
                    OnPropertyChanged("HasNoPrireTraDelivery");
                }
            }
        }

        public bool HasReceiptDetail
        {
            get { return m_receiptDetail != null; }
        }

        /// <summary>Detail doručení EET.</summary>
        public JournalEetDetailViewModel EetDetail
        {
            get { return m_eetDetail; }
            private set
            {
                if (SetField(ref m_eetDetail, value))
                {
                    OnPropertyChanged("HasEetDetail");
                    OnPropertyChanged("HasNoEetDelivery");
                }
            }
        }

        public bool HasEetDetail
        {
            get { return m_eetDetail != null; }
        }

        /// <summary>
        /// Dlaždice "neposláno" pro EET: detail účtenky je načten,
        /// ale záznam o doručení EET chybí.
        /// </summary>
        public bool HasNoEetDelivery
        {
            // True only between a successful detail load and a missing EET record. With no detail
            // loaded, neither the "not sent" tile nor the EET detail shows.
            get { return m_receiptDetail != null && m_eetDetail == null; }
        }

        /// <summary>Detail doručení prireTra.</summary>
        public JournalPrireTraDetailViewModel PrireTraDetail
        {
            get { return m_prireTraDetail; }
            private set
            {
                if (SetField(ref m_prireTraDetail, value))
                {
                    OnPropertyChanged("HasPrireTraDetail");
                    OnPropertyChanged("HasNoPrireTraDelivery");
                }
            }
        }

        public bool HasPrireTraDetail
        {
            get { return m_prireTraDetail != null; }
        }

        /// <summary>
        /// Dlaždice "neposláno" pro prireTra, když záznam o doručení chybí.
        /// </summary>
        public bool HasNoPrireTraDelivery
        {
            get { return m_receiptDetail != null && m_prireTraDetail == null; }
        }

        /// <summary>Podklad k hlášce o prázdném výběru nad neprázdným seznamem.</summary>
        public bool ShowDetailHint
        {
            // Shown when rows exist but no detail is loaded. This happens, for example, after a
            // detail load failure, or when the user clears the selection.
            get { return m_receiptDetail == null && m_receipts.Count > 0; }
        }

        /// <summary>Chybové hlášení nebo žádné.</summary>
        public string ErrorMessage
        {
            get { return m_errorMessage; }
            private set
            {
                if (SetField(ref m_errorMessage, value))
                {
                    OnPropertyChanged("HasError");
                }
            }
        }

        /// <summary>Příznak chybového hlášení.</summary>
        public bool HasError
        {
            // Null means no error. Refresh and LoadDetail set it through ReportError, and Refresh
            // clears it at the start of each reload.
            get { return m_errorMessage != null; }
        }

        /// <summary>Znovu načíst data</summary>
        public RelayCommand RefreshCommand { get; }

        /// <summary>Spousteni odesílání vybraných neodeslaných účtenek</summary>
        public RelayCommand SendSelectedCommand { get; }

        /// <summary>Command for destination-aware sales exclusion.</summary>
        public RelayCommand DismissSelectedCommand { get; }

        /// <summary>Command for destination-aware exclusion removal.</summary>
        public RelayCommand RestoreSelectedCommand { get; }

        /// <summary>Kopirovani POK do schránky.</summary>
        public RelayCommand CopyPokCommand { get; }

        /// <summary>Kopirovani textu účtenky do schránky.</summary>
        public RelayCommand CopyReceiptTextCommand { get; }

        /// <summary>Otevreni dialogu tisku pro vybranou uloženou účtenku.</summary>
        public RelayCommand PrintReceiptCommand { get; }

        /// <summary>Otevreni složky Archiv účtenek na pevném disku.</summary>
        public RelayCommand OpenArchiveCommand { get; }

        /// <summary>Otevreni souhrnu tržeb.</summary>
        public RelayCommand ShowSummaryCommand { get; }

        /// <summary>Odpojení od události změn odesílání</summary>
        public void Detach()
        {
            // Unsubscribing is the only thing that ends the reloads triggered by the delivery
            // service. A closed screen that skips this call keeps querying the journal on each
            // state change.
            m_deliveryService.StateChanged -= OnDeliveryStateChanged;
        }

        /// <summary>Znovu načtení seznamu podle filtrů.</summary>
        public void Refresh()
        {
            // Returns immediately while the list is being swapped, because assigning Receipts or
            // SelectedReceipt can reach Refresh again through bound handlers.
            if (m_isLoading)
            {
                return;
            }

            // Cleared first, so a successful reload removes an earlier error and a failed one sets
            // a fresh message.
            ErrorMessage = null;
            // Checked rows are remembered by Id so that they stay checked in the new list, as long
            // as they still match the filter.
            var selectedIds = new HashSet<Guid>(Receipts.Where(item => item.IsSelected).Select(item => item.Id));
            // The highlighted row is remembered by Id because the reload creates new item
            // instances, and reference equality would lose it.
            Guid? currentId = m_selectedReceipt == null ? (Guid?)null : m_selectedReceipt.Id;
            IReadOnlyList<JournalReceiptItemViewModel> receipts = new JournalReceiptItemViewModel[0];
            JournalTotals totals = new JournalTotals();
            bool isReceiptLimitReached = false;
            SubjectContext subject = GetSubject();
            // With no subject, or when the manager returns no context for it, the empty list and
            // zero totals below are applied as the new state.
            if (subject != null)
            {
                try
                {
                    var query = CreateReceiptQuery();
                    var overdueBefore = GetOverdueBeforeByTarget(subject);
                    var loadedReceipts = subject.Journal.GetReceipts(query);
                    // The query asks for JOURNAL_ROW_LIMIT + 1 rows. For example, a filter
                    // matching 5000 receipts returns 1001 rows, the flag is set and the list is
                    // cut to 1000 rows. A filter matching 1000 returns 1000 rows and the flag
                    // stays false.
                    isReceiptLimitReached = loadedReceipts.Count > JOURNAL_ROW_LIMIT;
                    // Each item receives the per-target overdue cut-offs computed once per reload,
                    // so every row is judged against the same moment.
                    receipts = loadedReceipts
                        .Take(JOURNAL_ROW_LIMIT)
                        .Select(summary => new JournalReceiptItemViewModel(subject.Id, summary, overdueBefore)
                        {
                            IsSelected = selectedIds.Contains(summary.Id)
                        })
                        .ToList();
                    // Under the limit, the loaded rows are the whole result and are summed in
                    // memory. Over the limit, a separate totals query over the same filter gives
                    // the real count and amount.
                    totals = isReceiptLimitReached
                        ? subject.Journal.GetReceiptTotals(query)
                        : new JournalTotals
                        {
                            Count = receipts.Count,
                            TotalAmount = receipts.Sum(receipt => receipt.TotalAmount)
                        };
                }
                catch (Exception ex)
                {
                    // On failure, the locals keep their empty defaults, so the list, totals and
                    // limit flag are reset instead of showing stale data.
                    ReportError(ex);
                }
            }

            // The old items are unhooked before the swap so that they no longer raise selection
            // notifications on this instance.
            foreach (JournalReceiptItemViewModel previous in Receipts)
            {
                previous.PropertyChanged -= OnReceiptPropertyChanged;
            }

            // The new items are hooked before the assignments below, so a checkbox set by
            // SelectFirstReceipt already raises the selection notifications.
            foreach (JournalReceiptItemViewModel item in receipts)
            {
                item.PropertyChanged += OnReceiptPropertyChanged;
            }

            // While this flag is set, the SelectedReceipt setter's LoadDetail call returns early.
            // The detail is then loaded exactly once after the finally block, whatever the
            // selection ended up as.
            m_isLoading = true;
            try
            {
                Receipts = receipts;
                m_receiptTotals = totals;
                IsReceiptLimitReached = isReceiptLimitReached;
                // The previously highlighted receipt is kept when it is still in the list.
                // Otherwise the first row is taken. With an empty list the selection becomes null,
                // and LoadDetail clears the detail.
                SelectedReceipt = receipts.FirstOrDefault(receipt => receipt.Id == currentId) ?? SelectFirstReceipt(receipts);
            }
            finally
            {
                m_isLoading = false;
            }

            // Needed even when the selection did not change, because the same receipt's deliveries
            // or data may have changed since the last load.
            LoadDetail();
            // These properties are computed from the new list or totals and have no setters of
            // their own, so they are notified by hand.
            OnPropertyChanged("ReceiptCount");
            OnPropertyChanged("ReceiptTotalAmount");
            OnPropertyChanged("UnsentEetCount");
            OnPropertyChanged("OverdueEetCount");
            OnPropertyChanged("UnsentPrireTraCount");
            OnPropertyChanged("OverduePrireTraCount");
            OnPropertyChanged("DeliverySummary");
            OnPropertyChanged("SelectedUnsentReceipts");
            OnPropertyChanged("SelectedReceipts");
            OnPropertyChanged("HasNoReceipts");
            OnPropertyChanged("ShowDetailHint");
        }

        /// <summary>
        /// Returns the first row to be highlighted. It also checks that row only when nothing in
        /// the new list is checked, so the send and dismiss commands have a target without
        /// overriding checks the user kept.
        /// </summary>
        private static JournalReceiptItemViewModel SelectFirstReceipt(IReadOnlyList<JournalReceiptItemViewModel> receipts)
        {
            JournalReceiptItemViewModel first = receipts.FirstOrDefault();
            if (first != null && !receipts.Any(receipt => receipt.IsSelected))
            {
                first.IsSelected = true;
            }

            return first;
        }

        internal JournalQuery CreateReceiptQuery()
        {
            JournalQuery query = CreateFilterQuery();
            // One row over the limit lets Refresh tell a full page from an overflowing one without
            // a count query.
            query.Limit = JOURNAL_ROW_LIMIT + 1;
            return query;
        }

        /// <summary>
        /// Produces the uncapped filter, which the summary window uses so that it covers every
        /// matching receipt. CreateReceiptQuery adds the row cap on top.
        /// </summary>
        internal JournalQuery CreateFilterQuery()
        {
            var query = new JournalQuery();
            // For the custom period, the range comes from the two picker dates, which may be null.
            // Otherwise it is computed from the period and the clock, and the picker values are
            // ignored.
            if (IsCustomPeriod)
            {
                DateTime? from, to;
                JournalPeriods.GetCustomRange(m_dateFrom, m_dateTo, out from, out to);
                query.From = from;
                query.To = to;
            }
            else
            {
                DateTime? from, to;
                JournalPeriods.GetRange(m_selectedPeriod.Value, m_clock.Now, out from, out to);
                query.From = from;
                query.To = to;
            }

            query.SearchField = m_selectedSearchField.Value;
            query.SearchText = m_searchText;
            query.Source = m_selectedSource.Value;
            query.PaymentMethod = m_selectedPaymentMethod.Value;
            query.DeliveryTarget = m_selectedDeliveryTarget.Value;
            query.DeliveryFilter = m_selectedDeliveryFilter.Value;
            // The cut-off for the selected delivery target lets the journal filter overdue records
            // on the database side.
            query.OverdueBefore = GetOverdueBefore(GetSubject(), m_selectedDeliveryTarget.Value);
            return query;
        }

        /// <summary>
        /// Returns Now minus the service's overdue age for the target. For example, an age of two
        /// days gives a moment two days ago, and records older than that count as overdue. No
        /// subject or no age for the target gives null.
        /// </summary>
        private DateTime? GetOverdueBefore(SubjectContext subject, DeliveryTarget target)
        {
            TimeSpan? age = subject == null ? (TimeSpan?)null : m_deliveryService.GetOverdueAge(subject, target);
            return age == null ? (DateTime?)null : m_clock.Now - age.Value;
        }

        /// <summary>
        /// Targets without an overdue age are left out of the dictionary rather than stored as
        /// null. The item view model receives only the real cut-offs.
        /// </summary>
        private IReadOnlyDictionary<DeliveryTarget, DateTime> GetOverdueBeforeByTarget(SubjectContext subject)
        {
            var result = new Dictionary<DeliveryTarget, DateTime>();
            // Iterates over every target offered in the filter list, so a target missing from that
            // list gets no cut-off.
            foreach (DeliveryTarget target in DeliveryTargets.Select(option => option.Value))
            {
                DateTime? overdueBefore = GetOverdueBefore(subject, target);
                if (overdueBefore != null)
                {
                    result[target] = overdueBefore.Value;
                }
            }
            return result;
        }

        private SubjectContext GetSubject()
        {
            // A context is requested from the manager on each call, so every action works with
            // whatever the manager holds for that subject at that moment.
            return m_selectedSubject == null ? null : m_subjectManager.GetContext(m_selectedSubject.Id);
        }

        private void SetDatesFromPeriod()
        {
            // The custom period keeps the user's dates. Only the predefined periods overwrite
            // them.
            if (IsCustomPeriod)
            {
                return;
            }

            DateTime? from, to;
            JournalPeriods.GetRange(m_selectedPeriod.Value, m_clock.Now, out from, out to);
            m_dateFrom = from;
            // The displayed end date is one day before the range's upper bound. For example, if
            // GetRange ends a month at the first day of the next month, the picker shows the
            // month's last day.
            m_dateTo = to == null ? (DateTime?)null : to.Value.AddDays(-1);
            OnPropertyChanged("DateFrom");
            OnPropertyChanged("DateTo");
        }

        private void LoadDetail()
        {
            if (m_isLoading)
            {
                return;
            }

            JournalReceiptItemViewModel summary = m_selectedReceipt;
            SubjectContext subject = GetSubject();
            // With no selection or no subject, all three detail parts are cleared, and the view
            // falls back to the hint or the empty-list message.
            if (summary == null || subject == null)
            {
                ReceiptDetail = null;
                EetDetail = null;
                PrireTraDetail = null;
                return;
            }

            try
            {
                // The full receipt and all of its delivery records are read fresh from the journal
                // on each selection, not taken from the list row.
                ReceiptData receipt = subject.Journal.GetReceipt(summary.Id);
                IList<DeliveryRecord> deliveries = subject.Journal.GetDeliveries(summary.Id);
                // The first non-null record for each target is used. The summary row's record
                // serves as a fallback only when the journal has no receipt data, so a loaded
                // receipt with no EET record shows the "not sent" tile.
                DeliveryRecord eet = deliveries.FirstOrDefault(delivery => delivery != null && delivery.Target == DeliveryTarget.Eet)
                    ?? (receipt == null ? summary.EetDelivery : null);
                DeliveryRecord prireTra = deliveries.FirstOrDefault(delivery => delivery != null && delivery.Target == DeliveryTarget.PrireTra)
                    ?? (receipt == null ? summary.PrireTraDelivery : null);
                // The EET and prireTra details are assigned before ReceiptDetail, so the
                // HasNoEetDelivery and HasNoPrireTraDelivery notifications raised by the
                // ReceiptDetail setter see final values.
                EetDetail = eet == null ? null : new JournalEetDetailViewModel(summary.Number, eet);
                PrireTraDetail = prireTra == null ? null : new JournalPrireTraDetailViewModel(summary.Number, prireTra);
                ReceiptDetail = new JournalReceiptDetailViewModel(summary.Summary, receipt, deliveries);
            }
            catch (Exception ex)
            {
                // All detail parts are cleared together so the view never combines a stale detail
                // with a new error.
                ReceiptDetail = null;
                EetDetail = null;
                PrireTraDetail = null;
                ReportError(ex);
            }
        }

        private void ReportError(Exception ex)
        {
            // Uses the subject name, or its Id when the name is null, so the message names the
            // subject whenever one is selected.
            ErrorMessage = "Seznam tržeb subjektu "
                + (m_selectedSubject?.Name ?? m_selectedSubject?.Id)
                + " nelze načíst: " + ex.Message;
        }

        private void SendSelected()
        {
            // One receipt can contribute a key for each target that still waits for delivery. If
            // no keys are collected, the call ends without reloading.
            var keys = SelectedUnsentReceipts.SelectMany(item => item.UnsentKeys).ToList();
            if (keys.Count == 0)
            {
                return;
            }

            m_deliveryService.SendSelectedAsync(keys);
            Refresh();
        }

        /// <summary>Excludes selected receipts for every destination where that is allowed.</summary>
        public async Task DismissSelectedAsync()
        {
            IReadOnlyList<JournalReceiptItemViewModel> selected = SelectedReceipts;
            // Only keys the items report as dismissible are sent. The receipts that cannot be
            // dismissed are counted separately and passed along so the dialog can report them.
            var keys = selected.SelectMany(item => item.DismissibleKeys).ToList();
            int skipped = selected.Count(item => !item.CanDismiss);
            bool? changed = await DeliveryDismissal.DismissAsync(m_deliveryService, m_dialogService, keys, skipped);
            // A null result is treated as no change, so the list is reloaded only when the
            // dismissal reports a result.
            if (changed != null)
            {
                Refresh();
            }
        }

        /// <summary>Removes a manual exclusion for selected destinations and receipts.</summary>
        public async Task RestoreSelectedAsync()
        {
            // Collects restorable keys across all selected receipts and reloads only when the
            // restore helper returns a non-null result.
            var keys = SelectedReceipts.SelectMany(item => item.RestorableKeys).ToList();
            if (await DeliveryDismissal.RestoreAsync(m_deliveryService, m_dialogService, keys) != null)
            {
                Refresh();
            }
        }

        private void CopyPok()
        {
            string pok = EetDetail?.Pok;
            // Guarded again because the command can still be invoked after the detail has changed
            // since the can-execute check.
            if (!string.IsNullOrEmpty(pok))
            {
                m_copyText(pok);
            }
        }

        private void CopyReceiptText()
        {
            if (ReceiptDetail?.HasReceiptText == true)
            {
                m_copyText(ReceiptDetail.ReceiptText);
            }
        }

        private void PrintReceipt()
        {
            // Detail, selection and subject are captured once, so the print and archive steps work
            // on the same receipt even if the list reloads meanwhile.
            JournalReceiptDetailViewModel detail = ReceiptDetail;
            JournalReceiptItemViewModel summary = m_selectedReceipt;
            SubjectContext subject = GetSubject();
            if (detail?.HasReceiptText != true || summary == null || subject == null)
            {
                return;
            }

            IPreferencesStore preferencesStore = subject.PreferencesStore;
            Preferences preferences = preferencesStore.Current;
            string receiptText = detail.ReceiptText;
            // The order is preview, printer choice, print, then archive. Declining the preview or
            // the printer choice stops the process before anything is printed or archived.
            if (!m_windowService.ShowPrintPreview(receiptText, preferences, true))
            {
                return;
            }

            PrintTarget target = m_printer.SelectPrinter(preferences);
            if (target == null)
            {
                return;
            }

            PrintResult result = m_printer.Print(receiptText, preferences, target);
            // A failed print shows the error and skips archiving, so only printed receipts are
            // archived.
            if (result.Status != PrintStatus.Success)
            {
                m_dialogService.ShowError(result.Message, "Chyba tisku");
                return;
            }

            // The path is captured before the archive step because Save receives the preferences
            // object and can change SaveReceiptPath.
            string archivePath = preferences.SaveReceiptPath;
            ArchiveResult archive = m_archive.Save(summary.Number, summary.IssuedAt, receiptText, preferences, false);
            // An archive failure only warns, because the receipt has already been printed at this
            // point.
            if (archive.Status == ArchiveStatus.Failed)
            {
                m_dialogService.ShowWarning("Účtenka je vytištěná. " + archive.Message, "Archiv účtenek");
            }

            // The preferences are persisted only when archiving changed the path. A failed save is
            // reported as a warning and does not undo the print.
            if (!string.Equals(archivePath, preferences.SaveReceiptPath, StringComparison.Ordinal))
            {
                try
                {
                    preferencesStore.Save();
                }
                catch (Exception ex)
                {
                    m_dialogService.ShowWarning("Nové umístění archivu účtenek se nepodařilo uložit do nastavení: " + ex.Message, "Archiv účtenek");
                }
            }
        }

        private void OpenArchive()
        {
            SubjectContext subject = GetSubject();
            if (subject == null)
            {
                return;
            }

            // The folder is resolved from the subject's current preferences and the root directory
            // passed in at construction.
            string directory = AppPaths.GetArchiveDirectory(subject.PreferencesStore.Current, m_archiveRootDirectory);
            // The directory is checked first. A missing folder gives an informational message
            // instead of an attempt to open a path that does not exist.
            if (Directory.Exists(directory))
            {
                m_windowService.OpenFolder(directory);
                return;
            }

            m_dialogService.ShowInfo(
                "Nepodařilo se otevřít Archiv účtenek (" + directory + ").\n"
                + "Složka zatím neexistuje – vznikne při prvním uložení účtenky do archivu.",
                "Otevření Archivu účtenek");
        }

        private void ShowSummary()
        {
            SubjectContext subject = GetSubject();
            if (subject != null)
            {
                // The summary gets the uncapped filter, so its figures are not limited to the rows
                // shown in the list.
                m_windowService.ShowJournalSummary(subject, CreateFilterQuery());
            }
        }

        private void OnDeliveryStateChanged(object sender, EventArgs e)
        {
            // Any change in delivery state reloads the whole list, which updates the unsent
            // counters and the DeliverySummary "sending" suffix.
            Refresh();
        }

        private void OnReceiptPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only checkbox changes matter here. They change the two recomputed selection lists
            // that the send, dismiss and restore commands read.
            if (e.PropertyName == "IsSelected")
            {
                OnPropertyChanged("SelectedUnsentReceipts");
                OnPropertyChanged("SelectedReceipts");
            }
        }
    }
}
