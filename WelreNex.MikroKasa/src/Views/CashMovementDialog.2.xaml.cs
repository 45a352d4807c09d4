/*
 * Dialog for entering a cash deposit or withdrawal. On load the amount field is focused with its
 * text selected so typing replaces it. In the note, Enter moves to the next control and
 * Shift+Enter inserts a line break. OK closes the dialog only when the view model reports valid
 * input.
 */
using System;
using System.Windows;
using System.Windows.Input;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Dialog pro pořízení vkladu nebo výběru z pokladny.
    /// </summary>
    public partial class CashMovementDialog : Window
    {
        /// <summary>
        /// Kept so OnOkClick can check validity without casting DataContext.
        /// </summary>
        readonly CashMovementDialogViewModel m_viewModel;

        public CashMovementDialog(CashMovementDialogViewModel viewModel)
        {
            m_viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = viewModel;
            Loaded += (_, _) =>
            {
                tbAmount.Focus();
                tbAmount.SelectAll();
            };
        }

        void OnNotePreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;

            // Marked handled so the TextBox does not process Return on its own.
            e.Handled = true;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                tbNote.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
            // TryInsertNewLine works from the current selection and MaxLength. When it returns
            // false the text and caret stay unchanged.
            if (NoteEditing.TryInsertNewLine(tbNote.Text, tbNote.SelectionStart, tbNote.SelectionLength, tbNote.MaxLength, out string newText, out int caretIndex))
            {
                tbNote.Text = newText;
                tbNote.CaretIndex = caretIndex;
            }
        }

        void OnOkClick(object sender, RoutedEventArgs e)
        {
            // With invalid input the dialog stays open and no result is set.
            if (m_viewModel.IsValid) DialogResult = true;
        }
    }
}
