using System.Windows;
using System.Windows.Controls;

namespace WelreNex.MikroKasa.Controls;

/// <summary>
/// Interakční logika pro HeaderNarrowControl.xaml
/// </summary>
public partial class HeaderNarrowControl : UserControl
{
    /// <summary>
    /// Only loads the XAML layout; this header has no code-behind logic.
    /// </summary>
    public HeaderNarrowControl()
    {
        InitializeComponent();
    }
}
