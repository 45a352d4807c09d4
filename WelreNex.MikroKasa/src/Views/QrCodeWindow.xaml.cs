/*
 * Shows a window without minimize or maximize buttons whose placement is restored from app
 * settings when the native window is created. On closing the placement is written back and saved,
 * unless GetPlacement gives null. MoveBelowModalDialog uses the Win32 SetWindowPos call to put the
 * window directly under an open modal dialog in z-order, without moving, resizing or activating
 * it.
 */
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Samostatné okno s kódem QR Platby. Umístění okna se ukládá do nastavení.
    /// </summary>
    public partial class QrCodeWindow : Window
    {
        /// <summary>
        /// Win32 SetWindowPos flags: keep the current size, keep the current position, and do not
        /// activate the window.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        public QrCodeWindow(IAppSettingsStore appSettingsStore)
        {
            if (appSettingsStore == null)
                throw new ArgumentNullException(nameof(appSettingsStore));

            InitializeComponent();

            SourceInitialized += (_, _) =>
            {
                this.HideMinimizeAndMaximizeButtons();
                this.RestorePlacement(appSettingsStore.Current.QrCodeWindow);
            };
            Closing += (_, _) =>
            {
                WindowPlacement placement = this.GetPlacement();
                if (placement == null)
                    return;
                appSettingsStore.Current.QrCodeWindow = placement;
                appSettingsStore.Save();
            };
        }

        /// <summary>
        /// Je-li otevřený modální dialog (např. potvrzení platby), zařadí okno v pořadí oken hned pod něj,
        /// aby dialog zůstal nahoře.
        /// </summary>
        public void MoveBelowModalDialog()
        {
            if (!WindowExtensions.IsModalDialogOpen())
                return;
            // Comparing with this window avoids inserting the window after itself when it is the
            // active one.
            Window dialog = WindowExtensions.GetActiveWindow();
            if (dialog == null || dialog == this)
                return;
            IntPtr handle = new WindowInteropHelper(this).Handle;
            IntPtr dialogHandle = new WindowInteropHelper(dialog).Handle;
            // A handle is zero when that window has no native window yet, and SetWindowPos would
            // then have nothing to place.
            if (handle == IntPtr.Zero || dialogHandle == IntPtr.Zero)
                return;
            // Passing the dialog's handle as the insert-after window places this window right
            // below it; the zero coordinates and size are ignored because of the flags.
            SetWindowPos(handle, dialogHandle, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
    }
}
