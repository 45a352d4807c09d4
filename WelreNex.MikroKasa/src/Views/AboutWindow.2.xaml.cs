/*
 * Shows the about window bound to its view model. Each mouse-down handler opens a fixed web page
 * in the default browser through the shell when its text element is pressed.
 */
using WelreNex.MikroKasa.ViewModels;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelreNex.MikroKasa.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow(AboutWindowViewModel viewModel)
        {
            InitializeComponent();
            // DataContext is set after InitializeComponent, so bindings declared in XAML resolve
            // against the view model.
            DataContext = viewModel;
        }

        private void TextBlockWww_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser, because
            // without the shell Process.Start treats the string as an executable.
            Process.Start(new ProcessStartInfo("https://www.vendor.example") { UseShellExecute = true });
        }

        private void TextBlockDuel_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://www.vendor.example/duel") { UseShellExecute = true });
        }

        private void TextBlockStereo_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://www.vendor.example/stereo/") { UseShellExecute = true });
        }

        private void TextBlockHelp_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://www.vendor.example/mikrokasa") { UseShellExecute = true });
        }

        private void RemoteAccess_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://www.vendor.example/podpora/vzdalena-sprava") { UseShellExecute = true });
        }
    }
}
