/*
 * Shows the delivery service's unsent records as selectable rows, with commands to send the
 * selected rows, send all, dismiss, refresh and run channel-specific actions. Refresh rebuilds the
 * rows from GetUnsentDeliveries, keeps the selection by DeliveryKey and moves the item
 * PropertyChanged subscriptions onto the new rows. It runs after each command and on every
 * StateChanged from the service. Selection changes reach HasSelection, SelectedItems and each
 * action view model's IsEnabled through OnSelectionChanged. Each action view model calls back into
 * its owner's ExecuteAction. Detach must be called on close to drop the service subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>Řádek okna Odeslání účtenek – jedno neodeslané doručení.</summary>
    public sealed class UnsentDeliveryItemViewModel : ViewModelBase
    {
        /// <summary>
        /// The only mutable state of a row; every other property reads through to Delivery.
        /// </summary>
        private bool m_isSelected;

        public UnsentDeliveryItemViewModel(UnsentDelivery delivery)
        {
            Delivery = delivery ?? throw new ArgumentNullException(nameof(delivery));
        }

        /// <summary>Data řádku.</summary>
        public UnsentDelivery Delivery { get; }

        public DeliveryKey Key
        {
            get { return Delivery.Key; }
        }

        public string SubjectName
        {
            get { return Delivery.SubjectName; }
        }

        public string ReceiptNumber
        {
            get { return Delivery.Overview.ReceiptNumber; }
        }

        public DateTime IssuedAt
        {
            get { return Delivery.Overview.IssuedAt; }
        }

        public decimal TotalAmount
        {
            get { return Delivery.Overview.TotalAmount; }
        }

        public string SourceText
        {
            get { return DeliveryTexts.GetSourceText(Delivery.Overview.ReceiptSource); }
        }

        public string ExternalId
        {
            get { return Delivery.Overview.ExternalId; }
        }

        public DeliveryTarget Target
        {
            get { return Delivery.Delivery.Target; }
        }

        public string TargetName
        {
            get { return DeliveryService.GetTargetName(Target); }
        }

        public DeliveryStatus Status
        {
            get { return Delivery.Delivery.Status; }
        }

        public string StatusText
        {
            get { return DeliveryTexts.GetStatusText(Status); }
        }

        public int Attempts
        {
            get { return Delivery.Delivery.Attempts; }
        }

        public string LastError
        {
            get { return Delivery.Delivery.LastError; }
        }

        public string DataDescription
        {
            get { return Delivery.DataDescription; }
        }

        /// <summary>
        /// True only for the ActionRequired and Failed statuses.
        /// </summary>
        public bool NeedsAttention
        {
            get { return Status == DeliveryStatus.ActionRequired || Status == DeliveryStatus.Failed; }
        }

        public bool CanDismiss
        {
            get { return DeliveryService.CanDismiss(Status); }
        }

        public bool IsOverdue
        {
            get { return Delivery.IsOverdue; }
        }

        /// <summary>
        /// Raises PropertyChanged only on a real change, and the owner listens for this to update
        /// the selection-dependent state.
        /// </summary>
        public bool IsSelected
        {
            get { return m_isSelected; }
            set { SetField(ref m_isSelected, value); }
        }
    }

    /// <summary>ViewModel okna „Odeslání účtenek“ – neodeslané účtenky napříč všemi kanály.</summary>
    public sealed class UnsentReceiptsViewModel : ViewModelBase
    {
        private readonly IDeliveryService m_deliveryService;
        private readonly IDialogService m_dialogService;

        /// <summary>
        /// Starts as an empty array so that the first Refresh, called from the constructor, can run
        /// its unsubscribe loop and read SelectedItems.
        /// </summary>
        private IReadOnlyList<UnsentDeliveryItemViewModel> m_items = new UnsentDeliveryItemViewModel[0];

        public UnsentReceiptsViewModel(IDeliveryService deliveryService, IDialogService dialogService)
        {
            m_deliveryService = deliveryService ?? throw new ArgumentNullException(nameof(deliveryService));
            m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            SendSelectedCommand = new RelayCommand(SendSelected, () => HasSelection);
            SendAllCommand = new RelayCommand(SendAll, () => Items.Count > 0);
            // Enabled only when at least one selected row can be dismissed. The task from
            // DismissSelectedAsync is discarded by the lambda.
            DismissSelectedCommand = new RelayCommand(() => DismissSelectedAsync(), () => SelectedItems.Any(item => item.CanDismiss));
            RefreshCommand = new RelayCommand(Refresh);

            // Built once from the service, so this view model keeps the same set of action
            // commands for its whole life.
            Actions = m_deliveryService.GetActions()
                .Select(action => new UnsentReceiptsActionViewModel(action, this))
                .ToList();

            // Subscribed before the first Refresh; Detach removes this handler again.
            m_deliveryService.StateChanged += OnStateChanged;
            Refresh();
        }

        /// <summary>Neodeslané záznamy napříč všemi kanály.</summary>
        public IReadOnlyList<UnsentDeliveryItemViewModel> Items
        {
            get { return m_items; }
            private set { SetField(ref m_items, value); }
        }

        /// <summary>Označené záznamy.</summary>
        public IReadOnlyList<UnsentDeliveryItemViewModel> SelectedItems
        {
            // Each read filters Items again and returns a new list.
            get { return Items.Where(item => item.IsSelected).ToList(); }
        }

        public bool HasSelection
        {
            get { return Items.Any(item => item.IsSelected); }
        }

        /// <summary>Žádný záznam ke zpracování (zobrazuje se prázdný stav).</summary>
        public bool IsEmpty
        {
            get { return Items.Count == 0; }
        }

        public string Summary
        {
            get
            {
                // For example, with 5 rows, 2 of them overdue and a send in progress, the text is
                // "Neodeslané záznamy: 5 (z toho starých: 2) – probíhá odesílání…".
                DeliveryState state = m_deliveryService.State;

                string text = Items.Count == 0
                    ? "Všechny účtenky jsou odeslané."
                    : string.Format("Neodeslané záznamy: {0}", Items.Count);

                int overdueCount = Items.Count(item => item.IsOverdue);
                if (overdueCount > 0)
                {
                    text = text + string.Format(" (z toho starých: {0})", overdueCount);
                }

                return state.IsSending ? text + " – probíhá odesílání…" : text;
            }
        }

        public RelayCommand SendSelectedCommand { get; }
        public RelayCommand SendAllCommand { get; }
        public RelayCommand RefreshCommand { get; }
        public RelayCommand DismissSelectedCommand { get; }

        /// <summary>
        /// Vyřadí označené záznamy, u kterých to jde; ostatní se předají jako přeskočené.
        /// </summary>
        public async System.Threading.Tasks.Task DismissSelectedAsync()
        {
            IReadOnlyList<UnsentDeliveryItemViewModel> selected = SelectedItems;
            // Only dismissable rows are passed as keys; the rest are counted as skipped. For
            // example, 4 selected rows with 3 dismissable give 3 keys and 1 skipped.
            List<DeliveryKey> keys = selected.Where(item => item.CanDismiss).Select(item => item.Key).ToList();

            DeliveryChangeResult result = await DeliveryDismissal.DismissAsync(m_deliveryService, m_dialogService, keys, selected.Count - keys.Count);

            // Refresh runs only when DismissAsync returns a result.
            if (result != null)
            {
                Refresh();
            }
        }

        /// <summary>Akce kanálů, které umí zpracovat vybrané záznamy.</summary>
        public IReadOnlyList<UnsentReceiptsActionViewModel> Actions { get; }

        /// <summary>Odpojí se od služby – volá se při zavření okna.</summary>
        public void Detach()
        {
            m_deliveryService.StateChanged -= OnStateChanged;
        }

        /// <summary>Znovu načte neodeslané záznamy a zachová označení.</summary>
        public void Refresh()
        {
            // The selection is captured by key because every row object is replaced; keys that are
            // no longer in the new list are simply lost.
            HashSet<DeliveryKey> selected = new HashSet<DeliveryKey>(SelectedItems.Select(item => item.Key));

            List<UnsentDeliveryItemViewModel> items = m_deliveryService.GetUnsentDeliveries()
                .Select(delivery => new UnsentDeliveryItemViewModel(delivery) { IsSelected = selected.Contains(delivery.Key) })
                .ToList();

            // Handlers move from the old rows to the new ones, so only current rows can trigger
            // OnSelectionChanged.
            foreach (UnsentDeliveryItemViewModel item in Items)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
            }
            foreach (UnsentDeliveryItemViewModel item in items)
            {
                item.PropertyChanged += OnItemPropertyChanged;
            }

            Items = items;
            // The selection may differ after a reload, and IsEmpty and Summary are computed
            // properties that the Items setter does not announce.
            OnSelectionChanged();
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(Summary));
        }

        internal void ExecuteAction(DeliveryTargetAction action)
        {
            // Only selected rows of the action's own target are passed on; with no such rows,
            // nothing happens and no refresh runs.
            List<DeliveryKey> keys = SelectedItems.Where(item => item.Target == action.Target)
                .Select(item => item.Key).ToList();

            if (keys.Count == 0)
            {
                return;
            }

            // A failure is shown under the action's caption, and the list is refreshed either way.
            try
            {
                m_deliveryService.ExecuteAction(action, keys);
            }
            catch (Exception e)
            {
                m_dialogService.ShowError(e.Message, action.Action.Caption);
            }

            Refresh();
        }

        private void SendSelected()
        {
            // Refreshes right after starting the send; later updates arrive through
            // OnStateChanged.
            m_deliveryService.SendSelectedAsync(SelectedItems.Select(item => item.Key).ToList());
            Refresh();
        }

        private void SendAll()
        {
            m_deliveryService.SendAllAsync();
            Refresh();
        }

        private void OnStateChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Ignores every row property change except IsSelected.
            if (e.PropertyName == nameof(UnsentDeliveryItemViewModel.IsSelected))
            {
                OnSelectionChanged();
            }
        }

        private void OnSelectionChanged()
        {
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectedItems));

            foreach (UnsentReceiptsActionViewModel action in Actions)
            {
                action.OnSelectionChanged();
            }
        }
    }

    /// <summary>Příkaz akce kanálu pro vybrané záznamy okna Odeslání účtenek.</summary>
    public sealed class UnsentReceiptsActionViewModel : ViewModelBase
    {
        private readonly DeliveryTargetAction m_action;
        private readonly UnsentReceiptsViewModel m_owner;

        public UnsentReceiptsActionViewModel(DeliveryTargetAction action, UnsentReceiptsViewModel owner)
        {
            m_action = action ?? throw new ArgumentNullException(nameof(action));
            m_owner = owner ?? throw new ArgumentNullException(nameof(owner));

            Command = new RelayCommand(() => m_owner.ExecuteAction(m_action), () => IsEnabled);
        }

        public string Caption
        {
            get { return m_action.Action.Caption; }
        }

        public string ToolTip
        {
            // Uses the action's own tooltip when it has one; otherwise it builds one from the
            // caption and the target name.
            get { return m_action.Action.ToolTip ?? m_action.Action.Caption + " – vybrané záznamy " + DeliveryService.GetTargetName(m_action.Target); }
        }

        /// <summary>Kanál má v označení aspoň jeden záznam.</summary>
        public bool IsEnabled
        {
            // Also serves as the command's CanExecute; the owner's OnSelectionChanged raises it
            // again.
            get { return m_owner.SelectedItems.Any(item => item.Target == m_action.Target); }
        }

        public RelayCommand Command { get; }

        internal void OnSelectionChanged()
        {
            OnPropertyChanged(nameof(IsEnabled));
        }
    }
}
