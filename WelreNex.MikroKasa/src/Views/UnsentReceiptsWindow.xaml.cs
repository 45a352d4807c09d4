/*
 * Code-behind for the unsent-receipts window. It applies the saved grid column layout, then on
 * SourceInitialized hides the minimize button and restores the placement. On closing it writes the
 * column layout and placement back to the settings store and saves, and after the window has
 * closed it detaches the view model.
 */
using System;
using System.Windows;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Views
{
    public partial class UnsentReceiptsWindow : Window
    {
        public UnsentReceiptsWindow(UnsentReceiptsViewModel viewModel, IAppSettingsStore appSettingsStore)
        {
            DataContext = viewModel ?? throw new ArgumentNullException("viewModel");
            if (appSettingsStore == null) {
                throw new ArgumentNullException("appSettingsStore");
            }
            InitializeComponent();
            // This must follow InitializeComponent, which is where the named UnsentGrid element
            // gets assigned.
            UnsentGrid.ApplyColumnLayout(appSettingsStore.Current.UnsentReceiptsList);
            SourceInitialized += (_, _) => {
                this.HideMinimizeButton();
                this.RestorePlacement(appSettingsStore.Current.UnsentReceiptsWindow);
            };
            Closing += (_, _) => {
                var current = appSettingsStore.Current;
                current.UnsentReceiptsList = UnsentGrid.GetColumnLayout();
                WindowPlacement placement = this.GetPlacement();
                // A null placement keeps the previously stored one, while the column layout is
                // still saved.
                if (placement != null) {
                    current.UnsentReceiptsWindow = placement;
                }
                appSettingsStore.Save();
            };
            // Detach runs on Closed, after the Closing handler has already saved the settings.
            Closed += (_, _) => viewModel.Detach();
        }
    }
}
