/*
 * Shows the cash register of one subject: each stored cash movement becomes a
 * CashMovementItemViewModel with a signed amount and single-line texts, and CashRegisterViewModel
 * turns the journal's cash state into labels and totals. Refresh reads state, movements and
 * closings from the subject's journal. The constructor calls it, and it runs again after every
 * deposit, withdrawal, closing or failed save, so the screen always reflects what the journal
 * returned. Deposit, withdrawal and closing go through the dialog service and are enabled only
 * while the last load succeeded. Selecting a closing loads its detail, and Refresh tries to keep
 * the same closing selected across reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Jedna skutečná operace s hotovostí v pokladně subjektu ve sjednoceném výpisu.
    /// </summary>
    public sealed class CashMovementItemViewModel
    {
        /// <summary>
        /// A null note becomes an empty string, so HasNote and NoteText never see null.
        /// </summary>
        public CashMovementItemViewModel(CashMovementData movement)
        {
            if (movement == null) throw new ArgumentNullException("movement");

            // Amount is stored as returned by the type's GetSignedAmount, so IsNegative and any
            // sum over Amount follow that sign rather than the raw journal value.
            CashMovementTypeInfo type = CashMovementTypeInfo.Get(movement.Type);
            Id = movement.Id;
            CreatedAt = movement.CreatedAt;
            Type = movement.Type;
            TypeText = type.DisplayName;
            Amount = type.GetSignedAmount(movement.Amount);
            Note = movement.Note ?? string.Empty;
        }

        public Guid Id { get; }
        public DateTime CreatedAt { get; }
        public string CreatedAtText { get { return JournalFormat.FormatDateTime(CreatedAt); } }
        public CashMovementType Type { get; }
        public string TypeText { get; }
        public decimal Amount { get; }
        public bool IsNegative { get { return Amount < 0; } }
        public string Note { get; }
        /// <summary>
        /// CRLF is replaced first, so a Windows line break becomes one space instead of two; for
        /// example "a\r\nb" gives "a b", and lone LF or CR characters are replaced afterwards.
        /// </summary>
        public string NoteText { get { return Note.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' '); } }
        public bool HasNote { get { return Note.Length > 0; } }
    }

    /// <summary>
    /// Bound to one subject; its journal, dialog and delivery services and the copy delegate are
    /// fixed at construction and used by every command.
    /// </summary>
    public sealed class CashRegisterViewModel : ViewModelBase
    {
        private const string CAPTION = "Pokladna";

        private readonly SubjectContext m_subject;
        private readonly IReceiptJournal m_journal;
        private readonly IDialogService m_dialogService;
        private readonly IDeliveryService m_deliveryService;
        private readonly Action<string> m_copyText;
        /// <summary>
        /// State and both lists start as empty objects rather than null, so bindings and
        /// HasCorrections can be read before the first Refresh finishes.
        /// </summary>
        private CashState m_state = new CashState();
        private IReadOnlyList<CashMovementItemViewModel> m_movements = new List<CashMovementItemViewModel>();
        private IReadOnlyList<CashClosingItemViewModel> m_closings = new List<CashClosingItemViewModel>();
        private CashClosingItemViewModel m_selectedClosing;
        private CashClosingViewModel m_closingDetail;
        private string m_closingDetailError;
        private int m_selectedListTabIndex;
        private string m_errorMessage;

        public CashRegisterViewModel(SubjectContext subject, IDialogService dialogService, IDeliveryService deliveryService, Action<string> copyText)
        {
            if (subject == null) throw new ArgumentNullException("subject");
            if (dialogService == null) throw new ArgumentNullException("dialogService");
            if (deliveryService == null) throw new ArgumentNullException("deliveryService");
            if (copyText == null) throw new ArgumentNullException("copyText");

            m_subject = subject;
            m_journal = subject.Journal;
            m_dialogService = dialogService;
            m_deliveryService = deliveryService;
            m_copyText = copyText;
            SubjectName = subject.Name ?? string.Empty;

            // Deposit, withdrawal and closing are enabled only while ErrorMessage is null, that
            // is, after the last Refresh loaded the journal without an exception.
            DepositCommand = new RelayCommand(
                delegate { AddMovement(CashMovementType.Deposit); },
                delegate { return !HasError; });
            WithdrawCommand = new RelayCommand(
                delegate { AddMovement(CashMovementType.Withdrawal); },
                delegate { return !HasError; });
            CloseCommand = new RelayCommand(Close, delegate { return !HasError; });
            // Copying needs a loaded closing detail, not just a selected closing, because the text
            // comes from ClosingDetail.
            CopyClosingCommand = new RelayCommand(CopyClosing, delegate { return ClosingDetail != null; });

            // Loads the data immediately, so a new instance shows either the current cash state or
            // the load error.
            Refresh();
        }

        public string SubjectName { get; }
        public string Title { get { return "Pokladna – " + SubjectName; } }

        public CashState State
        {
            get { return m_state; }
            private set
            {
                // Passing null as the property name signals that every property changed, which is
                // needed because Balance, the labels, HasCorrections, StateText and the other
                // totals are all derived from State.
                m_state = value ?? new CashState();
                OnPropertyChanged(null);
            }
        }

        /// <summary>Byla již někdy provedena uzávěrka pokladny tohoto subjektu?</summary>
        public bool HasClosing { get { return State.HasClosing; } }

        /// <summary>Titulek řádku počátečního stavu: bez uzávěrky, nebo od uzávěrky č. ... ze dne ...</summary>
        public string OpeningLabel
        {
            get
            {
                if (!State.HasClosing) return "Počáteční stav – od začátku";
                // GetValueOrDefault shows 0 if the state reports a closing but no closing number.
                return "Počáteční stav – uzávěrka č. " + State.LastClosingNumber.GetValueOrDefault().ToString(AppCulture.Czech)
                    + " (" + JournalFormat.FormatDateTime(State.LastClosingAt) + ")";
            }
        }

        public string CashIncomeLabel { get { return "Tržby hotově (" + State.CashIncomeCount.ToString(AppCulture.Czech) + ")"; } }
        public string CashRefundLabel { get { return "Vratky hotově (" + State.CashRefundCount.ToString(AppCulture.Czech) + ")"; } }

        public decimal Balance { get { return State.Balance; } }
        public bool IsBalanceNegative { get { return State.Balance < 0; } }

        public decimal OpeningAmount { get { return State.OpeningAmount; } }
        public decimal CashIncomeAmount { get { return State.CashIncomeAmount; } }
        public decimal CashRefundAmount { get { return State.CashRefundAmount; } }
        public decimal DepositsAmount { get { return State.DepositsAmount; } }
        /// <summary>Výběry se ukládají interně jako záporná částka, výpis jako subjekt zobrazuje kladnou.</summary>
        public decimal WithdrawalsAmount { get { return -State.WithdrawalsAmount; } }
        public decimal CorrectionsAmount { get { return State.CorrectionsAmount; } }

        /// <summary>Korekce se předvolně schovávají, pokud v období žádná není.</summary>
        public bool HasCorrections
        {
            get
            {
                // The row is shown when the total is non-zero, and also when the total is zero but
                // a correction was recorded strictly after PeriodFrom, or at any time when there
                // is no period start. For example, corrections of +100 and -100 in the period sum
                // to 0 but still show the row.
                return State.CorrectionsAmount != 0
                    || Movements.Any(movement => movement.Type == CashMovementType.Correction
                        && (!State.PeriodFrom.HasValue || movement.CreatedAt > State.PeriodFrom.Value));
            }
        }

        /// <summary>Krátký textový ekvivalent ukazatele hotovosti pro zrakově postižené.</summary>
        public string StateText { get { return HasError ? ErrorMessage : GetStateText(State); } }

        public IReadOnlyList<CashMovementItemViewModel> Movements
        {
            get { return m_movements; }
            private set { SetField(ref m_movements, value); }
        }
        public bool HasMovements { get { return Movements.Count > 0; } }

        public IReadOnlyList<CashClosingItemViewModel> Closings
        {
            get { return m_closings; }
            private set
            {
                // HasClosings is announced only when SetField reports that the list reference
                // changed.
                if (SetField(ref m_closings, value)) OnPropertyChanged("HasClosings");
            }
        }
        public bool HasClosings { get { return Closings.Count > 0; } }

        public int SelectedListTabIndex
        {
            get { return m_selectedListTabIndex; }
            set { SetField(ref m_selectedListTabIndex, value); }
        }

        public CashClosingItemViewModel SelectedClosing
        {
            get { return m_selectedClosing; }
            set
            {
                // Each new selection reloads the detail; assigning the item already selected does
                // nothing.
                if (SetField(ref m_selectedClosing, value)) LoadClosingDetail();
            }
        }

        public CashClosingViewModel ClosingDetail
        {
            get { return m_closingDetail; }
            private set
            {
                if (SetField(ref m_closingDetail, value)) OnPropertyChanged("HasClosingDetail");
            }
        }
        public bool HasClosingDetail { get { return ClosingDetail != null; } }

        public string ClosingDetailError
        {
            get { return m_closingDetailError; }
            private set
            {
                if (SetField(ref m_closingDetailError, value)) OnPropertyChanged("HasClosingDetailError");
            }
        }
        public bool HasClosingDetailError { get { return ClosingDetailError != null; } }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
            private set { SetField(ref m_errorMessage, value); }
        }
        public bool HasError { get { return ErrorMessage != null; } }
        /// <summary>
        /// HasState is the inverse of HasError, presumably so the view can bind visibility to
        /// either without a converter.
        /// </summary>
        public bool HasState { get { return !HasError; } }

        public RelayCommand DepositCommand { get; }
        public RelayCommand WithdrawCommand { get; }
        public RelayCommand CloseCommand { get; }
        public RelayCommand CopyClosingCommand { get; }

        public static string GetStateText(CashState state)
        {
            // A null state reads as a zero balance instead of throwing.
            return "Hotovost v pokladně: " + FormatAmount(state == null ? 0 : state.Balance);
        }

        public static string FormatAmount(decimal amount)
        {
            // Standard .NET currency format "C" using the culture in AppCulture.Czech, so the
            // symbol and separators come from that culture.
            return amount.ToString("C", AppCulture.Czech);
        }

        public void Refresh(Guid? selectClosingId = null)
        {
            // An explicitly requested closing wins; otherwise the currently selected closing's Id
            // is remembered before the lists are replaced.
            Guid? selectedId = selectClosingId ?? (SelectedClosing == null ? (Guid?)null : SelectedClosing.Id);
            try
            {
                // All three journal reads run before any property is assigned, so a failure in any
                // of them leaves no partial update; the catch then clears everything together.
                CashState state = m_journal.GetCashState() ?? new CashState();
                IList<CashMovementData> movements = m_journal.GetCashMovements(null) ?? new List<CashMovementData>();
                IList<CashClosingData> closings = m_journal.GetClosings() ?? new List<CashClosingData>();
                // The error is cleared before State is assigned, so the all-properties
                // notification raised by State already sees HasError false.
                ErrorMessage = null;
                Movements = movements.Select(movement => new CashMovementItemViewModel(movement)).ToList();
                Closings = closings.Select(closing => new CashClosingItemViewModel(closing)).ToList();
                State = state;
            }
            catch (Exception exception)
            {
                // On any failure, including a journal read or an item constructor throwing, the
                // message names the subject and the lists and state are reset to empty.
                ErrorMessage = "Pokladnu subjektu " + SubjectName + " nelze načíst: " + exception.Message;
                Movements = new List<CashMovementItemViewModel>();
                Closings = new List<CashClosingItemViewModel>();
                State = new CashState();
            }

            // The field is cleared without notification so the following assignment counts as a
            // change whenever a closing is found, which forces its detail to load even if the same
            // closing was selected before.
            m_selectedClosing = null;
            // Selects the closing with the remembered Id if it is still in the list, otherwise the
            // first closing in the journal's order.
            SelectedClosing = Closings.FirstOrDefault(closing => selectedId != null && closing.Id == selectedId.Value)
                ?? Closings.FirstOrDefault();
            // With no closings the assignment above is null to null and raises nothing, so the
            // notification and the detail clearing are done here by hand.
            if (SelectedClosing == null) { OnPropertyChanged("SelectedClosing"); LoadClosingDetail(); }
        }

        private void LoadClosingDetail()
        {
            // Clears any earlier error first, so a successful load or an empty selection leaves no
            // stale message.
            ClosingDetailError = null;
            if (SelectedClosing == null) { ClosingDetail = null; return; }
            try
            {
                CashClosingData closing = m_journal.GetClosing(SelectedClosing.Id);
                ClosingDetail = closing == null ? null
                    : CashClosingViewModel.CreateDetail(SubjectName, m_subject.PreferencesStore.Current.IsVatPayer, closing);
                // A closing listed in the summary but not returned by GetClosing yields no detail
                // and an error naming its number.
                if (closing == null) ClosingDetailError = "Uzávěrka č. " + SelectedClosing.Number.ToString(AppCulture.Czech) + " v seznamu tržeb není.";
            }
            catch (Exception exception)
            {
                ClosingDetail = null;
                ClosingDetailError = "Uzávěrku nelze načíst: " + exception.Message;
            }
        }

        private void Close()
        {
            CashClosingViewModel preview = CashClosingViewModel.CreatePreview(m_subject, m_dialogService, m_deliveryService);
            bool saved = m_dialogService.ShowCashClosing(preview);

            // Result can be null even after saving; Refresh then falls back to the current
            // selection.
            Refresh(saved ? preview.Result?.Id : null);
            // Nově založená uzávěrka se ukáže na listu „Uzávěrky“.
            if (saved) SelectedListTabIndex = 1;
        }

        private void CopyClosing()
        {
            // Repeats the CanExecute condition because Execute can also be invoked directly.
            if (ClosingDetail != null) m_copyText(ClosingDetail.Text);
        }

        private void AddMovement(CashMovementType type)
        {
            CashMovementTypeInfo info = CashMovementTypeInfo.Get(type);
            // The prompt shows the balance as it was at the last Refresh.
            CashMovementInput input = m_dialogService.PromptCashMovement(new CashMovementPrompt(
                type,
                info.DialogTitle,
                "Stav hotovosti: " + FormatAmount(Balance),
                null,
                null));
            // A null input means the dialog was cancelled; invalid amounts are reported inside
            // Validate.
            if (input == null || !Validate(type, input.Amount)) return;

            // Example: with a balance of 500 and a withdrawal of 800, the confirmation states that
            // the balance afterwards will be -300, and the withdrawal is still saved if the user
            // confirms.
            if (type == CashMovementType.Withdrawal && input.Amount > Balance)
            {
                bool confirmed = m_dialogService.Confirm(
                    "Výběr " + FormatAmount(input.Amount) + " je větší než stav hotovosti v pokladně ("
                    + FormatAmount(Balance) + "). Stav hotovosti po výběru bude "
                    + FormatAmount(Balance - input.Amount) + "." + Environment.NewLine + Environment.NewLine
                    + "Stav může být nepřesný (např. chybějící vklad počáteční hotovosti nebo účtenka bez způsobu platby Hotově). "
                    + "Chcete výběr přesto zapsat?",
                    info.DialogTitle);
                if (!confirmed) return;
            }

            // Each movement gets a new Guid here; CreatedAt is not set in this view model.
            Save(new CashMovementData { Id = Guid.NewGuid(), Type = type, Amount = input.Amount, Note = input.Note });
        }

        private bool Validate(CashMovementType type, decimal amount)
        {
            // ValidateAmount returns null for a valid amount and otherwise the message to show.
            string error = CashMovementTypeInfo.Get(type).ValidateAmount(amount);
            if (error == null) return true;

            m_dialogService.ShowError(error, CashMovementTypeInfo.Get(type).DialogTitle);
            return false;
        }

        private void Save(CashMovementData movement)
        {
            // A failed save is shown as an error dialog and not rethrown.
            try { m_journal.SaveCashMovement(movement); }
            catch (Exception exception)
            {
                m_dialogService.ShowError(CashMovementTypeInfo.Get(movement.Type).DisplayName + " se nepodařilo zapsat do seznamu tržeb: "
                    + exception.Message, CAPTION);
            }
            // Reloads even after a failed save, so the screen shows what the journal actually
            // holds.
            Refresh();
        }
    }
}
