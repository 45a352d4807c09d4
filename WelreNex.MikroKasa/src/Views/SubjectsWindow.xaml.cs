/*
 * Code-behind for the subjects window. It sets the view model as DataContext, restores the saved
 * placement and hides the minimize and maximize buttons on SourceInitialized, and hands the final
 * position and size to the view model when the window is closing.
 */
using System;
using System.Windows;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Views
{
    public partial class SubjectsWindow : Window
    {
        public SubjectsWindow(SubjectsWindowViewModel viewModel, IAppSettingsStore appSettingsStore)
        {
            DataContext = viewModel ?? throw new ArgumentNullException("viewModel");
            if (appSettingsStore == null) {
                throw new ArgumentNullException("appSettingsStore");
            }
            InitializeComponent();
            SourceInitialized += (_, _) => {
                this.RestorePlacement(appSettingsStore.Current.SubjectsWindow);
                this.HideMinimizeAndMaximizeButtons();
            };
            // The int casts truncate WPF's fractional coordinates, so a width of 812.6 is saved as
            // 812.
            Closing += (_, _) => viewModel.SaveWindowPlacement((int)Left, (int)Top, (int)Width, (int)Height);
        }
    }
}
