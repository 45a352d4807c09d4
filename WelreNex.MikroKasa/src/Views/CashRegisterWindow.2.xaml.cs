/*
 * Window listing cash movements and closings in two grids. Their column layouts are applied from
 * settings right after InitializeComponent creates the grids. On closing, both column layouts and
 * the window placement go back into the settings, which are then saved. The minimize button is
 * hidden and the placement restored once the native window exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Interaction logic for CashRegisterWindow.xaml
    /// </summary>
    public partial class CashRegisterWindow : Window
    {
        public CashRegisterWindow(CashRegisterViewModel viewModel, IAppSettingsStore appSettingsStore)
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            if (appSettingsStore == null) throw new ArgumentNullException(nameof(appSettingsStore));

            InitializeComponent();
            // The grids only exist after InitializeComponent, so layouts must be applied after it.
            MovementsGrid.ApplyColumnLayout(appSettingsStore.Current.CashRegisterMovementsList);
            ClosingsGrid.ApplyColumnLayout(appSettingsStore.Current.CashRegisterClosingsList);

            SourceInitialized += (_, _) =>
            {
                this.HideMinimizeButton();
                this.RestorePlacement(appSettingsStore.Current.CashRegisterWindow);
            };
            Closing += (_, _) =>
            {
                AppSettings appSettings = appSettingsStore.Current;
                // Column layouts are stored on every close, even when the placement cannot be
                // read.
                appSettings.CashRegisterMovementsList = MovementsGrid.GetColumnLayout();
                appSettings.CashRegisterClosingsList = ClosingsGrid.GetColumnLayout();
                WindowPlacement placement = this.GetPlacement();
                if (placement != null)
                {
                    appSettings.CashRegisterWindow = placement;
                }
                // Save runs even when placement is null, so the column layouts are not lost.
                appSettingsStore.Save();
            };
        }
    }
}
