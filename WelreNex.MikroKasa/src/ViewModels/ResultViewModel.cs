using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// ViewModel vysledne kasy: seznam polozek uctenky a tlacitka zpusobu platby
    /// pro vystaveni uctenky.
    /// </summary>
    public sealed class ResultViewModel : ViewModelBase
    {
        private readonly IReceiptService m_receiptService;
        private readonly ISubjectManager m_subjectManager;
        private readonly IDialogService m_dialogService;
        private readonly IDeliveryService m_deliveryService;
        private readonly IQrCodeService m_qrCodeService;
        private const string ADD_EDITED_ITEM_CAPTION = "Přidat položku";
        private readonly IEditedItemSource m_editedItem;
        private readonly Action<string> m_updateRevenueNumber;
        private IReadOnlyList<PaymentButtonViewModel> m_paymentButtons = new PaymentButtonViewModel[0];

        /// <summary>
        /// Nove ViewModel.
        /// </summary>
        /// <param name="revenue">Rozpracovana uctenka.</param>
        /// <param name="receiptService">Sluzba vystaveni uctenky.</param>
        /// <param name="subjectManager">Spravce aktivniho subjektu.</param>
        /// <param name="dialogService">Sluzba dialogu; hlaseni chyb vystaveni uctenky se predava sem.</param>
        /// <param name="editedItem">Rozpracovana polozka a jeji pridani na uctenku.</param>
        /// <param name="updateRevenueNumber">Akce zobrazujici cislo uctenky po jejim vystaveni.</param>
        /// <param name="deliveryService">Sluzba doruceni uctenky nebo <c>null</c>.</param>
        /// <param name="qrCodeService">Okno s kodem QR Platby nebo <c>null</c>.</param>
        public ResultViewModel(Model.Revenue revenue, IReceiptService receiptService, ISubjectManager subjectManager, IDialogService dialogService, IEditedItemSource editedItem, Action<string> updateRevenueNumber, IDeliveryService deliveryService = null, IQrCodeService qrCodeService = null)
        {
            Revenue = revenue ?? throw new ArgumentNullException(nameof(revenue));
            m_receiptService = receiptService ?? throw new ArgumentNullException(nameof(receiptService));
            m_subjectManager = subjectManager ?? throw new ArgumentNullException(nameof(subjectManager));
            m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            m_editedItem = editedItem ?? throw new ArgumentNullException(nameof(editedItem));
            m_updateRevenueNumber = updateRevenueNumber ?? throw new ArgumentNullException(nameof(updateRevenueNumber));
            m_deliveryService = deliveryService;
            m_qrCodeService = qrCodeService;

            DeleteItemCommand = new RelayCommand(DeleteItem);
            // PayCommand expects a PaymentMethod parameter; CanExecute refuses other parameter
            // types and methods that the current preferences disable.
            PayCommand = new RelayCommand(parameter => AddEditedItemAndPay((PaymentMethod)parameter),
                parameter => parameter is PaymentMethod method && IsPaymentMethodEnabled(method));
            // The default method is read from preferences at each call, so it follows preference
            // changes without rebuilding the command.
            PayDefaultCommand = new RelayCommand(
                () => { if (DefaultPaymentMethod is PaymentMethod method) { AddEditedItemAndPay(method); } },
                () => DefaultPaymentMethod.HasValue);
            // Only IsRefund is watched; the existing buttons are updated in place.
            Revenue.PropertyChanged += OnRevenuePropertyChanged;
            UpdatePaymentMethods();
        }

        /// <summary>
        /// Rozpracovana uctenka.
        /// </summary>
        public Revenue Revenue { get; }

        /// <summary>
        /// Prikaz odstraneni polozky uctenky, parametrem je odstranovana <see cref="RevenueItem"/>.
        /// </summary>
        public ICommand DeleteItemCommand { get; }

        /// <summary>
        /// Prikaz vystaveni uctenky zpusobem platby predanym jako parametr.
        /// </summary>
        public ICommand PayCommand { get; }

        /// <summary>
        /// Prikaz vystaveni uctenky vychozim zpusobem platby.
        /// </summary>
        public ICommand PayDefaultCommand { get; }

        /// <summary>
        /// Tlacitka povolenych zpusobu platby.
        /// </summary>
        public IReadOnlyList<PaymentButtonViewModel> PaymentButtons
        {
            get => m_paymentButtons;
            private set => SetField(ref m_paymentButtons, value);
        }

        /// <summary>
        /// Vychozi zpusob platby podle preferenci, jinak null.
        /// </summary>
        public PaymentMethod? DefaultPaymentMethod => PaymentMethodInfo.GetDefault(Preferences);

        /// <summary>
        /// Read anew on each access from the active subject's current preferences.
        /// </summary>
        private Preferences Preferences => m_subjectManager.ActiveContext.PreferencesStore.Current;
        /// <summary>
        /// Obnovi tlacitka zpusobu platby podle aktualnich preferenci.
        /// </summary>
        public void UpdatePaymentMethods()
        {
            Preferences preferences = Preferences;
            // Button text differs when at least one delivery target is enabled; without a delivery
            // service there are none.
            bool hasDeliveryTargets = m_deliveryService != null && m_deliveryService.GetEnabledTargets(preferences).Count > 0;
            // Buttons are rebuilt only here, so they reflect preferences as of the last call.
            PaymentButtons = PaymentMethodInfo.GetEnabled(preferences).Select(info => new PaymentButtonViewModel(
                info, info.GetButtonText(hasDeliveryTargets), PayCommand, Revenue.IsRefund)).ToList();
            // DefaultPaymentMethod is computed, so its change has to be raised explicitly.
            OnPropertyChanged(nameof(DefaultPaymentMethod));
        }

        private void OnRevenuePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Revenue.IsRefund)) return;
            foreach (var button in PaymentButtons) button.UpdateRefund(Revenue.IsRefund);
        }

        private bool IsPaymentMethodEnabled(PaymentMethod method)
        {
            return PaymentMethodInfo.Get(method).IsEnabled(Preferences);
        }
        /// <summary>
        /// Vystavi uctenku. Je-li uctenka prazdna, prida se na ni nejprve rozpracovana polozka.
        /// Je-li rozpracovana polozka kompletne vyplnena a zmenena proti vychozim hodnotam,
        /// zepta se uzivatele, zda ji pridat na uctenku. Pri odmitnuti a uspesnem vystaveni
        /// je rozpracovana polozka zahozena, pri zruseni dialogu se uctenka nevystavi.
        /// </summary>
        /// <param name="method">Zpusob platby.</param>
        public void AddEditedItemAndPay(PaymentMethod method)
        {
            // Checked again because this method is public and can be called without the command's
            // CanExecute.
            if (!IsPaymentMethodEnabled(method))
                return;

            // On an empty receipt the draft is added without asking; if it is incomplete nothing
            // is added and Pay returns false on the still empty receipt.
            if (Revenue.Items.Count == 0)
            {
                m_editedItem.AddRevenueItem();
                Pay(method);
                return;
            }

            if (!m_editedItem.HasChangedCompleteItem)
            {
                Pay(method);
                return;
            }

            string question = $"Ve formuláři je kompletně vyplněná položka {m_editedItem.EditedItemDescription}. Chcete ji přidat na účtenku?";
            var addEditedItemDialogResult = m_dialogService.AskYesNoCancel(question, ADD_EDITED_ITEM_CAPTION);
            if (addEditedItemDialogResult == null)
            {
                return;
            }
            // AddRevenueItem resets the draft itself on success, so no reset follows here.
            if (addEditedItemDialogResult == true)
            {
                m_editedItem.AddRevenueItem();
                Pay(method);
                return;
            }
            // The declined draft is discarded only when the receipt was actually issued; a failed
            // issue keeps it in the form.
            if (Pay(method))
            {
                m_editedItem.ResetEditedItem();
            }
        }

        /// <summary>
        /// Vystavi uctenku z polozek uctenky prostrednictvim <see cref="IReceiptService"/>
        /// pro aktivni subjekt. Chyba vystaveni se zobrazi uzivateli.
        /// </summary>
        /// <param name="method">Zpusob platby.</param>
        public bool Pay(PaymentMethod method)
        {
            // Empty receipt: returns false without any message.
            if (Revenue.Items.Count == 0)
            {
                return false;
            }

            string issueError = Revenue.GetIssueError(method);
            if (issueError != null)
            {
                m_dialogService.ShowWarning(issueError, "Účtenku nelze vystavit");
                return false;
            }

            // U vratky se poznamka k platbe zada vzdy, u ukonceni bez zpusobu platby podle preferenci;
            // zruseni dialogu uctenku nevystavi.
            string paymentNote = null;
            bool isRefund = Revenue.IsRefund;
            // && binds tighter than ||, so this means a refund, or no payment method with the
            // preference set.
            if (isRefund || method == PaymentMethod.None && Preferences.IsNoPaymentNoteEnabled)
            {
                paymentNote = m_dialogService.PromptPaymentNote(isRefund);
                // A null note means the dialog was cancelled.
                if (paymentNote == null) return false;
            }

            // Kartou a QR kodem (a vratku kartou) obsluha potvrdi, ze je zaplaceno; zruseni uctenku nevystavi.
            if (PaymentMethodInfo.Get(method).GetConfirmationText(isRefund) != null && !ConfirmPayment(method))
            {
                return false;
            }

            var options = new IssueOptions { PaymentMethod = method, PaymentNote = paymentNote };
            var result = m_receiptService.Issue(m_subjectManager.ActiveContext, Revenue, options);
            switch (result.Status)
            {
                case IssueStatus.Issued:
                    // Runs after Issue, so it passes the revenue's number as left by the receipt
                    // service.
                    m_updateRevenueNumber(Revenue.RevenueNumber);
                    // A message on success is still shown, as a warning.
                    if (result.Message != null) m_dialogService.ShowWarning(result.Message, "Účtenka vystavena");
                    return true;
                case IssueStatus.Failed:
                    m_dialogService.ShowError(result.Message, "Účtenku nelze vystavit");
                    break;
            }
            // Statuses other than Issued and Failed reach here with no dialog.
            return false;
        }

        /// <summary>
        /// Potvrzeni platby v dialogu; u QR Platby s kodem v dialogu, nebo v samostatnem okne podle preferenci.
        /// </summary>
        private bool ConfirmPayment(PaymentMethod method)
        {
            decimal amount = Revenue.TotalAmount;
            if (method != PaymentMethod.QrCode || m_qrCodeService == null)
            {
                return m_dialogService.ConfirmPayment(method, amount);
            }

            Preferences preferences = Preferences;
            // The receipt takes the revenue's number, so the variable symbol is that number's digits.
            var payment = new SpaydModel
            {
                Iban = preferences.QrCodeIban,
                Swift = preferences.QrCodeSwift,
                TotalPrice = amount,
                VariableSymbol = Revenue.RevenueNumber,
                SpecificSymbol = preferences.QrCodeSpecificSymbol,
                Name = preferences.QrCodeName
            };
            string message = preferences.QrCodeMessage;
            if (preferences.QrCodeDisplay == QrCodeDisplay.Window)
            {
                m_qrCodeService.Show(payment, message);
                return m_dialogService.ConfirmPayment(method, amount);
            }
            var qrCode = new QrCodePaymentDisplay(SpaydBuilder.Build(payment, message), () => m_qrCodeService.Show(payment, message));
            return m_dialogService.ConfirmPayment(method, amount, qrCode);
        }

        /// <summary>
        /// Parameters that are not a RevenueItem are ignored.
        /// </summary>
        private void DeleteItem(object parameter)
        {
            if (parameter is RevenueItem item)
            {
                Revenue.Remove(item);
            }
        }
    }
}
