/*
 * Shows the cash closing view model as a modal dialog and keeps the dialog's placement in the
 * settings store between openings. When the view model raises Completed, the dialog closes with a
 * true result. Placement is restored once the native window exists, and saved on close only if it
 * could be read.
 */
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using System;
using System.Windows;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Dialog for entering a cash closing — the actual bill count when needed.
    /// </summary>
    public partial class CashClosingDialog : Window
    {
        public CashClosingDialog(CashClosingViewModel viewModel, IAppSettingsStore appSettingsStore)
        {
            if (viewModel == null)
                throw new ArgumentNullException(nameof(viewModel));
            if (appSettingsStore == null)
                throw new ArgumentNullException(nameof(appSettingsStore));

            InitializeComponent();
            DataContext = viewModel;

            // Setting DialogResult on a dialog opened with ShowDialog closes it and makes
            // ShowDialog return true.
            viewModel.Completed += (_, _) => DialogResult = true;
            SourceInitialized += (_, _) =>
            {
                // Both calls sit in SourceInitialized because the native window exists from then
                // on.
                this.HideMinimizeButton();
                this.RestorePlacement(appSettingsStore.Current.CashClosingWindow);
            };
            Closing += (_, _) =>
            {
                var placement = this.GetPlacement();
                // A null placement leaves both the stored value and the settings file unchanged.
                if (placement != null)
                {
                    appSettingsStore.Current.CashClosingWindow = placement;
                    appSettingsStore.Save();
                }
            };
            //  In editable mode, the first bill-count cell gets focus when the dialog opens.
            Loaded += (_, _) =>
            {
                if (viewModel.IsEditable)
                    closingControl.FocusCounted();
            };
        }
    }
}
