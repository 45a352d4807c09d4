/*
 * Backs the cash register window of one subject. It reads the cash state, the movements and the
 * stored closings from the subject's receipt journal and exposes them as bindable properties and
 * commands. Refresh is the single reload path: it runs from the constructor, after each attempt to
 * save a deposit or withdrawal, and after the closing dialog. It also re-selects a closing, which
 * loads that closing's detail through LoadClosingDetail. Most displayed values are read-only
 * projections of State, so they update through the blanket notification raised when State is
 * assigned. A load failure is kept in ErrorMessage, which disables the deposit, withdrawal and
 * closing commands.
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
    /// Pokladna subjektu: stav hotovosti, pohyby a uzávěrky.
    /// </summary>
    public sealed class CashRegisterViewModel : ViewModelBase
    {
        /// <summary>
        /// Caption of the error dialog shown when writing a movement to the journal fails.
        /// </summary>
        private const string CAPTION = "Pokladna";

        private readonly SubjectContext m_subject;
        /// <summary>
        /// Taken from the subject in the constructor; every read and write of cash data in this
        /// class goes through this journal.
        /// </summary>
        private readonly IReceiptJournal m_journal;
        private readonly IDialogService m_dialogService;
        private readonly IDeliveryService m_deliveryService;
        /// <summary>
        /// Receives the closing text when CopyClosing runs; the caller decides where the text ends
        /// up.
        /// </summary>
        private readonly Action<string> m_copyText;
        /// <summary>
        /// Starts as an empty state, and the State setter replaces null with an empty state, so
        /// property getters never dereference null.
        /// </summary>
        private CashState m_state = new CashState();
        private IReadOnlyList<CashMovementItemViewModel> m_movements = new List<CashMovementItemViewModel>();
        private IReadOnlyList<CashClosingItemViewModel> m_closings = new List<CashClosingItemViewModel>();
        /// <summary>
        /// Backing field of SelectedClosing; Refresh clears it directly, without notification,
        /// before re-selecting.
        /// </summary>
        private CashClosingItemViewModel m_selectedClosing;
        private CashClosingViewModel m_closingDetail;
        /// <summary>
        /// Null means the detail loaded or nothing is selected; a non-null text is shown instead of
        /// the detail.
        /// </summary>
        private string m_closingDetailError;
        private int m_selectedListTabIndex;
        /// <summary>
        /// Null after a successful Refresh; a non-null text disables every command whose CanExecute
        /// checks HasError.
        /// </summary>
        private string m_errorMessage;

        /// <summary>
        /// Pokladna subjektu.
        /// </summary>
        public CashRegisterViewModel(SubjectContext subject, IDialogService dialogService, IDeliveryService deliveryService, Action<string> copyText)
        {
            this.m_subject = subject ?? throw new ArgumentNullException(nameof(subject));
            this.m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            this.m_deliveryService = deliveryService ?? throw new ArgumentNullException(nameof(deliveryService));
            this.m_copyText = copyText ?? throw new ArgumentNullException(nameof(copyText));
            // Refresh at the end of the constructor reads from this journal, so it must be
            // assigned before that call.
            this.m_journal = subject.Journal;
            this.SubjectName = subject.Name ?? string.Empty;
            // Deposit, withdrawal and closing are enabled only when the register loaded without
            // error; copying needs a loaded closing detail.
            this.DepositCommand = new RelayCommand(() => AddMovement(CashMovementType.Deposit), () => !HasError);
            this.WithdrawCommand = new RelayCommand(() => AddMovement(CashMovementType.Withdrawal), () => !HasError);
            this.CloseCommand = new RelayCommand(Close, () => !HasError);
            this.CopyClosingCommand = new RelayCommand(CopyClosing, () => ClosingDetail != null);
            // Loads state, movements and closings and selects a closing, so the window opens with
            // data.
            Refresh();
        }

        /// <summary>
        /// Název subjektu, ke kterému pokladna patří.
        /// </summary>
        public string SubjectName { get; }

        /// <summary>
        /// Titulek okna pokladny vč. názvu subjektu.
        /// </summary>
        public string Title => "Pokladna – " + SubjectName;

        /// <summary>
        /// Aktuální stav pokladny.
        /// </summary>
        public CashState State
        {
            get { return this.m_state; }
            // Null is replaced by an empty state. Notifying with a null name asks bindings to
            // re-read every property. That is how Balance, the labels, HasCorrections,
            // HasMovements, HasError and StateText are updated, because none of them raise a
            // notification of their own.
            private set { this.m_state = value ?? new CashState(); OnPropertyChanged(null); }
        }

        /// <summary>
        /// Pokladna má alespoň jednu uzávěrku.
        /// </summary>
        public bool HasClosing { get { return this.State.HasClosing; } }

        /// <summary>
        /// Popis počátečního stavu: od poslední uzávěrky nebo od začátku.
        /// </summary>
        public string OpeningLabel
        {
            get
            {
                // LastClosingNumber is nullable; if it is missing while HasClosing is true, the
                // label shows number 0.
                return this.State.HasClosing
                    ? "Počáteční stav – uzávěrka č. " + this.State.LastClosingNumber.GetValueOrDefault().ToString(AppCulture.Czech)
                      + " (" + JournalFormat.FormatDateTime(this.State.LastClosingAt) + ")"
                    : "Počáteční stav – od začátku";
            }
        }

        /// <summary>
        /// Popis řádku tržeb s jejich počtem.
        /// </summary>
        public string CashIncomeLabel
        {
            get { return "Tržby hotově (" + this.State.CashIncomeCount.ToString(AppCulture.Czech) + ")"; }
        }

        /// <summary>
        /// Popis řádku vratek s jejich počtem.
        /// </summary>
        public string CashRefundLabel
        {
            get { return "Vratky hotově (" + this.State.CashRefundCount.ToString(AppCulture.Czech) + ")"; }
        }

        /// <summary>
        /// Aktuální stav hotovosti v pokladně.
        /// </summary>
        public decimal Balance { get { return this.State.Balance; } }

        /// <summary>
        /// Stav v pokladně je záporný.
        /// </summary>
        public bool IsBalanceNegative { get { return this.State.Balance < 0m; } }

        /// <summary>
        /// Počáteční stav hotovosti.
        /// </summary>
        public decimal OpeningAmount { get { return this.State.OpeningAmount; } }

        /// <summary>
        /// Tržby hotově.
        /// </summary>
        public decimal CashIncomeAmount { get { return this.State.CashIncomeAmount; } }

        /// <summary>
        /// Vratky hotově.
        /// </summary>
        public decimal CashRefundAmount { get { return this.State.CashRefundAmount; } }

        /// <summary>
        /// Vklady.
        /// </summary>
        public decimal DepositsAmount { get { return this.State.DepositsAmount; } }

        /// <summary>
        /// Výběry se zobrazují jako záporná částka.
        /// </summary>
        public decimal WithdrawalsAmount { get { return -this.State.WithdrawalsAmount; } }

        /// <summary>
        /// Korekce stavu hotovosti.
        /// </summary>
        public decimal CorrectionsAmount { get { return this.State.CorrectionsAmount; } }

        /// <summary>
        /// Pokladna má korekce v aktuálním období.
        /// </summary>
        public bool HasCorrections
        {
            get
            {
                // The corrections row shows for either of two reasons: a non-zero sum, or at least
                // one correction movement created strictly after PeriodFrom (any correction if
                // PeriodFrom is unset). The second case covers corrections that cancel out, e.g.
                // +100 and −100 sum to 0 but still count.
                return this.State.CorrectionsAmount != 0m
                    || this.Movements.Any(movement => movement.Type == CashMovementType.Correction
                                                      && (!this.State.PeriodFrom.HasValue
                                                          || movement.CreatedAt > this.State.PeriodFrom.Value));
            }
        }

        /// <summary>
        /// Text stavu hotovosti nebo chyba pokladny.
        /// </summary>
        public string StateText => HasError ? ErrorMessage : GetStateText(this.State);

        /// <summary>
        /// Pohyby pokladny.
        /// </summary>
        public IReadOnlyList<CashMovementItemViewModel> Movements
        {
            get { return this.m_movements; }
            // Only Movements itself is notified here; HasMovements and HasCorrections are re-read
            // through the notification raised when Refresh assigns State afterwards.
            private set { SetField(ref this.m_movements, value); }
        }

        /// <summary>
        /// V pokladně je alespoň jeden pohyb.
        /// </summary>
        public bool HasMovements { get { return Movements.Count > 0; } }

        /// <summary>
        /// Uložené uzávěrky hotovosti.
        /// </summary>
        public IReadOnlyList<CashClosingItemViewModel> Closings
        {
            get { return this.m_closings; }
            // HasClosings depends only on this list, so it is notified together with it whenever
            // the list instance changes.
            private set { if (SetField(ref this.m_closings, value)) { OnPropertyChanged(nameof(HasClosings)); } }
        }

        /// <summary>
        /// Seznam obsahuje alespoň jednu uzávěrku.
        /// </summary>
        public bool HasClosings { get { return Closings.Count > 0; } }

        /// <summary>
        /// Vybraná záložka se seznamy pohybů a uzávěrek.
        /// </summary>
        public int SelectedListTabIndex
        {
            get { return this.m_selectedListTabIndex; }
            set { SetField(ref this.m_selectedListTabIndex, value); }
        }

        /// <summary>
        /// Vybraná uzávěrka v seznamu.
        /// </summary>
        public CashClosingItemViewModel SelectedClosing
        {
            get { return this.m_selectedClosing; }
            // Only an actual change reloads the detail; Refresh relies on this by clearing the
            // backing field first.
            set { if (SetField(ref this.m_selectedClosing, value)) { LoadClosingDetail(); } }
        }

        /// <summary>
        /// Detail vybrané uzávěrky.
        /// </summary>
        public CashClosingViewModel ClosingDetail
        {
            get { return this.m_closingDetail; }
            // HasClosingDetail is notified with the detail; CopyClosingCommand's CanExecute also
            // reads ClosingDetail.
            private set { if (SetField(ref this.m_closingDetail, value)) { OnPropertyChanged(nameof(HasClosingDetail)); } }
        }

        /// <summary>
        /// Detail uzávěrky je načtený.
        /// </summary>
        public bool HasClosingDetail { get { return ClosingDetail != null; } }

        /// <summary>
        /// Chyba načtení detailu uzávěrky.
        /// </summary>
        public string ClosingDetailError
        {
            get { return this.m_closingDetailError; }
            // HasClosingDetailError is derived from this text and notified together with it.
            private set { if (SetField(ref this.m_closingDetailError, value)) { OnPropertyChanged(nameof(HasClosingDetailError)); } }
        }

        /// <summary>
        /// Detail se nepodařilo načíst.
        /// </summary>
        public bool HasClosingDetailError { get { return ClosingDetailError != null; } }

        /// <summary>
        /// Chyba načtení pokladny. Zakáže vklad, výběr i uzávěrku.
        /// </summary>
        public string ErrorMessage
        {
            get { return this.m_errorMessage; }
            // Only ErrorMessage is notified here; HasError, HasState and StateText follow from the
            // State notification that Refresh raises right after.
            private set { SetField(ref this.m_errorMessage, value); }
        }

        /// <summary>
        /// Pokladnu se nepodařilo načíst.
        /// </summary>
        public bool HasError { get { return ErrorMessage != null; } }

        /// <summary>
        /// Stav pokladny je načtený.
        /// </summary>
        public bool HasState { get { return !HasError; } }

        /// <summary>
        /// Příkaz vkladu.
        /// </summary>
        public RelayCommand DepositCommand { get; }

        /// <summary>
        /// Příkaz výběru.
        /// </summary>
        public RelayCommand WithdrawCommand { get; }

        /// <summary>
        /// Příkaz uzávěrky hotovosti.
        /// </summary>
        public RelayCommand CloseCommand { get; }

        /// <summary>
        /// Příkaz kopie textu uzávěrky do schránky.
        /// </summary>
        public RelayCommand CopyClosingCommand { get; }

        /// <summary>
        /// Stav pokladny jako text pro okno a náhled.
        /// </summary>
        public static string GetStateText(CashState state)
        {
            // A null state counts as a zero balance.
            return "Hotovost v pokladně: " + FormatAmount(state?.Balance ?? 0m);
        }

        /// <summary>
        /// Peněžní částka v Kč.
        /// </summary>
        public static string FormatAmount(decimal amount)
        {
            // Uses the standard currency format "C" of AppCulture.Czech, so the symbol and
            // separators come from that culture.
            return amount.ToString("C", AppCulture.Czech);
        }

        /// <summary>
        /// Znovu načte pokladnu a seznam pohybů.
        /// </summary>
        /// <param name="selectClosingId">
        /// Uzávěrka, která má být po načtení vybraná. Bez ní zůstane vybraná dosavadní uzávěrka.
        /// </param>
        public void Refresh(Guid? selectClosingId = null)
        {
            // An explicit id wins. Otherwise the currently selected closing is kept across the
            // reload, e.g. Refresh() after a deposit keeps the closing the user was viewing.
            Guid? selectedId = selectClosingId ?? SelectedClosing?.Id;
            try
            {
                // All three reads finish before any property is assigned, so an exception in any
                // of them changes nothing until the catch branch replaces everything with empty
                // values.
                CashState state = this.m_journal.GetCashState() ?? new CashState();
                IList<CashMovementData> movements = this.m_journal.GetCashMovements() ?? new List<CashMovementData>();
                IList<CashClosingData> closings = this.m_journal.GetClosings() ?? new List<CashClosingData>();
                // ErrorMessage and the lists are assigned before State, because the State setter's
                // blanket notification is what makes bindings re-read HasError, StateText and
                // HasCorrections, which depend on them.
                ErrorMessage = null;
                Movements = movements.Select(movement => new CashMovementItemViewModel(movement)).ToList();
                Closings = closings.Select(closing => new CashClosingItemViewModel(closing)).ToList();
                State = state;
            }
            catch (Exception exception)
            {
                // The failure is kept rather than rethrown; empty lists and an empty state keep
                // stale data off the window while HasError disables the commands.
                ErrorMessage = "Pokladnu subjektu " + SubjectName + " nelze načíst: " + exception.Message;
                Movements = new List<CashMovementItemViewModel>();
                Closings = new List<CashClosingItemViewModel>();
                State = new CashState();
            }
            // Clearing the backing field without notification makes the assignment below count as
            // a change whenever a closing is found, so its detail is always reloaded from the
            // journal.
            this.m_selectedClosing = null;
            // Falls back to the first closing in the list when the wanted id is absent or none was
            // given; the result is null only when the list is empty.
            SelectedClosing = Closings.FirstOrDefault(closing => closing.Id == selectedId) ?? Closings.FirstOrDefault();
            // With nothing selected, the setter saw null replace null and did nothing, so the
            // notification and the clearing of an old detail happen here. For example, a closing
            // was selected and then the journal fails to load: the list is empty, and without this
            // branch the old detail would stay visible.
            if (SelectedClosing == null)
            {
                OnPropertyChanged(nameof(SelectedClosing));
                LoadClosingDetail();
            }
        }

        private void LoadClosingDetail()
        {
            // The previous error is cleared first, so it never shows next to a newly loaded
            // detail.
            ClosingDetailError = null;
            if (SelectedClosing == null)
            {
                ClosingDetail = null;
            }
            else
            {
                try
                {
                    // The full closing is fetched from the journal by the list item's id.
                    CashClosingData detail = this.m_journal.GetClosing(SelectedClosing.Id);
                    // The detail is built with the subject's current VAT-payer preference at the
                    // time of loading.
                    ClosingDetail = detail == null
                        ? null
                        : CashClosingViewModel.CreateDetail(SubjectName, this.m_subject.PreferencesStore.Current.IsVatPayer, detail);
                    // A closing that is listed but can no longer be fetched is reported by its
                    // number instead of leaving the detail blank.
                    if (detail == null)
                    {
                        ClosingDetailError = "Uzávěrka č. " + SelectedClosing.Number.ToString(AppCulture.Czech) + " v seznamu tržeb není.";
                    }
                }
                catch (Exception exception)
                {
                    ClosingDetail = null;
                    ClosingDetailError = "Uzávěrku nelze načíst: " + exception.Message;
                }
            }
        }

        private void Close()
        {
            // The preview is built for this subject, and its outcome is read from the dialog's
            // return value and from preview.Result.
            CashClosingViewModel preview = CashClosingViewModel.CreatePreview(this.m_subject, this.m_dialogService, this.m_deliveryService);
            bool closed = this.m_dialogService.ShowCashClosing(preview);
            // The new id is taken only when the dialog returned true; a null Result lets Refresh
            // fall back to the previous selection or the first closing.
            Guid? newClosingId = closed ? preview.Result?.Id : null;
            // Reloads after either outcome, selecting the new closing when there is one.
            Refresh(newClosingId);
            if (closed)
            {
                // Switches to the list tab at index 1 only after a confirmed closing; it follows
                // Refresh, so the new closing is already selected.
                SelectedListTabIndex = 1;
            }
        }

        private void CopyClosing()
        {
            // Nothing is copied when no detail is loaded.
            if (ClosingDetail != null)
            {
                this.m_copyText(ClosingDetail.Text);
            }
        }

        private void AddMovement(CashMovementType type)
        {
            CashMovementTypeInfo info = CashMovementTypeInfo.Get(type);
            // The prompt shows the balance as it stands when the dialog opens.
            CashMovementInput input = this.m_dialogService.PromptCashMovement(new CashMovementPrompt(
                type,
                info.DialogTitle,
                "Stav hotovosti: " + FormatAmount(Balance)));
            // A null input means the user cancelled; an invalid amount has already been reported
            // by Validate.
            if (input == null || !Validate(type, input.Amount))
            {
                return;
            }
            // A withdrawal larger than the balance is written only after confirmation. Example:
            // with a balance of 300 and a withdrawal of 500, the message gives the balance after
            // the withdrawal as −200.
            if (type == CashMovementType.Withdrawal && input.Amount > Balance)
            {
                if (!this.m_dialogService.Confirm(
                    "Výběr " + FormatAmount(input.Amount) + " je větší než stav hotovosti v pokladně (" + FormatAmount(Balance) + ")."
                    + " Stav hotovosti po výběru bude " + FormatAmount(Balance - input.Amount) + "." + Environment.NewLine + Environment.NewLine
                    + "Stav může být nepřesný (např. chybějící vklad počáteční hotovosti nebo účtenka bez způsobu platby Hotově)."
                    + " Chcete výběr přesto zapsat?", info.DialogTitle))
                {
                    return;
                }
            }
            // Each movement gets a fresh Guid.
            Save(new CashMovementData { Id = Guid.NewGuid(), Type = type, Amount = input.Amount, Note = input.Note });
        }

        private bool Validate(CashMovementType type, decimal amount)
        {
            // ValidateAmount returns null for a valid amount and otherwise the message to show.
            string error = CashMovementTypeInfo.Get(type).ValidateAmount(amount);
            if (error == null)
            {
                return true;
            }
            this.m_dialogService.ShowError(error, CashMovementTypeInfo.Get(type).DialogTitle);
            return false;
        }

        private void Save(CashMovementData movement)
        {
            try
            {
                this.m_journal.SaveCashMovement(movement);
            }
            catch (Exception exception)
            {
                this.m_dialogService.ShowError(CashMovementTypeInfo.Get(movement.Type).DisplayName
                    + " se nepodařilo zapsat do seznamu tržeb: " + exception.Message, CAPTION);
            }
            // The journal is reloaded even after a failed save, so the window shows what the
            // journal actually holds.
            Refresh();
        }
    }
}
