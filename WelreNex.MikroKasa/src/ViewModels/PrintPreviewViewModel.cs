/*
 * Backs a print preview. The constructor copies the font name from preferences. The print command
 * is enabled only while the print button is shown. Running it sets IsPrintRequested before raising
 * CloseRequested, so listeners already see the flag set.
 */
using System;
using System.Windows;
using System.Windows.Input;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
  public sealed class PrintPreviewViewModel : ViewModelBase
  {
    public PrintPreviewViewModel(
      Preferences preferences,
      bool isPrintButtonVisible)
    {
      if (preferences == null)
      {
        throw new ArgumentNullException("preferences");
      }

      IsPrintButtonVisible = isPrintButtonVisible;
      PrintFontName = preferences.PrintFontName;
      PrintCommand = new RelayCommand(
        RequestPrint,
        () => IsPrintButtonVisible);
    }

    public string PrintData
    {
      get { return m_printData; }
      set { SetField(ref m_printData, value, nameof(PrintData)); }
    }

    public string PrintFontName { get; }

    public bool IsPrintButtonVisible { get; }

    public ICommand PrintCommand { get; }

    public bool IsPrintRequested { get; private set; }

    public event Action CloseRequested;

    private void RequestPrint()
    {
      // This repeats the CanExecute condition, so the flag stays false even if the command is
      // executed while the button is hidden.
      if (!IsPrintButtonVisible)
      {
        // Button is not visible.
        return;
      }

      IsPrintRequested = true;
      CloseRequested?.Invoke();
    }

    private string m_printData;
  }
}
