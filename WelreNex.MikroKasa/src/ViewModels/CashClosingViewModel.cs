/*
 * Drives the cash-closing window: in preview mode it lets the user enter the counted cash, either
 * directly or by piece counts per denomination, and decide how much to transfer out, then sends a
 * closing request to the receipt journal; in detail mode it shows a stored closing read-only. Two
 * factories build the two modes: CreatePreview loads a preview closing and CreateDetail wraps
 * stored data. The typed texts are the only mutable state. Every amount, error, flag and the
 * validity are computed on read from these texts and the Closing data. Each text change ends in
 * OnAmountsChanged, which re-announces all these derived properties. Close builds a request, asks
 * for confirmation, writes the closing and raises Completed.
 */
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
    /// Stav formuláře uzávěrky pokladny a v režimu prohlížení i stav již uložené uzávěrky.
    /// </summary>
    public sealed class CashClosingViewModel : ViewModelBase
    {
        /// <summary>Maximální délka poznámky – odpovídá úložišti.</summary>
        public const int NOTE_MAX_LENGTH = 500;

        public const string CAPTION = "Uzávěrka pokladny";

        private readonly IReceiptJournal m_journal;
        private readonly IDialogService m_dialogService;
        private bool m_isTransfer;
        private bool m_isCalculatorExpanded;
        private bool m_isApplyingCalculator;
        private string m_countedText = string.Empty;
        private string m_keepText = string.Empty;
        private string m_note = string.Empty;

        /// <summary>
        /// Private so that only the two factories choose the mode. A null closing is replaced by an
        /// empty one, so the period and amount properties stay readable even when the preview
        /// failed to load.
        /// </summary>
        private CashClosingViewModel(string subjectName, bool isVatPayer, CashClosingData closing,
            bool isReadOnly, IReceiptJournal journal, IDialogService dialogService,
            string deliveryWarning, string errorMessage)
        {
            SubjectName = subjectName ?? string.Empty;
            IsVatPayer = isVatPayer;
            IsReadOnly = isReadOnly;
            Closing = closing ?? new CashClosingData();
            m_journal = journal;
            m_dialogService = dialogService;
            DeliveryWarning = deliveryWarning;
            ErrorMessage = errorMessage;

            // The revenue summary covers the same period as the closing, from PeriodFrom to
            // PeriodTo, so both panes in the window agree.
            Revenue = new JournalSummaryViewModel(SubjectName, isVatPayer,
                Closing.Summary ?? new JournalPeriodSummary(),
                new JournalQuery { RecordedAfter = Closing.PeriodFrom, RecordedUntil = Closing.PeriodTo },
                Closing.CreatedAt);

            // Detail mode rebuilds the calculator rows from the stored piece counts. The transfer
            // switch is on only when a positive amount was transferred, and the text that stays in
            // the till shows the stored closing amount.
            if (isReadOnly)
            {
                // Režim prohlížení – částky jsou už uložené.
                Denominations = (Closing.Denominations ?? new List<CashDenominationData>())
                    .Select(denomination => new CashDenominationRowViewModel(
                        denomination.Value, denomination.Count, OnDenominationChanged)).ToList();
                m_countedText = FormatNumber(Closing.CountedAmount);
                m_isTransfer = Closing.TransferAmount > 0;
                m_keepText = FormatNumber(Closing.ClosingAmount);
                m_note = Closing.Note ?? string.Empty;
            }
            else
            {
                // A new closing gets one empty row per fixed denomination, from 5000 down to 1.
                // What stays in the till is prefilled with the opening amount of the period.
                Denominations = DenominationValues
                    .Select(value => new CashDenominationRowViewModel(value, null, OnDenominationChanged))
                    .ToList();
                m_keepText = FormatNumber(Closing.OpeningAmount);
            }

            // Every command is disabled in detail mode and when the preview failed to load.
            // Closing also needs all inputs to be valid.
            AgreeCommand = new RelayCommand(Agree, () => IsEditable);
            CloseCommand = new RelayCommand(Close, () => IsEditable && IsValid);
            ToggleCalculatorCommand = new RelayCommand(
                delegate { IsCalculatorExpanded = !IsCalculatorExpanded; }, () => IsEditable);
        }

        /// <summary>Náhled nové uzávěrky subjektu, kterou lze provést.</summary>
        public static CashClosingViewModel CreatePreview(SubjectContext subject, IDialogService dialogService,
            IDeliveryService deliveryService)
        {
            // Missing services are reported at once. Failures while loading the preview are kept
            // as ErrorMessage instead, so the window can still open and show the problem.
            if (subject == null)
            {
                throw new ArgumentNullException("subject");
            }
            if (dialogService == null)
            {
                throw new ArgumentNullException("dialogService");
            }
            if (deliveryService == null)
            {
                throw new ArgumentNullException("deliveryService");
            }
            CashClosingData closing = null;
            string errorMessage = null;
            try
            {
                // A null preview is turned into an exception so that it reaches the same catch and
                // error text as a failing journal.
                closing = subject.Journal.GetClosingPreview();
                if (closing == null)
                {
                    throw new InvalidOperationException("Seznam tržeb nevrátil náhled uzávěrky.");
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Pokladnu subjektu " + subject.Name + " nelze načíst: " + ex.Message;
            }
            // The delivery warning is computed even when the preview failed to load.
            return new CashClosingViewModel(subject.Name, subject.PreferencesStore.Current.IsVatPayer, closing,
                false, subject.Journal, dialogService, GetDeliveryWarning(subject, deliveryService), errorMessage);
        }

        /// <summary>Prohlížení uložené uzávěrky.</summary>
        public static CashClosingViewModel CreateDetail(string subjectName, bool isVatPayer, CashClosingData closing)
        {
            if (closing == null)
            {
                throw new ArgumentNullException("closing");
            }
            // No journal or dialog service is passed. In detail mode IsEditable is false, so the
            // commands that would use them stay disabled.
            return new CashClosingViewModel(subjectName, isVatPayer, closing, true, null, null, null, null);
        }

        /// <summary>Upozornění na neodeslané účtenky subjektu podle cíle odeslání; null, když žádné nejsou.</summary>
        public static string GetDeliveryWarning(SubjectContext subject, IDeliveryService deliveryService)
        {
            IReadOnlyList<UnsentDelivery> unsent;
            try
            {
                // A failing delivery service does not stop the closing. Its message becomes the
                // warning text instead.
                unsent = deliveryService.GetUnsentDeliveries() ?? new List<UnsentDelivery>();
            }
            catch (Exception ex)
            {
                return "Stav odeslání účtenek nelze zjistit: " + ex.Message;
            }
            // Keeps only this subject's deliveries and builds one part per target, ordered by
            // target. Example: 3 unsent receipts for one target, one of them not pending, give
            // "name: 3 (k vyřešení: 1)".
            List<string> parts = unsent
                .Where(delivery => delivery.Key.SubjectId == subject.Id)
                .GroupBy(delivery => delivery.Key.Target)
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    int count = group.Count();
                    // A delivery needs attention when it is no longer pending or when it is
                    // overdue.
                    int toResolve = group.Count(delivery =>
                        delivery.Delivery.Status != DeliveryStatus.Pending || delivery.IsOverdue);
                    return DeliveryService.GetTargetName(group.Key) + ": " + count.ToString(AppCulture.Czech)
                        + (toResolve > 0 ? " (k vyřešení: " + toResolve.ToString(AppCulture.Czech) + ")" : string.Empty);
                })
                .ToList();
            // Returns null when this subject has nothing unsent, so HasDeliveryWarning becomes
            // false.
            if (parts.Count == 0)
            {
                return null;
            }
            return "Neodeslané účtenky " + string.Join(", ", parts)
                + ". Uzávěrku to neblokuje – účtenky se odešlou i po ní; stav je v okně Neodeslané účtenky.";
        }

        public string SubjectName { get; }
        public bool IsVatPayer { get; }
        public bool IsReadOnly { get; }
        /// <summary>
        /// False in detail mode and also when the preview could not be loaded.
        /// </summary>
        public bool IsEditable { get { return !IsReadOnly && !HasError; } }

        /// <summary>Náhled uzávěrky, v režimu prohlížení uložená uzávěrka.</summary>
        public CashClosingData Closing { get; }

        /// <summary>Tržba a prodej podle druhu úhrady za období – přímo v okně uzávěrky.</summary>
        public JournalSummaryViewModel Revenue { get; }

        /// <summary>Uložená uzávěrka – k dispozici po provedení uzávěrky.</summary>
        public CashClosingData Result { get; private set; }

        public event EventHandler Completed;

        public string Title { get { return IsReadOnly ? "Uzávěrka č. " + Number.ToString(AppCulture.Czech) : "Uzávěrka pokladny – " + SubjectName; } }

        // -------------------------------------------------------------- Období

        public int Number { get { return Closing.Number; } }

        public string NumberText { get { return "č. " + Number.ToString(AppCulture.Czech); } }

        public string NumberSuffix { get { return IsReadOnly ? string.Empty : "(náhled – zatím neuložená)"; } }

        /// <summary>Bez začátku období se zobrazí „začátek seznamu tržeb“.</summary>
        public string PeriodFromText { get { return Closing.PeriodFrom.HasValue ? JournalFormat.FormatDateTime(Closing.PeriodFrom) : "začátek seznamu tržeb"; } }
        public string PeriodToText { get { return JournalFormat.FormatDateTime(Closing.PeriodTo); } }
        public string PeriodStartText
        {
            get
            {
                return Closing.PreviousNumber.HasValue
                    ? "od uzávěrky č. " + Closing.PreviousNumber.Value.ToString(AppCulture.Czech)
                    : "první uzávěrka";
            }
        }
        public string PeriodText { get { return PeriodFromText + " – " + PeriodToText + " (" + PeriodStartText + ")"; } }

        // ------------------------------------------------------------- Hotovost

        /// <summary>Stav pokladny na začátku období.</summary>
        public decimal OpeningAmount { get { return Closing.OpeningAmount; } }

        /// <summary>Hotovost podle seznamu tržeb – oproti tomu se počítá.</summary>
        public decimal ExpectedAmount { get { return Closing.ExpectedAmount; } }

        /// <summary>
        /// Rebuilt on every read from the current difference, transfer and closing amounts. It is
        /// re-announced by OnAmountsChanged.
        /// </summary>
        public IReadOnlyList<CashClosingPaymentRow> PaymentRows { get { return CashClosingPaymentRow.Create(Closing, DifferenceAmount, TransferAmount, ClosingAmount); } }

        /// <summary>Spočítaná hotovost.</summary>
        public string CountedText
        {
            get { return m_countedText; }
            set
            {
                // Ignored in detail mode. The recalculation runs only when SetField reports a
                // change.
                if (!IsReadOnly && SetField(ref m_countedText, value ?? string.Empty, "CountedText"))
                {
                    OnAmountsChanged();
                }
            }
        }

        public decimal? CountedAmount
        {
            // In detail mode this is the stored value. Otherwise it is null whenever the text
            // fails ValidateAmount, so an empty, negative or over-precise entry never produces an
            // amount.
            get
            {
                if (IsReadOnly)
                {
                    return Closing.CountedAmount;
                }
                decimal amount;
                return CountedError != null || !TryParseAmount(CountedText, out amount) ? null : (decimal?)amount;
            }
        }

        public string CountedError { get { return IsReadOnly ? null : ValidateAmount(CountedText, "spočítanou hotovost"); } }
        /// <summary>
        /// The error stays hidden while the field is blank, so a fresh form does not open with
        /// error messages.
        /// </summary>
        public bool ShowCountedError { get { return CountedError != null && !string.IsNullOrWhiteSpace(CountedText); } }

        /// <summary>Spočítaná hotovost minus hotovost podle seznamu tržeb. Kladný je přebytek, záporný manko.</summary>
        public decimal? DifferenceAmount
        {
            get
            {
                decimal? counted = CountedAmount;
                // Example: expected 1 250 and counted 1 200 give -50, which is a shortage labelled
                // "Manko".
                return counted == null ? (decimal?)null : counted.Value - ExpectedAmount;
            }
        }

        public bool HasDifferenceAmount { get { return DifferenceAmount != null; } }
        public bool IsShortage { get { decimal? difference = DifferenceAmount; return difference < 0 && difference != null; } }
        public bool IsSurplus { get { decimal? difference = DifferenceAmount; return difference > 0 && difference != null; } }

        public string DifferenceLabel { get { return IsShortage ? "Manko" : IsSurplus ? "Přebytek" : "Rozdíl"; } }

        public string DifferenceHint
        {
            get
            {
                if (DifferenceAmount == null)
                {
                    return "Zadejte spočítanou hotovost.";
                }
                if (DifferenceAmount.Value == 0)
                {
                    return "Hotovost souhlasí.";
                }
                // Any non-zero difference becomes a correction movement when the closing is
                // written.
                return IsReadOnly ? "Zapsáno jako korekce." : "Zapíše se jako pokladní pohyb Korekce.";
            }
        }

        // ----------------------------------------------------------- Kalkulačka

        public static readonly IReadOnlyList<decimal> DenominationValues = new[]
        {
            5000m, 2000m, 1000m, 500m, 200m, 100m, 50m, 20m, 10m, 5m, 2m, 1m
        };

        public IReadOnlyList<CashDenominationRowViewModel> Denominations { get; }

        /// <summary>Alespoň jedna hodnota má zadaný počet kusů.</summary>
        public bool HasDenominations { get { return Denominations.Any(row => row.Count > 0); } }
        /// <summary>
        /// Invalid rows count as zero pieces (see CashDenominationRowViewModel.Amount).
        /// </summary>
        public decimal DenominationsTotal { get { return Denominations.Sum(row => row.Amount); } }
        public bool HasDenominationError { get { return Denominations.Any(row => row.HasError); } }
        /// <summary>
        /// True when pieces are entered but the typed counted amount differs from their total.
        /// Example: rows totalling 1 500 while the counted text says 1 550. This does not affect
        /// IsValid.
        /// </summary>
        public bool HasDenominationMismatch { get { return HasDenominations && CountedAmount != null && CountedAmount.Value != DenominationsTotal; } }

        /// <summary>Kalkulačka v prohlížeči uzávěrky se otevře přímo, když jsou k dispozici uložené kusy.</summary>
        public bool IsCalculatorExpanded
        {
            // In detail mode the stored field is ignored. The calculator is shown exactly when
            // pieces were saved.
            get { return IsReadOnly ? HasDenominations : m_isCalculatorExpanded; }
            set { SetField(ref m_isCalculatorExpanded, value, "IsCalculatorExpanded"); }
        }

        // ----------------------------------------------------------------- Odvod

        /// <summary>Odvede se hotovost nad zadanou částku; jinak zůstane v pokladně celá.</summary>
        public bool IsTransfer
        {
            get { return m_isTransfer; }
            set
            {
                // Switching the transfer changes TransferAmount and ClosingAmount, so all amounts
                // are recalculated.
                if (!IsReadOnly && SetField(ref m_isTransfer, value, "IsTransfer"))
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
                if (!IsReadOnly && SetField(ref m_keepText, value ?? string.Empty, "KeepText"))
                {
                    OnAmountsChanged();
                }
            }
        }

        public string KeepError
        {
            get
            {
                // The amount kept in the till only matters when a transfer is on.
                if (IsReadOnly || !IsTransfer)
                {
                    return null;
                }
                string error = ValidateAmount(KeepText, "částku, která zůstane v pokladně");
                if (error != null)
                {
                    return error;
                }
                decimal keep;
                // ValidateAmount has already accepted the text, so the parse result does not need
                // checking here.
                TryParseAmount(KeepText, out keep);
                // Example: counted 3 000 and keep 5 000 give an error, because the till cannot
                // keep more than was counted.
                return CountedAmount != null && keep > CountedAmount.Value
                    ? "V pokladně lze ponechat nejvýše spočítanou hotovost (" + FormatAmount(CountedAmount.Value) + ")."
                    : null;
            }
        }

        /// <summary>
        /// The error is also shown for an empty keep field once the counted amount is valid.
        /// </summary>
        public bool ShowKeepError { get { return KeepError != null && (!string.IsNullOrWhiteSpace(KeepText) || CountedAmount != null); } }

        /// <summary>Odváděná částka – část hotovosti, která v pokladně nezůstane.</summary>
        public decimal? TransferAmount
        {
            get
            {
                if (IsReadOnly)
                {
                    return Closing.TransferAmount;
                }
                decimal keep;
                // Without a transfer this is 0 as soon as the counted amount is known. With a
                // transfer it is counted minus kept. Example: counted 12 350 and keep 2 000 give
                // 10 350.
                return !IsTransfer ? (CountedAmount == null ? (decimal?)null : 0) :
                    CountedAmount == null || KeepError != null || !TryParseAmount(KeepText, out keep) ? (decimal?)null :
                    CountedAmount.Value - keep;
            }
        }

        public bool HasTransferAmount { get { return TransferAmount != null; } }

        /// <summary>Kolik hotovosti po uzávěrce zůstane v pokladně.</summary>
        public decimal? ClosingAmount
        {
            get
            {
                decimal? counted = CountedAmount;
                decimal? transfer = TransferAmount;
                // Null until both amounts are known. In the example above, 12 350 − 10 350 leaves
                // 2 000 in the till.
                return counted == null || transfer == null ? (decimal?)null : counted.Value - transfer.Value;
            }
        }

        public bool HasClosingAmount { get { return ClosingAmount != null; } }

        /// <summary>Poznámka u uzávěrky.</summary>
        public string Note
        {
            get { return m_note; }
            set
            {
                // Read-only mode ignores edits. The setter does not enforce NOTE_MAX_LENGTH.
                if (!IsReadOnly)
                {
                    SetField(ref m_note, value ?? string.Empty, "Note");
                }
            }
        }

        public bool HasNote { get { return !string.IsNullOrWhiteSpace(Note); } }

        // ------------------------------------------------------------ Odesílání

        /// <summary>Upozornění na neodeslané účtenky; v režimu prohlížení není.</summary>
        public string DeliveryWarning { get; }
        public bool HasDeliveryWarning { get { return DeliveryWarning != null; } }

        public string ErrorMessage { get; }
        public bool HasError { get { return ErrorMessage != null; } }

        // ------------------------------------------------------------- Příkazy

        public bool IsValid { get { return IsEditable && CountedAmount != null && !HasDenominationError && TransferAmount != null; } }

        public RelayCommand AgreeCommand { get; }
        public RelayCommand CloseCommand { get; }
        public RelayCommand ToggleCalculatorCommand { get; }

        /// <summary>Shrnutí uzávěrky pro textový náhled tisku a sdílení.</summary>
        public string Text { get { return JournalSummaryText.FormatClosing(this); } }

        /// <summary>Žádost o uzávěrku se spočítanou hotovostí a odvodem.</summary>
        public CashClosingRequest CreateRequest()
        {
            // Returns null instead of a partial request. Close relies on this.
            if (!IsValid)
            {
                return null;
            }
            // Each call gets a new Id. Only rows with a positive count are sent, and a blank note
            // is sent as null, otherwise trimmed.
            return new CashClosingRequest
            {
                Id = Guid.NewGuid(),
                CountedAmount = CountedAmount.GetValueOrDefault(),
                TransferAmount = TransferAmount.GetValueOrDefault(),
                Denominations = Denominations.Where(row => row.Count > 0)
                    .Select(row => new CashDenominationData { Value = row.Value, Count = row.Count.GetValueOrDefault() }).ToList(),
                Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()
            };
        }

        /// <summary>
        /// Goes through the CountedText setter, so the whole recalculation runs as if the user had
        /// typed the amount.
        /// </summary>
        private void Agree()
        {
            // Spočítaná hotovost souhlasí s hotovostí podle seznamu tržeb.
            CountedText = FormatNumber(ExpectedAmount);
        }

        /// <summary>
        /// Called by every row when its count text changes.
        /// </summary>
        private void OnDenominationChanged()
        {
            OnPropertyChanged("DenominationsTotal");
            OnPropertyChanged("HasDenominations");
            OnPropertyChanged("HasDenominationError");
            // When all rows are valid in an editable form, the calculator total overwrites the
            // counted text. The flag blocks re-entry while that text is being written.
            if (!IsReadOnly && !m_isApplyingCalculator && !HasDenominationError)
            {
                m_isApplyingCalculator = true;
                try
                {
                    CountedText = FormatNumber(DenominationsTotal);
                }
                finally
                {
                    m_isApplyingCalculator = false;
                }
                // Called again after the write, because the setter recalculates nothing when the
                // formatted total equals the current text.
                OnAmountsChanged();
            }
            else
            {
                OnAmountsChanged();
            }
        }

        /// <summary>
        /// All derived values are computed on read, so each one must be announced here. A new
        /// amount-dependent property has to be added to this list or the view will not refresh it.
        /// </summary>
        private void OnAmountsChanged()
        {
            OnPropertyChanged("CountedAmount");
            OnPropertyChanged("CountedError");
            OnPropertyChanged("ShowCountedError");
            OnPropertyChanged("DifferenceAmount");
            OnPropertyChanged("HasDifferenceAmount");
            OnPropertyChanged("IsShortage");
            OnPropertyChanged("IsSurplus");
            OnPropertyChanged("DifferenceLabel");
            OnPropertyChanged("DifferenceHint");
            OnPropertyChanged("HasDenominationMismatch");
            OnPropertyChanged("KeepError");
            OnPropertyChanged("ShowKeepError");
            OnPropertyChanged("TransferAmount");
            OnPropertyChanged("HasTransferAmount");
            OnPropertyChanged("ClosingAmount");
            OnPropertyChanged("HasClosingAmount");
            OnPropertyChanged("PaymentRows");
            OnPropertyChanged("IsValid");
        }

        private void Close()
        {
            // Does nothing for invalid input or when the user declines the confirmation.
            CashClosingRequest request = CreateRequest();
            if (request == null)
            {
                return;
            }
            if (!m_dialogService.Confirm(GetConfirmationMessage(request), CAPTION))
            {
                return;
            }
            try
            {
                // On failure the error is shown, Result stays unset and Completed is not raised,
                // so the user can retry. On success Result holds the journal's returned closing.
                Result = m_journal.Close(request);
            }
            catch (Exception ex)
            {
                m_dialogService.ShowError(
                    "Uzávěrku se nepodařilo zapsat do seznamu tržeb: " + ex.Message, CAPTION);
                return;
            }
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }

        private string GetConfirmationMessage(CashClosingRequest request)
        {
            // Built from the request rather than the bound properties, so the message matches
            // exactly what will be written.
            decimal difference = request.CountedAmount - ExpectedAmount;
            List<string> lines = new List<string>
            {
                "Provést uzávěrku " + NumberText + " za období " + PeriodText + "?",
                string.Empty,
                "Očekávaná hotovost: " + FormatAmount(ExpectedAmount),
                "Spočítaná hotovost: " + FormatAmount(request.CountedAmount),
                difference == 0 ? "Hotovost souhlasí." :
                    (difference < 0 ? "Manko" : "Přebytek") + ": " + FormatAmount(difference) + " – zapíše se jako korekce."
            };
            // The withdrawal line appears only for a positive transfer. The final balance is
            // always counted minus transferred.
            if (request.TransferAmount > 0)
            {
                lines.Add("Odvod tržby: " + FormatAmount(request.TransferAmount) + " – zapíše se jako výběr.");
            }
            lines.Add("Konečný stav hotovosti: " + FormatAmount(request.CountedAmount - request.TransferAmount));
            if (HasDeliveryWarning)
            {
                lines.Add(string.Empty);
                lines.Add(DeliveryWarning);
            }
            lines.Add(string.Empty);
            lines.Add("Uzávěrku už nelze změnit ani zrušit.");
            return string.Join(Environment.NewLine, lines);
        }

        // -------------------------------------------------------------- Částky

        private static string FormatNumber(decimal amount)
        {
            // Formats with two decimal places and the group separators of the Czech culture. The
            // calculator total and the agreed amount are written into text fields this way.
            return amount.ToString("N2", AppCulture.Czech);
        }

        public static string FormatAmount(decimal amount)
        {
            return CashRegisterViewModel.FormatAmount(amount);
        }

        public static bool TryParseAmount(string text, out decimal amount)
        {
            // Uses the same parsing as the cash movement dialog, including an optional trailing
            // "Kč".
            return CashMovementDialogViewModel.TryParseAmount(text, out amount);
        }

        private static string ValidateAmount(string text, string what)
        {
            // The checks run in this order: empty, not a number, negative, more than two decimals.
            // Null means valid. Example: 12.345 rounds to 12.35, which differs, so it is rejected.
            if (string.IsNullOrWhiteSpace(text))
            {
                return "Zadejte " + what + ".";
            }
            decimal amount;
            if (!TryParseAmount(text, out amount))
            {
                return "Částka není číslo.";
            }
            if (amount < 0)
            {
                return "Částka nesmí být záporná.";
            }
            return decimal.Round(amount, 2) != amount ? "Částka může mít nejvýše dvě desetinná místa." : null;
        }
    }

    /// <summary>
    /// One calculator row holding a denomination and its piece count. It reports every change to
    /// the owning closing through a callback.
    /// </summary>
    public sealed class CashDenominationRowViewModel : ViewModelBase
    {
        private readonly Action m_changed;
        private string m_countText;

        public CashDenominationRowViewModel(decimal value, int? count, Action changed)
        {
            Value = value;
            // A null count shows as an empty field, which Count reads as zero pieces.
            m_countText = count == null ? string.Empty : count.Value.ToString(AppCulture.Czech);
            m_changed = changed;
        }

        public decimal Value { get; }
        public string ValueText { get { return Value.ToString("#,0.##", AppCulture.Czech) + " Kč"; } }
        public bool IsBanknote { get { return Value >= 100; } }

        public string CountText
        {
            get { return m_countText; }
            set
            {
                // The row's own properties are announced first, then the owner is called so it can
                // recompute totals from the already updated count.
                if (SetField(ref m_countText, value ?? string.Empty, "CountText"))
                {
                    OnPropertyChanged("Count");
                    OnPropertyChanged("Amount");
                    OnPropertyChanged("HasError");
                    if (m_changed != null)
                    {
                        m_changed();
                    }
                }
            }
        }

        public int? Count
        {
            get
            {
                // An empty field means 0 pieces. NumberStyles.None rejects signs, separators and
                // inner spaces, and counts above 100000 are refused. Either case returns null.
                string text = (CountText ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    return 0;
                }
                int count;
                return int.TryParse(text, System.Globalization.NumberStyles.None, AppCulture.Czech, out count) && count <= 100000
                    ? (int?)count : null;
            }
        }

        public bool HasError { get { return Count == null; } }
        /// <summary>
        /// An invalid count contributes nothing. Example: value 200 and "7" give 1 400.
        /// </summary>
        public decimal Amount { get { return Value * (Count ?? 0); } }
    }
}
