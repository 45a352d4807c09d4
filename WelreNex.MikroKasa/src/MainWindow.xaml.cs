/*
 * Hosts the main window on the given view model and app context. Before a window shortcut runs, it
 * pushes the focused TextBox's pending text to its binding. When the native window exists, it
 * restores the saved placement. On close, it closes any open QR code window, then saves the
 * settings and preferences stores. Size changes set the view model's layout from the actual width,
 * and moving the window closes the editor's popup.
 */
using WelreNex.MikroKasa.Components.AutoCompleteTextBox;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;

namespace WelreNex.MikroKasa
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The cast runs on each access and throws if DataContext is later set to another type.
        /// </summary>
        private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext;

        public MainWindow(MainWindowViewModel viewModel, IAppContext appContext)
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            // The checked context is captured by the lambdas below, so the restore and the close
            // handlers share one instance.
            var app = appContext ?? throw new ArgumentNullException(nameof(appContext));

            InitializeComponent();

            // Window PreviewKeyDown tunnels before the window's InputBindings
            // execute, so for a keystroke matching a window shortcut the text
            // being edited in the focused TextBox is first pushed to its
            // binding. CommitFocusedTextInput is a no-op for other controls.
            PreviewKeyDown += (_, e) =>
            {
                // Only the window's own InputBindings are checked. The first match commits and
                // stops the loop. The key event is not marked handled, so that binding's command
                // still runs afterwards.
                foreach (InputBinding binding in InputBindings)
                {
                    if (binding.Gesture?.Matches(this, e) == true)
                    {
                        CommitFocusedTextInput();
                        return;
                    }
                }
            };
            // SourceInitialized is raised once the native window exists and before it is first
            // shown, so the restored placement is visible from the start.
            SourceInitialized += (_, _) =>
                this.RestorePlacement(app.AppSettingsStore.Current.MainWindow);
            Closing += (_, _) =>
            {
                // The QR code window is closed before any settings are written.
                app.QrCodeService.CloseIfOpen();
                
                // The int casts truncate, so a Left of 100.7 is stored as 100, and the fifth
                // argument is always false here.
                app.AppSettingsStore.Current.MainWindow = new WindowPlacement(
                    (int)Left,
                    (int)Top,
                    (int)Width,
                    (int)Height,
                    false
                );
                // Both stores are saved on every close, settings first and preferences second.
                app.AppSettingsStore.Save();
                app.PreferencesStore.Save();
            };
        }
        private static void CommitFocusedTextInput()
        {
            if (Keyboard.FocusedElement is not System.Windows.Controls.TextBox box)
                return; // only TextBoxes (incl. the one inside AutoCompleteTextBox) have pending edits
            // After the inner box's text is pushed, the outer AutoCompleteTextBox's Text binding
            // is pushed as well when the box sits in its template.
            box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            if (box.TemplatedParent is AutoCompleteTextBox auto)
                auto.GetBindingExpression(AutoCompleteTextBox.TextProperty)?.UpdateSource();
        }

        private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Layout is derived from ActualWidth rather than from e.NewSize, and an unchanged size
            // skips the recalculation.
            if (e.PreviousSize == e.NewSize)
                return;
            ViewModel.Layout = MainWindowViewModel.GetLayout(ActualWidth);
        }

        private void MainWindow_OnLocationChanged(object? sender, EventArgs e)
        {
            ctrlEditor.ClosePopup();
        }
    }
}
