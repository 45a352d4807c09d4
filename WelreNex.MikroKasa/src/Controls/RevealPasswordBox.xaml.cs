/*
 * Wraps a PasswordBox so its text can be bound through a two-way Password dependency property.
 * Values flow both ways: the property callback pushes new values into pbPassword, and the
 * PasswordChanged handler pushes typed text back. m_isSyncing stops each direction from
 * re-triggering the other. Keyboard and mouse handlers select all text on focus and move focus
 * onward on Enter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace WelreNex.MikroKasa.Controls;

/// <summary>
/// Interakční logika pro RevealPasswordBox.xaml
/// </summary>
public partial class RevealPasswordBox : UserControl
{
    /// <summary>
    /// Set while either direction is copying a value, so the echoed change from that copy is
    /// ignored.
    /// </summary>
    private bool m_isSyncing = false;

    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(RevealPasswordBox),
        new FrameworkPropertyMetadata("",
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnPasswordPropertyChanged)
        {
            DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

    public static readonly DependencyProperty RevealToolTipProperty = DependencyProperty.Register(
        nameof(RevealToolTip), typeof(string), typeof(RevealPasswordBox),
        new PropertyMetadata("Zobrazit (podržte)"));

    public RevealPasswordBox()
    {
        InitializeComponent();
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public string RevealToolTip
    {
        get => (string)GetValue(RevealToolTipProperty);
        set => SetValue(RevealToolTipProperty, value);
    }

    private static void OnPasswordPropertyChanged(DependencyObject d,
                                                  DependencyPropertyChangedEventArgs e)
    {
        var self = (RevealPasswordBox)d;
        var pb = self.pbPassword;
        var newValue = (e.NewValue as string) ?? "";
        // Skips the write when pbPassword does not exist yet or already holds equal text.
        if (!self.m_isSyncing && pb is not null && !string.Equals(pb.Password, newValue, System.StringComparison.Ordinal))
        {
            self.m_isSyncing = true;
            try { pb.Password = newValue; }
            finally { self.m_isSyncing = false; }
        }
    }

    private void PasswordBox_OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        pbPassword.SelectAll();
    }

    private void PasswordBox_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A click on the text area of an unfocused box is swallowed and replaced by Focus(), so
        // the GotKeyboardFocus handler selects all the text instead of the click placing the
        // caret.
        if (!pbPassword.IsKeyboardFocusWithin && e.OriginalSource?.GetType().Name == "TextBoxView")
        {
            e.Handled = true;
            pbPassword.Focus();
        }
    }

    private void PasswordBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter, or Enter with any modifiers other than exactly Ctrl or exactly Shift, moves
        // focus past the reveal button; Handled is true only if that move succeeded.
        if (e.Key == Key.Return &&
            ModifierKeys.Control != e.KeyboardDevice.Modifiers &&
            !(ModifierKeys.Shift == e.KeyboardDevice.Modifiers))
        {
            e.Handled = btnReveal.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }

    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (m_isSyncing) return;
        m_isSyncing = true;
        // SetCurrentValue changes the value without replacing a binding set on Password.
        try { SetCurrentValue(PasswordProperty, pbPassword.Password); }
        finally { m_isSyncing = false; }
    }
}
