/*
 * Sends the deliveries of issued receipts through the registered channels, one subject at a time,
 * and keeps per-subject counts and the last error for a status display. Every public send, change
 * or refresh builds a DeliveryRun and passes it to Run. Run snapshots subject configuration on the
 * calling thread, counts the run as active, and hands Process to the background runner. Process
 * holds m_processLock for the whole run and goes through ProcessSubject, ProcessRecord and Send.
 * CompleteRun then recounts the unsent deliveries under m_stateLock and raises StateChanged on the
 * context captured by Start. Start must be called once to begin timed sending, and Stop ends it.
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
		/// Extra time Stop waits after cancelling in-flight sends, on top of the caller's wait,
		/// before it reports that runs did not finish.
		/// </summary>
		private static readonly TimeSpan CANCEL_GRACE = TimeSpan.FromMilliseconds(500);

		/// <summary>
		/// Held by Process for one whole run, so journals are changed by one run at a time;
		/// automatic runs give up when it is taken, while manual runs wait for it.
		/// </summary>
		private readonly object m_processLock = new object();
		/// <summary>
		/// Guards m_isStopped, m_counts, m_lastError and m_activeRuns. It also pairs each change of
		/// m_activeRuns with the matching Reset or Set of m_idle, so the counter and the event
		/// cannot disagree.
		/// </summary>
		private readonly object m_stateLock = new object();
		private readonly ISubjectManager m_subjectManager;
		private readonly IClock m_clock;
		/// <summary>
		/// Channels keyed by target; ToDictionary throws ArgumentException if two channels report
		/// the same target.
		/// </summary>
		private readonly IReadOnlyDictionary<DeliveryTarget, DeliveryChannel> m_channels;
		private readonly DeliveryOptions m_options;
		/// <summary>
		/// Starts a run's work; defaults to Task.Run. Passing RunSynchronously makes each run
		/// finish before Run returns.
		/// </summary>
		private readonly Func<Action, Task> m_runInBackground;
		private readonly CancellationTokenSource m_shutdown = new CancellationTokenSource();
		/// <summary>
		/// Latest counts per subject id, compared case-insensitively; State totals them and
		/// CompleteRun replaces them.
		/// </summary>
		private readonly Dictionary<string, SubjectCounts> m_counts = new Dictionary<string, SubjectCounts>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Set while no run is active; it starts set, so a Stop before any run returns without
		/// waiting.
		/// </summary>
		private readonly ManualResetEventSlim m_idle = new ManualResetEventSlim(true);

		/// <summary>
		/// Captured by Start; timer ticks and StateChanged are posted to it, and when it is null
		/// they are invoked directly on whatever thread is running.
		/// </summary>
		private SynchronizationContext m_synchronizationContext;
		private System.Threading.Timer m_timer;
		/// <summary>
		/// Only the most recent ReportError message is kept; CompleteRun clears it once no subject
		/// has pending, failed or action-required deliveries.
		/// </summary>
		private string m_lastError;
		/// <summary>
		/// Runs counted in Run and not yet ended by CompleteRun.
		/// </summary>
		private int m_activeRuns;
		private bool m_isStopped;

		/// <summary>
		/// A null channel list means no channels, and null options mean default options.
		/// </summary>
		public DeliveryService(ISubjectManager subjectManager, IClock clock, IEnumerable<DeliveryChannel> channels, DeliveryOptions options = null, Func<Action, Task> runInBackground = null)
		{
			if (subjectManager == null)
				throw new ArgumentNullException( "subjectManager" );
			if (clock == null)
				throw new ArgumentNullException( "clock" );

			m_subjectManager = subjectManager;
			m_clock = clock;
			m_channels = ( channels ?? Enumerable.Empty<DeliveryChannel>() ).ToDictionary( c => c.Target );
			m_options = options ?? new DeliveryOptions();
			m_runInBackground = runInBackground ?? (action => Task.Run( action ));
		}

		/// <summary>
		/// Has the shape of the background runner: it runs the action on the caller and returns a
		/// finished task, so an exception reaches the caller instead of being stored in a task.
		/// </summary>
		public static Task RunSynchronously(Action action)
		{
			action();
			return Task.FromResult( 0 );
		}

		public IReadOnlyList<DeliveryTarget> GetEnabledTargets(Preferences preferences)
		{
			if (preferences == null)
				throw new ArgumentNullException("preferences");

			// Ordered by target value so the list comes out in the same order on every call.
			return m_channels.Values
				.Where(channel => channel.IsEnabled(preferences))
				.Select(channel => channel.Target)
				.OrderBy(target => target)
				.ToList();
		}

		/// <summary>
		/// A second call throws. After Stop it does nothing. The first tick comes after one
		/// Interval, so pending deliveries are also sent at once. The current synchronization
		/// context is captured, so this should be called on the thread that should receive events.
		/// </summary>
		public void Start()
		{
			if (m_timer != null)
				throw new InvalidOperationException("Odesílání už bylo spuštěno.");
			if (IsStopped)
				return;

			m_synchronizationContext = SynchronizationContext.Current;
			// The timer callback runs on a pool thread; OnTimer moves the work to the captured
			// context.
			m_timer = new System.Threading.Timer(_ => OnTimer(), null, m_options.Interval, m_options.Interval);
			SendPendingAsync();
		}

		public Task SendReceiptAsync(SubjectContext subject, Guid receiptId)
		{
			if (subject == null)
				throw new ArgumentNullException("subject");
			// A manual run limited to this subject and this receipt. Because receiptId is set, the
			// run counts as a one-subject run and leaves the other subjects' counts alone. The
			// snapshot is built inside Run, so a failure there is reported instead of thrown.
			return Run( () => new[] { CreateSnapshot( subject ) }, new DeliveryRun( receiptId, false, false ) );
		}

		public Task SendPendingAsync()
		{
			// An automatic run over all subjects. It is skipped when another run holds the process
			// lock, and records that were already tried wait for RetryDelay.
			return Run( CreateSnapshots, new DeliveryRun( null, true, false ) );
		}

		public Task SendAllAsync()
		{
			if (IsStopped)
				return Task.FromResult( 0 );
			// Akce uživatele zkusí i neúspěšné účtenky okamžitě.
			// Do dalšího pokusu se čeká jen při automatickém odesílání.
			PrepareForUserSend( GetSubjects );
			// Manual and including failed deliveries, so it waits for a busy run and ignores
			// RetryDelay.
			return Run( CreateSnapshots, new DeliveryRun( null, false, true ) );
		}

		public Task SendSelectedAsync(IEnumerable<DeliveryKey> deliveries)
		{
			// Null keys are dropped; an empty or all-null selection, or a stopped service, does
			// nothing.
			var keys = new HashSet<DeliveryKey>((deliveries ?? Enumerable.Empty<DeliveryKey>()).Where(key => key != null));
			if (keys.Count == 0 || IsStopped)
				return Task.FromResult( 0 );

			var subjectIds = new HashSet<string>(keys.Select(key => key.SubjectId), StringComparer.OrdinalIgnoreCase);
			// The subject list is loaded again each time this is called: once for preparation and
			// once inside Run.
			Func<IReadOnlyList<SubjectContext>> getSubjects = () => GetSubjects()
				.Where( subject => subjectIds.Contains( subject.Id ) )
				.ToList();
			PrepareForUserSend(getSubjects, keys);
			// isAllSubjects is false, so subjects outside the selection keep their counts after
			// the run.
			return Run(() => getSubjects().Select(CreateSnapshot).ToList(), new DeliveryRun(null, false, true, keys, isAllSubjects: false));
		}

		/// <summary>
		/// Builds one request per target so that issuing a receipt never fails because of a
		/// channel. Explicit targets from the options are de-duplicated, narrowed to registered
		/// channels and sorted; otherwise the targets enabled by preferences are used. If a channel
		/// fails to build its data, the target gets an action-required request and a warning
		/// instead.
		/// </summary>
		public IReadOnlyList<DeliveryRequest> CreateDeliveryRequests(ReceiptIssueContext context, ICollection<string> warnings)
		{
			if (context == null)
				throw new ArgumentNullException(nameof(context));

			var requests = new List<DeliveryRequest>();
			IReadOnlyList<DeliveryTarget> targets = context.Options.DeliveryTargets == null
				? GetEnabledTargets( context.Preferences )
				: context.Options.DeliveryTargets.Distinct().Where( m_channels.ContainsKey ).OrderBy( t => t ).ToList();
			foreach (var target in targets)
			{
				var channel = m_channels[target];
				try
				{
					requests.Add( new DeliveryRequest( target, channel.CreateDeliveryData( context ) ) );
				}
				catch (Exception ex)
				{
					var message = "Účtenku nelze připravit k odeslání: " + ex.Message;
					// Keeps the data carried by a DeliveryActionRequiredException; any other
					// exception gives null data.
					requests.Add( DeliveryRequest.ActionRequired( target, message, (ex as DeliveryActionRequiredException)?.DeliveryData ) );
					warnings?.Add( GetTargetName( target ) + ": " + message + " Účtenka je vystavená a čeká ve frontě odeslání – po vyřešení ji odešlete v okně Neodeslané účtenky (tlačítko Neodeslané ve stavovém řádku)." );
				}
			}

			return requests;
		}

		/// <summary>
		/// Runs on the caller's thread before the send run and does not take the process lock. For
		/// each subject it groups the action-required records (limited to keys when given) by
		/// target, lets the channel prepare them, and then writes each record back. A failure is
		/// reported and skips only that subject or group, and records are written only after the
		/// channel's preparation succeeds.
		/// </summary>
		private void PrepareForUserSend(Func<IReadOnlyList<SubjectContext>> getSubjects, ISet<DeliveryKey> keys = null)
		{
			IReadOnlyList<SubjectContext> subjects;
			try
			{
				subjects = getSubjects();
			}
			catch (Exception ex)
			{
				ReportError("Seznam subjektů pro odeslání účtenek nelze načíst: " + ex.Message);
				return;
			}

			foreach (var subject in subjects)
			{
				List<DeliveryRecord> failed;
				try
				{
					// The pending list can hold action-required records, so they are filtered by
					// status here.
					failed = subject.Journal.GetPendingDeliveries( null ).Where( r => r.Status == DeliveryStatus.ActionRequired ).Where( r => keys == null || keys.Contains( new DeliveryKey( subject.Id, r.ReceiptId, r.Target ) ) ).ToList();
				}
				catch (Exception ex)
				{
					ReportError("Frontu odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + ex.Message);
					continue;
				}

				foreach (var group in failed.GroupBy(record => record.Target))
				{
					DeliveryChannel channel;
					// Records whose target has no registered channel are left as they are.
					if (!m_channels.TryGetValue(group.Key, out channel))
						continue;

					var records = group.ToList();
					try
					{
						channel.PrepareForUserSend( subject, records );
						foreach (var record in records)
							subject.Journal.UpdateDelivery(record);
					}
					catch (Exception ex)
					{
						ReportError(GetTargetName(group.Key) + " (" + subject.Name + "): " + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// A journal failure in one subject is reported and that subject is left out; GetSubjects
		/// itself is not guarded, so its exceptions reach the caller. Overdue ages come from each
		/// subject's current preferences, with one clock reading per subject. The result is ordered
		/// by creation time and then by subject name.
		/// </summary>
		public IReadOnlyList<UnsentDelivery> GetUnsentDeliveries()
		{
			var result = new List<UnsentDelivery>();
			foreach (var subject in GetSubjects())
			{
				IList<DeliveryOverview> deliveries;
				try
				{
					deliveries = subject.Journal.GetUnsentOverview();
				}
				catch (Exception ex)
				{
					ReportError("Frontu odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + ex.Message);
					continue;
				}

				var overdueAges = GetOverdueAges(subject.PreferencesStore.Current);
				var now = m_clock.Now;
				foreach (var overview in deliveries)
					result.Add(new UnsentDelivery(subject.Id, subject.Name, overview, Describe(overview.Delivery), IsOverdue(overview.Delivery, overdueAges, now)));
			}

			return result.OrderBy(item => item.Delivery.CreatedAt).ThenBy(item => item.SubjectName).ToList();
		}

		/// <summary>
		/// Targets with no configured age are never overdue. The limit counts as overdue: with an
		/// age of 2 h, a record created at 10:00 is overdue at 12:00.
		/// </summary>
		private static bool IsOverdue(DeliveryRecord record, IReadOnlyDictionary<DeliveryTarget, TimeSpan> overdueAges, DateTime now)
		{
			TimeSpan age;
			return overdueAges.TryGetValue(record.Target, out age) && now - record.CreatedAt >= age;
		}

		/// <summary>
		/// Null when no channel gives an age for the target, including when the channel threw.
		/// </summary>
		public TimeSpan? GetOverdueAge(SubjectContext subject, DeliveryTarget target)
		{
			if (subject == null)
				throw new ArgumentNullException("subject");

			TimeSpan age;
			return GetOverdueAges(subject.PreferencesStore.Current).TryGetValue(target, out age) ? age : (TimeSpan?)null;
		}

		/// <summary>
		/// Holds one entry per channel that returns an age. A channel that throws is left out, so
		/// its records count as never overdue.
		/// </summary>
		private Dictionary<DeliveryTarget, TimeSpan> GetOverdueAges(Preferences preferences)
		{
			var result = new Dictionary<DeliveryTarget, TimeSpan>();
			foreach (var channel in m_channels.Values)
			{
				try
				{
					var age = channel.GetOverdueAge(preferences);
					if (age.HasValue)
						result.Add(channel.Target, age.Value);
				}
				catch (Exception)
				{
					// Varování odesílatele nesmí shodit zobrazení seznamu.
				}
			}

			return result;
		}

		/// <summary>
		/// Warning entries carry no description and are never marked overdue; they are ordered by
		/// last update time and then by subject name.
		/// </summary>
		public IReadOnlyList<UnsentDelivery> GetWarnings()
		{
			var result = new List<UnsentDelivery>();
			foreach (var subject in GetSubjects())
			{
				try
				{
					result.AddRange( subject.Journal.GetWarnings().Select( overview => new UnsentDelivery( subject.Id, subject.Name, overview, null, false ) ) );
				}
				catch (Exception ex)
				{
					ReportError("Varování odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + ex.Message);
					continue;
				}
			}
			return result.OrderBy(item => item.Delivery.UpdatedAt).ThenBy(item => item.SubjectName).ToList();
		}

		/// <summary>
		/// Clears the warning on each matching record; journal and subject lookup failures reach
		/// the caller. The run that follows has an empty key set, which matches no record in
		/// ProcessSubject. Nothing is sent, and the run only makes CompleteRun refresh the counts.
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

		public IReadOnlyList<DeliveryTargetAction> GetActions()
		{
			return m_channels.Values
				.OrderBy(channel => channel.Target)
				.SelectMany(channel => channel.GetActions()
					.Select(action => new DeliveryTargetAction(channel.Target, action)))
				.ToList();
		}

		/// <summary>
		/// Only keys for the action's own target count, and only records still in the subject's
		/// unsent overview are passed. Subjects with no match are skipped. Records are written back
		/// after the action runs, and then the counts are refreshed the same way as in
		/// AcknowledgeWarnings.
		/// </summary>
		public void ExecuteAction(DeliveryTargetAction action, IEnumerable<DeliveryKey> deliveries)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));

			var keys = new HashSet<DeliveryKey>((deliveries ?? Enumerable.Empty<DeliveryKey>()).Where(key => key != null && key.Target == action.Target));
			foreach (var group in keys.GroupBy(key => key.SubjectId, StringComparer.OrdinalIgnoreCase))
			{
				var subject = m_subjectManager.GetContext(group.Key);
				var records = subject.Journal.GetUnsentOverview()
					.Select(overview => overview.Delivery)
					.Where(record => keys.Contains(new DeliveryKey(subject.Id, record.ReceiptId, record.Target)))
					.ToList();
				if (records.Count == 0)
					continue;
				action.Action.Execute(subject, records);
				foreach (var record in records)
					subject.Journal.UpdateDelivery(record);
			}
			Run(CreateSnapshots, new DeliveryRun(null, true, false, new HashSet<DeliveryKey>()));
		}

		public Task<DeliveryChangeResult> DismissAsync(IEnumerable<DeliveryKey> deliveries, string note, bool includePending = false)
		{
			// The note is normalized once, so every dismissed record gets the same text and
			// timestamp source.
			var dismissNote = NormalizeDismissNote( note );
			// Failed and action-required records can always be dismissed; pending ones only when
			// includePending is set.
			return RunChange( deliveries, record => CanDismiss( record.Status ) || (includePending && record.Status == DeliveryStatus.Pending), record =>
			{
				record.Status = DeliveryStatus.Dismissed;
				record.DismissedAt = m_clock.Now;
				record.DismissNote = dismissNote;
			} );
		}

		public Task<DeliveryChangeResult> RestoreAsync( IEnumerable<DeliveryKey> deliveries )
		{
			// Only dismissed records come back, as pending, and their dismissal fields are
			// cleared.
			return RunChange( deliveries, record => CanRestore( record.Status ), record =>
			{
				record.Status = DeliveryStatus.Pending;
				record.DismissedAt = null;
				record.DismissNote = null;
			} );
		}

		/// <summary>
		/// Applies the change in a manual background run, which waits for any send in progress. The
		/// result counts changed records and the rest of the keys. For example, 5 keys with 3
		/// written give (3, 2, first error). Missing, ineligible and failed records all count as
		/// unchanged. On a stopped service Run does nothing, so every key counts as unchanged with
		/// no error.
		/// </summary>
		private async Task<DeliveryChangeResult> RunChange( IEnumerable<DeliveryKey> deliveries, Func<DeliveryRecord, bool> canChange, Action<DeliveryRecord> change )
		{
			var keys = new HashSet<DeliveryKey>((deliveries ?? Enumerable.Empty<DeliveryKey>()).Where(key => key != null));
			if (keys.Count == 0)
				return new DeliveryChangeResult( 0, 0, null );
			// Written by the background run and read here only after it has been awaited.
			var deliveryChange = new DeliveryChange(canChange, change);
			await Run(CreateSnapshots, new DeliveryRun(null, false, false, keys, deliveryChange)).ConfigureAwait(false);
			return new DeliveryChangeResult( deliveryChange.Changed, keys.Count - deliveryChange.Changed, deliveryChange.Error );
		}

		/// <summary>
		/// Handles only the keys for this subject. A record is looked up by receipt and target and
		/// skipped when it is missing or ineligible. It counts as changed only when UpdateDelivery
		/// returns true. Every error is reported, and only the first is kept for the result.
		/// </summary>
		private void ApplyChange(SubjectSnapshot subject, DeliveryRun run)
		{
			var journal = subject.Context.Journal;
			foreach (var key in run.Keys.Where(key => string.Equals(key.SubjectId, subject.Context.Id, StringComparison.OrdinalIgnoreCase)))
			{
				try
				{
					var record = journal.GetDeliveries(key.ReceiptId).FirstOrDefault(r => r.Target == key.Target);
					if (record == null || !run.Change.CanChange(record))
						continue;

					run.Change.Change(record);
					if (journal.UpdateDelivery(record))
						run.Change.Changed++;
				}
				catch (Exception ex)
				{
					var error = "Seznam tržeb subjektu " + subject.Name + " nelze změnit: " + ex.Message;
					run.Change.Error = run.Change.Error ?? error;
					ReportError(error);
				}
			}
		}

		public const int MAX_DISMISS_NOTE_LENGTH = 200;

		public static bool CanDismiss(DeliveryStatus status)
		{
			return status == DeliveryStatus.Failed || status == DeliveryStatus.ActionRequired;
		}

		public static bool CanRestore(DeliveryStatus status)
		{
			return status == DeliveryStatus.Dismissed;
		}

		/// <summary>
		/// Blank or whitespace-only notes become null. A note of 250 characters is cut to its first
		/// 200, and trailing spaces are then trimmed, so the stored note can be shorter than 200.
		/// </summary>
		public static string NormalizeDismissNote(string note)
		{
			var value = note?.Trim();
			if (string.IsNullOrEmpty(value))
				return null;
			return value.Length <= MAX_DISMISS_NOTE_LENGTH
				? value
				: value.Substring(0, MAX_DISMISS_NOTE_LENGTH).TrimEnd();
		}

		/// <summary>
		/// Null when the target has no channel or the channel throws, so a bad description never
		/// breaks the list.
		/// </summary>
		private string Describe(DeliveryRecord record)
		{
			DeliveryChannel channel;
			if (!m_channels.TryGetValue(record.Target, out channel))
				return null;
			try
			{
				return channel.Describe(record);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private IReadOnlyList<SubjectContext> GetSubjects()
		{
			// Loads a context for each subject listed by the manager.
			return m_subjectManager.Subjects.Select(info => m_subjectManager.GetContext(info.Id)).ToList();
		}

		public bool Stop()
		{
			return Stop( m_options.ShutdownWait );
		}

		/// <summary>
		/// The flag is set first, so Run refuses new runs: it checks the flag again under the same
		/// lock before counting a run. The wait is clamped at zero because Wait treats -1 ms as
		/// infinite and throws on other negative values. For example, with a 2 s wait and a send
		/// still running after 2 s, the send is cancelled, and the method returns true if the run
		/// ends within the next 500 ms.
		/// </summary>
		public bool Stop(TimeSpan wait)
		{
			lock (m_stateLock)
				m_isStopped = true;
			m_timer?.Dispose();
			bool completed = m_idle.Wait(wait < TimeSpan.Zero ? TimeSpan.Zero : wait);
			m_shutdown.Cancel();
			return completed || m_idle.Wait( CANCEL_GRACE );
		}

		public void Dispose()
		{
			// A zero wait cancels in-flight sends at once and waits only for the grace period.
			Stop( TimeSpan.Zero );
		}

		public DeliveryState State
		{
			get
			{
				lock (m_stateLock)
				{
					// Totals across all subjects. OverdueAge is the smallest configured age among
					// subjects that have overdue records; Min over an empty nullable sequence
					// gives null.
					return new DeliveryState(
						m_counts.Values.Sum(c => c.Pending),
						m_counts.Values.Sum(c => c.Failed),
						m_counts.Values.Sum(c => c.ActionRequired),
						m_counts.Values.Sum(c => c.Overdue),
						m_counts.Values.Where(c => c.Overdue > 0 && c.OverdueAge.HasValue).Min(c => c.OverdueAge),
						m_lastError,
						m_activeRuns > 0,
						m_counts.Values.Sum(c => c.Warnings),
						m_counts.Values.SelectMany(c => c.WarningTargets).Distinct().OrderBy(t => t).ToList());
				}
			}
		}

		/// <summary>
		/// Raised when a run starts and when it ends, on the captured context when there is one.
		/// </summary>
		public event EventHandler StateChanged;

		private bool IsStopped
		{
			get
			{
				lock (m_stateLock)
					return m_isStopped;
			}
		}

		private void OnTimer()
		{
			if (IsStopped)
				return;

			// Posting makes SendPendingAsync, and with it the snapshot, run on the thread that
			// called Start; only the sending moves to the background.
			var synchronizationContext = m_synchronizationContext;
			if (synchronizationContext != null)
				synchronizationContext.Post(_ => SendPendingAsync(), null);
			else
				SendPendingAsync();
		}

		/// <summary>
		/// Snapshots are built on the caller's thread before the run is counted. A snapshot failure
		/// is reported and no run starts. The returned task ends after Process and CompleteRun.
		/// Process catches its own exceptions, so the task normally completes without an error.
		/// </summary>
		private Task Run(Func<IReadOnlyList<SubjectSnapshot>> createSnapshots, DeliveryRun run)
		{
			if (IsStopped)
				return Task.FromResult(0);

			IReadOnlyList<SubjectSnapshot> subjects;
			try
			{
				subjects = createSnapshots();
			}
			catch (Exception ex)
			{
				ReportError("Seznam subjektů pro odeslání účtenek nelze načíst: " + ex.Message);
				return Task.FromResult(0);
			}

			lock (m_stateLock)
			{
				// Checked again under the lock so that no run is counted after Stop has set the
				// flag.
				if (m_isStopped)
					return Task.FromResult( 0 );
				m_activeRuns++;
				m_idle.Reset();
			}
			RaiseStateChanged();

			try
			{
				return m_runInBackground(() =>
				{
					try
					{
						Process(subjects, run);
					}
					finally
					{
						CompleteRun(subjects, run);
					}
				});
			}
			catch (Exception ex)
			{
				ReportError("Odeslání účtenek nelze spustit: " + ex.Message);
				// Passing no subjects only balances the run counter; no counts are recomputed.
				CompleteRun(new SubjectSnapshot[0], run);
				return Task.FromResult(0);
			}
		}

		/// <summary>
		/// Called after every counted run, including an automatic run that gave up on the process
		/// lock. It recounts each snapshot subject, and a subject whose count fails keeps its old
		/// numbers. The counter decrement and idle Set share the lock with Run's increment and
		/// Reset.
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
				catch (Exception ex)
				{
					ReportError("Frontu odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + ex.Message);
				}
			}
			lock (m_stateLock)
			{
				// Plný seznam je pohled na čísla všech subjektů: po odebrání subjektu se jeho
				// starší číslo nesmí držet ve stavovém řádku donekonečna. Jednosubjektové
				// aktualizace se čísla ostatních nedotýkají.
				if (run.IsAllSubjects)
				{
					foreach (var id in m_counts.Keys.Where(id => !subjects.Any(s => string.Equals(s.Context.Id, id, StringComparison.OrdinalIgnoreCase))).ToList())
						m_counts.Remove(id);
				}
				foreach (var pair in counts)
					m_counts[pair.Key] = pair.Value;
				// Warnings and overdue records do not keep the last error alive.
				if (m_counts.Values.All(c => c.Pending == 0 && c.Failed == 0 && c.ActionRequired == 0))
					m_lastError = null;
				m_activeRuns--;
				if (m_activeRuns == 0)
					m_idle.Set();
			}
			RaiseStateChanged();
		}

		/// <summary>
		/// Counts come from the current journal, but overdue ages come from the snapshot's
		/// preferences. OverdueAge is the smallest configured age, or null when no channel sets
		/// one.
		/// </summary>
		private SubjectCounts CountUnsent(SubjectSnapshot subject)
		{
			var now = m_clock.Now;
			var overviews = subject.Context.Journal.GetUnsentOverview();
			var deliveries = overviews.Select(overview => overview.Delivery).ToList();
			var warnings = subject.Context.Journal.GetWarnings().Select(overview => overview.Delivery).ToList();
			return new SubjectCounts(
				deliveries.Count(record => record.Status == DeliveryStatus.Pending),
				deliveries.Count(record => record.Status == DeliveryStatus.Failed),
				deliveries.Count(record => record.Status == DeliveryStatus.ActionRequired),
				deliveries.Count(record => IsOverdue(record, subject.OverdueAges, now)),
				subject.OverdueAges.Count == 0 ? (TimeSpan?)null : subject.OverdueAges.Values.Min(),
				warnings.Count,
				warnings.Select(r => r.Target).Distinct().ToList());
		}

		private void RaiseStateChanged()
		{
			// Copied once, so an unsubscribe between the check and the call cannot leave a null
			// handler; CompleteRun calls this from background threads.
			var handler = StateChanged;
			if (handler == null)
				return;

			var synchronizationContext = m_synchronizationContext;
			if (synchronizationContext != null)
				synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
			else
				handler(this, EventArgs.Empty);
		}

		private IReadOnlyList<SubjectSnapshot> CreateSnapshots()
		{
			return m_subjectManager.Subjects
				.Select(info => CreateSnapshot(m_subjectManager.GetContext(info.Id)))
				.ToList();
		}

		/// <summary>
		/// Every registered channel gets an entry, either a configuration or an error message. A
		/// failed configuration then marks that target's records as action-required instead of
		/// sending them. The subject name shown in messages comes from the preferences.
		/// </summary>
		private SubjectSnapshot CreateSnapshot(SubjectContext subject)
		{
			var preferences = subject.PreferencesStore.Current;
			var configurations = new Dictionary<DeliveryTarget, ConfigurationSnapshot>();
			foreach (var channel in m_channels.Values)
			{
				try
				{
					configurations.Add(channel.Target, new ConfigurationSnapshot(channel.CreateConfiguration(subject), null));
				}
				catch (Exception ex)
				{
					configurations.Add(channel.Target, new ConfigurationSnapshot(null, "Nastavení odeslání " + GetTargetName(channel.Target) + " nelze načíst: " + ex.Message));
				}
			}
			return new SubjectSnapshot(subject, preferences.SubjectName, configurations, GetOverdueAges(preferences));
		}

		/// <summary>
		/// The ref form of Enter and TryEnter sets lockAcquired only when the lock is taken, so the
		/// finally block exits only a lock that is held. An automatic run that finds the lock taken
		/// does nothing, and the next tick tries again. Cancellation is checked between subjects.
		/// </summary>
		private void Process(IReadOnlyList<SubjectSnapshot> subjects, DeliveryRun run)
		{
			bool lockAcquired = false;
			try
			{
				// Ruční akce čeká na probíhající odesílání, aby reagovala na jeho nový stav.
				if (run.IsAutomatic)
					Monitor.TryEnter(m_processLock, ref lockAcquired);
				else
					Monitor.Enter(m_processLock, ref lockAcquired);
				if (!lockAcquired)
					return;

				foreach (var subject in subjects)
				{
					if (m_shutdown.IsCancellationRequested)
						return;
					ProcessSubject( subject, run );
				}
			}
			catch (Exception ex)
			{
				ReportError("Při odesílání účtenek došlo k chybě: " + ex.Message);
			}
			finally
			{
				if (lockAcquired)
					Monitor.Exit(m_processLock);
			}
		}

		/// <summary>
		/// A change run edits records and sends nothing.
		/// </summary>
		private void ProcessSubject(SubjectSnapshot subject, DeliveryRun run)
		{
			if (run.Change != null)
			{
				ApplyChange(subject, run);
				return;
			}
			// CreateSnapshot adds one entry per channel, so this is empty only when no channels
			// are registered.
			if (subject.Configurations.Count == 0)
				return;

			var journal = subject.Context.Journal;
			List<DeliveryRecord> pending;
			try
			{
				pending = journal.GetPendingDeliveries(run.ReceiptId).ToList();
				if (run.IncludeFailed)
					pending.AddRange(journal.GetFailedDeliveries());
			}
			catch (Exception ex)
			{
				ReportError("Frontu odeslání subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + ex.Message);
				return;
			}
			foreach (var record in pending)
			{
				if (m_shutdown.IsCancellationRequested)
					return;
				if (run.Keys != null && !run.Keys.Contains(new DeliveryKey(subject.Context.Id, record.ReceiptId, record.Target)))
					continue;
				// Sending for one receipt leaves its action-required records for the user or later
				// runs.
				if (run.ReceiptId.HasValue && record.Status == DeliveryStatus.ActionRequired)
					continue;

				DeliveryChannel channel;
				ConfigurationSnapshot configuration;
				if (!m_channels.TryGetValue(record.Target, out channel) || !subject.Configurations.TryGetValue(record.Target, out configuration))
					continue;

				// Records that were tried before, or that are waiting for action, are retried
				// automatically only after RetryDelay since their last update. For example, with a
				// 5 min delay and an update at 10:00, the record is skipped at 10:03 and sent at
				// 10:05.
				var automaticRetry = run.IsAutomatic && (record.Attempts > 0 || record.Status == DeliveryStatus.ActionRequired);
				if (run.IsAutomatic && automaticRetry && m_clock.Now < record.UpdatedAt + m_options.RetryDelay)
					continue;

				ProcessRecord(subject, channel, configuration, record);
			}
		}

		/// <summary>
		/// A configuration error becomes an action-required result without calling the sender. If
		/// the receipt cannot be read, the error is reported and the record is left unchanged. Data
		/// is replaced only when the result carries data, and the response only on success. A
		/// warning is only ever set here; it is cleared in AcknowledgeWarnings. If the write fails,
		/// the journal keeps its old values.
		/// </summary>
		private void ProcessRecord(SubjectSnapshot subject, DeliveryChannel channel, ConfigurationSnapshot configuration, DeliveryRecord record)
		{
			SendResult result;
			try
			{
				result = configuration.Error == null
					? Send(subject.Context.Journal, channel.Sender, configuration.Configuration, record)
					: SendResult.ActionRequired(configuration.Error);
			}
			catch (Exception ex)
			{
				ReportError("Účtenku subjektu " + subject.Name + " nelze načíst ze seznamu tržeb: " + ex.Message);
				return;
			}

			// Účtenka čekající na zásah uživatele se do pokusů nezapočítává.
			if (result.Status != SendStatus.ActionRequired)
				record.Attempts++;
			record.Status = ToDeliveryStatus(result.Status);
			if (result.Data != null)
				record.Data = result.Data;
			record.Response = result.Status == SendStatus.Success ? result.Response : record.Response;
			record.LastError = result.ErrorMessage;
			if (result.Warning != null)
				record.Warning = result.Warning;
			record.UpdatedAt = m_clock.Now;
			if (result.Status != SendStatus.Success)
				ReportError(GetTargetName(record.Target) + " (" + subject.Name + "): " + result.ErrorMessage);

			try
			{
				subject.Context.Journal.UpdateDelivery(record);
			}
			catch (Exception ex)
			{
				ReportError("Výsledek odeslání účtenky subjektu " + subject.Name + " nelze zapsat do seznamu tržeb: " + ex.Message);
			}
		}

		/// <summary>
		/// A missing receipt is a permanent error and ends as Failed. The send token is cancelled
		/// by either the send timeout or Stop, and the message says which. A null result and any
		/// sender exception are temporary errors, so the record stays pending and later runs retry
		/// it. Exceptions from GetReceipt go to ProcessRecord.
		/// </summary>
		private SendResult Send(IReceiptJournal journal, IReceiptSender sender, SenderConfiguration configuration, DeliveryRecord record)
		{
			var receipt = journal.GetReceipt(record.ReceiptId);
			if (receipt == null)
				return SendResult.PermanentError("Účtenka v seznamu tržeb chybí.");

			using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(m_shutdown.Token))
			{
				timeout.CancelAfter( m_options.SendTimeout );
				try
				{
					return sender.Send(receipt, record, configuration, timeout.Token) ?? SendResult.TemporaryError("Odesílatel nevrátil výsledek.");
				}
				catch (OperationCanceledException)
				{
					return SendResult.TemporaryError( m_shutdown.IsCancellationRequested ? "Odeslání bylo přerušeno ukončením programu." : "Vypršel časový limit odeslání." );
				}
				catch (Exception ex)
				{
					return SendResult.TemporaryError( ex.Message );
				}
			}
		}

		private static DeliveryStatus ToDeliveryStatus(SendStatus status)
		{
			switch (status)
			{
				case SendStatus.Success:
					return DeliveryStatus.Completed;
				case SendStatus.PermanentError:
					return DeliveryStatus.Failed;
				case SendStatus.ActionRequired:
					return DeliveryStatus.ActionRequired;
				// Temporary errors and any other status map to Pending, so they are retried.
				default:
					return DeliveryStatus.Pending;
			}
		}

		public static string GetTargetName(DeliveryTarget target)
		{
			// Every target other than PrireTra gets the second name.
			return target == DeliveryTarget.PrireTra ? "prireTra" : "EET";
		}

		/// <summary>
		/// Does not raise StateChanged; the message shows at the next State read, normally after
		/// the next event.
		/// </summary>
		private void ReportError(string message)
		{
			lock (m_stateLock)
				m_lastError = message;
		}

		/// <summary>
		/// Parameters of one run. Keys set to null means no filter, while an empty set matches
		/// nothing. IsAllSubjects is forced to false when a receipt id is given, because such a run
		/// snapshots only one subject.
		/// </summary>
		private sealed class DeliveryRun
		{
			public DeliveryRun(Guid? receiptId, bool isAutomatic, bool includeFailed, ISet<DeliveryKey> keys = null, DeliveryChange change = null, bool isAllSubjects = true)
			{
				ReceiptId = receiptId;
				IsAutomatic = isAutomatic;
				IncludeFailed = includeFailed;
				Keys = keys;
				Change = change;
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
		/// Holds the eligibility check and edit for a change run; Changed and Error are filled in
		/// by ApplyChange on the background thread.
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
		/// Fixed before a run starts, so configuration and overdue ages stay the same for the whole
		/// run.
		/// </summary>
		private sealed class SubjectSnapshot
		{
			public SubjectSnapshot(SubjectContext context, string name, IReadOnlyDictionary<DeliveryTarget, ConfigurationSnapshot> configurations, IReadOnlyDictionary<DeliveryTarget, TimeSpan> overdueAges)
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
		/// One subject's numbers as of its last recount, totalled by State.
		/// </summary>
		private sealed class SubjectCounts
		{
			public SubjectCounts(int pending, int failed, int actionRequired, int overdue, TimeSpan? overdueAge, int warnings, IReadOnlyList<DeliveryTarget> warningTargets)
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

			public TimeSpan? OverdueAge { get; }

			public int Warnings { get; }

			public IReadOnlyList<DeliveryTarget> WarningTargets { get; }
		}

		/// <summary>
		/// A non-null Error means the configuration could not be built, and ProcessRecord then
		/// sends nothing for that target.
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
	}
}
