/*
 * Shows the subjects window over its view model. Once the native window exists, it restores the
 * saved placement and hides the minimize and maximize buttons. On closing, it hands the position
 * and size, truncated to whole numbers, to the view model to save.
 */
using System;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Views
{
   public partial class SubjectsWindow : System.Windows.Window
   {
      public SubjectsWindow(SubjectsWindowViewModel viewModel, IAppSettingsStore appSettingsStore)
      {
         DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
         if (appSettingsStore == null)
            throw new ArgumentNullException(nameof(appSettingsStore));

         InitializeComponent();

         SourceInitialized += (_, _) =>
         {
            WindowExtensions.RestorePlacement(this, appSettingsStore.Current.SubjectsWindow);
            WindowExtensions.HideMinimizeAndMaximizeButtons(this);
         };

         Closing += (_, _) => viewModel.SaveWindowPlacement((int)Left, (int)Top, (int)Width, (int)Height);
      }
   }
}
