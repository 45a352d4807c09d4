/*
 * Dialog for confirming payment of a receipt or entering a note, built only through its static
 * factories. CreateConfirmation shows the question and formatted amount. CreateQrConfirmation
 * builds on it with a resizable layout for a QR Payment code and restores a stored placement.
 * CreateNote swaps the amount for a note box. Moving the code to a separate window saves the QR
 * layout placement first, then collapses the QR area and shrinks the dialog around its old centre.
 * On closing, the placement is saved only while the QR code is still shown, so the compact layout
 * never overwrites it.
 */
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;
using WelreNex.MikroKasa.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Dialog pro potvrzení úhrady účtenky nebo zadání poznámky.
    /// </summary>
    public partial class PaymentDialog : Window
    {
        /// <summary>
        /// Width of the compact layout used after the QR code is moved out.
        /// </summary>
        public const double DEFAULT_WIDTH = 520;
        /// <summary>
        /// Initial QR layout size, which the restored placement may replace.
        /// </summary>
        public const double DEFAULT_QR_WIDTH = 560;
        public const double DEFAULT_QR_HEIGHT = 760;
        public const double MIN_QR_WIDTH = 520;
        public const double MIN_QR_HEIGHT = 560;

        /// <summary>
        /// Set only by CreateQrConfirmation, so these stay null for plain confirmations and note
        /// dialogs, which makes the QR move and placement saving do nothing.
        /// </summary>
        QrCodePaymentDisplay m_qrCode;
        IAppSettingsStore m_appSettingsStore;

        /// <summary>
        /// Private, so instances come only from the factories that configure the content.
        /// </summary>
        PaymentDialog()
        {
            InitializeComponent();
        }

        public string Note => tbNote.Text;

        public static PaymentDialog CreateConfirmation(string question, decimal amount)
        {
            PaymentDialog dialog = new PaymentDialog();
            dialog.tbQuestion.Text = question;
            // Formatted as currency in Czech culture regardless of the system culture.
            dialog.tbAmount.Text = amount.ToString("C", AppCulture.Czech);
            // With the OK button focused on load, Enter or Space confirms at once.
            dialog.Loaded += (_, _) => dialog.btnOk.Focus();
            return dialog;
        }

        /// <summary>
        /// Potvrzení platby s kódem QR Platby, který lze přesunout do samostatného okna. Umístění dialogu se ukládá do nastavení.
        /// </summary>
        public static PaymentDialog CreateQrConfirmation(string question, decimal amount, ImageSource qrCodeImage,
            QrCodePaymentDisplay qrCode, IAppSettingsStore appSettingsStore)
        {
            if (qrCode == null) throw new ArgumentNullException(nameof(qrCode));
            if (appSettingsStore == null) throw new ArgumentNullException(nameof(appSettingsStore));

            PaymentDialog dialog = CreateConfirmation(question, amount);
            dialog.m_qrCode = qrCode;
            dialog.m_appSettingsStore = appSettingsStore;
            dialog.imgQrCode.Source = qrCodeImage;
            dialog.gridQrCode.Visibility = Visibility.Visible;
            // Manual sizing lets the Width and Height below take effect instead of fitting to
            // content.
            dialog.SizeToContent = SizeToContent.Manual;
            dialog.ResizeMode = ResizeMode.CanResize;
            dialog.MinWidth = MIN_QR_WIDTH;
            dialog.MinHeight = MIN_QR_HEIGHT;
            dialog.Width = DEFAULT_QR_WIDTH;
            dialog.Height = DEFAULT_QR_HEIGHT;
            dialog.SourceInitialized += (_, _) =>
            {
                dialog.HideMinimizeAndMaximizeButtons();
                // Runs after the defaults above, so a stored placement overrides them.
                dialog.RestorePlacement(appSettingsStore.Current.PaymentQrCodeDialog);
            };
            dialog.Closing += (_, _) =>
            {
                // After the code has been moved out the dialog is compact, and its QR placement
                // was already saved by OnMoveQrCodeClick.
                if (dialog.IsQrCodeShown)
                {
                    dialog.SaveQrCodePlacement();
                }
            };
            return dialog;
        }

        public bool IsQrCodeShown => gridQrCode.Visibility == Visibility.Visible;

        /// <summary>
        /// Dialog pro zadání poznámky.
        /// </summary>
        /// <param name="question">Otázkový text dialogu.</param>
        /// <param name="hint">Nepovinná nenápadná poznámka ke způsobu zadání.</param>
        public static PaymentDialog CreateNote(string question, string hint = null)
        {
            PaymentDialog dialog = new PaymentDialog();
            dialog.tbQuestion.Text = question;
            if (hint != null)
            {
                dialog.tbNoteHint.Text = hint;
                dialog.tbNoteHint.Visibility = Visibility.Visible;
            }
            dialog.tbAmount.Visibility = Visibility.Collapsed;
            dialog.spNote.Visibility = Visibility.Visible;
            // The note dialog replaces the OK button caption with a plain OK.
            dialog.btnOk.Content = "OK";
            dialog.Loaded += (_, _) => dialog.tbNote.Focus();
            return dialog;
        }

        void OnNotePreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;

            // Marked handled so the TextBox does not process Return on its own.
            e.Handled = true;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                tbNote.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
            // A false result leaves the note unchanged.
            if (NoteEditing.TryInsertNewLine(tbNote.Text, tbNote.SelectionStart, tbNote.SelectionLength, tbNote.MaxLength, out string newText, out int caretIndex))
            {
                tbNote.Text = newText;
                tbNote.CaretIndex = caretIndex;
            }
        }

        void OnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        void OnMoveQrCodeClick(object sender, RoutedEventArgs e)
        {
            if (m_qrCode == null || !IsQrCodeShown)
            {
                return;
            }
            // Saved before moving, because HideQrCode shrinks the window and the Closing handler
            // then skips saving.
            SaveQrCodePlacement();
            try
            {
                m_qrCode.MoveToWindow();
            }
            catch (Exception ex)
            {
                // ErrorLog.Write returns the log path or null, and the message names the file only
                // when there is one. On failure the dialog keeps showing the QR code.
                string logFile = ErrorLog.Write(ex);
                MessageBox.Show(this, "Kód QR Platby se nepodařilo přesunout do samostatného okna:\n" + ex.Message + (logFile == null ? "" : "\n\nPodrobnosti jsou v souboru " + logFile),
                    "Úhrada účtenky", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            HideQrCode();
            btnOk.Focus();
        }

        void HideQrCode()
        {
            // The centre is taken before resizing so the compact dialog stays centred on the same
            // point. For example, Left 100 and ActualWidth 560 give centre X 380, and the new
            // width 520 then gives Left 380 − 260 = 120.
            Point center = new Point(Left + ActualWidth / 2, Top + ActualHeight / 2);
            gridQrCode.Visibility = Visibility.Collapsed;
            imgQrCode.Source = null;
            // The QR minimums (MinHeight 560) would stop the dialog from shrinking to its compact
            // height.
            MinWidth = 0;
            MinHeight = 0;
            ResizeMode = ResizeMode.NoResize;
            Width = DEFAULT_WIDTH;
            // Width stays fixed at 520 while the height fits the remaining content.
            SizeToContent = SizeToContent.Height;
            // Forces a layout pass so ActualWidth and ActualHeight already reflect the new size
            // when Left and Top are computed.
            UpdateLayout();
            Left = center.X - ActualWidth / 2;
            Top = center.Y - ActualHeight / 2;
        }

        void SaveQrCodePlacement()
        {
            WindowPlacement placement = this.GetPlacement();
            // Plain confirmations have no settings store, and a null placement leaves the stored
            // value alone.
            if (m_appSettingsStore == null || placement == null)
            {
                return;
            }
            m_appSettingsStore.Current.PaymentQrCodeDialog = placement;
            m_appSettingsStore.Save();
        }
    }
}
