/*
 * Contract for opening the application's windows and external resources: preferences, subjects,
 * unsent receipts, the journal and its summary, cash register, about, print preview, URLs and
 * folders. Only ShowPrintPreview returns a result.
 */
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    public interface IWindowService
    {
        void ShowPreferences(bool canSwitchSubject);
        void ShowSubjects(bool canActivate, bool canOpenPreferences);
        void ShowUnsentReceipts();
        void ShowReceiptJournal();
        void ShowJournalSummary(SubjectContext subject, JournalQuery query);
        void ShowCashRegister();
        void ShowAbout();
        bool ShowPrintPreview(string receiptText, Preferences preferences, bool showPrintButton);
        void OpenUrl(string url);
        void OpenFolder(string path);
    }
}
