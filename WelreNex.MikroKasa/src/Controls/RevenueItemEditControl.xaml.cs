/*
 * Code-behind that manages keyboard focus and decimal entry while a revenue item is edited. When
 * the control becomes visible it queues FocusTextBoxInItem. Whenever the DataContext changes, it
 * moves its FocusRequested subscription to the new RevenueItemEditViewModel, so the view model can
 * request a specific field. DecimalEdit_OnKeyDown makes the comma, period and numpad decimal keys
 * all type the culture's decimal separator.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelreNex.MikroKasa.ViewModels;
using System;

namespace WelreNex.MikroKasa.Controls;

/// <summary>
/// Interakční logika pro RevenueItemEditControl.xaml
/// </summary>
public partial class RevenueItemEditControl
{
    private RevenueItemEditViewModel? m_viewModel;

    public RevenueItemEditControl()
    {
        InitializeComponent();
        IsVisibleChanged += (_, args) =>
        {
            if ((bool)args.NewValue)
            { //from invisible to visible
                // Queued at ContextIdle so focus is set only after pending layout work for the
                // newly shown control.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(FocusTextBoxInItem));
            }
        };
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (m_viewModel is not null)
        {
            // Detaching from the old view model prevents it from moving focus in this control and
            // avoids duplicate handlers.
            m_viewModel.FocusRequested -= FocusByTarget;
        }
        m_viewModel = DataContext as RevenueItemEditViewModel;
        if (m_viewModel is not null)
        {
            m_viewModel.FocusRequested += FocusByTarget;
        }
    }

    public void ClosePopup()
    {
        if (tbName.IsDropDownOpen)
        {
            tbName.IsDropDownOpen = false;
        }
    }

    public void FocusTextBoxInItem()
    {
        tbNumber.Focus();
        // Reads the current DataContext first and falls back to the cached view model.
        var ri = (DataContext as RevenueItemEditViewModel)?.CurrentItem ?? m_viewModel?.CurrentItem;
        if (ri is null) return;
        // True if any field of the item is editable; focus then moves from tbNumber to the next
        // element in tab order, otherwise it stays on tbNumber.
        var allowsInput = ri.CanChangeName
                     | ri.CanChangeQuantity
                     | ri.CanChangePrice
                     | ri.CanChangeVatRate;
        if (allowsInput)
        {
            var tr = new TraversalRequest(FocusNavigationDirection.Next);
            if (Keyboard.FocusedElement is UIElement uie)
            {
                uie.MoveFocus(tr);
            }
        }
    }

    private void FocusByTarget(RevenueItemEditViewModel.FocusTarget focusTarget)
    {
        switch (focusTarget)
        {
            case RevenueItemEditViewModel.FocusTarget.Amount: tbAmount.Focus(); break;
            case RevenueItemEditViewModel.FocusTarget.Quantity: tbQuantity.Focus(); break;
            case RevenueItemEditViewModel.FocusTarget.Name: tbName.Focus(); break;
            case RevenueItemEditViewModel.FocusTarget.Number: tbNumber.Focus(); break;
            default: FocusTextBoxInItem(); break;
        }
    }

    private void DecimalEdit_OnKeyDown(object sender, KeyEventArgs e)
    {
        // comma, numpad decimal and period keys insert the culture's decimal separator
        if (e.Key is Key.OemComma or Key.Decimal or Key.OemPeriod)
        {
            var tb = (sender as TextBox)!;
            var s = tb.Language.GetSpecificCulture().NumberFormat.NumberDecimalSeparator;
            var caret = tb.CaretIndex;
            var text = tb.Text;
            if (!string.IsNullOrEmpty(tb.SelectedText))
            {
                caret = tb.SelectionStart;
                // Typing over a selection removes the selection first and inserts at its start.
                text = text.Remove(tb.SelectionStart, tb.SelectionLength);
            }
            // A second separator is never inserted, but the key is still swallowed. Example:
            // "12,5" with separator "," stays unchanged.
            if (!text.Contains(s))
            {
                if (caret == tb.Text.Length)
                {
                    text += s;
                }
                else
                {
                    text = text.Insert(caret, s);
                }
                tb.Text = text;
                tb.CaretIndex = caret + s.Length;
            }
            e.Handled = true;
        }
    }
}
