/*
 * Modal dialog for a cash closing. Its view model's Completed event closes it with a positive
 * result. The saved placement is restored at source initialization and stored again on closing,
 * and the counted field gets focus on load only when the closing can be edited.
 */
using WelreNex.MikroKasa.Controls;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using System;
using System.Windows;

namespace WelreNex.MikroKasa.Views
{
    public partial class CashClosingDialog : Window
    {
        public CashClosingDialog(CashClosingViewModel viewModel, IAppSettingsStore appSettingsStore)
        {
            if (viewModel == null) throw new ArgumentNullException(nameof(viewModel));
            if (appSettingsStore == null) throw new ArgumentNullException(nameof(appSettingsStore));

            InitializeComponent();
            DataContext = viewModel;

            // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
            // return true.
            viewModel.Completed += (_, _) => DialogResult = true;

            SourceInitialized += (_, _) =>
            {
                this.HideMinimizeButton();
                this.RestorePlacement(appSettingsStore.Current.CashClosingWindow);
            };
            Closing += (_, _) =>
            {
                // When GetPlacement returns null, the stored placement and settings file are left
                // untouched.
                WindowPlacement placement = this.GetPlacement();
                if (placement != null)
                {
                    appSettingsStore.Current.CashClosingWindow = placement;
                    appSettingsStore.Save();
                }
            };
            Loaded += (_, _) =>
            {
                // Read-only closings get no initial focus in the counted field.
                if (viewModel.IsEditable)
                {
                    closingControl.FocusCounted();
                }
            };
        }
    }
}
