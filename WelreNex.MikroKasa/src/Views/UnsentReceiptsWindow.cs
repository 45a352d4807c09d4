/*
 * Shows unsent receipts and keeps the grid columns and window placement between sessions. The
 * column layout is applied right after InitializeComponent creates the grid, and the placement is
 * restored once the native window exists. On closing, both go into the current settings and are
 * saved, keeping the old placement when none can be read. The view model is detached only on
 * Closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Views
{
   public partial class UnsentReceiptsWindow : System.Windows.Window
   {
      public UnsentReceiptsWindow(UnsentReceiptsViewModel viewModel, IAppSettingsStore appSettingsStore)
      {
         DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
         if (appSettingsStore == null)
            throw new ArgumentNullException(nameof(appSettingsStore));

         InitializeComponent();

         UnsentGrid.ApplyColumnLayout(appSettingsStore.Current.UnsentReceiptsList);

         SourceInitialized += (_, _) =>
         {
            this.HideMinimizeButton();
            this.RestorePlacement(appSettingsStore.Current.UnsentReceiptsWindow);
         };

         Closing += (_, _) =>
         {
            var settings = appSettingsStore.Current;
            settings.UnsentReceiptsList = UnsentGrid.GetColumnLayout();
            WindowPlacement placement = this.GetPlacement();
            if (placement != null)
               settings.UnsentReceiptsWindow = placement;
            appSettingsStore.Save();
         };

         Closed += (_, _) => viewModel.Detach();
      }
   }
}
