using System.Windows;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Náhled tiskové podoby účtenky (DataContext je <see cref="ViewModels.PrintPreviewViewModel"/>).
    /// </summary>
    public partial class PrintPreviewWindow : Window
    {
        public PrintPreviewWindow()
        {
            InitializeComponent();
        }
    }
}
