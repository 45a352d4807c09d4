/*
 * Implements the application's dialog contract. Simple prompts are built in code; other dialogs
 * come from WPF message boxes, WinForms common dialogs, the certificate selection UI and the
 * application's own dialog windows. Most dialogs use the currently active application window as
 * owner and appear without an owner, or centred on screen, when there is none; payment dialogs use
 * the visible main window instead. Cancelling, closing or selecting nothing is reported as null or
 * false, not as an exception. The settings store given to the constructor is only passed on to the
 * QR payment dialog and the cash-closing dialog.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using WelreNex.MikroKasa.Views;
using Button = System.Windows.Controls.Button;
using DialogResult = System.Windows.Forms.DialogResult;
using Font = System.Drawing.Font;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IWin32Window = System.Windows.Forms.IWin32Window;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using PrintDialog = System.Windows.Forms.PrintDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// <see cref="IDialogService"/> nad WPF <see cref="MessageBox"/>em (vlastník = aktivní okno
    /// aplikace) a běžnými WinForms dialogy pro výběr složky, souboru, písma a tiskárny.
    /// Certifikáty se vybírají a zobrazují z osobního úložiště aktuálního uživatele.
    /// </summary>
    public sealed class WpfDialogService : IDialogService
    {
        /// <summary>
        /// This service never reads the store itself; it only passes it to the QR payment
        /// confirmation and to the cash-closing dialog.
        /// </summary>
        private readonly IAppSettingsStore m_appSettingsStore;

        public WpfDialogService(IAppSettingsStore appSettingsStore)
        {
            m_appSettingsStore = appSettingsStore ?? throw new ArgumentNullException(nameof(appSettingsStore));
        }

        #region Textové a ano/ne dialogy

        /// <inheritdoc />
        public void ShowInfo(string message, string caption)
        {
            Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <inheritdoc />
        public void ShowWarning(string message, string caption)
        {
            Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <inheritdoc />
        public void ShowError(string message, string caption)
        {
            Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <inheritdoc />
        public bool Confirm(string message, string caption)
        {
            // Any result other than OK, including Cancel and closing the box, yields false.
            return MessageBoxResult.OK == Show(message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question);
        }

        /// <inheritdoc />
        public bool? AskYesNoCancel(string message, string caption)
        {
            // Yes maps to true and No maps to false. Cancel or closing the box falls through to
            // null, so callers can tell "abort" apart from "no".
            return Show(message, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
            {
                MessageBoxResult.Yes => true,
                MessageBoxResult.No => false,
                _ => null
            };
        }

        /// <inheritdoc />
        public string? PromptText(string message, string caption, string? initialText)
        {
            // This overload shows no field label. It passes maxLength 0, which the helper
            // documents as unlimited length.
            return PromptText(message, fieldLabel: null, caption, initialText, okText: "OK", maxLength: 0);
        }

        /// <inheritdoc />
        public string? PromptDismissNote(string message, int maxLength)
        {
            // The underscores in the label and the button text become WPF access keys: Alt+P moves
            // focus to the text box through the label's Target, and Alt+V presses the button. The
            // note field starts empty.
            return PromptText(message,
                fieldLabel: "_Poznámka (nepovinná, např. „evidováno náhradním způsobem“):",
                caption: "Vyřadit z odesílání",
                initialText: "",
                okText: "_Vyřadit",
                maxLength: maxLength);
        }

        /// <summary>
        /// Modální okénko s jedním textovým polem (potvrzuje Enterem). <paramref name="maxLength"/>=0
        /// znamená bez omezení.
        /// </summary>
        private static string? PromptText(string message, string? fieldLabel, string caption, string? initialText,
            string okText, int maxLength)
        {
            // MaxLength is taken directly from the caller. A value of 0 leaves the WPF text box
            // unrestricted.
            TextBox textBox = new TextBox
            {
                Text = initialText ?? string.Empty,
                Margin = new Thickness(0, 5, 0, 10),
                Padding = new Thickness(2, 4, 2, 4),
                MaxLength = maxLength
            };

            // IsDefault makes Enter press this button, so Enter confirms the prompt. IsCancel on
            // the Storno button makes Escape close the dialog without a true result.
            Button okButton = new Button
            {
                Content = okText,
                IsDefault = true,
                MinWidth = 100,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 10, 0)
            };
            Button cancelButton = new Button
            {
                Content = "Storno",
                IsCancel = true,
                MinWidth = 100,
                Padding = new Thickness(10, 5, 10, 5)
            };

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            StackPanel content = new StackPanel { Margin = new Thickness(15) };
            content.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            // The label is added only when fieldLabel is given. Its Target links its access key to
            // the text box.
            if (fieldLabel != null)
            {
                content.Children.Add(new Label
                {
                    Content = fieldLabel,
                    Target = textBox,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 10, 0, 0)
                });
            }
            content.Children.Add(textBox);
            content.Children.Add(buttons);

            // The width is fixed at 450 and the height follows the content, so a long message
            // wraps in the TextBlock and makes the window taller.
            Window dialog = new Window
            {
                Title = caption,
                Content = content,
                Width = 450,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                FontSize = 16,
                Owner = WindowExtensions.GetActiveWindow()
            };
            // The dialog is centred over the active window when there is one; otherwise it is
            // centred on screen.
            dialog.WindowStartupLocation = null != dialog.Owner ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            // Setting DialogResult to true closes the modal window and makes ShowDialog return
            // true. Escape, Storno or the title-bar close button leave the result not true.
            okButton.Click += (_, _) => dialog.DialogResult = true;
            // Focus and selection wait for Loaded because the text box cannot take focus before
            // the window is shown. Selecting all the text lets the first keystroke replace
            // initialText.
            dialog.Loaded += (_, _) =>
            {
                textBox.Focus();
                textBox.SelectAll();
            };

            // Any outcome other than OK returns null. OK with an empty field returns an empty
            // string, not null.
            return dialog.ShowDialog() != true ? null : textBox.Text;
        }

        #endregion

        #region Soubory a složky

        /// <inheritdoc />
        public string? SelectFolder(string description, string? initialPath)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                // The tree is rooted at the desktop. initialPath is applied only when it names an
                // existing directory; otherwise the dialog keeps its default selection.
                dialog.RootFolder = Environment.SpecialFolder.Desktop;
                if (!string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath))
                {
                    dialog.SelectedPath = initialPath;
                }

                return DialogResult.OK == ShowDialog(dialog) ? dialog.SelectedPath : null;
            }
        }

        /// <inheritdoc />
        public string? SelectFile(string filter, string? initialPath)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Multiselect = false;
                // With CheckFileExists the dialog refuses names of files that do not exist, so a
                // returned path pointed to an existing file at the moment of selection.
                dialog.CheckFileExists = true;
                dialog.Filter = filter;
                if (!string.IsNullOrEmpty(initialPath))
                {
                    // initialPath may be a folder or a file. A folder becomes the start directory.
                    // For a file path such as C:\Data\kasa.xml, the dialog starts in C:\Data if
                    // that folder exists and the name box is prefilled with kasa.xml.
                    if (Directory.Exists(initialPath))
                    {
                        dialog.InitialDirectory = initialPath;
                    }
                    else
                    {
                        string? directory = Path.GetDirectoryName(initialPath);
                        if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                        {
                            dialog.InitialDirectory = directory;
                        }

                        dialog.FileName = Path.GetFileName(initialPath);
                    }
                }

                return DialogResult.OK == ShowDialog(dialog) ? dialog.FileName : null;
            }
        }

        /// <inheritdoc />
        public FontSelection? SelectFont(string name, float size)
        {
            // The initial Font is disposed when the method returns. The result copies only the
            // name and size, so no Font object from the dialog escapes.
            using (Font initialFont = new Font(name, size))
            using (FontDialog dialog = new FontDialog { Font = initialFont })
            {
                return DialogResult.OK == ShowDialog(dialog) ? new FontSelection(dialog.Font.Name, dialog.Font.Size) : null;
            }
        }

        /// <inheritdoc />
        public bool SelectPrinter(PrinterSettings printerSettings)
        {
            // The caller's PrinterSettings instance is handed to the dialog, which records the
            // user's choices in it. The return value only reports whether OK was pressed.
            using (PrintDialog dialog = new PrintDialog { PrinterSettings = printerSettings })
            {
                return DialogResult.OK == ShowDialog(dialog);
            }
        }

        /// <inheritdoc />
        public string? SelectCertificate(string caption, string message)
        {
            // Uses the current user's personal certificate store. OpenExistingOnly makes Open fail
            // instead of creating the store when it does not exist.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);

                // FindByTimeValid with the current time keeps only certificates whose validity
                // period covers now. validOnly false skips chain validation, so current
                // certificates that are not chain-trusted are still offered.
                X509Certificate2Collection all = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, validOnly: false);
                X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(all, caption, message,
                    X509SelectionFlag.SingleSelection, GetOwnerHandle());

                // An empty selection, as when the user cancels, returns null. Otherwise the method
                // returns the thumbprint of the single chosen certificate, which ShowCertificate
                // can use to look it up again.
                return selected.Count == 0 ? null : selected.Cast<X509Certificate2>().First().Thumbprint;
            }
            finally
            {
                // The store is closed in finally, even when Open, the search or the selection UI
                // throws.
                store.Close();
            }
        }

        /// <inheritdoc />
        public bool ShowCertificate(string thumbprint)
        {
            // A blank thumbprint returns false without opening the store.
            if (string.IsNullOrWhiteSpace(thumbprint))
            {
                return false;
            }

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);

                // Looks up the certificate by exact thumbprint without chain validation, so
                // expired or untrusted certificates can still be displayed.
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
                if (found.Count == 0)
                {
                    return false;
                }

                // If more than one certificate matches, the first is shown. The owner handle may
                // be zero when no application window is active.
                X509Certificate2UI.DisplayCertificate(found[0], GetOwnerHandle());
                return true;
            }
            finally
            {
                store.Close();
            }
        }

        #endregion

        #region Doklady

        /// <inheritdoc />
        public bool ConfirmPayment(PaymentMethod method, decimal amount, QrCodePaymentDisplay? qrCode = null)
        {
            // The sign of the amount selects the text: a negative amount asks for the refund
            // variant. A payment method with no confirmation text throws ArgumentException, so
            // callers may pass only methods that are confirmed.
            string title = PaymentMethodInfo.Get(method).GetConfirmationText(amount < 0)
                ?? throw new ArgumentException("Způsob platby se nepotvrzuje.", nameof(method));

            // Both variants show the absolute amount, so -250 appears as 250 under the refund
            // title. The QR variant renders the image from the payment code and also receives the
            // settings store.
            PaymentDialog dialog = qrCode == null
                ? PaymentDialog.CreateConfirmation(title, Math.Abs(amount))
                : PaymentDialog.CreateQrConfirmation(title, Math.Abs(amount), QrCodeImage.Create(qrCode.Code), qrCode,
                    m_appSettingsStore);
            // A null result, from closing without an answer, counts as not confirmed.
            return ShowPaymentDialog(dialog) == true;
        }

        /// <inheritdoc />
        public string? PromptPaymentNote(bool isRefund)
        {
            // Only the refund note shows a placeholder hint (reason, original receipt number); the
            // sale note has none.
            PaymentDialog dialog = isRefund
                ? PaymentDialog.CreateNote("Vratka – poznámka", "Důvod vrácení, číslo původní účtenky…")
                : PaymentDialog.CreateNote("Uložit a odeslat – poznámka", placeholder: null);
            // A confirmed dialog with no note returns an empty string, so null always means
            // cancelled.
            return ShowPaymentDialog(dialog) == true ? dialog.Note ?? string.Empty : null;
        }

        /// <inheritdoc />
        public CashMovementInput? PromptCashMovement(CashMovementPrompt prompt)
        {
            // The view model is created first and kept in scope, so its input can be read once the
            // dialog has closed.
            CashMovementDialogViewModel viewModel = new CashMovementDialogViewModel(prompt);
            CashMovementDialog dialog = new CashMovementDialog(viewModel)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            dialog.WindowStartupLocation = dialog.Owner != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;

            // The input is read only after a true dialog result; any other close returns null.
            return dialog.ShowDialog() == true ? viewModel.GetInput() : null;
        }

        /// <inheritdoc />
        public bool ShowCashClosing(CashClosingViewModel viewModel)
        {
            // The cash-closing dialog also receives the settings store, which is not otherwise
            // used by this service.
            CashClosingDialog dialog = new CashClosingDialog(viewModel, m_appSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            dialog.WindowStartupLocation = dialog.Owner != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;

            // True is returned only when the dialog was confirmed and the view model also holds a
            // result. Either condition alone gives false.
            return dialog.ShowDialog() == true && viewModel.Result != null;
        }

        /// <summary>
        /// Modální platební dialog: vlastníkem je viditelné hlavní okno (dialog se vystředí nad ním),
        /// jinak se zobrazí uprostřed obrazovky.
        /// </summary>
        private static bool? ShowPaymentDialog(Window dialog)
        {
            // Unlike the other dialogs, payment dialogs are owned by the visible main window
            // rather than by the active window.
            dialog.Owner = WindowExtensions.GetVisibleMainWindow();
            dialog.WindowStartupLocation = dialog.Owner != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
            return dialog.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Returns the native window handle that the Win32 certificate UI needs as its owner.
        /// IntPtr.Zero means the UI appears without an owner.
        /// </summary>
        private static IntPtr GetOwnerHandle()
        {
            Window? window = WindowExtensions.GetActiveWindow();
            return window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        }

        /// <summary>
        /// WPF zpráva — vlastníkem je aktivní okno aplikace (pokud existuje), jinak se zobrazí
        /// bez vlastníka.
        /// </summary>
        private static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            Window? owner = WindowExtensions.GetActiveWindow();
            // The owner overload keeps the message box above the active window. Without an active
            // window the box appears unowned.
            return owner != null
                ? MessageBox.Show(owner, message, caption, button, image)
                : MessageBox.Show(message, caption, button, image);
        }

        /// <summary>
        /// Běžný (WinForms) dialog s aktivním oknem aplikace jako vlastníkem; bez aktivního okna
        /// se zobrazí bez vlastníka.
        /// </summary>
        private static DialogResult ShowDialog(CommonDialog dialog)
        {
            Window? owner = WindowExtensions.GetActiveWindow();
            // WinForms dialogs expect an IWin32Window owner, so the WPF window's HWND is wrapped
            // in Win32Window.
            return null != owner ? dialog.ShowDialog(new Win32Window(new WindowInteropHelper(owner).Handle)) : dialog.ShowDialog();
        }

        /// <summary>
        /// Prostý <see cref="IWin32Window"/> obal nad <c>HWND</c> okna WPF.
        /// </summary>
        private sealed class Win32Window : IWin32Window
        {
            /// <summary>
            /// Holds only the handle it was created with. It owns no resources and releases
            /// nothing.
            /// </summary>
            public Win32Window(IntPtr handle) => Handle = handle;

            public IntPtr Handle { get; }
        }
    }
}
