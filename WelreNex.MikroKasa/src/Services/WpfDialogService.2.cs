/*
 * Implements the application's dialogs with WPF message boxes, windows built in code and Windows
 * Forms common dialogs, all shown modally. Most dialogs use the currently active window as owner
 * and fall back to an ownerless, screen-centred dialog when there is none. Payment dialogs use the
 * visible main window instead. Cancelling or closing a dialog gives null or false, so callers can
 * tell a choice from a dismissal. The settings store is only handed to the QR payment and
 * cash-closing dialogs.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using WelreNex.MikroKasa.Views;
using Orientation = System.Windows.Controls.Orientation;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Zobrazuje dialogy aplikace s vlastníkem v právě aktivním okně.
    /// </summary>
    public sealed class WpfDialogService : IDialogService
    {
        public WpfDialogService(IAppSettingsStore appSettingsStore)
        {
            m_appSettingsStore = appSettingsStore ?? throw new ArgumentNullException(nameof(appSettingsStore));
        }

        public void ShowInfo(string message, string caption)
        {
            Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void ShowWarning(string message, string caption)
        {
            Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void ShowError(string message, string caption)
        {
            Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool Confirm(string message, string caption)
        {
            // Only OK counts as confirmation; Cancel and closing the box both give false.
            return MessageBoxResult.OK == Show(message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question);
        }

        public bool? AskYesNoCancel(string message, string caption)
        {
            // Yes and No map to true and false; Cancel, Escape or closing the box by its title
            // button all yield null.
            switch (Show(message, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
            {
                case MessageBoxResult.Yes:
                    return true;
                case MessageBoxResult.No:
                    return false;
                default:
                    return null;
            }
        }

        public string? PromptText(string message, string caption, string initialText)
        {
            // No field label is shown, and a MaxLength of 0 leaves the text box without a length
            // limit.
            return PromptText(message, null, caption, initialText, "OK", 0);
        }

        public string? PromptDismissNote(string message, int maxLength)
        {
            // The underscores mark access keys for the field label and the confirm button.
            return PromptText(message, "_Poznámka (nepovinná, např. „evidováno náhradním způsobem“):",
                "Vyřadit z odesílání", string.Empty, "_Vyřadit", maxLength);
        }

        /// <summary>
        /// Jednoduchý modální dialog s jedním textovým polem. Pole je linkované na svůj popisek,
        /// takže ho čtečka obrazovky ohlásí, a ve výchozím stavu má v textovém poli fokus.
        /// </summary>
        private static string? PromptText(string message, string? fieldLabel, string caption,
            string initialText, string okText, int maxLength)
        {
            // A null initial text is shown as an empty field.
            TextBox textBox = new TextBox
            {
                Text = initialText ?? string.Empty,
                Margin = new Thickness(0, 5, 0, 10),
                Padding = new Thickness(2, 4, 2, 4),
                MaxLength = maxLength
            };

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

            StackPanel buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            StackPanel panel = new StackPanel { Margin = new Thickness(15) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            // Setting Target ties the label's access key and its announced name to the text box;
            // without a label only the message text stands above the field.
            if (fieldLabel != null)
            {
                panel.Children.Add(new Label
                {
                    Content = fieldLabel,
                    Target = textBox,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 10, 0, 0)
                });
            }
            panel.Children.Add(textBox);
            panel.Children.Add(buttonPanel);

            Window dialog = new Window
            {
                Title = caption,
                Content = panel,
                Width = 450,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                FontSize = 16,
                Owner = WindowExtensions.GetActiveWindow()
            };
            // Centres on the owner when there is one, otherwise on the screen.
            dialog.WindowStartupLocation = dialog.Owner != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
            // OK must set DialogResult itself to close with true; Storno is IsCancel, so it and
            // Escape close with a non-true result, and Enter presses OK through IsDefault.
            okButton.Click += (_, _) => dialog.DialogResult = true;
            // Focusing and selecting after Loaded lets the user type over the initial text at
            // once.
            dialog.Loaded += (_, _) =>
            {
                textBox.Focus();
                textBox.SelectAll();
            };
            // An empty field still returns an empty string; null means only that the dialog was
            // cancelled.
            return dialog.ShowDialog() == true ? textBox.Text : null;
        }

        public string? SelectFolder(string description, string? initialPath)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = description,
                ShowNewFolderButton = true,
                RootFolder = Environment.SpecialFolder.Desktop
            })
            {
                // Only an existing folder is preselected; otherwise browsing starts at the desktop
                // root.
                if (!string.IsNullOrEmpty(initialPath) && System.IO.Directory.Exists(initialPath))
                {
                    dialog.SelectedPath = initialPath;
                }

                return System.Windows.Forms.DialogResult.OK == ShowDialog(dialog) ? dialog.SelectedPath : null;
            }
        }

        public string? SelectFile(string filter, string? initialPath)
        {
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog
            {
                Multiselect = false,
                CheckFileExists = true,
                Filter = filter
            })
            {
                // The initial path may be a folder or a file: a folder becomes the start folder;
                // otherwise its parent is used if it exists, and its file name is prefilled.
                if (!string.IsNullOrEmpty(initialPath))
                {
                    if (System.IO.Directory.Exists(initialPath))
                    {
                        dialog.InitialDirectory = initialPath;
                    }
                    else
                    {
                        string? folder = System.IO.Path.GetDirectoryName(initialPath);
                        if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder))
                        {
                            dialog.InitialDirectory = folder;
                        }
                        dialog.FileName = System.IO.Path.GetFileName(initialPath);
                    }
                }

                return System.Windows.Forms.DialogResult.OK == ShowDialog(dialog) ? dialog.FileName : null;
            }
        }

        public FontSelection? SelectFont(string name, float size)
        {
            // The starting Font is disposed with the dialog, so the result copies only the chosen
            // name and size.
            using (Font font = new Font(name, size))
            using (System.Windows.Forms.FontDialog dialog = new System.Windows.Forms.FontDialog
            {
                Font = font
            })
            {
                return System.Windows.Forms.DialogResult.OK == ShowDialog(dialog)
                    ? new FontSelection(dialog.Font.Name, dialog.Font.Size)
                    : null;
            }
        }

        public bool SelectPrinter(PrinterSettings printerSettings)
        {
            using (System.Windows.Forms.PrintDialog dialog = new System.Windows.Forms.PrintDialog
            {
                PrinterSettings = printerSettings
            })
            {
                // The choices the user makes are written into the passed printerSettings; the
                // result only reports whether OK was pressed.
                return System.Windows.Forms.DialogResult.OK == ShowDialog(dialog);
            }
        }

        public string? SelectCertificate(string caption, string message)
        {
            // Works on the current user's personal certificate store.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                // Offers only certificates valid at the current time, without checking their
                // chain, and returns the thumbprint of the single one chosen, or null when the
                // user cancels.
                X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(
                    store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false),
                    caption,
                    message,
                    X509SelectionFlag.SingleSelection,
                    GetOwnerHandle());
                return collection.Count == 0 ? null : collection[0].Thumbprint;
            }
            finally
            {
                // Closes the store even when opening it or the selection UI throws.
                store.Close();
            }
        }

        public bool ShowCertificate(string? thumbprint)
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
                X509Certificate2Collection collection = store.Certificates.Find(
                    X509FindType.FindByThumbprint, thumbprint, false);
                // A thumbprint not found in the store also gives false.
                if (collection.Count == 0)
                {
                    return false;
                }

                X509Certificate2UI.DisplayCertificate(collection[0], GetOwnerHandle());
                return true;
            }
            finally
            {
                store.Close();
            }
        }

        public bool ConfirmPayment(PaymentMethod method, decimal amount, QrCodePaymentDisplay? qrCode = null)
        {
            // The sign marks a refund: it selects the confirmation wording, while the dialog shows
            // the absolute amount, so -150 is displayed as 150 with refund text. A method that has
            // no confirmation text throws.
            string confirmation = PaymentMethodInfo.Get(method).GetConfirmationText(amount < 0)
                ?? throw new ArgumentException("Způsob platby se nepotvrzuje.", nameof(method));
            PaymentDialog dialog = qrCode == null
                ? PaymentDialog.CreateConfirmation(confirmation, Math.Abs(amount))
                : PaymentDialog.CreateQrConfirmation(confirmation, Math.Abs(amount), QrCodeImage.Create(qrCode.Code), qrCode, m_appSettingsStore);
            return ShowPaymentDialog(dialog) == true;
        }

        public string? PromptPaymentNote(bool isRefund)
        {
            PaymentDialog dialog = isRefund
                ? PaymentDialog.CreateNote("Vratka – poznámka",
                    "Důvod vrácení, číslo původní účtenky…")
                : PaymentDialog.CreateNote("Uložit a odeslat – poznámka");
            // A confirmed dialog without a note gives an empty string, so null means only
            // cancellation.
            return ShowPaymentDialog(dialog) == true ? dialog.Note ?? string.Empty : null;
        }

        public CashMovementInput? PromptCashMovement(CashMovementPrompt prompt)
        {
            CashMovementDialogViewModel viewModel = new CashMovementDialogViewModel(prompt);
            CashMovementDialog dialog = new CashMovementDialog(viewModel)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            dialog.WindowStartupLocation = dialog.Owner == null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner;
            // The view model's input is read only after the dialog closed with true.
            return dialog.ShowDialog() == true ? viewModel.GetInput() : null;
        }

        public bool ShowCashClosing(CashClosingViewModel viewModel)
        {
            CashClosingDialog dialog = new CashClosingDialog(viewModel, m_appSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            dialog.WindowStartupLocation = dialog.Owner == null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner;
            // Success needs both a true dialog result and a result stored on the view model.
            return dialog.ShowDialog() == true && viewModel.Result != null;
        }

        /// <summary>
        /// Zobrazí platební dialog s vlastníkem v hlavním okně aplikace.
        /// </summary>
        private static bool? ShowPaymentDialog(Window dialog)
        {
            // Payment dialogs are owned by the visible main window rather than by the active
            // window.
            dialog.Owner = WindowExtensions.GetVisibleMainWindow();
            dialog.WindowStartupLocation = dialog.Owner == null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner;
            return dialog.ShowDialog();
        }

        /// <summary>
        /// Native certificate dialogs take a window handle; zero means they get no owner.
        /// </summary>
        private static IntPtr GetOwnerHandle()
        {
            Window? window = WindowExtensions.GetActiveWindow();
            return window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        }

        private static MessageBoxResult Show(string message, string caption,
            MessageBoxButton button, MessageBoxImage image)
        {
            Window? window = WindowExtensions.GetActiveWindow();
            return window == null
                ? MessageBox.Show(message, caption, button, image)
                : MessageBox.Show(window, message, caption, button, image);
        }

        /// <summary>
        /// Wraps the WPF window's handle so Windows Forms dialogs are owned by it and stay in front
        /// of it.
        /// </summary>
        private static System.Windows.Forms.DialogResult ShowDialog(System.Windows.Forms.CommonDialog dialog)
        {
            Window? window = WindowExtensions.GetActiveWindow();
            return window == null
                ? dialog.ShowDialog()
                : dialog.ShowDialog(new Win32Window(new WindowInteropHelper(window).Handle));
        }

        /// <summary>
        /// Minimal adapter exposing a raw handle as the IWin32Window that Windows Forms dialogs
        /// expect.
        /// </summary>
        private sealed class Win32Window : System.Windows.Forms.IWin32Window
        {
            public Win32Window(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        private readonly IAppSettingsStore m_appSettingsStore;
    }
}
