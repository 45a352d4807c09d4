/*
 * Handles a validated command-line receipt request. Interactive mode opens the main window and
 * prepares the receipt there. Silent mode checks the input and resolves or creates the subject,
 * then builds the revenue and issues it through IReceiptService. After issuing, it waits a bounded
 * time for deliveries, reports warnings and returns a ReceiptResult with per-target delivery
 * results. Problems are shown in dialogs and are also returned in the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.CommandLine;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Services
{
   public sealed class ReceiptRequestProcessor
   {
      /// <summary>
      /// Caption shared by the dialogs opened here for invalid input and for subject-creation
      /// failures.
      /// </summary>
      public const string DIALOG_CAPTION = "Příkazová řádka";

      /// <summary>Jak dlouho se čeká na dokončení doručení (tisk, odeslání).</summary>
      public static readonly TimeSpan DefaultDeliveryWait = TimeSpan.FromSeconds(10);

      private readonly IAppContext m_appContext;
      private readonly IReceiptService m_receiptService;
      private readonly IMainWindowHost m_mainWindowHost;
      private readonly TimeSpan m_deliveryWait;

      public ReceiptRequestProcessor(IAppContext appContext, IReceiptService receiptService,
         IMainWindowHost mainWindowHost, TimeSpan? deliveryWait = null)
      {
         m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
         m_receiptService = receiptService ?? throw new ArgumentNullException(nameof(receiptService));
         m_mainWindowHost = mainWindowHost ?? throw new ArgumentNullException(nameof(mainWindowHost));
         // A null deliveryWait falls back to DefaultDeliveryWait, which is 10 seconds.
         m_deliveryWait = deliveryWait ?? DefaultDeliveryWait;
      }

      /// <summary>
      /// Vyhodnotí účtenku z příkazové řádky: v tichém režimu ji vystaví, jinak ji připraví v hlavním okně.
      /// Chyby se uživateli hlásí dialogem.
      /// </summary>
      public ReceiptResult Process(ReceiptRequestValidation request, bool isStartup = false)
      {
         if (request == null) throw new ArgumentNullException(nameof(request));

         // Only Silent mode issues directly. Every other mode goes to the interactive path.
         return request.Request.Mode == ReceiptRequestMode.Silent
            ? ProcessSilent(request)
            : ProcessInteractive(request, isStartup);
      }

      private ReceiptResult ProcessInteractive(ReceiptRequestValidation request, bool isStartup)
      {
         // The main window is shown first because preparation happens in its view model.
         MainWindowViewModel viewModel = m_mainWindowHost.ShowMainWindow();

         ReceiptResult result = viewModel.PrepareReceipt(request, !isStartup);
         // Prepared and Rejected results get no dialog here. Any other status tells the user that
         // the app continues without a prepared receipt.
         if (result.Status != ReceiptResultStatus.Prepared && result.Status != ReceiptResultStatus.Rejected)
         {
            m_appContext.DialogService.ShowError("Účtenku z příkazové řádky nelze připravit:" + Environment.NewLine
               + Environment.NewLine
               + result.FormatErrors(15) + Environment.NewLine
               + Environment.NewLine
               + "Aplikace pokračuje bez připravené účtenky.", DIALOG_CAPTION);
         }

         return result;
      }

      private ReceiptResult ProcessSilent(ReceiptRequestValidation request)
      {
         // Chybějící nebo neplatný vstup musí selhat ještě před vytvořením subjektu – jinak by se subjekt založil,
         // byť účtenka vystavená není.
         if (!request.IsValid)
         {
            // The rejected result keeps the requested SubjectId, even though no subject was looked
            // up.
            ReceiptResult rejected = ReceiptResult.InvalidInput(request.Errors, request.SubjectId);
            m_appContext.DialogService.ShowError("Účtenku z příkazové řádky nelze vystavit:" + Environment.NewLine
               + Environment.NewLine
               + rejected.FormatErrors(15), DIALOG_CAPTION);
            return rejected;
         }

         SubjectContext subject;
         try
         {
            // A NewSubject request creates the subject. Otherwise the existing subject is looked
            // up by SubjectId.
            subject = request.NewSubject != null
               ? CreateSubject(request.NewSubject)
               : m_appContext.SubjectManager.GetContext(request.SubjectId);
         }
         catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ArgumentException)
         {
            // Only IO, access, invalid-operation and argument exceptions become an IssueFailed
            // result with a dialog. Any other exception propagates to the caller.
            string failureMessage = "Subjekt „" + request.NewSubject?.Name + "“ nelze založit: " + ex.Message;
            m_appContext.DialogService.ShowError(failureMessage, DIALOG_CAPTION);
            return new ReceiptResult(ReceiptResultStatus.IssueFailed, new[] { failureMessage });
         }

         Preferences preferences = subject.PreferencesStore.Current;

         // Druh tržby určuje vždy příkazová řádka a nelze ho změnit.
         var sharedData = new SharedData
         {
            RevenueType = request.RevenueType,
            CanChangeRevenueType = false
         };
         // An explicit receipt number from the command line wins. Otherwise the number comes from
         // the subject's DisplayReceiptNumber.
         var revenue = new Revenue(request.ReceiptNumber ?? preferences.DisplayReceiptNumber, sharedData);
         foreach (RevenueItem item in request.Items)
            revenue.Add(item);

         IssueResult issueResult = m_receiptService.Issue(subject, revenue, CreateIssueOptions(request, preferences));

         // Deliveries stay null unless the receipt was issued, so other outcomes return a result
         // with no delivery entries.
         IEnumerable<DeliveryRecord> deliveries = null;
         switch (issueResult.Status)
         {
            case IssueStatus.Issued:
               // The wait is bounded by m_deliveryWait and happens before reading the delivery
               // records, so the returned results reflect as much printing and sending as finished
               // in that time.
               issueResult.WaitForDelivery(m_deliveryWait);
               deliveries = GetDeliveries(subject, issueResult.Receipt.Id);

               // With no main window view model, the revenue-number refresh is skipped.
               m_mainWindowHost.MainWindowViewModel?.RefreshRevenueNumber(subject.Id);

               if (issueResult.Message != null)
                  m_appContext.DialogService.ShowWarning(issueResult.Message, "Účtenka vystavena");

               ShowDeliveryWarnings(subject, deliveries);
               break;

            case IssueStatus.Failed:
               m_appContext.DialogService.ShowError(issueResult.Message, "Účtenku nelze vystavit");
               break;
         }

         // Taking the time once gives every delivery result in this call the same reference time
         // for its overdue check.
         DateTime now = m_appContext.Clock.Now;
         return ReceiptResult.FromIssueResult(issueResult, subject.Id, deliveries,
            record => ReceiptDeliveryResult.From(record, GetOverdueAge(subject, record.Target), now));
      }

      /// <summary>
      /// A missing DeliveryService or any exception gives null, so that delivery's result is built
      /// without an overdue age.
      /// </summary>
      private TimeSpan? GetOverdueAge(SubjectContext subject, DeliveryTarget target)
      {
         try
         {
            return m_appContext.DeliveryService?.GetOverdueAge(subject, target);
         }
         catch (Exception)
         {
            return null;
         }
      }

      /// <summary>
      /// With no payment method on the command line, the receipt is paid in cash.
      /// </summary>
      private IssueOptions CreateIssueOptions(ReceiptRequestValidation request, Preferences preferences)
      {
         var options = new IssueOptions
         {
            PrintMode = request.Request.PrintMode,
            PaymentMethod = request.Request.PaymentMethod ?? PaymentMethod.Cash,
            ReceiptNumber = request.ReceiptNumber,
            IssuedAt = request.IssuedAt,
            IsRoundAmount = request.IsRoundAmount,
            Source = ReceiptSource.CommandLine,
            ExternalId = request.Request.ExternalId
         };

         // Příznak prireTra z příkazové řádky platí jen v tichém režimu.
         bool? prireTraEnabled = request.Request.Mode == ReceiptRequestMode.Silent
            ? request.Request.PrireTraEnabled
            : null;

         // Targets change only when the command line sets a flag; otherwise DeliveryTargets stays
         // unset. The list starts from the subject's enabled targets, and each flag adds or
         // removes only its own target. For example, {Eet, PrireTra} with PrireTra off gives {Eet}.
         if (request.EetEnabled != null || prireTraEnabled != null)
         {
            // Without a DeliveryService, the starting list is empty, so only targets switched on
            // by a flag end up enabled.
            var targets = (m_appContext.DeliveryService?.GetEnabledTargets(preferences) ?? new DeliveryTarget[0]).ToList();

            // Eet is set before PrireTra, and a target switched on is appended at the end. For
            // example, {Eet, PrireTra} with Eet on gives {PrireTra, Eet}.
            SetTarget(targets, DeliveryTarget.Eet, request.EetEnabled);
            SetTarget(targets, DeliveryTarget.PrireTra, prireTraEnabled);

            options.DeliveryTargets = targets;
         }

         if (request.EetInput != null)
         {
            // Input is passed only for Eet, and only when the command line supplied it.
            options.DeliveryInputs = new Dictionary<DeliveryTarget, object>
            {
               [DeliveryTarget.Eet] = request.EetInput
            };
         }

         return options;
      }

      private static void SetTarget(List<DeliveryTarget> targets, DeliveryTarget target, bool? isEnabled)
      {
         // A null flag leaves the list as it is. Otherwise the target is removed and added back
         // only when enabled, so this call never adds a second copy.
         if (isEnabled == null)
            return;

         targets.Remove(target);
         if (isEnabled.Value)
            targets.Add(target);
      }

      private SubjectContext CreateSubject(NewSubjectRequest newSubject)
      {
         SubjectInfo subject = m_appContext.SubjectManager.Create(newSubject.Name);
         SubjectContext context = m_appContext.SubjectManager.GetContext(subject.Id);
         // The new subject's settings are applied to its current preferences and saved before the
         // context is returned, so the issue that follows uses them.
         newSubject.ApplyTo(context.PreferencesStore.Current);
         context.PreferencesStore.Save();

         return context;
      }

      /// <summary>
      /// Zobrazí varování z odeslání účtenky a označí je jako zobrazená.
      /// </summary>
      private void ShowDeliveryWarnings(SubjectContext subject, IEnumerable<DeliveryRecord> deliveries)
      {
         // A null deliveries list counts as empty. Only records that carry a warning are shown.
         var warnedRecords = (deliveries ?? Enumerable.Empty<DeliveryRecord>()).Where(record => record.Warning != null).ToList();
         if (warnedRecords.Count == 0)
            return;

         // All warnings appear in one dialog, each prefixed with its target name and separated by
         // a blank line.
         m_appContext.DialogService.ShowWarning(string.Join(Environment.NewLine + Environment.NewLine,
            warnedRecords.Select(record => DeliveryService.GetTargetName(record.Target) + ": " + record.Warning)),
            "Varování z odeslání účtenky");

         try
         {
            // Warnings are acknowledged only after the dialog. A failure here is ignored, so it
            // cannot change the issue result.
            m_appContext.DeliveryService?.AcknowledgeWarnings(
               warnedRecords.Select(record => new DeliveryKey(subject.Id, record.ReceiptId, record.Target)));
         }
         catch (Exception)
         {
         }
      }

      /// <summary>Nečitelný seznam odeslání nebrání účtence – v daném případě však všechna doručení chybí.</summary>
      private static IEnumerable<DeliveryRecord> GetDeliveries(SubjectContext subject, Guid receiptId)
      {
         try
         {
            // A subject with no journal, or an exception while reading it, gives null. The receipt
            // then counts as issued with no delivery records.
            return subject.Journal?.GetDeliveries(receiptId);
         }
         catch (Exception)
         {
            return null;
         }
      }
   }
}
