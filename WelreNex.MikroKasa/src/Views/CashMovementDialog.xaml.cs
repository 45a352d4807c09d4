using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Dialog for entering a cash movement — amount and cash type.
    /// </summary>
    public partial class CashMovementDialog : Window
    {
        private readonly CashMovementDialogViewModel m_viewModel;

        public CashMovementDialog(CashMovementDialogViewModel viewModel)
        {
            m_viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = viewModel;
            
            //  The amount is the required field → initial focus.
            Loaded += (_, _) =>
            {
                tbAmount.Focus();
                tbAmount.SelectAll();
            };
        }

        private void OnNotePreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Return)
                return;
            // Enter is always consumed here, so nothing further down the key routing sees it,
            // including the TextBox's own handling.
            e.Handled = true;

            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                //  Plain Enter moves focus on to the next control.
                tbNote.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }

            //  Shift+Enter inserts a line break into the multi-line note.
            if (NoteEditing.TryInsertNewLine(
                    tbNote.Text, tbNote.SelectionStart, tbNote.SelectionLength,
                    tbNote.MaxLength, out string text, out int caret))
            {
                tbNote.Text    = text;
                // Replacing Text moves the caret, so it is set explicitly to the position the
                // helper returned.
                tbNote.CaretIndex = caret;
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // With invalid input the dialog stays open. DialogResult is set only when the view
            // model reports IsValid.
            if (m_viewModel.IsValid)
                DialogResult = true;
        }
    }
}
