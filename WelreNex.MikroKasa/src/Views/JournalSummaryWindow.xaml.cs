/*
 * Shows the journal summary view model in a small window with no minimize button. The window's
 * placement is restored once the native window exists and written back to the settings store when
 * it closes.
 */
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using System;
using System.Windows;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Small window with the journal summary.
    /// </summary>
    public partial class JournalSummaryWindow : Window
    {
        public JournalSummaryWindow(JournalSummaryViewModel viewModel, IAppSettingsStore appSettingsStore)
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            if (appSettingsStore == null)
                throw new ArgumentNullException(nameof(appSettingsStore));

            InitializeComponent();

            SourceInitialized += (_, _) =>
            {
                // Both calls run in SourceInitialized, the first point at which the native window
                // exists.
                this.HideMinimizeButton();
                this.RestorePlacement(appSettingsStore.Current.JournalSummaryWindow);
            };
            Closing += (_, _) =>
            {
                var placement = this.GetPlacement();
                // The store is saved only when a placement was read, so a null result writes
                // nothing.
                if (placement != null)
                {
                    appSettingsStore.Current.JournalSummaryWindow = placement;
                    appSettingsStore.Save();
                }
            };
        }
    }
}
