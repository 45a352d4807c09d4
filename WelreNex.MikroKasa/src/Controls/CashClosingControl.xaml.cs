using System.Windows.Controls;

namespace WelreNex.MikroKasa.Controls;

/// <summary>
/// Obsah uzávěrky pokladny – formulář nové uzávěrky i detail uložené uzávěrky (CashClosingViewModel).
/// </summary>
public partial class CashClosingControl : UserControl
{
    public CashClosingControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Přesune fokus do pole spočítané hotovosti a označí jeho text.
    /// </summary>
    public void FocusCounted()
    {
        tbCounted.Focus();
        tbCounted.SelectAll();
    }
}
