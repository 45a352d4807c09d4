/*
 * Wide header user control that exposes a Logo image dependency property, so the logo can be set
 * or bound from XAML; the property has no default value and no change callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelreNex.MikroKasa.Controls;

/// <summary>
/// Interakční logika pro HeaderWideControl.xaml
/// </summary>
public partial class HeaderWideControl : UserControl
{
    public static readonly DependencyProperty LogoProperty = DependencyProperty.Register(
        nameof(Logo), typeof(ImageSource), typeof(HeaderWideControl)
    );

    public HeaderWideControl()
    {
        InitializeComponent();
    }

    public ImageSource Logo
    {
        get => (ImageSource)GetValue(LogoProperty);
        set => SetValue(LogoProperty, value);
    }
}
