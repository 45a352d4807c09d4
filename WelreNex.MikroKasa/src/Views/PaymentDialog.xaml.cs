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
    public partial class PaymentDialog : Window
    {
        /// <summary>
        /// DEFAULT_WIDTH is the text-only width that HideQrCode restores. The QR sizes apply only
        /// in CreateQrConfirmation. MIN_QR_WIDTH equals DEFAULT_WIDTH, both 520.
        /// </summary>
        public const double DEFAULT_WIDTH = 520;
        public const double DEFAULT_QR_WIDTH = 560;
        public const double DEFAULT_QR_HEIGHT = 760;
        public const double MIN_QR_WIDTH = 520;
        public const double MIN_QR_HEIGHT = 560;

        private QrCodePaymentDisplay? m_qrCode;

        private IAppSettingsStore? m_appSettingsStore;

        /// <summary>
        /// Instances come only from the factory methods, which decide which parts of the dialog are
        /// visible.
        /// </summary>
        private PaymentDialog()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// The note panel is made visible only by CreateNote.
        /// </summary>
        public string Note => tbNote.Text;

        public static PaymentDialog CreateConfirmation(string question, decimal amount)
        {
            var dialog = new PaymentDialog();
            dialog.tbQuestion.Text = question;
            // The amount is formatted as currency with AppCulture.Czech, independent of the system
            // culture.
            dialog.tbAmount.Text = amount.ToString("C", AppCulture.Czech);
            dialog.Loaded += (_, _) => dialog.btnOk.Focus();
            return dialog;
        }
        
        public static PaymentDialog CreateQrConfirmation(
            string question, decimal amount, 
            ImageSource qrCodeImage, 
            QrCodePaymentDisplay qrCode,
            IAppSettingsStore appSettingsStore
            )
        {
            if (qrCode == null)
                throw new ArgumentNullException(nameof(qrCode));
            
            if (appSettingsStore == null)
                throw new ArgumentNullException(nameof(appSettingsStore));
            
            // Built on the plain confirmation, so it shows the same question and amount, and OK
            // gets focus on load.
            var dialog = CreateConfirmation(question, amount);
            dialog.m_qrCode = qrCode;
            dialog.m_appSettingsStore = appSettingsStore;
            dialog.imgQrCode.Source = qrCodeImage;
            dialog.gridQrCode.Visibility = Visibility.Visible;
            // Manual sizing must be enabled for the fixed QR sizes to take effect. The placement
            // restored in SourceInitialized may then override them.
            dialog.SizeToContent = SizeToContent.Manual;
            dialog.ResizeMode = ResizeMode.CanResize;
            dialog.MinWidth = MIN_QR_WIDTH;
            dialog.MinHeight = MIN_QR_HEIGHT;
            dialog.Width = DEFAULT_QR_WIDTH;
            dialog.Height = DEFAULT_QR_HEIGHT;
            dialog.SourceInitialized += (_, _) =>
            {
                dialog.HideMinimizeAndMaximizeButtons();
                dialog.RestorePlacement(appSettingsStore.Current.PaymentQrCodeDialog);
            };
            dialog.Closing += (_, _) =>
            {
                // The placement is saved only while the dialog is enlarged. After a move it was
                // already saved before shrinking, and the small size must not overwrite it.
                if (dialog.IsQrCodeShown)
                    dialog.SaveQrCodePlacement();
            };
            return dialog;
        }

        /// <summary>
        /// <c>true</c> while the QR code is shown, i.e. while the dialog is enlarged;
        /// <c>false</c> after it was moved to a standalone window and the dialog shrank back.
        /// </summary>
        public bool IsQrCodeShown => gridQrCode.Visibility == Visibility.Visible;
        
        public static PaymentDialog CreateNote(string question, string? hint = null)
        {
            var dialog = new PaymentDialog();
            dialog.tbQuestion.Text = question;
            if (hint != null)
            {
                dialog.tbNoteHint.Text       = hint;
                dialog.tbNoteHint.Visibility = Visibility.Visible;
            }
            dialog.tbAmount.Visibility   = Visibility.Collapsed;
            dialog.spNote.Visibility     = Visibility.Visible;
            dialog.btnOk.Content         = "OK";
            //  The note is the only input → initial focus.
            dialog.Loaded += (_, _) => dialog.tbNote.Focus();
            return dialog;
        }
        
        private void OnNotePreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Return)
                return;
            e.Handled = true;

            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                //  Plain Enter moves focus on to the next control.
                tbNote.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }

            //  Shift+Enter inserts a line break into the multi-line note.
            if (NoteEditing.TryInsertNewLine(
                    tbNote.Text, tbNote.SelectionStart, tbNote.SelectionLength,
                    tbNote.MaxLength, out string text, out int caret))
            {
                tbNote.Text    = text;
                tbNote.CaretIndex = caret;
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnMoveQrCodeClick(object sender, RoutedEventArgs e)
        {
            // Does nothing for dialogs without a QR code, or once the code has already been moved.
            if (m_qrCode == null || !IsQrCodeShown)
                return;

            //  The placement of the enlarged dialog is saved now, before it shrinks back.
            SaveQrCodePlacement();

            try
            {
                m_qrCode.MoveToWindow();
            }
            catch (Exception ex)
            {
                //  On failure the QR code simply stays visible in the dialog.
                string? logFile = ErrorLog.Write(ex);
                MessageBox.Show(this,
                                "Kód QR Platby se nepodařilo přesunout do samostatného okna:\n" +
                                ex.Message +
                                (logFile == null ? "" : "\n\nPodrobnosti jsou v souboru " + logFile),
                                "Úhrada účtenky",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // Reached only after a successful move.
            HideQrCode();
            //  The move button is hidden together with the QR code, so focus goes to OK.
            btnOk.Focus();
        }

        /// <summary>
        /// Collapses the dialog back to its text-only version once its QR code was moved
        /// into a standalone window, keeping the dialog centred on the same spot.
        /// </summary>
        private void HideQrCode()
        {
            // The centre is taken before collapsing. E.g. Left 100 and width 560 give x 380; after
            // shrinking to width 520, Left becomes 380 − 260 = 120.
            var center = new Point(Left + ActualWidth / 2, Top + ActualHeight / 2);

            gridQrCode.Visibility = Visibility.Collapsed;
            imgQrCode.Source      = null;
            // The QR minimums are cleared, otherwise MinHeight 560 would stop SizeToContent.Height
            // from shrinking the dialog.
            MinWidth              = 0;
            MinHeight             = 0;
            ResizeMode            = ResizeMode.NoResize;
            Width                 = DEFAULT_WIDTH;
            SizeToContent         = SizeToContent.Height;

            //  The size must be re-measured before the dialog can be re-centred,
            //  otherwise it still has the large QR code dimensions.
            UpdateLayout();

            Left = center.X - ActualWidth  / 2;
            Top  = center.Y - ActualHeight / 2;
        }

        private void SaveQrCodePlacement()
        {
            // Dialogs without a QR code have no store, so nothing is saved.
            if (m_appSettingsStore == null)
                return;
            
            var placement = this.GetPlacement();
            // Without a placement, the previously saved one is kept.
            if (placement == null)
                return;
            
            m_appSettingsStore.Current.PaymentQrCodeDialog = placement;
            m_appSettingsStore.Save();
        }
    }
}
