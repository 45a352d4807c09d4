/*
 * Opens each application window modally over the active window, building its view model from
 * services on the shared application context. Every method blocks until its window closes. View
 * models that copy text receive a delegate writing to the WPF clipboard. Only the print preview
 * returns a result, namely whether printing was requested.
 */
using System;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using WelreNex.MikroKasa.Views;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Otevírá okna aplikace jako modální dialogy nad právě aktivním oknem.
    /// </summary>
    public sealed class WpfWindowService : IWindowService
    {
        public WpfWindowService(IAppContext appContext)
        {
            m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        }

        public void ShowPreferences(bool canSwitchSubject)
        {
            // canSwitchSubject is passed through so the caller decides whether the window may
            // change the subject.
            PreferenceWindow window = new PreferenceWindow(m_appContext, canSwitchSubject)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowSubjects(bool canActivate, bool canOpenPreferences)
        {
            // The view model receives both flags, which set whether subjects can be activated and
            // preferences opened from this window.
            SubjectsWindow window = new SubjectsWindow(
                new SubjectsWindowViewModel(m_appContext, canActivate, canOpenPreferences),
                m_appContext.AppSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowUnsentReceipts()
        {
            UnsentReceiptsWindow window = new UnsentReceiptsWindow(
                new UnsentReceiptsViewModel(m_appContext.DeliveryService, m_appContext.DialogService),
                m_appContext.AppSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowReceiptJournal()
        {
            // The journal gets the archive root from the data location, so portable and installed
            // modes each show their own archive folder.
            ReceiptJournalWindow window = new ReceiptJournalWindow(new ReceiptJournalViewModel(
                    m_appContext.SubjectManager,
                    m_appContext.DeliveryService,
                    m_appContext.Clock,
                    m_appContext.WindowService,
                    m_appContext.DialogService,
                    m_appContext.ReceiptPrinter,
                    m_appContext.ReceiptArchive,
                    m_appContext.DataLocation.ArchiveRootDirectory,
                    (s) => System.Windows.Clipboard.SetText(s)),
                m_appContext.AppSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowJournalSummary(SubjectContext subject, JournalQuery query)
        {
            if (subject == null)
            {
                throw new ArgumentNullException(nameof(subject));
            }
            // Preferences are read once here, so the window gets the VAT-payer flag as it stood
            // when it opened.
            Preferences preferences = subject.PreferencesStore.Current;
            JournalSummaryWindow window = new JournalSummaryWindow(
                new JournalSummaryViewModel(subject.Name, preferences.IsVatPayer, subject.Journal, query,
                    m_appContext.Clock, (s) => System.Windows.Clipboard.SetText(s)),
                m_appContext.AppSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowCashRegister()
        {
            // The register works with the subject active at the time of the call; a later switch
            // does not replace the context it already holds.
            SubjectContext subject = m_appContext.SubjectManager.ActiveContext;
            CashRegisterViewModel viewModel = new CashRegisterViewModel(
                subject, m_appContext.DialogService, m_appContext.DeliveryService,
                (s) => System.Windows.Clipboard.SetText(s));
            CashRegisterWindow window = new CashRegisterWindow(viewModel, m_appContext.AppSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowAbout()
        {
            // Passes this service so the About window's view model can open windows, links and
            // folders through it.
            AboutWindow window = new AboutWindow(new AboutWindowViewModel(
                m_appContext.DataLocation, m_appContext.SubjectManager.ActiveContext, this,
                m_appContext.DialogService, (s) => System.Windows.Clipboard.SetText(s)))
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public bool ShowPrintPreview(string receiptText, Preferences preferences, bool showPrintButton)
        {
            PrintPreviewViewModel viewModel = new PrintPreviewViewModel(preferences, showPrintButton)
            {
                PrintData = receiptText
            };
            System.Windows.Window? owner = WindowExtensions.GetActiveWindow();
            PrintPreviewWindow window = new PrintPreviewWindow
            {
                Owner = owner,
                DataContext = viewModel
            };
            // An ownerless preview gets a taskbar button and is centred on screen, so it can still
            // be found.
            if (owner == null)
            {
                window.ShowInTaskbar = true;
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            }
            // The view model closes the window through CloseRequested, and IsPrintRequested is
            // read only after ShowDialog returns.
            viewModel.CloseRequested += window.Close;
            window.ShowDialog();
            return viewModel.IsPrintRequested;
        }

        public void OpenUrl(string url)
        {
            // UseShellExecute lets the shell open the URL with its default handler instead of
            // starting it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        public void OpenFolder(string path)
        {
            // The shell opens the path with its default handler, so a folder opens in the file
            // manager.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }

        private readonly IAppContext m_appContext;
    }
}
