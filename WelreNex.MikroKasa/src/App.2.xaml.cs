/*
 * Startup for a WPF cash register app: it parses the command line and picks an open request, a
 * delivery query, a receipt request or plain activation, and keeps one running instance per data
 * location. A second process cannot take the single-instance mutex, so it sends its message over a
 * named pipe and exits with the code from the reply. In the running instance, InstanceServer hands
 * each message on its listener thread to HandleInstanceMessage, which runs the work on the
 * dispatcher and retries while a request or modal dialog is busy. Exit codes live in m_exitCode
 * and the static s_completedExitCode. The m_isProcessingRequest and m_pendingWindow flags decide
 * whether windows may open, and ShutdownIfWindowless ends silent runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using WelreNex.MikroKasa.CommandLine;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Controls;
using WelreNex.MikroKasa.Eet;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.PrireTra;
using WelreNex.MikroKasa.Services;
using WelreNex.MikroKasa.Storage.Sqlite;
using WelreNex.MikroKasa.ViewModels;
using WelreNex.MikroKasa.Views;

namespace WelreNex.MikroKasa
{
	public partial class App : INotifyPropertyChanged, IAppContext, IMainWindowHost
	{
		/// <summary>
		/// Passed to both the Revenue and the MainWindowViewModel built in ShowMainWindow, so both
		/// work on the same data.
		/// </summary>
		private readonly SharedData m_sharedData = new SharedData();
		/// <summary>
		/// Created as a field initializer, so it exists before the constructor body passes it to
		/// the dialog, subject and QR services.
		/// </summary>
		private readonly IAppSettingsStore m_appSettingsStore = new AppSettingsPersistor();
		private readonly IDialogService m_dialogService;
		private readonly IPreferencesStore m_preferencesStore;
		private readonly ISubjectManager m_subjectManager;
		private readonly IClock m_clock = new SystemClock();
		private readonly IQrCodeService m_qrCodeService;
		private readonly IWindowService m_windowService;
		private readonly ITemplateProvider m_templateProvider;
		private readonly IReceiptPrinter m_receiptPrinter;
		private readonly IReceiptArchive m_receiptArchive;
		private readonly DeliveryService m_deliveryService;
		private MainWindowViewModel m_mainWindowViewModel;
		/// <summary>
		/// Created only in StartFirstInstance, so ProcessRequest can run only after that.
		/// </summary>
		private ReceiptRequestProcessor m_requestProcessor;

		/// <summary>Doba na otevření spojení s běžící instancí při přeposílání požadavku.</summary>
		private const int CONNECT_TIMEOUT_MILLISECONDS = 5_000;

		/// <summary>Počet pokusů o přeposlání požadavku běžícímu programu, než se vzdáme.</summary>
		private const int FORWARD_ATTEMPTS = 3;

		/// <summary>Jak často se zkouší znovu odpovědět na požadavek, který právě otevřený modální dialog zablokoval.</summary>
		private const int MODAL_DIALOG_POLL_MILLISECONDS = 250;

		/// <summary>
		/// Holds the mutex for the current data location. Forwarding processes give up on it, and
		/// App_OnExit releases it.
		/// </summary>
		private SingleInstance m_singleInstance;
		/// <summary>
		/// Exists only in the process that won the mutex; its ActiveRequests count holds back
		/// ShutdownIfWindowless.
		/// </summary>
		private InstanceServer m_instanceServer;
		/// <summary>
		/// Created only for the installed (non-portable) build.
		/// </summary>
		private IDisposable m_setupMutex;
		/// <summary>
		/// Reported as the process exit code in App_OnExit. This file sets 0 for success, 2 for
		/// invalid open parameters and 3 for an unresponsive instance or a failed write; other
		/// values come from ReceiptResult.ExitCode.
		/// </summary>
		private int m_exitCode;
		/// <summary>
		/// Static so the static crash handler can read it; it is set once a result has been written
		/// for the caller. While it is null, a crash writes its own failure output.
		/// </summary>
		private static int? s_completedExitCode;
		/// <summary>
		/// Becomes true only after a silent startup request has finished, so pipe completions that
		/// arrive earlier cannot shut the app down.
		/// </summary>
		private bool m_canShutdownWindowless;
		/// <summary>
		/// True only inside ProcessRequest. While it is set, receipt messages from the pipe are
		/// retried and requested windows are only activated.
		/// </summary>
		private bool m_isProcessingRequest;
		/// <summary>
		/// A window queued by ScheduleRequestedWindow but not opened yet;
		/// OpenRequestHandling.Decide receives whether one is pending.
		/// </summary>
		private RequestedWindow? m_pendingWindow;
		private DbItemsSuggestion m_dbItemsSuggestion;

		/// <summary>
		/// A static constructor runs before any App instance, so the crash hook is in place before
		/// the instance constructor builds services.
		/// </summary>
		static App()
		{
			// A failure here is ignored so the crash handler below still gets registered.
			try
			{
				ProcessEnvironment.EnsureWindowsDirectory();
			}
			catch (Exception)
			{
			}

			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
		}

		/// <summary>
		/// Last-resort handler for exceptions that nothing else caught. It logs the error, answers
		/// the caller if needed, tries a message box and then exits the process.
		/// </summary>
		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			string errorLogPath = ErrorLog.Write(e.ExceptionObject as Exception);
			string message = FatalError.FormatMessage(e.ExceptionObject as Exception, errorLogPath);

			// Failure output is written only if no result was written before, so a finished
			// request keeps its output.
			if (!s_completedExitCode.HasValue)
			{
				try
				{
					FatalError.WriteOutput(Environment.GetCommandLineArgs().Skip(1), message, null);
				}
				catch (Exception)
				{
				}
			}

			// If the message box itself fails, the error is swallowed so Environment.Exit is still
			// reached.
			try
			{
				MessageBox.Show(message, "Neočekávaná chyba", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch (Exception)
			{
			}

			// Example: a silent request finished with code 0 and then the app crashes; the process
			// still exits with 0. With no completed result it exits with 3.
			Environment.Exit(s_completedExitCode ?? 3);
		}

		public IPreferencesStore PreferencesStore => m_preferencesStore;
		public IAppSettingsStore AppSettingsStore => m_appSettingsStore;
		public ISubjectManager SubjectManager => m_subjectManager;
		public IDialogService DialogService => m_dialogService;
		public IWindowService WindowService => m_windowService;
		public ITemplateProvider TemplateProvider => m_templateProvider;
		public IReceiptPrinter ReceiptPrinter => m_receiptPrinter;
		public IReceiptArchive ReceiptArchive => m_receiptArchive;
		public IClock Clock => m_clock;
		public IDeliveryService DeliveryService => m_deliveryService;
		public AppDataLocation DataLocation => AppPaths.Location;

		/// <summary>
		/// The comparison is by reference, so assigning the same instance again raises no
		/// PropertyChanged.
		/// </summary>
		public DbItemsSuggestion ItemsSuggestion
		{
			get => m_dbItemsSuggestion;
			set
			{
				if (ReferenceEquals(value, m_dbItemsSuggestion))
					return;

				m_dbItemsSuggestion = value;
				OnPropertyChanged(nameof(ItemsSuggestion));
			}
		}

		public IQrCodeService QrCodeService => m_qrCodeService;

		public App()
		{
			// Runs first so culture-dependent formatting and WPF element languages are Czech
			// before any service or window exists.
			ApplyCzechCulture();

			m_dialogService = new WpfDialogService(m_appSettingsStore);
			// Each subject file gets its own preferences persistor and receipt journal from these
			// factories. The persistor's (caption, message) warnings are passed to ShowWarning in
			// (message, caption) order.
			m_subjectManager = new SubjectManager(AppPaths.SubjectsDirectory, m_appSettingsStore,
				filePath => new PreferencesPersistor(filePath, (caption, message) => m_dialogService.ShowWarning(message, caption),
					location: AppPaths.Location),
				archiveDirectory: AppPaths.DefaultArchiveDirectory,
				openJournal: filePath => new SqliteReceiptJournal(filePath,
					deliveryDataStores: CreateDeliveryDataStores()));

			// Always reads the preferences of whichever subject the manager has active.
			m_preferencesStore = new ActiveSubjectPreferencesStore(m_subjectManager);
			m_qrCodeService = new QrCodeService(m_appSettingsStore);
			m_windowService = new WpfWindowService(this);
			m_templateProvider = new FileTemplateProvider();
			m_receiptPrinter = new ReceiptPrinter(m_dialogService);
			m_receiptArchive = new ReceiptArchiver(m_dialogService);
			// The delivery service is built here but started only in StartFirstInstance and
			// stopped in App_OnExit.
			m_deliveryService = new DeliveryService(m_subjectManager, m_clock, CreateDeliveryChannels());
		}

		private IEnumerable<DeliveryChannel> CreateDeliveryChannels()
		{
			return new DeliveryChannel[]
			{
				new EetDeliveryChannel(new EetReceiptSender(), m_dialogService, null, AppPaths.IsPortable),
				new PrireTraDeliveryChannel(new PrireTraReceiptSender())
			};
		}

		/// <summary>
		/// Each call returns new store instances, so every journal that is opened gets its own
		/// pair.
		/// </summary>
		private static IEnumerable<IDeliveryDataStore> CreateDeliveryDataStores()
		{
			return new IDeliveryDataStore[] { new EetDeliveryDataStore(), new PrireTraDeliveryDataStore() };
		}

		private void App_OnStartup(object sender, StartupEventArgs e)
		{
			// Setting Handled keeps the app running after exceptions on the UI thread. Only
			// exceptions that are not handled here reach OnUnhandledException.
			DispatcherUnhandledException += (_, args) =>
			{
				string errorLogPath = ErrorLog.Write(args.Exception);
				string message = "Došlo k neočekávané chybě." +
								 (errorLogPath != null ? $" Podrobnosti byly uloženy do souboru {errorLogPath}." : string.Empty) +
								 " Pokud problém přetrvává, kontaktujte podporu.";

				m_dialogService.ShowError(message, "Neočekávaná chyba");
				args.Handled = true;
			};

			// Přenosná verze nepoužívá setup mutex.
			if (!AppPaths.IsPortable)
				m_setupMutex = SingleInstance.CreateSetupMutex("WelreNex.mikroKASA.Setup");

			CommandLineArguments arguments = CommandLineParser.Parse(e.Args);

			// An open request takes priority; when one is found, the arguments are not read as a
			// receipt request.
			OpenRequestReadResult openRequest = OpenRequestReader.Read(arguments);
			if (openRequest != null)
			{
				RunOpenRequest(openRequest);
				return;
			}

			// With no arguments, readResult stays null and the message sent to a running instance
			// is a plain activation.
			ReceiptRequestReadResult readResult = arguments.IsEmpty ? null
				: ReceiptRequestReader.Read(arguments, null, null);

			// Checked before any subject data is loaded; on failure Shutdown has already been
			// called.
			if (!CheckPortableDataWritable(readResult))
				return;

			// Queries run without the single-instance mutex, so they can run next to an instance
			// that is already open.
			if (readResult?.IsQuery == true)
			{
				RunQuery(readResult);

				return;
			}

			m_singleInstance = new SingleInstance(SingleInstance.GetMutexName(AppPaths.Location));

			InstanceMessage message = readResult == null
				? InstanceMessage.Activate()
				: InstanceMessage.ForReceipt(readResult);

			// False means the message was forwarded or the running instance did not answer;
			// Shutdown has already been requested.
			if (!AcquireSingleInstance(message, readResult))
				return;

			StartFirstInstance();

			// Validated after StartFirstInstance because validation needs the startup subject to
			// be active.
			ReceiptRequestValidation request = readResult == null ? null : ReceiptRequestValidator.Validate(readResult, m_subjectManager);

			// Silent mode: explicit shutdown keeps closing windows from ending the app. Once the
			// request is done, the flag lets ShutdownIfWindowless exit, here or later after the
			// last pipe request completes.
			if (request?.Request.Mode == ReceiptRequestMode.Silent)
			{
				ShutdownMode = ShutdownMode.OnExplicitShutdown;
				ProcessStartupRequest(request);
				m_canShutdownWindowless = true;
				ShutdownIfWindowless();
			}
			else
			{
				// Non-silent requests are processed with the main window already shown.
				ShowMainWindow();

				if (request != null)
					ProcessStartupRequest(request);
			}
		}

		/// <summary>
		/// Order matters: the subject is activated before its preferences load, and the request
		/// processor exists before the pipe server starts, because HandleInstanceMessage relies on
		/// it.
		/// </summary>
		private void StartFirstInstance(string preferredSubjectId = null)
		{
			m_subjectManager.ActivateStartupSubject(preferredSubjectId);

			// Reading the value is only for its side effect: it loads the active subject's
			// preferences now.
			_ = m_preferencesStore.Current;

			RegisterClassHandlersInEventManager();
			// Sets the tooltip display time to 20,000 ms for every element.
			ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(20_000));

			m_requestProcessor = new ReceiptRequestProcessor(this, ReceiptService.CreateDefault(this), this);
			StartInstanceServer();
			m_deliveryService.Start();
		}

		/// <summary>
		/// Handles a command-line request to open the app, optionally with a subject and a journal
		/// or unsent-receipts window. When no instance is running, it tries to relaunch itself
		/// detached; otherwise it forwards the request.
		/// </summary>
		private void RunOpenRequest(OpenRequestReadResult openRequest)
		{
			if (!openRequest.IsValid)
			{
				FailOpenRequest(openRequest.Errors);

				return;
			}

			if (!CheckPortableDataWritable(null))
				return;

			OpenRequestValidation openValidation;

			try
			{
				openValidation = OpenRequestValidator.Validate(openRequest, m_subjectManager);
			}
			catch (Exception exception)
			{
				string errorLogPath = ErrorLog.Write(exception);
				openValidation = new OpenRequestValidation(default(RequestedWindow?), null,
					new[] { $"Subjekty nelze načíst: {exception.Message}" + (errorLogPath != null ? $" Podrobnosti jsou v souboru {errorLogPath}." : string.Empty) });
			}

			if (!openValidation.IsValid)
			{
				FailOpenRequest(openValidation.Errors);

				return;
			}

			RequestedWindow? window = openValidation.Window;
			string subjectId = openValidation.SubjectId;

			DetachedStart detached = new DetachedStart();
			// A process that is already the detached child does not detach again, which prevents a
			// relaunch loop.
			bool canBeDetached = !detached.IsDetachedChild();

			m_singleInstance = new SingleInstance(SingleInstance.GetMutexName(AppPaths.Location));

			// Getting the mutex means no instance is running. It is released at once so the
			// detached child can take it, and this process exits with 0 if the child started.
			if (canBeDetached && m_singleInstance.TryAcquire())
			{
				m_singleInstance.Dispose();

				if (detached.TryStart(window, subjectId, out string detachFailure))
				{
					m_exitCode = 0;
					Shutdown(m_exitCode);

					return;
				}

				// The failure is logged and the request runs in this process. A new SingleInstance
				// is needed because the previous one was disposed.
				ErrorLog.Write(new InvalidOperationException(detachFailure));
				m_singleInstance = new SingleInstance(SingleInstance.GetMutexName(AppPaths.Location));
			}

			if (!AcquireSingleInstance(InstanceMessage.Open(window, subjectId), null))
				return;

			StartFirstInstance(subjectId);
			ShowMainWindow();

			// The requested subject did not become active, so a warning is shown once the UI is
			// idle and the requested window is not opened.
			if (subjectId != null && m_subjectManager.ActiveSubjectId != subjectId)
			{
				string activeName = m_preferencesStore.Current.SubjectName;

				Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => m_dialogService.ShowWarning($"Subjekt požadovaný z příkazové řádky (Id {subjectId}) neexistuje – program je otevřený se subjektem „{activeName}“.", "Příkazová řádka")));

				return;
			}

			if (window != null)
				ScheduleRequestedWindow(window.Value);
		}

		/// <summary>Neplatné parametry před spuštěním: nesmí se otevřít nic nečekaného, chyba se ukáže.</summary>
		private void FailOpenRequest(IReadOnlyList<string> errors)
		{
			// Explicit shutdown mode means closing the error dialog does not end the app by
			// itself; the exit happens through the Shutdown call with code 2.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			m_exitCode = 2;
			m_dialogService.ShowError("Požadavek z příkazové řádky nelze zpracovat:" + Environment.NewLine + Environment.NewLine + ReceiptResult.InvalidInput(errors).FormatErrors(), "Příkazová řádka");

			// Marks the result as final so a later crash does not write over it.
			s_completedExitCode = m_exitCode;
			Shutdown(m_exitCode);
		}

		/// <summary>
		/// Runs at ApplicationIdle. The pending marker is cleared first, so it cannot stay set
		/// after an early return. If the window is already open or the app is busy, the code only
		/// activates a window; a null argument means the topmost usable window.
		/// </summary>
		private void OpenRequestedWindow(RequestedWindow window)
		{
			m_pendingWindow = null;

			if (m_mainWindowViewModel == null || Dispatcher.HasShutdownStarted)
				return;

			Window openWindow = FindRequestedWindow(window);

			if (openWindow != null || m_isProcessingRequest || WindowExtensions.IsModalDialogOpen())
			{
				ActivateTopWindow(openWindow);

				return;
			}

			// Any request other than UnsentReceipts opens the receipt journal.
			ICommand command = window == RequestedWindow.UnsentReceipts
				? m_mainWindowViewModel.OpenUnsentReceiptsCommand
				: m_mainWindowViewModel.OpenReceiptJournalCommand;

			command.Execute(null);
		}

		/// <summary>
		/// Exits only when there is no main window, the silent request has finished and no pipe
		/// request is active. If other windows remain, the app switches to closing when the last of
		/// them closes.
		/// </summary>
		private void ShutdownIfWindowless()
		{
			if (m_mainWindowViewModel != null || !m_canShutdownWindowless || m_instanceServer?.ActiveRequests > 0)
				return;

			if (Windows.Count > 0)
				ShutdownMode = ShutdownMode.OnLastWindowClose;
			else
			{
				// The pipe server is disposed before Shutdown so no new message is accepted during
				// exit.
				m_instanceServer?.Dispose();
				Shutdown(m_exitCode);
			}
		}

		/// <summary>
		/// Each pass tries the mutex and then forwards the message. With FORWARD_ATTEMPTS 3, three
		/// timed-out forwards lead to a fourth failed TryAcquire and then to the error with exit
		/// code 3.
		/// </summary>
		private bool AcquireSingleInstance(InstanceMessage message, ReceiptRequestReadResult readResult)
		{
			int attempt = 0;

			while (!m_singleInstance.TryAcquire())
			{
				if (attempt >= FORWARD_ATTEMPTS)
				{
					m_dialogService.ShowError("Program mikroKASA už běží, ale neodpovídá. Zkuste to znovu, případně běžící program ukončete.", "Příkazová řádka");

					m_exitCode = 3;
					Shutdown(m_exitCode);

					return false;
				}

				// The message was delivered, so this process exits with the code that forwarding
				// stored in m_exitCode.
				if (TryForwardToRunningInstance(message, readResult))
				{
					Shutdown(m_exitCode);

					return false;
				}

				attempt++;
			}

			return true;
		}

		/// <summary>
		/// AllowActivation lets the running instance bring its window to the front. Only a
		/// connection timeout returns false and leads to a retry; a broken connection counts as
		/// delivered because the running instance may already have acted.
		/// </summary>
		private bool TryForwardToRunningInstance(InstanceMessage message, ReceiptRequestReadResult readResult)
		{
			SingleInstance.AllowActivation();

			string response;

			try
			{
				response = InstanceChannel.Send(SingleInstance.GetPipeName(AppPaths.Location), message.Serialize(), CONNECT_TIMEOUT_MILLISECONDS);
			}
			catch (TimeoutException)
			{
				return false;
			}
			catch (IOException readException) // Spojení se před vyřízením přerušilo.
			{
				// With no response, an open request ends with code 0, an activation with 0, and a
				// receipt keeps the failure that was just written.
				response = null;

				if (readResult != null)
					CompleteForwardedRequest(ForwardFailed($"Běžící program mikroKASA požadavek nedokončil – spojení se přerušilo. {readException.Message}"), readResult.Request);
			}

			if (message.Type == InstanceMessageType.Open)
			{
				CompleteForwardedOpen(response);
			}
			else if (readResult == null)
			{
				// A plain activation always ends with code 0, whatever the reply.
				m_exitCode = 0;
			}
			else if (response != null)
			{
				ReceiptResult result;

				try
				{
					result = InstanceMessage.ParseResult(response);
				}
				catch (FormatException exception)
				{
					// A reply that cannot be parsed is treated as an IssueFailed result with no
					// subject, so it gets shown in a dialog.
					result = ForwardFailed($"Odpověď běžícího programu mikroKASA nelze přečíst. {exception.Message}");
				}

				CompleteForwardedRequest(result, readResult.Request);
			}

			return true;
		}

		/// <summary>
		/// The exit code comes from the parsed reply. A dialog appears only for IssueFailed without
		/// a subject or for InvalidInput; other results only set the code.
		/// </summary>
		private void CompleteForwardedOpen(string response)
		{
			m_exitCode = 0;

			if (response == null)
				return;

			ReceiptResult result;

			try
			{
				result = InstanceMessage.ParseResult(response);
			}
			catch (FormatException exception)
			{
				result = ForwardFailed($"Odpověď běžícího programu mikroKASA nelze přečíst. {exception.Message}");
			}

			m_exitCode = result.ExitCode;

			if (result.Status == ReceiptResultStatus.IssueFailed && result.SubjectId == null)
			{
				m_dialogService.ShowError(result.FormatErrors(), "Příkazová řádka");
			}
			else if (result.Status == ReceiptResultStatus.InvalidInput)
			{
				m_dialogService.ShowError("Požadavek z příkazové řádky nelze zpracovat:" + Environment.NewLine + Environment.NewLine + result.FormatErrors(), "Příkazová řádka");
			}
		}

		/// <summary>
		/// The result has no subject id, which is why the Complete* methods show these errors in a
		/// dialog.
		/// </summary>
		private static ReceiptResult ForwardFailed(string error)
		{
			return new ReceiptResult(ReceiptResultStatus.IssueFailed, new[] { error });
		}

		/// <summary>
		/// IssueFailed results that carry a subject id are not shown here; they reach the caller
		/// only through the output written by CompleteRequest.
		/// </summary>
		private void CompleteForwardedRequest(ReceiptResult result, ReceiptRequest request)
		{
			if (result.Status == ReceiptResultStatus.IssueFailed && result.SubjectId == null)
				m_dialogService.ShowError(result.FormatErrors(), "Příkazová řádka");

			CompleteRequest(result, request);
		}

		private void StartInstanceServer()
		{
			m_instanceServer = new InstanceServer(SingleInstance.GetPipeName(AppPaths.Location),
				HandleInstanceMessage);

			// Dokončení žádosti se hlásí z vlákna naslouchacího kanálu.
			m_instanceServer.RequestCompleted += (_, _) => Dispatcher.BeginInvoke(new Action(ShutdownIfWindowless));
			m_instanceServer.Start();
		}

		/// <summary>
		/// Runs on the pipe listener thread and returns the serialized reply. Text that cannot be
		/// parsed is answered with InvalidInput instead of an exception.
		/// </summary>
		private string HandleInstanceMessage(string text)
		{
			if (Dispatcher.HasShutdownStarted)
				throw new InvalidOperationException("Aplikace se ukončuje.");

			InstanceMessage message;

			try
			{
				message = InstanceMessage.Parse(text);
			}
			catch (FormatException exception)
			{
				ReceiptResult invalidInput = ReceiptResult.InvalidInput(new[] { exception.Message });

				return InstanceMessage.SerializeResult(invalidInput);
			}

			// Zpracování se opakuje, dokud mu brání probíhající požadavek nebo modální dialog.
			while (true)
			{
				if (Dispatcher.HasShutdownStarted)
					throw new InvalidOperationException("Aplikace se ukončuje.");

				// Invoke runs the decision synchronously on the UI thread. Open messages never
				// wait. Receipts return null while another request runs, and while a modal dialog
				// is open only activation is answered.
				ReceiptResult result = Dispatcher.Invoke(() =>
				{
					if (message.Type == InstanceMessageType.Open)
						return ProcessOpen(message);

					if (m_isProcessingRequest)
						return null;

					return WindowExtensions.IsModalDialogOpen()
						? ActivateWhileModal(message)
						: ProcessInstanceMessage(message);
				});

				if (result != null)
					return InstanceMessage.SerializeResult(result);

				// The wait happens on the listener thread, so the UI keeps running; the check
				// repeats every 250 ms.
				Thread.Sleep(MODAL_DIALOG_POLL_MILLISECONDS);
			}
		}

		private ReceiptResult ActivateWhileModal(InstanceMessage message)
		{
			if (message.Type != InstanceMessageType.Activate)
				return null;

			ActivateTopWindow(null);

			return new ReceiptResult(ReceiptResultStatus.Prepared, subjectId: m_subjectManager.ActiveSubjectId);
		}

		/// <summary>
		/// A minimized main window is restored first. The target is the given window if it is
		/// visible and enabled, otherwise the last visible and enabled window in Windows, and
		/// finally MainWindow.
		/// </summary>
		private void ActivateTopWindow(Window preferred)
		{
			Window mainWindow = MainWindow;

			if (mainWindow != null && mainWindow.WindowState == WindowState.Minimized)
				mainWindow.WindowState = WindowState.Normal;

			Window target = preferred != null && preferred.IsVisible && preferred.IsEnabled
				? preferred
				: Windows.OfType<Window>().LastOrDefault(window => window.IsVisible && window.IsEnabled);

			if (target == null)
				target = MainWindow;

			if (target == null)
				return;

			target.Activate();
		}

		/// <summary>
		/// Any exception becomes an IssueFailed reply, so the forwarding process still gets an
		/// answer.
		/// </summary>
		private ReceiptResult ProcessOpen(InstanceMessage message)
		{
			try
			{
				return ProcessOpenCore(message);
			}
			catch (Exception exception) // Běžící instance nesmí na chybě shodit proces přesměrování.
			{
				string errorLogPath = ErrorLog.Write(exception);

				return ForwardFailed($"Při zpracování požadavku došlo k neočekávané chybě: {exception.Message}" + (errorLogPath != null ? $" Podrobnosti jsou v souboru {errorLogPath}." : string.Empty));
			}
		}

		private ReceiptResult ProcessOpenCore(InstanceMessage message)
		{
			string subjectId = null;

			if (message.SubjectId != null)
			{
				// An unknown subject id returns InvalidInput and nothing is opened.
				subjectId = SubjectLookup.FindById(m_subjectManager, message.SubjectId)?.Id;

				if (subjectId == null)
					return ReceiptResult.InvalidInput(new[] { $"Subjekt (Id {message.SubjectId}) neexistuje." });
			}

			RequestedWindow? requestedWindow = message.Window;

			Window openWindow = requestedWindow.HasValue ? FindRequestedWindow(requestedWindow.Value) : null;

			bool isSubjectChange = subjectId != null && subjectId != m_subjectManager.ActiveSubjectId;

			// Inputs to the decision: the window is already open, the app is busy, a window is
			// pending, the subject would change, and the open receipt blocks a subject switch.
			// Without a main window that last input is false.
			OpenRequestAction action = OpenRequestHandling.Decide(
				openWindow != null,
				m_isProcessingRequest || WindowExtensions.IsModalDialogOpen(),
				m_pendingWindow != null,
				isSubjectChange,
				m_mainWindowViewModel?.CanSwitchSubject == false);

			switch (action)
			{
				case OpenRequestAction.ActivateWindow:
					ActivateTopWindow(openWindow);
					break;
				case OpenRequestAction.ActivateApplication:
					ActivateTopWindow(null);
					break;
				case OpenRequestAction.RejectBusy:
					ActivateTopWindow(null);
					// Busy: a window is activated and the rejection is returned, but no dialog is
					// shown here.
					return RejectOpen($"Subjekt „{GetSubjectName(subjectId)}“ nelze přepnout – program je zaneprázdněný (otevřené okno nebo dialog).");
				case OpenRequestAction.RejectReceiptInProgress:
					// The warning is shown in this process after the main window appears, and it
					// is also returned to the caller.
					string inProgressError = $"Subjekt „{GetSubjectName(subjectId)}“ nelze přepnout – rozpracovaná účtenka obsahuje položky. Dokončete ji nebo ji zrušte.";
					ShowMainWindow();
					Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => m_dialogService.ShowWarning(inProgressError, "Příkazová řádka")));

					return RejectOpen(inProgressError);
				case OpenRequestAction.SwitchSubjectAndOpen:
					// On failure the error is shown here. The result carries the active subject
					// id, so CompleteForwardedOpen does not show the error a second time.
					if (!TryActivateRequestedSubject(subjectId, out string activateError))
					{
						ShowMainWindow();
						Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => m_dialogService.ShowError(activateError, "Přepnutí subjektu")));

						return new ReceiptResult(ReceiptResultStatus.IssueFailed, new[] { activateError }, subjectId: m_subjectManager.ActiveSubjectId);
					}

					OpenMainWindowAndScheduleWindow(requestedWindow);
					break;
				// Every other action opens the main window and queues the requested window.
				default:
					OpenMainWindowAndScheduleWindow(requestedWindow);
					break;
			}

			// Reports the subject that is active after any switch.
			return new ReceiptResult(ReceiptResultStatus.Prepared, subjectId: m_subjectManager.ActiveSubjectId);
		}

		private void OpenMainWindowAndScheduleWindow(RequestedWindow? window)
		{
			ShowMainWindow();

			if (window != null)
				ScheduleRequestedWindow(window.Value);
		}

		private ReceiptResult RejectOpen(string error)
		{
			return new ReceiptResult(ReceiptResultStatus.Rejected, new[] { error }, subjectId: m_subjectManager.ActiveSubjectId);
		}

		/// <summary>
		/// Takes the display name from the target subject's own preferences, not from the active
		/// one.
		/// </summary>
		private string GetSubjectName(string subjectId)
		{
			return m_subjectManager.GetContext(subjectId).PreferencesStore.Current.SubjectName;
		}

		/// <summary>
		/// With a main window, the view model performs the switch and can refuse it. Without one,
		/// the manager switches directly and an exception becomes the error text.
		/// </summary>
		private bool TryActivateRequestedSubject(string subjectId, out string error)
		{
			if (m_mainWindowViewModel != null)
				return m_mainWindowViewModel.TryActivateSubject(subjectId, out error);

			error = null;

			try
			{
				m_subjectManager.Activate(subjectId);
				return true;
			}
			catch (Exception exception)
			{
				error = $"Subjekt se nepodařilo přepnout. {exception.Message}";
				return false;
			}
		}

		private Window FindRequestedWindow(RequestedWindow window)
		{
			return window == RequestedWindow.UnsentReceipts
				? Windows.OfType<UnsentReceiptsWindow>().FirstOrDefault()
				: Windows.OfType<ReceiptJournalWindow>().FirstOrDefault();
		}

		/// <summary>
		/// The marker is set at once so an open request that arrives soon after sees a pending
		/// window. The window itself opens at idle, after the main window is up.
		/// </summary>
		private void ScheduleRequestedWindow(RequestedWindow window)
		{
			m_pendingWindow = window;

			Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => OpenRequestedWindow(window)));
		}

		/// <summary>
		/// Activation only shows the main window. For a receipt with no main window, explicit
		/// shutdown keeps closing windows from ending the app; ShutdownIfWindowless decides the
		/// exit after RequestCompleted.
		/// </summary>
		private ReceiptResult ProcessInstanceMessage(InstanceMessage message)
		{
			try
			{
				if (message.Type == InstanceMessageType.Activate)
				{
					ShowMainWindow();

					return new ReceiptResult(ReceiptResultStatus.Prepared, subjectId: m_subjectManager.ActiveSubjectId);
				}

				if (m_mainWindowViewModel == null)
					ShutdownMode = ShutdownMode.OnExplicitShutdown;

				ReceiptRequestValidation request = ReceiptRequestValidator.Validate(message.Receipt, m_subjectManager);

				return ProcessRequest(request, false);
			}
			catch (Exception exception) // Běžící instance nesmí na chybě shodit proces přesměrování.
			{
				string errorLogPath = ErrorLog.Write(exception);

				return ForwardFailed($"Při zpracování požadavku došlo k neočekávané chybě: {exception.Message}" + (errorLogPath != null ? $" Podrobnosti jsou v souboru {errorLogPath}." : string.Empty));
			}
		}

		MainWindowViewModel IMainWindowHost.MainWindowViewModel => m_mainWindowViewModel;

		/// <summary>Otevře hlavní okno, pokud ještě není otevřené, jinak jej pouze přesune
		/// do popředí.
		/// </summary>
		public MainWindowViewModel ShowMainWindow()
		{
			// The first call also resets the shutdown mode to OnLastWindowClose, which overrides
			// the explicit mode that silent handling set.
			if (m_mainWindowViewModel == null)
			{
				ShutdownMode = ShutdownMode.OnLastWindowClose;

				var revenue = new Revenue(m_preferencesStore.Current.DisplayReceiptNumber, m_sharedData);

				m_mainWindowViewModel = new MainWindowViewModel(revenue, this, m_sharedData);

				MainWindow = new MainWindow(m_mainWindowViewModel, this);
				MainWindow.Show();
			}
			else
			{
				Window window = MainWindow;

				// If the view model exists but MainWindow is null, the method returns without
				// showing anything.
				if (window == null)
					return m_mainWindowViewModel;

				window.BringToForeground();
			}

			return m_mainWindowViewModel;
		}

		/// <summary>
		/// Processes a validated startup request and writes its result for the caller.
		/// </summary>
		private void ProcessStartupRequest(ReceiptRequestValidation request)
		{
			ReceiptResult result = ProcessRequest(request, true);

			CompleteRequest(result, request.Request);
		}

		/// <summary>
		/// Runs without the mutex or StartFirstInstance. The result goes to the output file only if
		/// that file's directory exists; otherwise it is shown in a dialog. A failed write changes
		/// the exit code to 3.
		/// </summary>
		private void RunQuery(ReceiptRequestReadResult readResult)
		{
			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			ReceiptResult result;

			try
			{
				DeliveryQueryValidation validation = DeliveryQueryValidator.Validate(readResult, m_subjectManager);
				result = new DeliveryQueryProcessor(m_subjectManager, m_deliveryService, m_clock).Process(validation);
			}
			catch (Exception exception)
			{
				string errorLogPath = ErrorLog.Write(exception);
				result = ForwardFailed($"Při zpracování dotazu došlo k neočekávané chybě: {exception.Message}" + (errorLogPath != null ? $" Podrobnosti jsou v souboru {errorLogPath}." : string.Empty));
			}

			ReceiptRequest request = readResult.Request;
			m_exitCode = result.ExitCode;

			// Example: an OutputPath of "vysledek.txt" gives an empty directory, so the dialog
			// branch is taken.
			string outputDirectory = request.OutputPath == null ? null : Path.GetDirectoryName(request.OutputPath);

			if (string.IsNullOrEmpty(outputDirectory) || !Directory.Exists(outputDirectory))
			{
				m_dialogService.ShowError("Dotaz z příkazové řádky nelze zpracovat:" + Environment.NewLine + Environment.NewLine + result.FormatErrors(), "Příkazová řádka");
			}
			else
			{
				string outputError = ReceiptResultWriter.WriteOutput(result, request);

				if (outputError != null)
				{
					m_exitCode = 3;
					m_dialogService.ShowError(outputError, "Příkazová řádka");
				}
			}

			s_completedExitCode = m_exitCode;
			Shutdown(m_exitCode);
		}

		/// <summary>
		/// CheckWritable returns null when the data location is writable. On failure the exit code
		/// is 3, an IssueFailed output is written when an output path exists, and the dialog is
		/// skipped only for a query whose output was written.
		/// </summary>
		private bool CheckPortableDataWritable(ReceiptRequestReadResult readResult)
		{
			string writeError = AppPaths.Location.CheckWritable();

			if (writeError == null)
				return true;

			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			m_exitCode = 3;

			ReceiptRequest request = readResult?.Request;
			string outputError = request?.OutputPath == null ? null : ReceiptResultWriter.WriteOutput(new ReceiptResult(ReceiptResultStatus.IssueFailed, new[] { writeError }), request);

			if (readResult?.IsQuery != true || request?.OutputPath == null || outputError != null)
			{
				m_dialogService.ShowError(outputError == null ? writeError : $"{writeError}{Environment.NewLine}{Environment.NewLine}{outputError}", "Přenosná verze");
			}

			s_completedExitCode = m_exitCode;
			Shutdown(m_exitCode);

			return false;
		}

		/// <summary>
		/// The flag is reset in finally, so it is cleared even when processing throws.
		/// </summary>
		private ReceiptResult ProcessRequest(ReceiptRequestValidation request, bool isStartup)
		{
			m_isProcessingRequest = true;

			try
			{
				return m_requestProcessor.Process(request, isStartup);
			}
			finally
			{
				m_isProcessingRequest = false;
			}
		}

		/// <summary>
		/// The static code is set after the write attempt. A write failure is shown only as a
		/// warning and does not change the exit code.
		/// </summary>
		private void CompleteRequest(ReceiptResult result, ReceiptRequest request)
		{
			m_exitCode = result.ExitCode;

			string outputError = ReceiptResultWriter.WriteOutput(result, request);
			s_completedExitCode = result.ExitCode;

			if (outputError != null)
			{
				m_dialogService.ShowWarning(outputError, "Příkazová řádka");
			}
		}

		/// <summary>
		/// Both exit-code channels are set. The pipe server stops first, then deliveries, and the
		/// mutexes are released last, so a new instance can take over only after this one has
		/// finished.
		/// </summary>
		private void App_OnExit(object sender, ExitEventArgs e)
		{
			e.ApplicationExitCode = m_exitCode;
			Environment.ExitCode = m_exitCode;

			m_instanceServer?.Dispose();
			m_deliveryService.Stop();
			m_singleInstance?.Dispose();
			m_setupMutex?.Dispose();
		}

		/// <summary>
		/// Sets the default cultures for new threads and for the current thread, and overrides the
		/// WPF Language metadata, because WPF bindings format with the element's Language and not
		/// with CurrentCulture.
		/// </summary>
		private static void ApplyCzechCulture()
		{
			CultureInfo culture = AppCulture.Czech;

			CultureInfo.DefaultThreadCurrentCulture   = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;
			Thread.CurrentThread.CurrentCulture   = culture;
			Thread.CurrentThread.CurrentUICulture = culture;

			XmlLanguage language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
			FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(language));
			FrameworkContentElement.LanguageProperty.OverrideMetadata(typeof(TextElement), new FrameworkPropertyMetadata(language));
		}

		/// <summary>
		/// Class handlers apply to every TextBox and RadioButton in the app; they are registered
		/// once, in StartFirstInstance.
		/// </summary>
		private void RegisterClassHandlersInEventManager()
		{
			EventManager.RegisterClassHandler(typeof(TextBox),    UIElement.KeyDownEvent, new KeyEventHandler(TextBox_KeyDown));
			EventManager.RegisterClassHandler(typeof(RadioButton), UIElement.KeyDownEvent, new KeyEventHandler(RadioButton_KeyDown));
			EventManager.RegisterClassHandler(typeof(TextBox),    UIElement.GotFocusEvent, new RoutedEventHandler(TextBox_SelectAll));
			EventManager.RegisterClassHandler(typeof(TextBox),    UIElement.PreviewMouseDownEvent, new RoutedEventHandler(TextBoxWithMouse_SelectAll));
		}

		/// <summary>
		/// Editable text boxes select all their text when they get focus.
		/// </summary>
		private void TextBox_SelectAll(object sender, RoutedEventArgs e)
		{
			if (!(sender is TextBox textBox) || textBox.IsReadOnly) return;

			e.Handled = true;
			textBox.SelectAll();
		}

		/// <summary>
		/// A click into the text area of a text box that does not have focus is handled and turned
		/// into Focus, so GotFocus selects all instead of placing the caret.
		/// </summary>
		private void TextBoxWithMouse_SelectAll(object sender, RoutedEventArgs e)
		{
			if (!(sender is TextBox textBox) || textBox.IsKeyboardFocusWithin || e.OriginalSource.GetType().Name != "TextBoxView") return;

			e.Handled = true;
			textBox.Focus();
		}

		/// <summary>
		/// Enter moves focus down unless the modifiers are exactly Ctrl or exactly Shift, so
		/// Ctrl+Shift+Enter still moves focus.
		/// </summary>
		private void RadioButton_KeyDown(object sender, KeyEventArgs e)
		{
			if (Key.Return == e.Key && ModifierKeys.Control != e.KeyboardDevice.Modifiers && ModifierKeys.Shift != e.KeyboardDevice.Modifiers)
				MoveToNextUiElement (e, FocusNavigationDirection.Down);
		}

		/// <summary>
		/// The same as for radio buttons, but only for text boxes that do not accept Return, and it
		/// moves to the next element in tab order.
		/// </summary>
		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (Key.Return == e.Key && !((TextBox) sender).AcceptsReturn && ModifierKeys.Control != e.KeyboardDevice.Modifiers && ModifierKeys.Shift != e.KeyboardDevice.Modifiers)
				MoveToNextUiElement (e, FocusNavigationDirection.Next);
		}

		/// <summary>
		/// The key is marked handled only if focus actually moved; otherwise Enter goes on to other
		/// handlers.
		/// </summary>
		private void MoveToNextUiElement(KeyEventArgs e, FocusNavigationDirection focusDirection)
		{
			TraversalRequest tRequest = new TraversalRequest(focusDirection);

			if (Keyboard.FocusedElement is UIElement element && element.MoveFocus(tRequest))
				e.Handled = true;
			else
				e.Handled = false;
		}

		/// <summary>
		/// When the app loses activation, the popup of the first RevenueItemEditControl in the main
		/// window is closed.
		/// </summary>
		private void App_OnDeactivated(object sender, EventArgs e)
		{
			RevenueItemEditControl editControl = MainWindow?.FindFirstElementByType<RevenueItemEditControl>();

			editControl?.ClosePopup();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		[SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
		protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			// Equal values return false and raise no notification.
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;

			field = value;
			OnPropertyChanged(propertyName);

			return true;
		}
	}
}
