/*
 * Sets up the main window around its view model and app services. The constructor sets the data
 * context, commits any text being edited before a keyboard shortcut from the window's input
 * bindings runs, and restores the saved placement once the native window exists. On closing it
 * closes the QR code display and saves settings and preferences. Size changes recompute the layout
 * from the actual width, and moving the window closes the editor popup. SharedData holds the
 * revenue type and whether it may change, and raises PropertyChanged only when a value really
 * changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The cast throws if DataContext is ever replaced by something other than a
        /// MainWindowViewModel.
        /// </summary>
        MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext;

        public MainWindow(MainWindowViewModel viewModel, IAppContext appContext)
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            // Kept in a local so the event lambdas below can capture it.
            IAppContext app = appContext ?? throw new ArgumentNullException(nameof(appContext));
            InitializeComponent();
            // PreviewKeyDown tunnels before the input bindings run, so the focused text is pushed
            // to its source before the shortcut's command executes. Only the first matching
            // gesture triggers the commit, and the event is not marked handled, so the binding
            // still fires.
            PreviewKeyDown += (s, e) =>
            {
                foreach (InputBinding binding in InputBindings)
                {
                    if (binding.Gesture is { } gesture && gesture.Matches(this, e))
                    {
                        CommitFocusedTextInput();
                        break;
                    }
                }
            };
            // Placement is restored in SourceInitialized, after the window handle exists but
            // before the window is shown.
            SourceInitialized += (sender, args) =>
            {
                this.RestorePlacement(app.AppSettingsStore.Current.MainWindow);
            };

            Closing += (sender, args) =>
            {
                app.QrCodeService.CloseIfOpen();
                // Always overwrites the stored placement with the current bounds, truncated to
                // int.
                app.AppSettingsStore.Current.MainWindow = new(
                    (int)Left, (int)Top, (int)Width, (int)Height, false);
                app.AppSettingsStore.Save();
                app.PreferencesStore.Save();
            };
        }

        /// <summary>
        /// Převezme text právě upravovaného textového pole (i uvnitř auto-complete text boxu) do modelu, aby akce spuštěná klávesovou zkratkou pracovala s aktuálním zadáním.
        /// </summary>
        private static void CommitFocusedTextInput()
        {
            // Does nothing when focus is on a button, on another control or on nothing at all.
            if (Keyboard.FocusedElement is not TextBox textBox)
            {
                return;
            }
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // The inner TextBox of an AutoCompleteTextBox binds to the control's own Text. That
            // binding must also be pushed so the value reaches the view model.
            if (textBox.TemplatedParent is Components.AutoCompleteTextBox.AutoCompleteTextBox autoComplete)
            {
                autoComplete.GetBindingExpression(Components.AutoCompleteTextBox.AutoCompleteTextBox.TextProperty)?.UpdateSource();
            }
        }

        private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Ignores events where the size did not really change, so the layout is not reassigned
            // needlessly.
            if (e.PreviousSize == e.NewSize)
            {
                return;
            }
            ViewModel.Layout = MainWindowViewModel.GetLayout(ActualWidth);
        }

        private void MainWindow_OnLocationChanged(object sender, EventArgs e)
        {
            // A WPF Popup does not follow its owner window, so it is closed instead of being left
            // at its old screen position.
            ctrlEditor.ClosePopup();
        }
    }

    /// <summary>
    /// Share data used by <see cref="MainWindow"/> to all nested user controls and window.
    /// </summary>
    public sealed class SharedData : INotifyPropertyChanged
    {
        bool m_canChangeRevenueType;
        Model.RevenueType m_revenueType;

        public SharedData()
        {
            // Changing the revenue type is allowed by default.
            m_canChangeRevenueType = true;
        }

        public bool CanChangeRevenueType
        {
            get => m_canChangeRevenueType;
            set
            {
                // The equality check stops redundant PropertyChanged notifications.
                if (value == m_canChangeRevenueType)
                {
                    return;
                }
                m_canChangeRevenueType = value;
                OnPropertyChanged();
            }
        }
        public Model.RevenueType RevenueType
        {
            get => m_revenueType;
            set
            {
                if (value == m_revenueType)
                {
                    return;
                }
                m_revenueType = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property setter.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
