/*
 * Opens the application's modal windows, each built with a view model assembled from services of
 * the shared application context, and hands links and folders to the Windows shell. Every window's
 * owner is set to the currently active window, and each is shown with ShowDialog, so every Show
 * call blocks until its window closes. Only ShowPrintPreview returns a value, which it reads from
 * its view model after the window has closed.
 */
using System;
using System.Diagnostics;
using System.Windows;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using WelreNex.MikroKasa.Views;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// <see cref="IWindowService"/> nad dialogovými okny aplikace: nastavení, subjekty, nedoručené
    /// doklady, deník, souhrn deníku, pokladna, O programu a náhled tisku. Odkazy a složky se
    /// otevírají přes shell Windows.
    /// </summary>
    public sealed class WpfWindowService : IWindowService
    {
        private readonly IAppContext m_appContext;

        public WpfWindowService(IAppContext appContext)
        {
            m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        }

        public void ShowPreferences(bool canSwitchSubject)
        {
            // The preferences window receives the whole application context plus the flag that
            // allows or forbids switching subjects from inside it.
            PreferenceWindow window = new PreferenceWindow(m_appContext, canSwitchSubject)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowSubjects(bool canActivate, bool canOpenPreferences)
        {
            SubjectsWindowViewModel viewModel = new SubjectsWindowViewModel(m_appContext, canActivate, canOpenPreferences);
            SubjectsWindow window = new SubjectsWindow(viewModel, m_appContext.AppSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowUnsentReceipts()
        {
            UnsentReceiptsViewModel viewModel = new UnsentReceiptsViewModel(m_appContext.DeliveryService, m_appContext.DialogService);
            UnsentReceiptsWindow window = new UnsentReceiptsWindow(viewModel, m_appContext.AppSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowReceiptJournal()
        {
            // The journal receives the archive root from the data location and Clipboard.SetText
            // as a delegate, so the view model copies text without referring to WPF itself.
            ReceiptJournalViewModel viewModel = new ReceiptJournalViewModel(
                m_appContext.SubjectManager, m_appContext.DeliveryService, m_appContext.Clock,
                m_appContext.WindowService, m_appContext.DialogService, m_appContext.ReceiptPrinter,
                m_appContext.ReceiptArchive, m_appContext.DataLocation.ArchiveRootDirectory,
                Clipboard.SetText);
            ReceiptJournalWindow window = new ReceiptJournalWindow(viewModel, m_appContext.AppSettingsStore)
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

            // The VAT-payer flag is read once, when the window opens. Later changes to the
            // subject's preferences do not reach this view model as a bool.
            Preferences preferences = subject.PreferencesStore.Current;
            JournalSummaryViewModel viewModel = new JournalSummaryViewModel(subject.Name, preferences.IsVatPayer,
                subject.Journal, query, m_appContext.Clock, Clipboard.SetText);
            JournalSummaryWindow window = new JournalSummaryWindow(viewModel, m_appContext.AppSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowCashRegister()
        {
            // The cash register is bound to the subject that is active at the moment of opening.
            CashRegisterViewModel viewModel = new CashRegisterViewModel(
                m_appContext.SubjectManager.ActiveContext, m_appContext.DialogService, m_appContext.DeliveryService,
                Clipboard.SetText);
            CashRegisterWindow window = new CashRegisterWindow(viewModel, m_appContext.AppSettingsStore)
            {
                Owner = WindowExtensions.GetActiveWindow()
            };
            window.ShowDialog();
        }

        public void ShowAbout()
        {
            // The About view model receives this window service itself, together with the data
            // location and the currently active subject.
            AboutWindowViewModel viewModel = new AboutWindowViewModel(
                m_appContext.DataLocation, m_appContext.SubjectManager.ActiveContext, this,
                m_appContext.DialogService, Clipboard.SetText);
            AboutWindow window = new AboutWindow(viewModel)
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

            PrintPreviewWindow window = new PrintPreviewWindow
            {
                Owner = WindowExtensions.GetActiveWindow(),
                DataContext = viewModel
            };
            // Without an owner, the preview gets its own taskbar button and is centred on screen,
            // so it stays reachable while the dialog blocks.
            if (null == window.Owner)
            {
                window.ShowInTaskbar = true;
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // The subscription must be made before ShowDialog, which blocks. Close requests from
            // the view model then close the window.
            viewModel.CloseRequested += window.Close;
            window.ShowDialog();

            // Read after the window has closed. It reports whether printing was requested in the
            // preview.
            return viewModel.IsPrintRequested;
        }

        public void OpenUrl(string url)
        {
            // UseShellExecute hands the URL or folder path to the Windows shell, which opens it
            // with the default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Uses the same shell start as OpenUrl, with the folder path as the target; the path is
        /// not checked here first.
        /// </summary>
        public void OpenFolder(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
