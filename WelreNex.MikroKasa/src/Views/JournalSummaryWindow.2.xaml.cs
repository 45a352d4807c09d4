/*
 * Window showing the journal summary for its view model. It hides the minimize button and restores
 * the saved placement once the native window exists, and on closing it stores the placement and
 * saves the settings only when a placement could be read.
 */
using System;
using System.Windows;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Interaction logic for JournalSummaryWindow.xaml
    /// </summary>
    public partial class JournalSummaryWindow : Window
    {
        public JournalSummaryWindow(JournalSummaryViewModel viewModel, IAppSettingsStore appSettingsStore)
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            if (appSettingsStore == null) throw new ArgumentNullException(nameof(appSettingsStore));
            InitializeComponent();
            SourceInitialized += (_, _) =>
            {
                this.HideMinimizeButton();
                this.RestorePlacement(appSettingsStore.Current.JournalSummaryWindow);
            };
            Closing += (_, _) =>
            {
                // A null placement leaves the previous stored value and skips saving.
                WindowPlacement placement = this.GetPlacement();
                if (placement != null)
                {
                    appSettingsStore.Current.JournalSummaryWindow = placement;
                    appSettingsStore.Save();
                }
            };
        }
    }
}
