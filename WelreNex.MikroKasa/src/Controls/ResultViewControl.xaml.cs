using System.Windows;
using System.Windows.Controls;

namespace WelreNex.MikroKasa.Controls;

/// <summary>
/// Interakční logika pro ResultViewControl.xaml
/// </summary>
public partial class ResultViewControl : UserControl
{
	/// <summary>
	/// Only loads the XAML layout; this view has no code-behind logic.
	/// </summary>
	public ResultViewControl()
	{
		InitializeComponent();
	}
}
