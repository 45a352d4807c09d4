/*
 * Handles one validated command-line receipt request according to its mode. Interactive requests
 * are passed to the main window to be prepared. Silent requests are issued directly through
 * IReceiptService. The silent path resolves or creates the subject and builds a Revenue from the
 * request items. It then derives IssueOptions, including delivery-target overrides, and issues the
 * receipt. After that it waits for deliveries, refreshes the main window's receipt number and
 * shows warnings. Errors are shown in dialogs and also returned in the ReceiptResult. Reading
 * delivery records and overdue ages falls back to null on any exception, so those lookups never
 * break an issue.
 */
using System;
using System.Linq;

using WelreNex.MikroKasa.CommandLine;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{

  /// <summary>
  /// Zpracování jednoho vystavení účtenky z příkazové řádky — v interaktivním režimu
  /// se účtenka připraví v hlavním okně, v tichém režimu se rovnou vystaví.
  /// </summary>
  public sealed class ReceiptRequestProcessor
  {
    public const string DIALOG_CAPTION = "Příkazová řádka";

    /// <summary>
    /// Výchozí doba čekání na doručení účtenky při tichém vystavení.
    /// </summary>
    public static readonly TimeSpan DefaultDeliveryWait = TimeSpan.FromSeconds(10);

    private readonly IAppContext m_appContext;
    private readonly IReceiptService m_receiptService;
    private readonly IMainWindowHost m_mainWindowHost;
    private readonly TimeSpan m_deliveryWait;

    public ReceiptRequestProcessor(
      IAppContext appContext,
      IReceiptService receiptService,
      IMainWindowHost mainWindowHost,
      TimeSpan? deliveryWait = null)
    {
      m_appContext = appContext ?? throw new ArgumentNullException("appContext");
      m_receiptService = receiptService ?? throw new ArgumentNullException("receiptService");
      m_mainWindowHost = mainWindowHost ?? throw new ArgumentNullException("mainWindowHost");
      m_deliveryWait = deliveryWait ?? DefaultDeliveryWait;
    }


    public ReceiptResult Process(ReceiptRequestValidation request, bool isStartup = false)
    {
      if (request == null) throw new ArgumentNullException("request");
      return request.Request.Mode == ReceiptRequestMode.Silent
        ? ProcessSilent(request)
        : ProcessInteractive(request, isStartup);
    }

    private ReceiptResult ProcessInteractive(ReceiptRequestValidation request, bool isStartup)
    {
      ReceiptResult result = m_mainWindowHost.ShowMainWindow().PrepareReceipt(request, !isStartup);
      // Prepared and Rejected results show no error dialog. Every other status is reported to the
      // user, and the result is still returned unchanged.
      bool failed = result.Status != ReceiptResultStatus.Prepared
        && result.Status != ReceiptResultStatus.Rejected;
      if (failed)
      {
        m_appContext.DialogService.ShowError(
          "Účtenku z příkazové řádky nelze připravit:" + Environment.NewLine
            + Environment.NewLine + result.FormatErrors(15) + Environment.NewLine
            + Environment.NewLine + "Aplikace pokračuje bez připravené účtenky.",
          DIALOG_CAPTION);
      }
      return result;
    }

    private ReceiptResult ProcessSilent(ReceiptRequestValidation request)
    {
      // Invalid input stops here, before any subject is looked up or created.
      if (!request.IsValid)
      {
        var result = ReceiptResult.InvalidInput(request.Errors, request.SubjectId);
        m_appContext.DialogService.ShowError(
          "Účtenku z příkazové řádky nelze vystavit:" + Environment.NewLine
            + Environment.NewLine + result.FormatErrors(15),
          DIALOG_CAPTION);
        return result;
      }

      SubjectContext subject;
      try
      {
        // A request carrying NewSubject creates a new subject; otherwise the existing subject is
        // looked up by id. Only the four listed exception types are turned into a dialog and an
        // IssueFailed result, and any other exception propagates to the caller.
        subject = request.NewSubject != null
          ? CreateSubject(request.NewSubject)
          : m_appContext.SubjectManager.GetContext(request.SubjectId);
      }
      catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException
        || ex is InvalidOperationException || ex is ArgumentException)
      {
        string message = "Subjekt „" + (request.NewSubject?.Name) + "“ nelze založit: " + ex.Message;
        m_appContext.DialogService.ShowError(message, DIALOG_CAPTION);
        return new ReceiptResult(ReceiptResultStatus.IssueFailed, new[] { message });
      }

      Preferences preferences = subject.PreferencesStore.Current;
      var sharedData = new SharedData
      {
        RevenueType = request.RevenueType,
        CanChangeRevenueType = false
      };
      // The request's receipt number wins. Without one, the number shown in the subject's
      // preferences is used.
      var revenue = new Revenue(request.ReceiptNumber ?? preferences.DisplayReceiptNumber, sharedData);
      foreach (RevenueItem item in request.Items) revenue.Add(item);

      IssueResult issue = m_receiptService.Issue(subject, revenue, CreateIssueOptions(request, preferences));
      System.Collections.Generic.IEnumerable<DeliveryRecord> deliveries = null;
      // Only Issued and Failed are acted on. For any other status no dialog appears and deliveries
      // stays null.
      switch (issue.Status)
      {
        case IssueStatus.Issued:
          // The wait is bounded by m_deliveryWait (10 seconds by default) and happens before the
          // journal's delivery records are read, so the result can include delivery outcomes.
          issue.WaitForDelivery(m_deliveryWait);
          deliveries = GetDeliveries(subject, issue.Receipt.Id);
          m_mainWindowHost.MainWindowViewModel?.RefreshRevenueNumber(subject.Id);
          if (issue.Message != null) m_appContext.DialogService.ShowWarning(issue.Message, "Účtenka vystavena");
          ShowDeliveryWarnings(subject, deliveries);
          break;
        case IssueStatus.Failed:
          m_appContext.DialogService.ShowError(issue.Message, "Účtenku nelze vystavit");
          break;
      }
      // The clock is read once, so every delivery result is judged against the same instant.
      DateTime now = m_appContext.Clock.Now;
      return ReceiptResult.FromIssueResult(issue, subject.Id, deliveries,
        record => ReceiptDeliveryResult.From(record, GetOverdueAge(subject, record.Target), now));
    }

    /// <summary>Stáří, po kterém je doručení po splatnosti; chyba se nehlásí.</summary>
    private TimeSpan? GetOverdueAge(SubjectContext subject, DeliveryTarget target) {
      // Returns null when there is no delivery service or when it throws.
      try { return m_appContext.DeliveryService?.GetOverdueAge(subject, target); }
      catch (Exception) { return null; }
    }

    private IssueOptions CreateIssueOptions(ReceiptRequestValidation request, Preferences preferences)
    {
      // The payment method falls back to Cash when the request gives none. Source marks the
      // receipt as issued silently from the command line.
      var options = new IssueOptions
      {
        PrintMode = request.Request.PrintMode,
        PaymentMethod = request.Request.PaymentMethod ?? PaymentMethod.Cash,
        ReceiptNumber = request.ReceiptNumber,
        IssuedAt = request.IssuedAt,
        IsRoundAmount = request.IsRoundAmount,
        Source = ReceiptSource.SilentCommandLine,
        ExternalId = request.Request.ExternalId
      };

      // prireTra se z příkazové řádky přepíná jen při tichém vystavení.
      bool? prireTraEnabled = request.Request.Mode == ReceiptRequestMode.Silent
        ? request.Request.PrireTraEnabled
        : (bool?)null;

      // Targets are overridden only when the request sets EET or prireTra; otherwise
      // DeliveryTargets stays unset and the defaults apply.
      if (request.EetEnabled.HasValue || prireTraEnabled.HasValue)
      {
        // Starts from the targets enabled in preferences and then applies the overrides. For
        // example, enabled [Eet, PrireTra] with EetEnabled = false and no prireTra value gives
        // [PrireTra].
        var targets = (m_appContext.DeliveryService?.GetEnabledTargets(preferences)
            ?? new DeliveryTarget[0])
          .ToList();
        SetTarget(targets, DeliveryTarget.Eet, request.EetEnabled);
        SetTarget(targets, DeliveryTarget.PrireTra, prireTraEnabled);
        options.DeliveryTargets = targets;
      }

      if (request.EetInput != null)
        options.DeliveryInputs = new System.Collections.Generic.Dictionary<DeliveryTarget, object>
        {
          [DeliveryTarget.Eet] = request.EetInput
        };

      return options;
    }

    private static void SetTarget(System.Collections.Generic.List<DeliveryTarget> targets, DeliveryTarget target, bool? isEnabled)
    {
      if (isEnabled == null) return;
      // Removing first means enabling a target that is already listed does not add it twice, and a
      // null value leaves the list unchanged.
      targets.Remove(target);
      if (isEnabled.Value) targets.Add(target);
    }

    private SubjectContext CreateSubject(NewSubjectRequest newSubject)
    {
      // The new subject's context is fetched, the request's settings are applied and the
      // preferences are saved before issuing, so the issue sees them.
      SubjectInfo info = m_appContext.SubjectManager.Create(newSubject.Name);
      SubjectContext context = m_appContext.SubjectManager.GetContext(info.Id);
      newSubject.ApplyTo(context.PreferencesStore.Current);
      context.PreferencesStore.Save();
      return context;
    }

    /// <summary>Varování z odeslání se zobrazí a potom se označí jako potvrzená.</summary>
    private void ShowDeliveryWarnings(
      SubjectContext subject, System.Collections.Generic.IEnumerable<DeliveryRecord> deliveries)
    {
      // Only records that carry a warning are shown, joined with a blank line and prefixed by
      // their target name.
      var warnings = (deliveries ?? Enumerable.Empty<DeliveryRecord>())
        .Where(record => record.Warning != null).ToList();
      if (warnings.Count == 0) return;

      m_appContext.DialogService.ShowWarning(
        string.Join(Environment.NewLine + Environment.NewLine,
          warnings.Select(record =>
            DeliveryService.GetTargetName(record.Target) + ": " + record.Warning)),
        "Varování z odeslání účtenky");
      // A failed acknowledgement is ignored. The warnings have already been shown and stay
      // unacknowledged, and the issue result is unaffected.
      try
      {
        m_appContext.DeliveryService?.AcknowledgeWarnings(
          warnings.Select(record => new DeliveryKey(subject.Id, record.ReceiptId, record.Target)));
      }
      catch (Exception)
      {
      }
    }

    private static System.Collections.Generic.IEnumerable<DeliveryRecord> GetDeliveries(
      SubjectContext subject, Guid receiptId)
    {
      // Returns null when the subject has no journal or reading fails. ShowDeliveryWarnings treats
      // null as no deliveries.
      try { return subject.Journal?.GetDeliveries(receiptId); }
      catch (Exception) { return null; }
    }
  }
}
