/*
 * Sends the delivery records of issued receipts through the registered channels for every subject,
 * and keeps per-subject totals of unsent, overdue and warned records for a status display. Each
 * public entry point builds a DeliveryRun and snapshots subjects on the calling thread. Run then
 * hands Process to the background runner. Process holds m_processLock and either applies a status
 * change or sends each eligible record through ProcessRecord and Send, writing results back to the
 * subject's journal. CompleteRun recounts the snapshotted subjects into m_counts under
 * m_stateLock, releases m_idle when no run remains and raises StateChanged, which is posted to the
 * context captured in Start when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    public sealed class DeliveryService : IDeliveryService, IDisposable
    {
        /// <summary>
        /// Extra time Stop waits after cancelling m_shutdown, so sends that observe the token can
        /// unwind.
        /// </summary>
        private static readonly TimeSpan CANCEL_GRACE = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// NormalizeDismissNote cuts longer notes to this length.
        /// </summary>
        public const int MAX_DISMISS_NOTE_LENGTH = 200;

        /// <summary>
        /// Parameters of one run, fixed at construction and read by ProcessSubject, ApplyChange and
        /// CompleteRun. Null Keys means no key filter. An empty set matches nothing, so such a run
        /// sends nothing and only recounts. A non-null Change turns the run into a status change
        /// instead of a send.
        /// </summary>
        private sealed class DeliveryRun
        {
            public DeliveryRun(Guid? receiptId, bool isAutomatic, bool includeFailed, ISet<DeliveryKey> keys = null,
                DeliveryChange change = null, bool isAllSubjects = true)
            {
                ReceiptId = receiptId;
                IsAutomatic = isAutomatic;
                IncludeFailed = includeFailed;
                Keys = keys;
                Change = change;
                // A run for one receipt snapshots a single subject, so it must not count as
                // covering all subjects, or CompleteRun would drop every other subject's totals.
                // SendReceiptAsync passes isAllSubjects true, but with a receipt id this still
                // yields false.
                IsAllSubjects = isAllSubjects && !receiptId.HasValue;
            }
            public bool IsAllSubjects { get; }
            public DeliveryChange Change { get; }
            public Guid? ReceiptId { get; }
            public bool IsAutomatic { get; }
            public bool IncludeFailed { get; }
            public ISet<DeliveryKey> Keys { get; }
        }

        /// <summary>
        /// Predicate and mutation that ApplyChange applies to keyed records. Changed and Error are
        /// written by the background run and read by RunChange only after the run's task has
        /// completed.
        /// </summary>
        private sealed class DeliveryChange
        {
            public DeliveryChange(Func<DeliveryRecord, bool> canChange, Action<DeliveryRecord> change)
            {
                CanChange = canChange;
                Change = change;
            }
            public Func<DeliveryRecord, bool> CanChange { get; }
            public Action<DeliveryRecord> Change { get; }
            public int Changed { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Built before the background hop, so each channel's configuration and overdue age are
        /// computed once and used for the whole run.
        /// </summary>
        private sealed class SubjectSnapshot
        {
            public SubjectSnapshot(SubjectContext context, string name,
                IReadOnlyDictionary<DeliveryTarget, ConfigurationSnapshot> configurations,
                IReadOnlyDictionary<DeliveryTarget, TimeSpan> overdueAges)
            {
                Context = context;
                Name = name;
                Configurations = configurations;
                OverdueAges = overdueAges;
            }
            public SubjectContext Context { get; }
            public string Name { get; }
            public IReadOnlyDictionary<DeliveryTarget, ConfigurationSnapshot> Configurations { get; }
            public IReadOnlyDictionary<DeliveryTarget, TimeSpan> OverdueAges { get; }
        }

        /// <summary>
        /// Per-subject totals kept in m_counts and summed by State.
        /// </summary>
        private sealed class SubjectCounts
        {
            public SubjectCounts(int pending, int failed, int actionRequired, int overdue, TimeSpan? overdueAge, int warnings,
                IReadOnlyList<DeliveryTarget> warningTargets)
            {
                Warnings = warnings;
                WarningTargets = warningTargets;
                Pending = pending;
                Failed = failed;
                ActionRequired = actionRequired;
                Overdue = overdue;
                OverdueAge = overdueAge;
            }
            public int Pending { get; }
            public int Failed { get; }
            public int ActionRequired { get; }
            public int Overdue { get; }
            /// <summary>
            /// Smallest overdue age configured across the subject's channels, or null when none has
            /// one; it is not the age of any record.
            /// </summary>
            public TimeSpan? OverdueAge { get; }
            public int Warnings { get; }
            public IReadOnlyList<DeliveryTarget> WarningTargets { get; }
        }

        /// <summary>
        /// Holds either a built configuration or the error text from building it. ProcessRecord
        /// turns a non-null Error into an ActionRequired result without calling the sender.
        /// </summary>
        private sealed class ConfigurationSnapshot
        {
            public ConfigurationSnapshot(SenderConfiguration configuration, string error)
            {
                Configuration = configuration;
                Error = error;
            }
            public SenderConfiguration Configuration { get; }
            public string Error { get; }
        }

        /// <summary>
        /// Held for a whole Process call, so runs never send concurrently. Automatic runs give up
        /// when it is busy, and user runs wait for it.
        /// </summary>
        private readonly object m_processLock = new object();
        /// <summary>
        /// Cancelled by Stop. It is linked into every send's token and checked between subjects and
        /// between records.
        /// </summary>
        private readonly CancellationTokenSource m_shutdown = new CancellationTokenSource();
        /// <summary>
        /// Guards m_counts, m_lastError, m_activeRuns and m_isStopped.
        /// </summary>
        private readonly object m_stateLock = new object();
        private readonly ISubjectManager m_subjectManager;
        private readonly IClock m_clock;
        private readonly IReadOnlyDictionary<DeliveryTarget, DeliveryChannel> m_channels;
        private readonly DeliveryOptions m_options;
        private readonly Func<Action, Task> m_runInBackground;
        /// <summary>
        /// Keyed by subject id ignoring case, matching the id comparisons in ApplyChange and
        /// CompleteRun.
        /// </summary>
        private readonly Dictionary<string, SubjectCounts> m_counts = new Dictionary<string, SubjectCounts>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set exactly while m_activeRuns is zero. It starts set, so Stop before any run returns at
        /// once.
        /// </summary>
        private readonly ManualResetEventSlim m_idle = new ManualResetEventSlim(true);
        /// <summary>
        /// Captured in Start. When null, timer ticks and StateChanged run on the timer or
        /// background thread.
        /// </summary>
        private SynchronizationContext m_synchronizationContext;
        private Timer m_timer;
        private string m_lastError;
        /// <summary>
        /// Counts runs between the increment in Run and the decrement in CompleteRun.
        /// </summary>
        private int m_activeRuns;
        private bool m_isStopped;

        public DeliveryService(ISubjectManager subjectManager, IClock clock,
            IEnumerable<DeliveryChannel> channels, DeliveryOptions options = null,
            Func<Action, Task> runInBackground = null)
        {
            m_subjectManager = subjectManager ?? throw new ArgumentNullException(nameof(subjectManager));
            m_clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // ToDictionary throws when two channels share a Target, so each target maps to at most
            // one channel.
            m_channels = (channels ?? Enumerable.Empty<DeliveryChannel>())
                .ToDictionary(c => c.Target);
            m_options = options ?? new DeliveryOptions();
            // The default runs each run on the thread pool. Passing RunSynchronously instead runs
            // it inline, so the returned tasks are already complete.
            m_runInBackground = runInBackground ?? (action => Task.Run(action));
        }

        /// <summary>
        /// Runs the action on the calling thread and returns a completed task. An exception
        /// propagates to the caller instead of being stored in the task.
        /// </summary>
        public static Task RunSynchronously(Action action)
        {
            action.Invoke();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Sorted by enum order so callers get a stable order.
        /// </summary>
        public IReadOnlyList<DeliveryTarget> GetEnabledTargets(Preferences preferences)
        {
            if (preferences == null) throw new ArgumentNullException(nameof(preferences));
            return m_channels.Values.Where(channel => channel.IsEnabled(preferences))
                .Select(channel => channel.Target)
                .OrderBy(target => target)
                .ToList();
        }

        /// <summary>
        /// Throws on a second call and does nothing once stopped. The timer's first tick comes only
        /// after one Interval, so the immediate SendPendingAsync handles records already queued.
        /// </summary>
        public void Start()
        {
            if (m_timer != null) throw new InvalidOperationException("Odesílání už bylo spuštěno.");
            if (IsStopped) return;
            m_synchronizationContext = SynchronizationContext.Current;
            m_timer = new Timer(_ => OnTimer(), null, m_options.Interval, m_options.Interval);
            SendPendingAsync();
        }

        /// <summary>
        /// Not automatic, so it waits for the process lock and ignores RetryDelay. ProcessSubject
        /// skips this receipt's ActionRequired records.
        /// </summary>
        public Task SendReceiptAsync(SubjectContext subject, Guid receiptId)
        {
            if (subject == null) throw new ArgumentNullException(nameof(subject));
            return Run(() => new[] { CreateSnapshot(subject) },
                new DeliveryRun(receiptId, false, false, isAllSubjects: true));
        }

        /// <summary>
        /// The timer's path: automatic and pending-only. RetryDelay applies, and the run is skipped
        /// when another run holds the process lock.
        /// </summary>
        public Task SendPendingAsync()
        {
            return Run(CreateSnapshots, new DeliveryRun(null, true, false));
        }

        /// <summary>
        /// Channels first prepare ActionRequired records on the caller's thread. Then pending and
        /// failed records of all subjects are sent without the retry delay.
        /// </summary>
        public Task SendAllAsync()
        {
            if (IsStopped) return Task.FromResult(0);
            PrepareForUserSend(GetSubjects, null);
            return Run(CreateSnapshots, new DeliveryRun(null, false, true));
        }

        /// <summary>
        /// Drops null keys and loads only subjects whose ids appear in the keys, ignoring case.
        /// Preparation and sending both filter records by the full key. Because the run is not for
        /// all subjects, the totals of subjects it doesn't touch are kept.
        /// </summary>
        public Task SendSelectedAsync(IEnumerable<DeliveryKey> deliveries)
        {
            var keys = new HashSet<DeliveryKey>((deliveries ?? Enumerable.Empty<DeliveryKey>()).Where(key => key != null));
            if (keys.Count == 0 || IsStopped) return Task.FromResult(0);
            var subjectIds = new HashSet<string>(keys.Select(key => key.SubjectId), StringComparer.OrdinalIgnoreCase);
            Func<IReadOnlyList<SubjectContext>> getSubjects =
                () => GetSubjects().Where(subject => subjectIds.Contains(subject.Id)).ToList();
            PrepareForUserSend(getSubjects, keys);
            return Run(() => getSubjects().Select(CreateSnapshot).ToList(),
                new DeliveryRun(null, false, true, keys, isAllSubjects: false));
        }

        /// <summary>
        /// Returns one request per target in target order. Explicit targets are deduplicated and
        /// those without a channel are dropped; null targets mean the ones enabled by preferences.
        /// When a channel cannot build its data, the target gets an ActionRequired request instead
        /// of aborting, so the receipt is still queued, and a warning is added when a collection is
        /// given.
        /// </summary>
        public IReadOnlyList<DeliveryRequest> CreateDeliveryRequests(ReceiptIssueContext context, ICollection<string> warnings)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var requests = new List<DeliveryRequest>();
            var targets = context.Options.DeliveryTargets == null
                ? GetEnabledTargets(context.Preferences)
                : context.Options.DeliveryTargets.Distinct()
                    .Where(m_channels.ContainsKey)
                    .OrderBy(target => target)
                    .ToList();
            foreach (var target in targets)
            {
                var channel = m_channels[target];
                try
                {
                    requests.Add(new DeliveryRequest(target, channel.CreateDeliveryData(context)));
                }
                catch (Exception e)
                {
                    var message = "Účtenku nelze připravit k odeslání: " + e.Message;
                    requests.Add(DeliveryRequest.ActionRequired(
                        target, message, (e as DeliveryActionRequiredException)?.DeliveryData));
                    warnings?.Add(GetTargetName(target) + ": " + message
                        + " Účtenka je vystavená a čeká ve frontě odeslání – po vyřešení ji odešlete v okně Neodeslané účtenky (tlačítko Neodeslané ve stavovém řádku).");
                }
            }
            return requests;
        }

        /// <summary>
        /// Runs synchronously before the run is queued, so the prepared records are already saved
        /// when Process reloads them. ActionRequired records matching the keys (all of them when
        /// keys is null) go to their channel grouped by target, and targets without a channel are
        /// skipped. Each failure is reported and skipped, so one subject or channel does not block
        /// the others.
        /// </summary>
        private void PrepareForUserSend(Func<IReadOnlyList<SubjectContext>> getSubjects, ISet<DeliveryKey> keys)
        {
            IReadOnlyList<SubjectContext> subjects;
            try
            {
                subjects = getSubjects();
            }
            catch (Exception e)
            {
                ReportError("Seznam subjektů pro odeslání účtenek nelze načíst: " + e.Message);
                return;
            }
            foreach (var subject in subjects)
            {
                List<DeliveryRecord> deliveries;
                try
                {
                    deliveries = subject.Journal.GetPendingDeliveries()
                        .Where(record => record.Status == DeliveryStatus.ActionRequired
                            && (keys == null || keys.Contains(new DeliveryKey(subject.Id, record.ReceiptId, record.Target))))
                        .ToList();
                }
                catch (Exception e)
                {
                    ReportError("Frontu odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + e.Message);
                    continue;
                }
                foreach (var group in deliveries.GroupBy(record => record.Target))
                {
                    DeliveryChannel channel;
                    if (!m_channels.TryGetValue(group.Key, out channel)) continue;
                    var records = group.ToList();
                    try
                    {
                        channel.PrepareForUserSend(subject, records);
                        // Records are saved only after the channel returns; if the channel throws,
                        // none of the group is saved.
                        foreach (var record in records) subject.Journal.UpdateDelivery(record);
                    }
                    catch (Exception e)
                    {
                        ReportError(GetTargetName(group.Key) + " (" + subject.Name + "): " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Pairs each unsent record with its channel description and an overdue flag, computed
        /// against one 'now' per subject. The list is sorted by creation time, then by subject
        /// name. A journal failure skips only that subject, while an exception from GetSubjects
        /// reaches the caller.
        /// </summary>
        public IReadOnlyList<UnsentDelivery> GetUnsentDeliveries()
        {
            var result = new List<UnsentDelivery>();
            foreach (var subject in GetSubjects())
            {
                IList<DeliveryOverview> overviews;
                try
                {
                    overviews = subject.Journal.GetUnsentOverview();
                }
                catch (Exception e)
                {
                    ReportError("Frontu odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + e.Message);
                    continue;
                }
                var overdueAges = GetOverdueAges(subject.PreferencesStore.Current);
                var now = m_clock.Now;
                foreach (var overview in overviews)
                {
                    result.Add(new UnsentDelivery(subject.Id, subject.Name, overview, Describe(overview.Delivery), IsOverdue(overview.Delivery, overdueAges, now)));
                }
            }
            return result.OrderBy(item => item.Delivery.CreatedAt).ThenBy(item => item.SubjectName).ToList();
        }

        /// <summary>
        /// Null when no channel for the target reports an age, or when that channel throws.
        /// </summary>
        public TimeSpan? GetOverdueAge(SubjectContext subject, DeliveryTarget target)
        {
            if (subject == null) throw new ArgumentNullException(nameof(subject));
            TimeSpan age;
            return GetOverdueAges(subject.PreferencesStore.Current).TryGetValue(target, out age) ? (TimeSpan?)age : null;
        }

        /// <summary>
        /// Warnings get no description and are never flagged overdue. They are sorted by last
        /// update.
        /// </summary>
        public IReadOnlyList<UnsentDelivery> GetWarnings()
        {
            var result = new List<UnsentDelivery>();
            foreach (var subject in GetSubjects())
            {
                try
                {
                    result.AddRange(subject.Journal.GetWarnings().Select(overview =>
                        new UnsentDelivery(subject.Id, subject.Name, overview, null, false)));
                }
                catch (Exception e)
                {
                    ReportError("Varování odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + e.Message);
                }
            }
            return result.OrderBy(item => item.Delivery.UpdatedAt).ThenBy(item => item.SubjectName).ToList();
        }

        /// <summary>
        /// Clears Warning on matching records, subject by subject, then starts a run with an empty
        /// key set. That run sends nothing and only refreshes totals through CompleteRun, and its
        /// task is not awaited. Exceptions from GetContext or the journal reach the caller.
        /// </summary>
        public void AcknowledgeWarnings(IEnumerable<DeliveryKey> deliveries)
        {
            var keys = new HashSet<DeliveryKey>((deliveries ?? Enumerable.Empty<DeliveryKey>()).Where(key => key != null));
            foreach (var group in keys.GroupBy(key => key.SubjectId, StringComparer.OrdinalIgnoreCase))
            {
                var subject = m_subjectManager.GetContext(group.Key);
                foreach (var overview in subject.Journal.GetWarnings())
                {
                    var record = overview.Delivery;
                    if (keys.Contains(new DeliveryKey(subject.Id, record.ReceiptId, record.Target)))
                    {
                        record.Warning = null;
                        subject.Journal.UpdateDelivery(record);
                    }
                }
            }
            Run(CreateSnapshots, new DeliveryRun(null, true, false, new HashSet<DeliveryKey>()));
        }

        /// <summary>
        /// Lists every channel's actions tagged with its target, in target order.
        /// </summary>
        public IReadOnlyList<DeliveryTargetAction> GetActions()
        {
            return m_channels.Values.OrderBy(channel => channel.Target)
                .SelectMany(channel => channel.GetActions()
                    .Select(action => new DeliveryTargetAction(channel.Target, action))).ToList();
        }

        /// <summary>
        /// Keys for other targets are dropped. Only unsent records matching the keys go to the
        /// action and are saved afterwards. Subjects with no match are skipped, and a recount run
        /// follows, as in AcknowledgeWarnings.
        /// </summary>
        public void ExecuteAction(DeliveryTargetAction action, IEnumerable<DeliveryKey> deliveries)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var keys = new HashSet<DeliveryKey>((deliveries ?? Enumerable.Empty<DeliveryKey>())
                .Where(key => key != null && key.Target == action.Target));
            foreach (var group in keys.GroupBy(key => key.SubjectId, StringComparer.OrdinalIgnoreCase))
            {
                var subject = m_subjectManager.GetContext(group.Key);
                var records = subject.Journal.GetUnsentOverview().Select(overview => overview.Delivery)
                    .Where(record => keys.Contains(new DeliveryKey(subject.Id, record.ReceiptId, record.Target))).ToList();
                if (records.Count == 0) continue;
                action.Action.Execute(subject, records);
                foreach (var record in records) subject.Journal.UpdateDelivery(record);
            }
            Run(CreateSnapshots, new DeliveryRun(null, true, false, new HashSet<DeliveryKey>()));
        }

        /// <summary>
        /// Failed and ActionRequired records can be dismissed, and Pending ones too when
        /// includePending is set. The note is normalized once so every record gets the same text,
        /// while DismissedAt is read for each record as it changes.
        /// </summary>
        public Task<DeliveryChangeResult> DismissAsync(IEnumerable<DeliveryKey> deliveries, string note,
            bool includePending = false)
        {
            var dismissNote = NormalizeDismissNote(note);
            return RunChange(deliveries,
                record => CanDismiss(record.Status)
                    || (includePending && record.Status == DeliveryStatus.Pending),
                record =>
                {
                    record.Status = DeliveryStatus.Dismissed;
                    record.DismissedAt = m_clock.Now;
                    record.DismissNote = dismissNote;
                });
        }

        /// <summary>
        /// Puts Dismissed records back to Pending and clears the dismissal data. Attempts is left
        /// as it was, so automatic runs still apply RetryDelay to records tried before.
        /// </summary>
        public Task<DeliveryChangeResult> RestoreAsync(IEnumerable<DeliveryKey> deliveries)
        {
            return RunChange(deliveries, record => CanRestore(record.Status), record =>
            {
                record.Status = DeliveryStatus.Pending;
                record.DismissedAt = null;
                record.DismissNote = null;
            });
        }

        public static bool CanDismiss(DeliveryStatus status)
        {
            return status == DeliveryStatus.Failed || status == DeliveryStatus.ActionRequired;
        }

        public static bool CanRestore(DeliveryStatus status)
        {
            return status == DeliveryStatus.Dismissed;
        }

        /// <summary>
        /// Trims the note and returns null for empty or whitespace input. A longer note is cut to
        /// the limit and trimmed again: a 250-character note whose 200th character is a space comes
        /// back with 199 characters.
        /// </summary>
        public static string NormalizeDismissNote(string note)
        {
            var result = note?.Trim();
            if (result == null || result.Length == 0) return null;
            return result.Length <= MAX_DISMISS_NOTE_LENGTH
                ? result
                : result.Substring(0, MAX_DISMISS_NOTE_LENGTH).TrimEnd();
        }

        /// <summary>
        /// Returns the changed count, the unchanged count and the first error. The unchanged count
        /// covers every distinct key not changed, including missing or refused records: 5 keys with
        /// 3 updates gives (3, 2, error). When the service is stopped, Run does nothing, so the
        /// result is (0, key count, null).
        /// </summary>
        private async Task<DeliveryChangeResult> RunChange(IEnumerable<DeliveryKey> deliveries,
            Func<DeliveryRecord, bool> canChange, Action<DeliveryRecord> change)
        {
            var keys = new HashSet<DeliveryKey>((deliveries ?? Enumerable.Empty<DeliveryKey>())
                .Where(key => key != null));
            if (keys.Count == 0) return new DeliveryChangeResult(0, 0, null);
            var deliveryChange = new DeliveryChange(canChange, change);
            await Run(CreateSnapshots, new DeliveryRun(null, false, false, keys, deliveryChange))
                .ConfigureAwait(false);
            return new DeliveryChangeResult(deliveryChange.Changed,
                keys.Count - deliveryChange.Changed, deliveryChange.Error);
        }

        /// <summary>
        /// Handles only the keys whose subject id matches this snapshot, so keys for subjects
        /// outside the run are never touched. It finds each record by receipt id and target and
        /// skips missing or refused ones. Changed grows only when UpdateDelivery returns true.
        /// Every error is reported, but Error keeps only the first.
        /// </summary>
        private void ApplyChange(SubjectSnapshot subject, DeliveryRun run)
        {
            var journal = subject.Context.Journal;
            foreach (var key in run.Keys.Where(key => string.Equals(
                key.SubjectId, subject.Context.Id, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var record = journal.GetDeliveries(key.ReceiptId)
                        .FirstOrDefault(r => r.Target == key.Target);
                    if (record == null || !run.Change.CanChange(record)) continue;
                    run.Change.Change(record);
                    if (journal.UpdateDelivery(record)) run.Change.Changed++;
                }
                catch (Exception e)
                {
                    var error = "Seznam tržeb subjektu " + subject.Name + " nelze změnit: " + e.Message;
                    run.Change.Error = run.Change.Error ?? error;
                    ReportError(error);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown target or when the channel throws, so one bad description
        /// does not break the listing.
        /// </summary>
        private string Describe(DeliveryRecord record)
        {
            DeliveryChannel channel;
            if (!m_channels.TryGetValue(record.Target, out channel)) return null;
            try { return channel.Describe(record); } catch (Exception) { return null; }
        }

        private IReadOnlyList<SubjectContext> GetSubjects()
        {
            return m_subjectManager.Subjects.Select(info => m_subjectManager.GetContext(info.Id)).ToList();
        }

        /// <summary>
        /// Uses the configured ShutdownWait.
        /// </summary>
        public bool Stop()
        {
            return Stop(m_options.ShutdownWait);
        }

        /// <summary>
        /// Cooperatively stops delivery. If work is already running, it is waited
        /// for synchronously for at most <paramref name="wait"/>, then cancelled and
        /// given a short grace period to finish.
        /// </summary>
        public bool Stop(TimeSpan wait)
        {
            // Set first, so Run, Start and OnTimer refuse new work while Stop waits.
            lock (m_stateLock) m_isStopped = true;
            m_timer?.Dispose();
            // A negative wait is clamped to zero. The result is true when the service goes idle
            // within the wait.
            bool stopped = m_idle.Wait(wait < TimeSpan.Zero ? TimeSpan.Zero : wait);
            // Cancels in every case, so sends still running see their linked token fire. The
            // result is true when idle comes either before cancelling or within CANCEL_GRACE after
            // it.
            m_shutdown.Cancel();
            return stopped || m_idle.Wait(CANCEL_GRACE);
        }

        /// <summary>
        /// Stops without waiting: cancels at once and allows only CANCEL_GRACE.
        /// </summary>
        public void Dispose()
        {
            Stop(TimeSpan.Zero);
        }

        /// <summary>
        /// Built under the lock, so it reflects whole CompleteRun merges. The overdue age is the
        /// minimum over subjects that have overdue records: A with 2 overdue and 2h, B with 0
        /// overdue and 1h gives 2h. The busy flag is true while any run is active.
        /// </summary>
        public DeliveryState State
        {
            get
            {
                lock (m_stateLock)
                {
                    return new DeliveryState(
                        m_counts.Values.Sum(c => c.Pending),
                        m_counts.Values.Sum(c => c.Failed),
                        m_counts.Values.Sum(c => c.ActionRequired),
                        m_counts.Values.Sum(c => c.Overdue),
                        m_counts.Values.Where(c => c.Overdue > 0 && c.OverdueAge.HasValue)
                            .Select(c => c.OverdueAge).Min(),
                        m_lastError,
                        m_activeRuns > 0,
                        m_counts.Values.Sum(c => c.Warnings),
                        m_counts.Values.SelectMany(c => c.WarningTargets).Distinct().OrderBy(t => t).ToList());
                }
            }
        }
        /// <summary>
        /// Raised when a run starts and again when it completes. It is posted to the captured
        /// context when there is one.
        /// </summary>
        public event EventHandler StateChanged;

        private bool IsStopped
        {
            get
            {
                lock (m_stateLock) return m_isStopped;
            }
        }

        /// <summary>
        /// Runs on a timer thread. Posting to the captured context makes snapshots there, as in
        /// Start.
        /// </summary>
        private void OnTimer()
        {
            if (IsStopped) return;
            var context = m_synchronizationContext;
            if (context != null) context.Post(_ => SendPendingAsync(), null);
            else SendPendingAsync();
        }

        /// <summary>
        /// Snapshots are made on the calling thread, and a failure is reported and returns a
        /// completed task. Stopping is checked once cheaply and again under the lock with the
        /// increment, so Stop cannot miss a registered run. Errors inside Process are reported, not
        /// thrown into the task.
        /// </summary>
        private Task Run(Func<IReadOnlyList<SubjectSnapshot>> createSnapshots, DeliveryRun run)
        {
            if (IsStopped) return Task.FromResult(0);
            IReadOnlyList<SubjectSnapshot> subjects;
            try
            {
                subjects = createSnapshots();
            }
            catch (Exception e)
            {
                ReportError("Seznam subjektů pro odeslání účtenek nelze načíst: " + e.Message);
                return Task.FromResult(0);
            }
            lock (m_stateLock)
            {
                // Stop may have run while the snapshots were being made.
                if (m_isStopped) return Task.FromResult(0);
                m_activeRuns++;
                m_idle.Reset();
            }
            RaiseStateChanged();
            try
            {
                return m_runInBackground(() =>
                {
                    try { Process(subjects, run); }
                    finally { CompleteRun(subjects, run); }
                });
            }
            catch (Exception e)
            {
                ReportError("Odeslání účtenek nelze spustit: " + e.Message);
                // The work never started, so CompleteRun with no subjects balances m_activeRuns
                // and can set m_idle.
                CompleteRun(new SubjectSnapshot[0], run);
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Recounts each snapshotted subject outside the lock, because that reads the journals,
        /// then merges the results under it. Only subjects in this run are refreshed, and a run for
        /// all subjects also drops ids no longer listed. The last error is cleared only when no
        /// subject has pending, failed or action-required records; warnings and overdue records
        /// don't block that.
        /// </summary>
        private void CompleteRun(IReadOnlyList<SubjectSnapshot> subjects, DeliveryRun run)
        {
            var counts = new Dictionary<string, SubjectCounts>(StringComparer.OrdinalIgnoreCase);
            foreach (var subject in subjects)
            {
                try
                {
                    counts[subject.Context.Id] = CountUnsent(subject);
                }
                catch (Exception e)
                {
                    ReportError("Frontu odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + e.Message);
                }
            }
            lock (m_stateLock)
            {
                if (run.IsAllSubjects)
                {
                    // Zrušený nebo nově přidaný subjekt nesmí nechat výstrahu natrvalo.
                    foreach (var id in m_counts.Keys
                        .Where(id => !subjects.Any(s => string.Equals(s.Context.Id, id, StringComparison.OrdinalIgnoreCase))).ToList())
                    {
                        m_counts.Remove(id);
                    }
                }
                foreach (var count in counts) m_counts[count.Key] = count.Value;
                // All is true on an empty map, so with no subjects the error is cleared.
                if (m_counts.Values.All(c => c.Pending == 0 && c.Failed == 0 && c.ActionRequired == 0))
                {
                    m_lastError = null;
                }
                if (--m_activeRuns == 0) m_idle.Set();
            }
            RaiseStateChanged();
        }

        /// <summary>
        /// Uses one 'now' and the snapshot's overdue ages for all of the subject's records.
        /// </summary>
        private SubjectCounts CountUnsent(SubjectSnapshot subject)
        {
            var now = m_clock.Now;
            var records = subject.Context.Journal.GetUnsentOverview()
                .Select(overview => overview.Delivery).ToList();
            var warnings = subject.Context.Journal.GetWarnings()
                .Select(overview => overview.Delivery).ToList();
            return new SubjectCounts(
                records.Count(record => record.Status == DeliveryStatus.Pending),
                records.Count(record => record.Status == DeliveryStatus.Failed),
                records.Count(record => record.Status == DeliveryStatus.ActionRequired),
                records.Count(record => IsOverdue(record, subject.OverdueAges, now)),
                subject.OverdueAges.Count == 0 ? (TimeSpan?)null : subject.OverdueAges.Values.Min(),
                warnings.Count,
                warnings.Select(record => record.Target).Distinct().ToList());
        }

        /// <summary>
        /// A target without an overdue age is never overdue. With age 1h, a record created at 10:00
        /// is overdue at 11:00, since 60 min &gt;= 60 min.
        /// </summary>
        private static bool IsOverdue(DeliveryRecord record,
            IReadOnlyDictionary<DeliveryTarget, TimeSpan> overdueAges, DateTime now)
        {
            TimeSpan age;
            return overdueAges.TryGetValue(record.Target, out age) && now - record.CreatedAt >= age;
        }

        /// <summary>
        /// Channels that return null or throw are left out.
        /// </summary>
        private Dictionary<DeliveryTarget, TimeSpan> GetOverdueAges(Preferences preferences)
        {
            var result = new Dictionary<DeliveryTarget, TimeSpan>();
            foreach (var channel in m_channels.Values)
            {
                try
                {
                    var age = channel.GetOverdueAge(preferences);
                    if (age.HasValue) result.Add(channel.Target, age.Value);
                }
                catch (Exception)
                {
                    // Překročení lhůty nesmí znemožnit odesílání, které správnou konfigurací proběhne.
                }
            }
            return result;
        }

        private void RaiseStateChanged()
        {
            // Copied to a local so an unsubscribe between the check and the call cannot cause a
            // null invocation.
            var handler = StateChanged;
            if (handler == null) return;
            var context = m_synchronizationContext;
            if (context != null) context.Post(_ => handler(this, EventArgs.Empty), null);
            else handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Exceptions from the subject manager or from reading preferences propagate to Run, which
        /// reports them.
        /// </summary>
        private IReadOnlyList<SubjectSnapshot> CreateSnapshots()
        {
            return m_subjectManager.Subjects.Select(info => CreateSnapshot(m_subjectManager.GetContext(info.Id))).ToList();
        }

        /// <summary>
        /// Every channel gets an entry, holding either a configuration or an error, so a channel
        /// whose configuration fails still turns its records into ActionRequired instead of
        /// skipping them.
        /// </summary>
        private SubjectSnapshot CreateSnapshot(SubjectContext subject)
        {
            var preferences = subject.PreferencesStore.Current;
            var configurations = new Dictionary<DeliveryTarget, ConfigurationSnapshot>();
            foreach (var channel in m_channels.Values)
            {
                try
                {
                    configurations.Add(channel.Target,
                        new ConfigurationSnapshot(channel.CreateConfiguration(subject), null));
                }
                catch (Exception e)
                {
                    configurations.Add(channel.Target, new ConfigurationSnapshot(
                        null, "Nastavení odeslání " + GetTargetName(channel.Target) + " nelze načíst: " + e.Message));
                }
            }
            return new SubjectSnapshot(subject, preferences.SubjectName, configurations, GetOverdueAges(preferences));
        }

        /// <summary>
        /// Automatic runs use TryEnter and return when another run is processing; the next tick
        /// tries again. Cancellation is checked before each subject. An unexpected exception ends
        /// the run and is reported, and the lock is released only if it was taken.
        /// </summary>
        private void Process(IReadOnlyList<SubjectSnapshot> subjects, DeliveryRun run)
        {
            bool lockTaken = false;
            try
            {
                if (run.IsAutomatic) Monitor.TryEnter(m_processLock, ref lockTaken);
                else Monitor.Enter(m_processLock, ref lockTaken);
                if (!lockTaken) return;

                foreach (var subject in subjects)
                {
                    if (m_shutdown.IsCancellationRequested) return;
                    ProcessSubject(subject, run);
                }
            }
            catch (Exception e)
            {
                ReportError("Při odesílání účtenek došlo k chybě: " + e.Message);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(m_processLock);
            }
        }

        /// <summary>
        /// Change runs only apply the change. For sends, it loads pending records (for one receipt
        /// when ReceiptId is set), plus failed ones when IncludeFailed, and filters them by key and
        /// by channel. In automatic runs, a record tried before or needing action waits RetryDelay
        /// after its last update. With 5 min and UpdatedAt 10:00, a 10:03 tick skips it and a 10:05
        /// tick sends it.
        /// </summary>
        private void ProcessSubject(SubjectSnapshot subject, DeliveryRun run)
        {
            if (run.Change != null)
            {
                ApplyChange(subject, run);
                return;
            }
            // No entries means no channels are registered.
            if (subject.Configurations.Count == 0) return;

            var journal = subject.Context.Journal;
            List<DeliveryRecord> deliveries;
            try
            {
                deliveries = journal.GetPendingDeliveries(run.ReceiptId).ToList();
                if (run.IncludeFailed) deliveries.AddRange(journal.GetFailedDeliveries());
            }
            catch (Exception e)
            {
                ReportError("Frontu odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + e.Message);
                return;
            }

            foreach (var record in deliveries)
            {
                if (m_shutdown.IsCancellationRequested) return;
                if (run.Keys != null && !run.Keys.Contains(new DeliveryKey(subject.Context.Id, record.ReceiptId, record.Target))) continue;
                if (run.ReceiptId.HasValue && record.Status == DeliveryStatus.ActionRequired) continue;

                DeliveryChannel channel;
                ConfigurationSnapshot configuration;
                if (!m_channels.TryGetValue(record.Target, out channel) || !subject.Configurations.TryGetValue(record.Target, out configuration)) continue;
                bool retry = record.Attempts > 0 || record.Status == DeliveryStatus.ActionRequired;
                if (run.IsAutomatic && retry && m_clock.Now < record.UpdatedAt + m_options.RetryDelay) continue;
                ProcessRecord(subject, channel, configuration, record);
            }
        }

        /// <summary>
        /// A configuration error gives ActionRequired without sending. A failed journal read is
        /// reported and leaves the record untouched. ActionRequired results don't add to Attempts.
        /// Response changes only on delivery, Data and Warning only when the result supplies them,
        /// and LastError is always overwritten. Each outcome other than Delivered becomes the last
        /// error.
        /// </summary>
        private void ProcessRecord(SubjectSnapshot subject, DeliveryChannel channel, ConfigurationSnapshot configuration, DeliveryRecord record)
        {
            SendResult result;
            try
            {
                result = configuration.Error != null
                    ? SendResult.ActionRequired(configuration.Error, null)
                    : Send(subject.Context.Journal, channel.Sender, configuration.Configuration, record);
            }
            catch (Exception e)
            {
                ReportError("Účtenku subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + e.Message);
                return;
            }

            if (result.Status != SendStatus.ActionRequired) record.Attempts++;
            record.Status = ToDeliveryStatus(result.Status);
            if (result.Data != null) record.Data = result.Data;
            record.Response = result.Status == SendStatus.Delivered ? result.Response : record.Response;
            record.LastError = result.ErrorMessage;
            if (result.Warning != null) record.Warning = result.Warning;
            record.UpdatedAt = m_clock.Now;
            if (result.Status != SendStatus.Delivered) ReportError(GetTargetName(record.Target) + " (" + subject.Name + "): " + result.ErrorMessage);
            try
            {
                subject.Context.Journal.UpdateDelivery(record);
            }
            catch (Exception e)
            {
                ReportError("Výsledek odeslání účtenky subjektu " + subject.Name + " nelze zapsat do seznamu tržeb: " + e.Message);
            }
        }

        /// <summary>
        /// A missing receipt is a permanent error, which maps to Failed. Each attempt's token is
        /// linked to shutdown and fires after SendTimeout, and the message tells which one fired. A
        /// null result or any exception becomes a temporary error, which maps to Pending so the
        /// record is retried.
        /// </summary>
        private SendResult Send(IReceiptJournal journal, IReceiptSender sender, SenderConfiguration configuration, DeliveryRecord record)
        {
            var receipt = journal.GetReceipt(record.ReceiptId);
            if (receipt == null) return SendResult.PermanentError("Účtenka v seznamu tržeb chybí.", null, null);

            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(m_shutdown.Token))
            {
                attempt.CancelAfter(m_options.SendTimeout);
                try
                {
                    return sender.Send(receipt, record, configuration, attempt.Token)
                        ?? SendResult.TemporaryError("Odesílatel nevrátil výsledek.", null, null);
                }
                catch (OperationCanceledException)
                {
                    return SendResult.TemporaryError(m_shutdown.IsCancellationRequested
                        ? "Odeslání bylo přerušeno ukončením programu."
                        : "Vypršel časový limit odeslání.", null, null);
                }
                catch (Exception e)
                {
                    return SendResult.TemporaryError(e.Message, null, null);
                }
            }
        }

        /// <summary>
        /// Temporary errors and any other status map to Pending, so the record stays queued.
        /// </summary>
        private static DeliveryStatus ToDeliveryStatus(SendStatus status)
        {
            switch (status)
            {
                case SendStatus.PermanentError: return DeliveryStatus.Failed;
                case SendStatus.ActionRequired: return DeliveryStatus.ActionRequired;
                case SendStatus.Delivered: return DeliveryStatus.Delivered;
                default: return DeliveryStatus.Pending;
            }
        }

        public static string GetTargetName(DeliveryTarget target)
        {
            return target == DeliveryTarget.PrireTra ? "prireTra" : "EET";
        }

        /// <summary>
        /// Keeps only the latest message; CompleteRun clears it once nothing is unsent.
        /// </summary>
        private void ReportError(string message)
        {
            lock (m_stateLock) m_lastError = message;
        }
    }
}
