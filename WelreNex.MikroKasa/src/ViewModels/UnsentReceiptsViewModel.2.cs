/*
 * View models for the list of receipt deliveries that have not been sent. Each item wraps an
 * UnsentDelivery and exposes its overview and delivery fields for binding, plus a selection flag.
 * The list view model rebuilds its items from IDeliveryService on every Refresh, keeping the
 * selection by DeliveryKey. It refreshes whenever the service raises StateChanged, until Detach
 * unsubscribes. Selection changes are forwarded to each action view model, which enables its
 * command only while a selected item has that action's target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
	public sealed class UnsentDeliveryItemViewModel : ViewModelBase
	{
		private bool m_isSelected;

		public UnsentDeliveryItemViewModel(UnsentDelivery delivery)
		{
			this.Delivery = delivery ?? throw new ArgumentNullException("delivery");
		}

		public UnsentDelivery Delivery { get; }

		public DeliveryKey Key { get { return this.Delivery.Key; } }

		public string SubjectName { get { return this.Delivery.SubjectName; } }

		public string ReceiptNumber { get { return this.Delivery.Overview.ReceiptNumber; } }

		public DateTime IssuedAt { get { return this.Delivery.Overview.IssuedAt; } }

		public decimal TotalAmount { get { return this.Delivery.Overview.TotalAmount; } }

		public string SourceText { get { return DeliveryTexts.GetSourceText(this.Delivery.Overview.ReceiptSource); } }

		public string ExternalId { get { return this.Delivery.Overview.ExternalId; } }

		public DeliveryTarget Target { get { return this.Delivery.Delivery.Target; } }

		public string TargetName { get { return DeliveryService.GetTargetName(this.Target); } }

		public DeliveryStatus Status { get { return this.Delivery.Delivery.Status; } }

		public string StatusText { get { return DeliveryTexts.GetStatusText(this.Status); } }

		public int Attempts { get { return this.Delivery.Delivery.Attempts; } }

		public string LastError { get { return this.Delivery.Delivery.LastError; } }

		public string DataDescription { get { return this.Delivery.DataDescription; } }

		public bool NeedsAttention
		{
			// Only TemporaryFailure and Failed count as needing attention; every other status
			// gives false.
			get { return this.Status == DeliveryStatus.TemporaryFailure || this.Status == DeliveryStatus.Failed; }
		}

		public bool CanDismiss { get { return DeliveryService.CanDismiss(this.Status); } }

		public bool IsOverdue { get { return this.Delivery.IsOverdue; } }

		public bool IsSelected
		{
			get { return m_isSelected; }
			set { this.SetField(ref m_isSelected, value); }
		}
	}

	public sealed class UnsentReceiptsViewModel : ViewModelBase
	{
		private readonly IDeliveryService m_deliveryService;
		private readonly IDialogService m_dialogService;
		/// <summary>
		/// Starts as an empty array, so the command predicates, SelectedItems and Summary have a
		/// list to read before the first Refresh.
		/// </summary>
		private IReadOnlyList<UnsentDeliveryItemViewModel> m_items = new UnsentDeliveryItemViewModel[0];

		public UnsentReceiptsViewModel(IDeliveryService deliveryService, IDialogService dialogService)
		{
			if (deliveryService == null)
				throw new ArgumentNullException("deliveryService");
			if (dialogService == null)
				throw new ArgumentNullException("dialogService");

			m_deliveryService = deliveryService;
			m_dialogService = dialogService;

			this.SendSelectedCommand = new RelayCommand(SendSelected, () => this.HasSelection);
			this.SendAllCommand = new RelayCommand(SendAll, () => this.Items.Count > 0);
			// Enabled when at least one selected item can be dismissed.
			this.DismissSelectedCommand = new RelayCommand(() => this.DismissSelectedAsync(),
				() => this.SelectedItems.Any(item => item.CanDismiss));
			this.RefreshCommand = new RelayCommand(Refresh);
			// Built once at construction; each wraps one service action and holds this view model
			// as its owner.
			this.Actions = m_deliveryService.GetActions()
				.Select(action => new UnsentReceiptsActionViewModel(action, this))
				.ToList();

			// The handler stays attached to the service until Detach removes it.
			m_deliveryService.StateChanged += OnStateChanged;
			this.Refresh();
		}

		public IReadOnlyList<UnsentDeliveryItemViewModel> Items
		{
			get { return m_items; }
			private set { this.SetField(ref m_items, value); }
		}

		/// <summary>
		/// Evaluated anew on each read as a list of the items whose IsSelected is true.
		/// </summary>
		public IReadOnlyList<UnsentDeliveryItemViewModel> SelectedItems
		{
			get { return this.Items.Where(item => item.IsSelected).ToList(); }
		}

		public bool HasSelection { get { return this.Items.Any(item => item.IsSelected); } }

		public bool IsEmpty { get { return this.Items.Count == 0; } }

		public string Summary
		{
			get
			{
				DeliveryState state = m_deliveryService.State;
				string summary = this.Items.Count == 0
					? "Všechny účtenky jsou odeslané."
					: string.Format("Neodeslané záznamy: {0}", this.Items.Count);

				// Five items with two overdue give "Neodeslané záznamy: 5 (z toho starých: 2)",
				// followed by the sending suffix while the service state reports sending.
				int overdue = this.Items.Count(item => item.IsOverdue);
				if (overdue > 0)
					summary += string.Format(" (z toho starých: {0})", overdue);

				return summary + (state.IsSending ? " – probíhá odesílání…" : string.Empty);
			}
		}

		public RelayCommand SendSelectedCommand { get; }

		public RelayCommand SendAllCommand { get; }

		public RelayCommand RefreshCommand { get; }

		public RelayCommand DismissSelectedCommand { get; }

		public async System.Threading.Tasks.Task DismissSelectedAsync()
		{
			IReadOnlyList<UnsentDeliveryItemViewModel> selected = this.SelectedItems;
			// Only dismissable keys are passed on, and the remainder is counted separately; 4
			// selected items with 3 dismissable give 3 keys and a count of 1.
			List<DeliveryKey> keys = selected
				.Where(item => item.CanDismiss)
				.Select(item => item.Key)
				.ToList();

			// The list is refreshed only when DismissAsync returns a non-null result.
			if (await DeliveryDismissal.DismissAsync(m_deliveryService, m_dialogService, keys, selected.Count - keys.Count) != null)
				this.Refresh();
		}

		public IReadOnlyList<UnsentReceiptsActionViewModel> Actions { get; }

		public void Detach()
		{
			m_deliveryService.StateChanged -= OnStateChanged;
		}

		public void Refresh()
		{
			// Selected keys are taken from the old items before they are replaced, so items still
			// unsent stay selected after the rebuild and keys no longer returned drop out.
			var selected = new HashSet<DeliveryKey>(this.SelectedItems.Select(item => item.Key));
			List<UnsentDeliveryItemViewModel> items = m_deliveryService.GetUnsentDeliveries()
				.Select(delivery => new UnsentDeliveryItemViewModel(delivery) { IsSelected = selected.Contains(delivery.Key) })
				.ToList();

			// Handlers move from the old items to the new ones, so discarded items stop raising
			// selection changes here.
			foreach (UnsentDeliveryItemViewModel item in this.Items)
				item.PropertyChanged -= OnItemPropertyChanged;

			foreach (UnsentDeliveryItemViewModel item in items)
				item.PropertyChanged += OnItemPropertyChanged;

			this.Items = items;
			// Selection-dependent properties and each action's IsEnabled are raised again, since
			// the new item set may differ in selection.
			this.OnSelectionChanged();
			this.OnPropertyChanged(nameof(this.IsEmpty));
			this.OnPropertyChanged(nameof(this.Summary));
		}

		internal void ExecuteAction(DeliveryTargetAction action)
		{
			// Only selected items whose target matches the action's target are passed. With none,
			// nothing runs and no refresh happens.
			var keys = this.SelectedItems
				.Where(item => item.Target == action.Target)
				.Select(item => item.Key)
				.ToList();

			if (keys.Count == 0)
				return;

			try
			{
				m_deliveryService.ExecuteAction(action, keys);
			}
			catch (Exception exception)
			{
				// A failure shows the exception message under the action caption; the list is
				// refreshed either way.
				m_dialogService.ShowError(exception.Message, action.Action.Caption);
			}

			this.Refresh();
		}

		private void SendSelected()
		{
			// The call's return value is not used. Refresh runs as soon as the call returns, and
			// OnStateChanged refreshes again whenever the service reports a state change.
			m_deliveryService.SendSelectedAsync(this.SelectedItems.Select(item => item.Key).ToList());
			this.Refresh();
		}

		private void SendAll()
		{
			m_deliveryService.SendAllAsync();
			this.Refresh();
		}

		private void OnStateChanged(object sender, EventArgs e)
		{
			this.Refresh();
		}

		private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Only IsSelected changes are forwarded; other item property changes are ignored.
			if (e.PropertyName == nameof(UnsentDeliveryItemViewModel.IsSelected))
				this.OnSelectionChanged();
		}

		private void OnSelectionChanged()
		{
			this.OnPropertyChanged(nameof(this.HasSelection));
			this.OnPropertyChanged(nameof(this.SelectedItems));
			foreach (UnsentReceiptsActionViewModel action in this.Actions)
				action.OnSelectionChanged();
		}
	}

	public sealed class UnsentReceiptsActionViewModel : ViewModelBase
	{
		private readonly DeliveryTargetAction m_action;
		private readonly UnsentReceiptsViewModel m_owner;

		public UnsentReceiptsActionViewModel(DeliveryTargetAction action, UnsentReceiptsViewModel owner)
		{
			m_action = action ?? throw new ArgumentNullException("action");
			m_owner = owner ?? throw new ArgumentNullException("owner");
			// Execution goes through the owner, which narrows the selection to this action's
			// target.
			this.Command = new RelayCommand(() => m_owner.ExecuteAction(m_action), () => this.IsEnabled);
		}

		public string Caption { get { return m_action.Action.Caption; } }

		public string ToolTip
		{
			get
			{
				// Uses the action's own tooltip, or builds one from the caption and target name
				// when the tooltip is null.
				return m_action.Action.ToolTip ?? m_action.Action.Caption + " – vybrané záznamy " +
					DeliveryService.GetTargetName(m_action.Target);
			}
		}

		public bool IsEnabled
		{
			// Recomputed on each read from the owner's current selection; OnSelectionChanged
			// raises its change notification.
			get { return m_owner.SelectedItems.Any(item => item.Target == m_action.Target); }
		}

		public RelayCommand Command { get; }

		internal void OnSelectionChanged()
		{
			this.OnPropertyChanged(nameof(this.IsEnabled));
		}
	}
}
