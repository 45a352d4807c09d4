/*
 * Contract for the UI's modal interactions. It covers info, warning and error messages, yes/no and
 * yes/no/cancel questions, and text and note prompts. It also covers payment confirmation with an
 * optional QR code, cash movement and closing, and pickers for folders, files, fonts, printers and
 * certificates.
 */
using System.Drawing.Printing;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Services
{
    public interface IDialogService
    {
        void ShowInfo(string message, string caption);
        void ShowWarning(string message, string caption);
        void ShowError(string message, string caption);
        bool Confirm(string message, string caption);
        /// <summary>
        /// Returns a nullable bool, giving three possible answers.
        /// </summary>
        bool? AskYesNoCancel(string message, string caption);
        string PromptText(string message, string caption, string initialText);
        string PromptDismissNote(string message, int maxLength);
        /// <summary>
        /// qrCode defaults to null, so a payment can be confirmed without a QR code.
        /// </summary>
        bool ConfirmPayment(PaymentMethod method, decimal amount, QrCodePaymentDisplay qrCode = null);
        string PromptPaymentNote(bool isRefund);
        CashMovementInput PromptCashMovement(CashMovementPrompt prompt);
        bool ShowCashClosing(CashClosingViewModel viewModel);
        string SelectFolder(string description, string initialPath);
        string SelectFile(string filter, string initialPath);
        FontSelection SelectFont(string name, float size);
        /// <summary>
        /// Takes a PrinterSettings object and returns only a bool.
        /// </summary>
        bool SelectPrinter(PrinterSettings printerSettings);
        string SelectCertificate(string caption, string message);
        bool ShowCertificate(string thumbprint);
    }
}
