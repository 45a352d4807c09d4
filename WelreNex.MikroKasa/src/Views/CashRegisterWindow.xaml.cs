using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using System;
using System.Windows;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Window with the cash register state and history — current cash amount, the record
    /// of cash movements and cash closings.
    /// </summary>
    public partial class CashRegisterWindow : Window
    {
        public CashRegisterWindow(CashRegisterViewModel viewModel, IAppSettingsStore appSettingsStore)
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            if (appSettingsStore == null)
                throw new ArgumentNullException(nameof(appSettingsStore));

            InitializeComponent();

            //  Column widths, order and sort are per grid — cash movements and cash closings
            //  come with their own lists of settings.
            MovementsGrid.ApplyColumnLayout(appSettingsStore.Current.CashRegisterMovementsList);
            ClosingsGrid.ApplyColumnLayout(appSettingsStore.Current.CashRegisterClosingsList);

            // The minimize button is hidden and the last placement restored once the native window
            // exists.
            SourceInitialized += (_, _) =>
            {
                this.HideMinimizeButton();
                this.RestorePlacement(appSettingsStore.Current.CashRegisterWindow);
            };
            Closing += (_, _) =>
            {
                AppSettings settings = appSettingsStore.Current;
                // Layouts are read back on close, so width, order and sort changes made in this
                // session persist.
                settings.CashRegisterMovementsList = MovementsGrid.GetColumnLayout();
                settings.CashRegisterClosingsList = ClosingsGrid.GetColumnLayout();

                // A null placement keeps the previously saved one. The column layouts are still
                // saved.
                var placement = this.GetPlacement();
                if (placement != null)
                    settings.CashRegisterWindow = placement;

                appSettingsStore.Save();
            };
        }
    }
}
