/*
 * Issues one receipt for a subject from a revenue in a fixed order. Issue builds and renders the
 * receipt inside a try that turns any exception into a failed result, then hands it to the journal
 * writer. Numbering, delivery start, printing and archiving run only after that write succeeds.
 * None of these later steps can fail the issue: each adds its message to one shared warnings list,
 * which Issue joins into the result. NumberNext and Archive change the subject's current
 * preferences and save them through its preferences store.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Vystavení účtenky: očíslování, sestavení, text podle šablony, zápis do seznamu tržeb
    /// s požadavky na odeslání, tisk podle nastavení a uložení do archivu.
    /// </summary>
    public sealed class ReceiptService : IReceiptService
    {
        private readonly ITemplateProvider m_templateProvider;
        private readonly IReceiptPrinter m_printer;
        private readonly IReceiptArchive m_archive;
        private readonly IWindowService m_windowService;
        private readonly IDeliveryService m_deliveryService;
        private readonly IClock m_clock;
        private readonly ReceiptJournalWriter m_journalWriter;

        public ReceiptService(ITemplateProvider templateProvider, IReceiptPrinter printer, IReceiptArchive archive,
            IWindowService windowService, IDeliveryService deliveryService, IClock clock)
        {
            // The template provider and the clock are required because Issue calls them every
            // time. Printer, archive, window service and delivery service may be null, and then
            // Print, Archive, the preview and StartDelivery skip their work.
            m_templateProvider = templateProvider ?? throw new ArgumentNullException(nameof(templateProvider));
            m_printer = printer;
            m_archive = archive;
            m_windowService = windowService;
            m_deliveryService = deliveryService;
            m_clock = clock ?? throw new ArgumentNullException(nameof(clock));
            m_journalWriter = new ReceiptJournalWriter(deliveryService);
        }

        /// <summary>Služba vystavení se službami aplikace.</summary>
        public static ReceiptService CreateDefault(IAppContext appContext)
        {
            if (appContext == null) throw new ArgumentNullException(nameof(appContext));
            return new ReceiptService(appContext.TemplateProvider, appContext.ReceiptPrinter, appContext.ReceiptArchive,
                appContext.WindowService, appContext.DeliveryService, appContext.Clock);
        }

        public IssueResult Issue(SubjectContext subject, Revenue revenue, IssueOptions options = null)
        {
            if (subject == null) throw new ArgumentNullException(nameof(subject));
            if (revenue == null) throw new ArgumentNullException(nameof(revenue));
            options = options ?? new IssueOptions();
            Preferences preferences = subject.PreferencesStore.Current;

            // Rounding follows the preference only for a payment method that can round.
            PaymentMethod method = options.PaymentMethod ?? PaymentMethod.Cash;
            // An explicit IsRoundAmount in the options wins over the preference. Without it, both
            // the cash-rounding preference and a method that can round must be true; with no
            // method given, Cash is assumed.
            bool isRoundAmount = options.IsRoundAmount ?? (preferences.IsCashRoundAmount && PaymentMethodInfo.Get(method).CanRound);

            // Declared outside the try so the steps after it can use the context.
            ReceiptIssueContext context;
            // Any exception while creating, rendering or loading gives a failed result with its
            // message, so nothing reaches the journal and no number is used.
            try
            {
                // Without an own number the receipt takes the revenue's number.
                Receipt receipt = Receipt.Create(revenue, options.IssuedAt ?? m_clock.Now, isRoundAmount, options.ReceiptNumber,
                    options.Source, options.ExternalId, method, options.PaymentNote);
                context = new ReceiptIssueContext(subject, receipt, options);
                var renderer = new ReceiptTemplateRenderer(receipt, preferences, context.TemplateValues);
                string template = m_templateProvider.Load(renderer.TemplateName);
                // A missing template fails the issue and names where the provider looked for it.
                if (template == null)
                {
                    return IssueResult.Failed("Účtenku nelze vystavit – chybí šablona účtenky " + m_templateProvider.GetLocation(renderer.TemplateName) + ".");
                }
                context.ReceiptText = renderer.RenderTemplate(template);
            }
            catch (Exception ex)
            {
                return IssueResult.Failed("Účtenku nelze vystavit: " + ex.Message);
            }

            var warnings = new List<string>();
            // Write returns an error text or null. On an error Issue returns before NumberNext, so
            // the automatic number is not advanced for a receipt that was not recorded.
            string error = m_journalWriter.Write(context, warnings);
            if (error != null)
            {
                return IssueResult.Failed(error);
            }

            // Zapsaná účtenka je vystavená; další kroky už jen přidávají varování.
            NumberNext(subject, revenue, context.Receipt, options, warnings);
            // The delivery task is not awaited here. It goes into the result for the caller, and
            // it is null when there is no delivery service or starting it threw.
            Task delivery = StartDelivery(subject, context.Receipt.Id, warnings);
            Print(context, preferences, warnings);
            Archive(context, subject, preferences, warnings);

            // Warnings are separated by one empty line; with no warnings the message is null.
            return IssueResult.Issued(context.Receipt, warnings.Count > 0 ? string.Join(Environment.NewLine + Environment.NewLine, warnings) : null, delivery);
        }

        /// <summary>
        /// Automatické číslo se posune na další a uloží; tržba začne další účtenku s tímto číslem.
        /// </summary>
        private static void NumberNext(SubjectContext subject, Revenue revenue, Receipt receipt, IssueOptions options, List<string> warnings)
        {
            Preferences preferences = subject.PreferencesStore.Current;
            // Only an automatically numbered receipt advances the counter. For example, 41 becomes
            // 42 and is saved, while a receipt with its own number leaves it at 41.
            if (options.ReceiptNumber == null)
            {
                preferences.ReceiptNumberNumber++;
                try
                {
                    // If the save fails, the incremented value stays in memory and the failure
                    // becomes a warning.
                    subject.PreferencesStore.Save();
                }
                catch (Exception ex)
                {
                    warnings.Add("Číslo další účtenky se nepodařilo uložit do nastavení: " + ex.Message);
                }
            }
            // Runs in both cases, so the revenue always starts the next receipt after issuing.
            revenue.Reset(receipt, preferences.DisplayReceiptNumber);
        }

        private Task StartDelivery(SubjectContext subject, Guid receiptId, List<string> warnings)
        {
            if (m_deliveryService == null) return null;
            try
            {
                // Only an exception thrown while starting the send is caught; a task that faults
                // later is left to whoever awaits it.
                return m_deliveryService.SendReceiptAsync(subject, receiptId);
            }
            catch (Exception ex)
            {
                warnings.Add("Odeslání účtenky se nepodařilo spustit: " + ex.Message);
                return null;
            }
        }

        /// <summary>Náhled a tisk podle režimu tisku (z voleb, jinak z nastavení).</summary>
        private void Print(ReceiptIssueContext context, Preferences preferences, List<string> warnings)
        {
            // A print mode in the options overrides the one in the preferences.
            ReceiptPrinter.PrintActions actions = ReceiptPrinter.GetPrintActions(context.Options.PrintMode ?? preferences.PrintMode);
            bool print = actions.Print;
            // Without a window service no preview is shown, and printing follows the mode alone.
            if (actions.ShowPreview && m_windowService != null)
            {
                // With printing on, the preview offers it and prints only when the user confirms.
                bool isPrintRequested = m_windowService.ShowPrintPreview(context.ReceiptText, preferences, actions.Print);
                // When the mode does not print, the preview is only shown and the user's answer is
                // ignored.
                print = actions.Print && isPrintRequested;
            }
            if (!print || m_printer == null) return;

            PrintTarget target = m_printer.SelectPrinter(preferences);
            if (target == null) return; // Tisk zrušen v dialogu.
            PrintResult result = m_printer.Print(context.ReceiptText, preferences, target);
            // Any status other than Printed only adds a warning; the receipt stays issued.
            if (result.Status != PrintStatus.Printed)
            {
                warnings.Add("Účtenka je vystavená, ale nevytiskla se. " + result.Message);
            }
        }

        private void Archive(ReceiptIssueContext context, SubjectContext subject, Preferences preferences, List<string> warnings)
        {
            if (m_archive == null) return;
            // Save may change SaveReceiptPath; a changed path is saved to the preferences.
            string previousPath = preferences.SaveReceiptPath;
            // The result is kept in the context. A failed save still falls through to the path
            // check below.
            context.ArchiveResult = m_archive.Save(context.Receipt, context.ReceiptText, preferences);
            if (context.ArchiveResult.Status == ArchiveStatus.Failed)
            {
                warnings.Add(context.ArchiveResult.Message);
            }
            // An ordinal comparison, so a change only in letter case also counts as a new path and
            // is saved.
            if (!string.Equals(previousPath, preferences.SaveReceiptPath, StringComparison.Ordinal))
            {
                try
                {
                    subject.PreferencesStore.Save();
                }
                catch (Exception ex)
                {
                    warnings.Add("Nové umístění archivu účtenek se nepodařilo uložit do nastavení: " + ex.Message);
                }
            }
        }
    }
}
