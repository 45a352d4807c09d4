/*
 * Drives a receipt journal page that lists one subject's recorded sales, filtered by period,
 * search text, source, payment method and delivery target or state, and shows the detail of one
 * row. Every filter setter and every delivery state change calls Refresh. Refresh builds a
 * JournalQuery, reads at most JOURNAL_ROW_LIMIT + 1 summaries from the subject's journal and wraps
 * them in row view models, carrying over which rows were checked. It then picks the selected row
 * and calls LoadDetail, which reads the full receipt and its EET and prireTra delivery records.
 * The m_isLoading flag keeps Refresh and LoadDetail from running again while Refresh swaps in new
 * rows. Commands act on checked rows (send, dismiss, restore) or on the open detail (copy, print),
 * and the host must call Detach to drop the subscription to the delivery service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Stránka Příjmový doklad - historie evidovaných tržeb subjektu.
    /// </summary>
    public sealed class ReceiptJournalViewModel : ViewModelBase
    {
        /// <summary>
        /// Number of rows actually shown; the query asks for one more so that Refresh can tell the
        /// list was cut off.
        /// </summary>
        public const int JOURNAL_ROW_LIMIT = 1000;
        /// <summary>
        /// Index values for SelectedDetailTabIndex, in the tab order Účtenka, EET, prireTra given
        /// on that property.
        /// </summary>
        public const int RECEIPT_DETAIL_TAB = 0;
        public const int EET_DETAIL_TAB = 1;
        public const int PRIRETRA_DETAIL_TAB = 2;

        /// <summary>
        /// The subject manager supplies the subject list and a SubjectContext for each id;
        /// GetSubject asks it again on every use.
        /// </summary>
        private readonly ISubjectManager m_subjectManager;
        private readonly IDeliveryService m_deliveryService;
        private readonly IClock m_clock;
        private readonly IWindowService m_windowService;
        private readonly IDialogService m_dialogService;
        private readonly IReceiptPrinter m_printer;
        private readonly IReceiptArchive m_archive;
        /// <summary>
        /// Root folder passed to AppPaths.GetArchiveDirectory together with the subject's
        /// preferences when opening the archive.
        /// </summary>
        private readonly string m_archiveRootDirectory;
        /// <summary>
        /// Receives the text to copy; CopyPok and CopyReceiptText are its only callers.
        /// </summary>
        private readonly Action<string> m_copyText;

        /// <summary>
        /// True only while Refresh assigns new rows and the selection; Refresh and LoadDetail
        /// return at once while it is set.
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
        /// <summary>
        /// Starts as an empty array, so Receipts is never null and Count checks and LINQ calls work
        /// before the first load.
        /// </summary>
        private IReadOnlyList<JournalReceiptItemViewModel> m_receipts = new JournalReceiptItemViewModel[0];
        private JournalReceiptItemViewModel m_selectedReceipt;
        /// <summary>
        /// Count and amount for the whole filter, which can exceed the shown rows once the row
        /// limit is reached.
        /// </summary>
        private JournalTotals m_receiptTotals = new JournalTotals();
        private JournalReceiptDetailViewModel m_receiptDetail;
        private JournalEetDetailViewModel m_eetDetail;
        private JournalPrireTraDetailViewModel m_prireTraDetail;
        private bool m_isReceiptLimitReached;
        private string m_errorMessage;

        /// <summary>
        /// Assigns fields directly instead of going through the property setters, so the filters
        /// are set up without a Refresh each and one Refresh runs at the end.
        /// </summary>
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
            if (subjectManager == null) throw new ArgumentNullException("subjectManager");
            if (deliveryService == null) throw new ArgumentNullException("deliveryService");
            if (clock == null) throw new ArgumentNullException("clock");
            if (windowService == null) throw new ArgumentNullException("windowService");
            if (dialogService == null) throw new ArgumentNullException("dialogService");
            if (printer == null) throw new ArgumentNullException("printer");
            if (archive == null) throw new ArgumentNullException("archive");
            if (archiveRootDirectory == null) throw new ArgumentNullException("archiveRootDirectory");
            if (copyText == null) throw new ArgumentNullException("copyText");
            m_subjectManager = subjectManager;
            m_deliveryService = deliveryService;
            m_clock = clock;
            m_windowService = windowService;
            m_dialogService = dialogService;
            m_printer = printer;
            m_archive = archive;
            m_archiveRootDirectory = archiveRootDirectory;
            m_copyText = copyText;

            // Subjects are sorted by name, ignoring case under the current culture; the third
            // argument marks the manager's active subject.
            Subjects = subjectManager.Subjects.Select(subject => new SubjectItemViewModel(
                subject.Id,
                subject.Name,
                subject.Id == subjectManager.ActiveSubjectId))
                .OrderBy(subject => subject.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            Periods = JournalFilters.CreatePeriods();
            SearchFields = JournalFilters.CreateSearchFields();
            Sources = JournalFilters.CreateSources();
            PaymentMethods = JournalFilters.CreatePaymentMethods();
            DeliveryTargets = JournalFilters.CreateDeliveryTargets();
            DeliveryFilters = JournalFilters.CreateDeliveryFilters();
            // A subjectId passed in takes precedence over the active subject, and the first
            // subject in name order is the fallback; with no subjects this stays null and Refresh
            // shows an empty list.
            m_selectedSubject = Subjects.FirstOrDefault(subject => subject.Id == (subjectId ?? subjectManager.ActiveSubjectId))
                ?? Subjects.FirstOrDefault();
            // First throws unless CreatePeriods contains a ThisMonth option.
            m_selectedPeriod = Periods.First(option => option.Value == JournalPeriod.ThisMonth);
            m_selectedSearchField = SearchFields.First();
            m_selectedSource = Sources[0];
            m_selectedPaymentMethod = PaymentMethods[0];
            m_selectedDeliveryTarget = DeliveryTargets.First();
            m_selectedDeliveryFilter = DeliveryFilters.First();
            // Fills DateFrom and DateTo for the default period, so that switching to Custom later
            // starts from this month's range.
            SetDatesFromPeriod();

            RefreshCommand = new RelayCommand(Refresh);
            // Can run only when at least one checked row is unsent; SelectedUnsentReceipts builds
            // a new list on each check.
            SendSelectedCommand = new RelayCommand(SendSelected, () => SelectedUnsentReceipts.Count > 0);
            // The lambdas start the async methods and discard the returned Task; each one can run
            // only if some checked row allows the action.
            DismissSelectedCommand = new RelayCommand(
                () => DismissSelectedAsync(),
                () => SelectedReceipts.Any(item => item.CanDismiss));
            RestoreSelectedCommand = new RelayCommand(
                () => RestoreSelectedAsync(),
                () => SelectedReceipts.Any(item => item.CanRestore));
            CopyPokCommand = new RelayCommand(CopyPok, () => !string.IsNullOrEmpty(EetDetail?.Pok));
            CopyReceiptTextCommand = new RelayCommand(CopyReceiptText, () => ReceiptDetail?.HasReceiptText ?? false);
            PrintReceiptCommand = new RelayCommand(PrintReceipt, () => ReceiptDetail?.HasReceiptText ?? false);
            OpenArchiveCommand = new RelayCommand(OpenArchive, () => m_selectedSubject != null);
            ShowSummaryCommand = new RelayCommand(ShowSummary, () => m_selectedSubject != null);
            // The handler keeps this view model reachable from the delivery service until Detach
            // removes it.
            m_deliveryService.StateChanged += OnDeliveryStateChanged;
            Refresh();
        }

        public IReadOnlyList<SubjectItemViewModel> Subjects { get; private set; }

        public SubjectItemViewModel SelectedSubject
        {
            get { return m_selectedSubject; }
            set
            {
                // A null value is ignored, so the list cannot be left with no subject by a cleared
                // selection in the view.
                if (value != null && SetField(ref m_selectedSubject, value))
                {
                    Refresh();
                }
            }
        }

        public IReadOnlyList<JournalFilterOption<JournalPeriod>> Periods { get; private set; }

        public JournalFilterOption<JournalPeriod> SelectedPeriod
        {
            get { return m_selectedPeriod; }
            set
            {
                if (value != null && SetField(ref m_selectedPeriod, value))
                {
                    // IsCustomPeriod is computed from the period, so its change has to be
                    // announced by hand.
                    OnPropertyChanged("IsCustomPeriod");
                    // Dates are recalculated before Refresh; for a preset period the query takes
                    // its range from JournalPeriods rather than from these fields.
                    SetDatesFromPeriod();
                    Refresh();
                }
            }
        }

        public bool IsCustomPeriod
        {
            // Throws if m_selectedPeriod is null; the constructor and the setter make sure it
            // never is.
            get { return m_selectedPeriod.Value == JournalPeriod.Custom; }
        }

        /// <summary>Začátek vlastního období (včetně).</summary>
        public DateTime? DateFrom
        {
            get { return m_dateFrom; }
            set
            {
                // Only the date part is stored, so a value such as 14:30 on the 5th is kept as
                // midnight on the 5th; a preset period ignores these fields, so a change reloads
                // only while Custom is chosen.
                if (SetField(ref m_dateFrom, value == null ? (DateTime?) null : value.Value.Date)
                    && IsCustomPeriod)
                {
                    Refresh();
                }
            }
        }

        /// <summary>Konec vlastního období (včetně).</summary>
        public DateTime? DateTo
        {
            get { return m_dateTo; }
            set
            {
                // Same rule as DateFrom: the date part is kept and a reload happens only for the
                // Custom period.
                if (SetField(ref m_dateTo, value == null ? (DateTime?) null : value.Value.Date)
                    && IsCustomPeriod)
                {
                    Refresh();
                }
            }
        }

        public IReadOnlyList<JournalFilterOption<JournalSearchField>> SearchFields { get; private set; }

        public JournalFilterOption<JournalSearchField> SelectedSearchField
        {
            get { return m_selectedSearchField; }
            set
            {
                // Changing the search field alone does not reload while the search text is null,
                // empty or whitespace.
                if (value != null && SetField(ref m_selectedSearchField, value)
                    && !string.IsNullOrWhiteSpace(m_searchText))
                {
                    Refresh();
                }
            }
        }

        public string SearchText
        {
            get { return m_searchText; }
            set
            {
                // Each change of the text, such as every keystroke bound to it, triggers a full
                // reload.
                if (SetField(ref m_searchText, value))
                {
                    Refresh();
                }
            }
        }

        public IReadOnlyList<JournalFilterOption<ReceiptSource?>> Sources { get; private set; }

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

        public IReadOnlyList<JournalFilterOption<PaymentMethod?>> PaymentMethods { get; private set; }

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

        public IReadOnlyList<JournalFilterOption<DeliveryTarget>> DeliveryTargets { get; private set; }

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

        public IReadOnlyList<JournalFilterOption<DeliveryFilter>> DeliveryFilters { get; private set; }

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

        public IReadOnlyList<JournalReceiptItemViewModel> Receipts
        {
            get { return m_receipts; }
            // Receipts is only replaced as a whole inside Refresh, which also moves the row event
            // handlers from the old rows to the new ones.
            private set { SetField(ref m_receipts, value); }
        }

        public JournalReceiptItemViewModel SelectedReceipt
        {
            get { return m_selectedReceipt; }
            set
            {
                // Selecting another row loads its detail; during Refresh LoadDetail returns early
                // and Refresh calls it itself afterwards.
                if (SetField(ref m_selectedReceipt, value))
                {
                    LoadDetail();
                }
            }
        }

        /// <summary>Zaškrtnuté účtenky, které se pošlou hromadným Odeslat.</summary>
        public IReadOnlyList<JournalReceiptItemViewModel> SelectedUnsentReceipts
        {
            // Built anew on every read from the checked flags of the shown rows;
            // OnReceiptPropertyChanged and Refresh announce when it may have changed.
            get { return Receipts.Where(item => item.IsSelected && item.IsUnsent).ToList(); }
        }

        /// <summary>Zaškrtnuté účtenky pro hromadné Odložit/Vrátit.
        /// Stačí zaškrtnout - detail není nutné otevírat.</summary>
        public IReadOnlyList<JournalReceiptItemViewModel> SelectedReceipts
        {
            get { return Receipts.Where(item => item.IsSelected).ToList(); }
        }

        public int ReceiptCount
        {
            // Counts the whole filtered set, not only the shown rows, when IsReceiptLimitReached
            // is true.
            get { return m_receiptTotals.Count; }
        }

        /// <summary>Celková tržba všech filtrovaných tržeb subjektu.</summary>
        public decimal ReceiptTotalAmount
        {
            get { return m_receiptTotals.TotalAmount; }
        }

        public int UnsentEetCount
        {
            // These four counts cover only the shown rows, so beyond the row limit they count at
            // most JOURNAL_ROW_LIMIT receipts.
            get { return Receipts.Count(item => item.IsEetUnsent); }
        }

        public int OverdueEetCount
        {
            get { return Receipts.Count(item => item.IsEetOverdue); }
        }

        public int UnsentPrireTraCount
        {
            get { return Receipts.Count(item => item.IsPrireTraUnsent); }
        }

        public int OverduePrireTraCount
        {
            get { return Receipts.Count(item => item.IsPrireTraOverdue); }
        }

        public string DeliverySummary
        {
            get
            {
                // Example: 3 unsent EET receipts of which 1 is old, and no unsent prireTra, gives
                // " · neodeslané EET 3 (starých 1)" with its leading separator.
                string summary = FormatUnsent("EET", UnsentEetCount, OverdueEetCount)
                    + FormatUnsent("prireTra", UnsentPrireTraCount, OverduePrireTraCount);
                // Reads the live sending state, which is fresh only when DeliverySummary is
                // announced again, as Refresh does on each StateChanged.
                return m_deliveryService.State.IsSending ? summary + " – probíhá odesílání…" : summary;
            }
        }

        private static string FormatUnsent(string target, int unsent, int overdue)
        {
            // With nothing unsent the part is empty, even when the overdue count is above zero.
            if (unsent == 0)
            {
                return string.Empty;
            }

            return " · neodeslané " + target + " " + unsent
                + (overdue > 0 ? " (starých " + overdue + ")" : "");
        }

        public bool IsReceiptLimitReached
        {
            get { return m_isReceiptLimitReached; }
            private set { SetField(ref m_isReceiptLimitReached, value); }
        }

        public string ReceiptLimitMessage
        {
            // Uses the same limit constant as Refresh, so the message matches the number of rows
            // shown.
            get { return "Zobrazeno " + JOURNAL_ROW_LIMIT + " nejnovějších účtenek "
                + "– zužte období nebo filtr."; }
        }

        public bool HasNoReceipts
        {
            // An empty list caused by a load error counts as an error, not as "no receipts".
            get { return Receipts.Count == 0 && !HasError; }
        }

        /// <summary>Aktivní záložka detailu účtenky (Účtenka/EET/prireTra).</summary>
        public int SelectedDetailTabIndex
        {
            get { return m_selectedDetailTabIndex; }
            set { SetField(ref m_selectedDetailTabIndex, value); }
        }

        public JournalReceiptDetailViewModel ReceiptDetail
        {
            get { return m_receiptDetail; }
            private set
            {
                // Each Has… flag is computed from the backing fields, so it has to be announced
                // here whenever the detail object changes.
                if (SetField(ref m_receiptDetail, value))
                {
                    OnPropertyChanged("HasReceiptDetail");
                    OnPropertyChanged("ShowDetailHint");
                    // These depend on ReceiptDetail as well as on EetDetail or PrireTraDetail, so
                    // both setters raise them.
                    OnPropertyChanged("HasNoEetDelivery");
                    OnPropertyChanged("HasNoPrireTraDelivery");
                }
            }
        }

        public bool HasReceiptDetail
        {
            get { return m_receiptDetail != null; }
        }

        public JournalEetDetailViewModel EetDetail
        {
            get { return m_eetDetail; }
            private set
            {
                // HasNoEetDelivery also depends on ReceiptDetail, whose setter raises it as well.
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

        /// <summary>Účtenka existuje, ale nemá doručitele EET.</summary>
        public bool HasNoEetDelivery
        {
            get { return m_receiptDetail != null && m_eetDetail == null; }
        }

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

        /// <summary>Účtenka existuje, ale nemá doručitele prireTra.</summary>
        public bool HasNoPrireTraDelivery
        {
            get { return m_receiptDetail != null && m_prireTraDetail == null; }
        }

        public bool ShowDetailHint
        {
            // The hint shows only while rows exist but no detail is loaded, such as after a failed
            // LoadDetail.
            get { return m_receiptDetail == null && m_receipts.Count > 0; }
        }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
            // HasError is null-based, so clearing the message with null also clears HasError.
            private set { if (SetField(ref m_errorMessage, value)) OnPropertyChanged("HasError"); }
        }

        public bool HasError
        {
            get { return m_errorMessage != null; }
        }

        public RelayCommand RefreshCommand { get; private set; }
        public RelayCommand SendSelectedCommand { get; private set; }
        public RelayCommand DismissSelectedCommand { get; private set; }
        public RelayCommand RestoreSelectedCommand { get; private set; }
        public RelayCommand CopyPokCommand { get; private set; }
        public RelayCommand CopyReceiptTextCommand { get; private set; }
        public RelayCommand PrintReceiptCommand { get; private set; }
        public RelayCommand OpenArchiveCommand { get; private set; }
        public RelayCommand ShowSummaryCommand { get; private set; }

        /// <summary>Odhlásí odběr událostí doručovací služby; volá ho hostitelské okno.</summary>
        public void Detach()
        {
            // Needs to be called before the page is dropped; otherwise StateChanged still holds
            // this instance and keeps calling Refresh.
            m_deliveryService.StateChanged -= OnDeliveryStateChanged;
        }

        /// <summary>Znovu načte seznam podle vybraného subjektu,
        /// období a filtru, včetně detailu vybrané účtenky.</summary>
        public void Refresh()
        {
            // Skips calls made while new rows are being assigned, such as from handlers raised by
            // the setters below.
            if (m_isLoading)
            {
                return;
            }

            // Clearing first lets a successful reload hide an earlier error, while ReportError
            // below can set a new one.
            ErrorMessage = null;
            // Zaškrtnutí přetrvává přes znovunačtení, dokud ho uživatel ručně nezruší.
            var selectedIds = new HashSet<Guid>(
                Receipts.Where(item => item.IsSelected).Select(item => item.Id));
            // The selected row is remembered by id because the rows are rebuilt as new objects on
            // each reload.
            Guid? currentId = m_selectedReceipt == null ? (Guid?) null : m_selectedReceipt.Id;
            IReadOnlyList<JournalReceiptItemViewModel> receipts = new JournalReceiptItemViewModel[0];
            var totals = new JournalTotals();
            bool limitReached = false;
            // Without a subject the empty list and zero totals declared above are shown.
            SubjectContext subject = GetSubject();
            if (subject != null)
            {
                try
                {
                    var query = CreateReceiptQuery();
                    // Overdue thresholds are computed once per reload and shared by all rows.
                    IReadOnlyDictionary<DeliveryTarget, DateTime> overdueBefore = GetOverdueBeforeByTarget(subject);
                    // Limit o jeden delší než zobrazovaný: přítomnost dalšího záznamu jistí,
                    // že seznam byl oříznut.
                    IList<ReceiptSummary> rows = subject.Journal.GetReceipts(query);
                    // Example: with the limit at 1000 the query asks for 1001; 1001 rows back
                    // means the list was cut off, and 1000 or fewer means it is complete.
                    limitReached = rows.Count > JOURNAL_ROW_LIMIT;
                    receipts = rows.Take(JOURNAL_ROW_LIMIT)
                        .Select(summary => new JournalReceiptItemViewModel(subject.Id, summary, overdueBefore)
                        {
                            IsSelected = selectedIds.Contains(summary.Id)
                        })
                        .ToList();
                    // Bez oříznutí jde celková tržba spočítat v paměti; jinak ji se shodným
                    // filtrem vrací souhrnová statistika journalu.
                    totals = limitReached
                        ? subject.Journal.GetReceiptTotals(query)
                        : new JournalTotals { Count = receipts.Count, TotalAmount = receipts.Sum(receipt => receipt.TotalAmount) };
                }
                catch (Exception ex)
                {
                    // Refresh carries on with whatever was built before the failure, usually the
                    // empty list, so the page is still updated with the error text.
                    ReportError(ex);
                }
            }

            // Odhlásit odběr změn všech starých řádků před přihlášením nových.
            foreach (JournalReceiptItemViewModel stale in Receipts)
            {
                // Handlers are moved from the old rows to the new ones so that checkbox changes on
                // discarded rows no longer reach this view model.
                stale.PropertyChanged -= OnReceiptPropertyChanged;
            }

            foreach (JournalReceiptItemViewModel item in receipts)
            {
                item.PropertyChanged += OnReceiptPropertyChanged;
            }

            // While the flag is set, the SelectedReceipt setter does not call LoadDetail; finally
            // clears the flag even if a setter or handler throws.
            m_isLoading = true;
            try
            {
                Receipts = receipts;
                m_receiptTotals = totals;
                IsReceiptLimitReached = limitReached;
                // Keeps the previously selected row if its id is still in the list, and only
                // otherwise falls back to the first row.
                SelectedReceipt = receipts.FirstOrDefault(receipt => receipt.Id == currentId)
                    ?? SelectFirstReceipt(receipts);
            }
            finally
            {
                m_isLoading = false;
            }

            // Loads the detail once, after the guard is lifted, so the detail reflects the new
            // data even when the selection is null both before and after.
            LoadDetail();
            // These properties are computed from the new rows and totals and have no setters, so
            // they are all announced here.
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
        /// Returns the first row, or null for an empty list, and checks it only if no row carried a
        /// check over from before the reload.
        /// </summary>
        private static JournalReceiptItemViewModel SelectFirstReceipt(
            IReadOnlyList<JournalReceiptItemViewModel> receipts)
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
            // Asks for one row more than is shown, so Refresh can detect that the list was cut
            // off.
            query.Limit = JOURNAL_ROW_LIMIT + 1;
            return query;
        }

        /// <summary>
        /// Holds every filter but no row limit; ShowSummary passes it on as is, and
        /// CreateReceiptQuery adds the limit.
        /// </summary>
        internal JournalQuery CreateFilterQuery()
        {
            var query = new JournalQuery();
            // A Custom period takes its range from the two edited dates, while every other period
            // is worked out from the clock at query time.
            if (IsCustomPeriod)
            {
                DateTime? from;
                DateTime? to;
                JournalPeriods.GetCustomRange(m_dateFrom, m_dateTo, out from, out to);
                query.From = from;
                query.To = to;
            }
            else
            {
                DateTime? from;
                DateTime? to;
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
            // Only the threshold for the target selected in the filter goes into the query; each
            // row gets the thresholds of all targets from GetOverdueBeforeByTarget.
            query.OverdueBefore = GetOverdueBefore(GetSubject(), m_selectedDeliveryTarget.Value);
            return query;
        }

        /// <summary>
        /// Konfigurovaný práh stáří potíží evidence.
        /// </summary>
        private DateTime? GetOverdueBefore(SubjectContext subject, DeliveryTarget target)
        {
            // No subject, or no configured age for the target, gives no threshold at all.
            TimeSpan? age = subject == null ? null
                : m_deliveryService.GetOverdueAge(subject, target);
            // Example: with an age of 2 days and a clock at 10:00 on the 5th, records older than
            // 10:00 on the 3rd count as overdue.
            return age == null ? (DateTime?) null : m_clock.Now - age.Value;
        }

        private IReadOnlyDictionary<DeliveryTarget, DateTime> GetOverdueBeforeByTarget(SubjectContext subject)
        {
            var result = new Dictionary<DeliveryTarget, DateTime>();
            // Walks the target options of the delivery filter; targets without a configured age
            // are left out of the dictionary.
            foreach (DeliveryTarget target in DeliveryTargets.Select(option => option.Value))
            {
                DateTime? overdueBefore = GetOverdueBefore(subject, target);
                if (overdueBefore.HasValue)
                {
                    result[target] = overdueBefore.Value;
                }
            }

            return result;
        }

        private SubjectContext GetSubject()
        {
            // Returns null when no subject is selected, and otherwise whatever context the manager
            // gives for its id.
            return m_selectedSubject == null ? null : m_subjectManager.GetContext(m_selectedSubject.Id);
        }

        private void SetDatesFromPeriod()
        {
            // For Custom the dates are left unchanged, so the range the user edits, or the range
            // of the last preset, stays in place.
            if (IsCustomPeriod)
            {
                // Vlastní období zůstává upravitelné - neměníme hodnoty.
                return;
            }

            DateTime? from;
            DateTime? to;
            JournalPeriods.GetRange(m_selectedPeriod.Value, m_clock.Now, out from, out to);
            // Fields are set directly and announced by hand so that the DateFrom and DateTo
            // setters, with their Refresh, are not triggered.
            m_dateFrom = from;
            // Steps back one day to show the last day of the range; if the range ends at midnight
            // on the 1st of the next month, DateTo shows this month's last day.
            m_dateTo = to == null ? (DateTime?) null : to.Value.AddDays(-1);
            OnPropertyChanged("DateFrom");
            OnPropertyChanged("DateTo");
        }

        private void LoadDetail()
        {
            // During Refresh the detail is loaded only once, after the new rows are in place.
            if (m_isLoading)
            {
                return;
            }

            JournalReceiptItemViewModel selected = m_selectedReceipt;
            SubjectContext subject = GetSubject();
            // With no row or no subject all three details are cleared, which also clears every
            // Has… flag.
            if (selected == null || subject == null)
            {
                ReceiptDetail = null;
                EetDetail = null;
                PrireTraDetail = null;
                return;
            }

            try
            {
                ReceiptData receipt = subject.Journal.GetReceipt(selected.Id);
                IList<DeliveryRecord> deliveries = subject.Journal.GetDeliveries(selected.Id);
                // A delivery record stored with the receipt takes precedence; the row summary's
                // own record is used only when the journal returns no full receipt data.
                DeliveryRecord eet = deliveries.FirstOrDefault(delivery => delivery != null
                    && delivery.Target == DeliveryTarget.Eet)
                    ?? (receipt == null ? selected.EetDelivery : null);
                DeliveryRecord prireTra = deliveries.FirstOrDefault(delivery => delivery != null
                    && delivery.Target == DeliveryTarget.PrireTra)
                    ?? (receipt == null ? selected.PrireTraDelivery : null);
                // With receipt data but no EET record, EetDetail stays null and HasNoEetDelivery
                // becomes true.
                EetDetail = eet == null ? null : new JournalEetDetailViewModel(selected.Number, eet);
                PrireTraDetail = prireTra == null
                    ? null
                    : new JournalPrireTraDetailViewModel(selected.Number, prireTra);
                // The receipt detail is built even when GetReceipt returned null; it then rests on
                // the row summary and the delivery list.
                ReceiptDetail = new JournalReceiptDetailViewModel(selected.Summary, receipt, deliveries);
            }
            catch (Exception ex)
            {
                // Any failure clears all three details together, so the tabs never show a mix of
                // old and new data.
                ReceiptDetail = null;
                EetDetail = null;
                PrireTraDetail = null;
                ReportError(ex);
            }
        }

        private void ReportError(Exception ex)
        {
            // Names the subject by its name, or by its id when the name is null, followed by the
            // exception message.
            ErrorMessage = "Seznam tržeb subjektu " + (m_selectedSubject?.Name ?? m_selectedSubject?.Id)
                + " nelze načíst: " + ex.Message;
        }

        private void SendSelected()
        {
            // Each checked unsent row can add several keys, such as one per target still waiting
            // to be sent.
            var keys = SelectedUnsentReceipts.SelectMany(item => item.UnsentKeys).ToList();
            // Bez klíčů není co odesílat.
            if (keys.Count == 0)
            {
                return;
            }

            // The returned Task is not awaited; the list reloads straight away, and any later
            // StateChanged from the service reloads it again.
            m_deliveryService.SendSelectedAsync(keys);
            Refresh();
        }

        /// <summary>Odloží odeslání zaškrtnutých účtenek.</summary>
        public async System.Threading.Tasks.Task DismissSelectedAsync()
        {
            // Reads the checked rows once, so the keys and the skipped count below come from the
            // same list.
            IReadOnlyList<JournalReceiptItemViewModel> selected = SelectedReceipts;
            var keys = selected.SelectMany(item => item.DismissibleKeys).ToList();
            // Checked rows that cannot be dismissed are counted and passed on to the helper rather
            // than silently dropped.
            int skipped = selected.Count(item => !item.CanDismiss);
            DeliveryChangeResult result = await DeliveryDismissal.DismissAsync(
                m_deliveryService, m_dialogService, keys, skipped);
            // A null result leaves the list as it is; any other result reloads it so that the
            // changed delivery states show.
            if (result != null)
            {
                Refresh();
            }
        }

        /// <summary>Vrátí odeslání zaškrtnutých účtenek zpět do fronty.</summary>
        public async System.Threading.Tasks.Task RestoreSelectedAsync()
        {
            // Only the restorable keys of checked rows are passed on, so rows with nothing to
            // restore add nothing.
            var keys = SelectedReceipts.SelectMany(item => item.RestorableKeys).ToList();
            DeliveryChangeResult result = await DeliveryDismissal.RestoreAsync(m_deliveryService, m_dialogService, keys);
            if (result != null)
            {
                Refresh();
            }
        }

        private void CopyPok()
        {
            string value = EetDetail?.Pok;
            // The check is repeated because the command can be executed without its CanExecute
            // having been consulted.
            if (!string.IsNullOrEmpty(value))
            {
                m_copyText(value);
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
            // Detail, row and subject are read into locals so that all steps below work on the
            // same receipt.
            JournalReceiptDetailViewModel detail = ReceiptDetail;
            JournalReceiptItemViewModel receipt = m_selectedReceipt;
            SubjectContext subject = GetSubject();
            if (detail?.HasReceiptText != true || receipt == null || subject == null)
            {
                return;
            }

            IPreferencesStore store = subject.PreferencesStore;
            Preferences preferences = store.Current;
            string receiptText = detail.ReceiptText;
            // The user can cancel at the preview, or later at printer choice; both end without
            // printing or archiving.
            if (!m_windowService.ShowPrintPreview(receiptText, preferences, true))
            {
                return;
            }

            PrintTarget target = m_printer.SelectPrinter(preferences);
            if (target == null)
            {
                return;
            }

            PrintResult printResult = m_printer.Print(receiptText, preferences, target);
            // Any status other than Printed shows the error and skips archiving.
            if (printResult.Status != PrintStatus.Printed)
            {
                m_dialogService.ShowError(printResult.Message, "Chyba tisku");
                return;
            }

            // The path is read before saving because m_archive.Save can change
            // preferences.SaveReceiptPath, and only a change gets written to the store.
            string previousPath = preferences.SaveReceiptPath;
            ArchiveResult saved = m_archive.Save(receipt.Number, receipt.IssuedAt, receiptText,
                preferences, false);
            // Archive failure is only a warning, because by this point the receipt has already
            // been printed.
            if (saved.Status == ArchiveStatus.Failed)
            {
                m_dialogService.ShowWarning(
                    "Účtenka je vytištěná. " + saved.Message, "Archiv účtenek");
            }

            // Změněné umístění archivu se uloží do nastavení.
            if (!string.Equals(previousPath, preferences.SaveReceiptPath, StringComparison.Ordinal))
            {
                try
                {
                    // A failed save of the preferences is reported but does not undo the print or
                    // the archived file.
                    store.Save();
                }
                catch (Exception ex)
                {
                    m_dialogService.ShowWarning(
                        "Nové umístění archivu účtenek se nepodařilo uložit do nastavení: " + ex.Message,
                        "Archiv účtenek");
                }
            }
        }

        private void OpenArchive()
        {
            SubjectContext context = GetSubject();
            if (context == null)
            {
                return;
            }

            // The folder depends on the subject's current preferences and on the root folder given
            // to the constructor.
            string directory = AppPaths.GetArchiveDirectory(context.PreferencesStore.Current, m_archiveRootDirectory);
            // A folder that does not exist yet is reported as an information message instead of
            // being opened.
            if (!Directory.Exists(directory))
            {
                m_dialogService.ShowInfo(
                    "Nepodařilo se otevřít Archiv účtenek (" + directory + ").\nSložka zatím neexistuje – vznikne při prvním uložení účtenky do archivu.",
                    "Otevření Archivu účtenek");
                return;
            }

            m_windowService.OpenFolder(directory);
        }

        /// <summary>Otevře okno Souhrnu tržeb s aktuálním filtrem
        /// jako počátečním rozsahem.</summary>
        private void ShowSummary()
        {
            SubjectContext context = GetSubject();
            if (context != null)
            {
                // The summary gets the filter without a row limit, so it covers the whole filtered
                // range.
                m_windowService.ShowJournalSummary(context, CreateFilterQuery());
            }
        }

        /// <summary>Změna stavu doručitelů znovu načte seznam a shrnutí EET/prireTra.</summary>
        private void OnDeliveryStateChanged(object sender, EventArgs e)
        {
            // Reloads the whole list, which also re-reads the detail and refreshes DeliverySummary
            // with its sending state.
            Refresh();
        }

        /// <summary>Změna výběru (IsSelected) účtenky - vlastnost, ne kolekce,
        /// proto se tady ohlašuje změna závislých seznamů.</summary>
        private void OnReceiptPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of the check mark affects the two lists; other row property changes
            // are ignored.
            if (e.PropertyName == "IsSelected")
            {
                OnPropertyChanged("SelectedUnsentReceipts");
                OnPropertyChanged("SelectedReceipts");
            }
        }
    }
}
