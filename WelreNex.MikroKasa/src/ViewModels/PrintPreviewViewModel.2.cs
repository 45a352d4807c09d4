/*
 * Supplies a print preview view with its text, the font name taken from preferences and a print
 * command. Running the command sets IsPrintRequested and then raises CloseRequested, so a handler
 * that closes the view can read the flag afterwards.
 */
using System;
using System.Windows.Input;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    public sealed class PrintPreviewViewModel : ViewModelBase
    {
        private string m_printData;

        public PrintPreviewViewModel(Preferences preferences, bool isPrintButtonVisible)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }

            IsPrintButtonVisible = isPrintButtonVisible;
            PrintFontName = preferences.PrintFontName;
            // CanExecute follows IsPrintButtonVisible, which is fixed at construction, so the
            // command stays enabled or disabled for the object's whole lifetime.
            PrintCommand = new RelayCommand(RequestPrint, () => IsPrintButtonVisible);
        }

        public string PrintData
        {
            get => m_printData;
            set => SetField(ref m_printData, value);
        }

        public string PrintFontName
        {
            get;
        }

        public bool IsPrintButtonVisible
        {
            get;
        }

        public ICommand PrintCommand
        {
            get;
        }

        public event Action CloseRequested;

        public bool IsPrintRequested
        {
            get; private set;
        }

        private void RequestPrint()
        {
            if (!IsPrintButtonVisible)
            {
                return;
            }

            // Set before raising the event so handlers already see true.
            IsPrintRequested = true;
            CloseRequested?.Invoke();
        }
    }
}
