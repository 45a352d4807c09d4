/*
 * Turns the command line into one of three start paths: an open request for a window or subject, a
 * delivery query answered inside this process, or a receipt request or plain start. The last path
 * either becomes the single running instance or hands its message to the instance already running.
 * A second process sends its message over a pipe and takes its exit code from the reply. The
 * running instance gets such messages through HandleInstanceMessage, which runs each attempt on
 * the dispatcher and waits while a request or modal dialog is busy. The exit code lives in
 * m_exitCode, and s_completedExitCode records it once a result is final so that a crash afterwards
 * keeps it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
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
        /// How long InstanceChannel.Send may wait. A TimeoutException is treated as retryable,
        /// because the running instance never accepted the message.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 5000;
        /// <summary>
        /// Used by AcquireSingleInstance with attempt++ &gt;= 3. Attempts 0, 1 and 2 each forward
        /// the message, and the fourth failed acquire ends with an error. That gives at most three
        /// forwards and four acquire checks.
        /// </summary>
        private const int ForwardAttempts = 3;
        /// <summary>
        /// How long HandleInstanceMessage sleeps before asking the dispatcher again while a request
        /// or modal dialog blocks it.
        /// </summary>
        private const int ModalDialogPollMilliseconds = 250;

        /// <summary>
        /// Stays null until ShowMainWindow runs. Its nullness means "no main window" to
        /// ShutdownIfWindowless, ProcessInstanceMessage, TryActivateRequestedSubject and
        /// OpenRequestedWindow.
        /// </summary>
        private MainWindowViewModel? m_mainWindowViewModel;
        /// <summary>
        /// Set only in StartFirstInstance, so ProcessRequest may be called only after that.
        /// </summary>
        private ReceiptRequestProcessor m_requestProcessor = null!;
        private SingleInstance? m_singleInstance;
        private InstanceServer? m_instanceServer;
        /// <summary>
        /// Created only for the installed layout and released on exit.
        /// </summary>
        private IDisposable? m_setupMutex;
        /// <summary>
        /// Becomes true only after a silent startup request has been processed. This keeps
        /// RequestCompleted callbacks from ending the process before that request is finished.
        /// </summary>
        private bool m_canShutdownWindowless;
        /// <summary>
        /// Raised by ProcessRequest around each request. While it is set, receipt and activate
        /// messages in HandleInstanceMessage return null and are retried later, and
        /// OpenRequestedWindow does not open a new window.
        /// </summary>
        private bool m_isProcessingRequest;
        /// <summary>
        /// Set by ScheduleRequestedWindow and cleared when the scheduled OpenRequestedWindow runs.
        /// OpenRequestHandling.Decide sees it as a pending-window flag.
        /// </summary>
        private RequestedWindow? m_pendingWindow;
        private DbItemsSuggestion m_dbItemsSuggestion;
        private readonly IDialogService m_dialogService;
        private readonly IPreferencesStore m_preferencesStore;
        private readonly ISubjectManager m_subjectManager;
        private readonly IQrCodeService m_qrCodeService;
        private readonly IWindowService m_windowService;
        private readonly ITemplateProvider m_templateProvider;
        private readonly IReceiptPrinter m_receiptPrinter;
        private readonly IReceiptArchive m_receiptArchive;
        private readonly DeliveryService m_deliveryService;
        /// <summary>
        /// The exit code passed to Shutdown and copied into the process exit code in App_OnExit.
        /// </summary>
        private int m_exitCode;
        /// <summary>
        /// Static so that OnUnhandledException can read it. It is non-null once a request's result
        /// has been written or shown. From then on the crash handler writes no failure output and
        /// exits with this code.
        /// </summary>
        private static int? s_completedExitCode;

        /// <summary>
        /// Field initializers run before the constructor body, so the settings store already exists
        /// when the services built below receive it.
        /// </summary>
        private readonly SharedData m_sharedData = new SharedData();
        private readonly IAppSettingsStore m_appSettingsStore = new AppSettingsPersistor(null, null);
        private readonly IClock m_clock = new SystemClock();

        /// <summary>
        /// Builds all shared services once. The subject manager gets factories that create each
        /// subject's preferences and receipt journal from a file path. The warning callback swaps
        /// its arguments from (caption, message) into ShowWarning(message, caption).
        /// </summary>
        public App()
        {
            // Applied before any service or window is built, so everything created afterwards on
            // this thread uses the Czech culture.
            ApplyCzechCulture();
            m_dialogService = new WpfDialogService(m_appSettingsStore);
            // The journal factory calls CreateDeliveryDataStores for each journal, so every
            // journal gets its own store instances.
            m_subjectManager = new SubjectManager(AppPaths.SubjectsDirectory, m_appSettingsStore,
                filePath => new PreferencesPersistor(filePath, (caption, message) => m_dialogService.ShowWarning(message, caption),
                                                     pathLocation:AppPaths.Location),
                AppPaths.DefaultArchiveDirectory, filePath => new SqliteReceiptJournal(filePath,
                                                                                       dataStores:CreateDeliveryDataStores()));
            // PreferencesStore follows whichever subject the manager has active, not one fixed
            // subject.
            m_preferencesStore = new ActiveSubjectPreferencesStore(m_subjectManager);
            m_qrCodeService = new QrCodeService(m_appSettingsStore);
            m_windowService = new WpfWindowService(this);
            m_templateProvider = new FileTemplateProvider();
            m_receiptPrinter = new ReceiptPrinter(m_dialogService);
            m_receiptArchive = new ReceiptArchiver(m_dialogService);
            // Constructed here but started only in StartFirstInstance. Queries and processes that
            // forward their message never start it.
            m_deliveryService = new DeliveryService(m_subjectManager, m_clock, CreateDeliveryChannels());
        }

        /// <summary>
        /// Builds the two delivery channels. It is called once, from the constructor.
        /// </summary>
        private IEnumerable<DeliveryChannel> CreateDeliveryChannels() =>
            new DeliveryChannel[]
                {
                    new EetDeliveryChannel(new EetReceiptSender(),
                                           m_dialogService, isPortable:AppPaths.IsPortable),
                    new PrireTraDeliveryChannel(new PrireTraReceiptSender())
                };

        /// <summary>
        /// Static because the journal factory calls it per journal and it needs no instance state.
        /// </summary>
        private static IEnumerable<IDeliveryDataStore> CreateDeliveryDataStores() =>
            new IDeliveryDataStore[]
                {
                    new EetDeliveryDataStore(),
                    new PrireTraDeliveryDataStore()
                };

        #region Globální objekty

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

        /// <summary>Aktuální režim úložiště dat (instalační / přenosný) pro čtecí vrstvy.</summary>
        public AppDataLocation DataLocation => AppPaths.Location;

        /// <summary>
        /// Raises PropertyChanged only when the new value differs by ==. Setting the same value
        /// again is a no-op.
        /// </summary>
        public DbItemsSuggestion ItemsSuggestion
        {
            get => m_dbItemsSuggestion;
            set
            {
                if (value == m_dbItemsSuggestion)
                    return;

                m_dbItemsSuggestion = value;
                OnPropertyChanged();
            }
        }

        public IQrCodeService QrCodeService => m_qrCodeService;

        #endregion

        #region Statické události

        /// <summary>
        /// Runs before any App instance exists, so the encoding provider and the crash handler are
        /// ready before startup code runs.
        /// </summary>
        static App()
        {
            // Kódové stránky 852 a 1250 (soubory výsledků, INI, archiv) dává poskytovatel kódových stránek.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Any failure here is swallowed. An exception escaping a static constructor would turn
            // into a TypeInitializationException, and App could then never be created.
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
        /// Logs the exception and builds a message. It writes failure output for the command-line
        /// request only if no result was completed, shows a box, then ends the process. Each risky
        /// step has its own empty catch, so a failing step cannot stop Environment.Exit.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string? logPath = ErrorLog.Write(e.ExceptionObject as Exception);
            string message = FatalError.FormatMessage(e.ExceptionObject as Exception, logPath);
            if (s_completedExitCode == null)
            {
                // Skip(1) drops the executable path that GetCommandLineArgs returns first.
                try { FatalError.WriteOutput(Environment.GetCommandLineArgs().Skip(1), message); } catch (Exception) { }
            }
            try { MessageBox.Show(message, "Neočekávaná chyba", MessageBoxButton.OK, MessageBoxImage.Error); } catch (Exception) { }
            // Exits with the completed request's code if there is one, otherwise with the
            // issue-failed code.
            Environment.Exit(s_completedExitCode ?? ReceiptResult.EXIT_CODE_ISSUE_FAILED);
        }

        #endregion

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            // Errors on the UI thread are logged, shown and marked handled, so the application
            // keeps running instead of terminating.
            DispatcherUnhandledException += (_, args) =>
                                            {
                                                string? logPath = ErrorLog.Write(args.Exception);
                                                string message = "Došlo k neočekávané chybě." + (logPath is null ? string.Empty : " Podrobnosti byly uloženy do souboru " + logPath + ".") + " Pokud problém přetrvává, kontaktujte podporu.";
                                                m_dialogService.ShowError(message, "Neočekávaná chyba");
                                                args.Handled = true;
                                            };

            if (!AppPaths.IsPortable)
                m_setupMutex = SingleInstance.CreateSetupMutex("WelreNex.mikroKASA.Setup");

            // An open request takes precedence. Only when OpenRequestReader returns null are the
            // arguments read as a receipt request or query.
            CommandLineArguments arguments = CommandLineParser.Parse(e.Args);
            var openRequest = OpenRequestReader.Read(arguments);
            if (openRequest != null)
                RunOpenRequest(openRequest);
            else
            {
                // No arguments at all gives a null readResult, which later means a plain start or
                // an Activate message.
                ReceiptRequestReadResult? readResult = arguments.IsEmpty ? null : ReceiptRequestReader.Read(arguments);
                // Checked before the mutex or any subject is touched. On failure the method has
                // already called Shutdown.
                if (!CheckPortableDataWritable(readResult))
                    return;

                // Queries skip the single-instance mutex entirely and are answered by this process
                // alone.
                if (readResult is { IsQuery:true })
                    RunQuery(readResult);
                else
                {
                    // The mutex name is derived from the data location.
                    m_singleInstance = new SingleInstance(SingleInstance.GetMutexName(AppPaths.Location));
                    InstanceMessage message = readResult == null ? InstanceMessage.Activate() : InstanceMessage.ForReceipt(readResult);
                    // False means the message was forwarded or forwarding gave up. Either way
                    // Shutdown has already been called.
                    if (!AcquireSingleInstance(message, readResult))
                        return;

                    StartFirstInstance();

                    // Validated after StartFirstInstance, so the startup subject is active and the
                    // request processor exists.
                    ReceiptRequestValidation? startupRequest = readResult == null ? null : ReceiptRequestValidator.Validate(readResult, m_subjectManager);
                    // A silent request shows no main window. OnExplicitShutdown keeps windows
                    // closed during processing from ending the app, and ShutdownIfWindowless
                    // decides afterwards. If the instance server is still serving requests, it
                    // returns and is called again from RequestCompleted.
                    if (startupRequest?.Request.Mode == ReceiptRequestMode.Silent)
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        ProcessStartupRequest(startupRequest);
                        m_canShutdownWindowless = true;
                        ShutdownIfWindowless();
                    }
                    else
                    {
                        // The main window is shown first, so a visible request is processed on top
                        // of it.
                        ShowMainWindow();
                        if (startupRequest != null)
                            ProcessStartupRequest(startupRequest);
                    }
                }
            }
        }

        private void StartFirstInstance(string? preferredSubjectId = null)
        {
            m_subjectManager.ActivateStartupSubject(preferredSubjectId);
            // The value is discarded. Reading Current loads the active subject's preferences now
            // rather than on first use.
            _ = m_preferencesStore.Current;
            RegisterClassHandlersInEventManager();

            // Overrides the tooltip show duration for every type, with the value in milliseconds.
            ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(DependencyObject),
                                                                 new FrameworkPropertyMetadata(20000));
            // This App is passed as both the context and the main-window host.
            m_requestProcessor = new ReceiptRequestProcessor(this, ReceiptService.CreateDefault(this), this);
            StartInstanceServer();
            m_deliveryService.Start();
        }

        /// <summary>
        /// Invalid or unvalidatable requests end the process with invalid input. Subject-loading
        /// exceptions become validation errors that name the log file. When no instance is running
        /// and this process is not itself a detached child, the request is handed to a newly
        /// started detached process and this one exits with success.
        /// </summary>
        private void RunOpenRequest(OpenRequestReadResult openRequest)
        {
            if (!openRequest.IsValid)
                FailOpenRequest(openRequest.Errors);
            else
            {
                if (!CheckPortableDataWritable(null))
                    return;

                OpenRequestValidation validation;
                try
                {
                    validation = OpenRequestValidator.Validate(openRequest, m_subjectManager);
                }
                catch (Exception exception)
                {
                    string? logPath = ErrorLog.Write(exception);
                    validation = new OpenRequestValidation(null, null,
                                                           ["Subjekty nelze načíst: " + exception.Message + (logPath is null ? string.Empty : " Podrobnosti jsou v souboru " + logPath + ".")]);
                }
                if (!validation.IsValid)
                    FailOpenRequest(validation.Errors);
                else
                {
                    RequestedWindow? window = validation.Window;
                    string? subjectId = validation.SubjectId;
                    var detachedStart = new DetachedStart();
                    bool isDetachedChild = detachedStart.IsDetachedChild();

                    m_singleInstance = new SingleInstance(SingleInstance.GetMutexName(AppPaths.Location));
                    // TryAcquire succeeding means no other instance holds the mutex.
                    if (!isDetachedChild && m_singleInstance.TryAcquire())
                    {
                        // Released before the detached process starts, so that process can acquire
                        // it.
                        m_singleInstance.Dispose();
                        if (detachedStart.TryStart(window, subjectId, out string? startError))
                        {
                            m_exitCode = ReceiptResult.EXIT_CODE_SUCCESS;
                            Shutdown(m_exitCode);
                            return;
                        }

                        // Nezávislý proces nelze spustit – původní program zůstane běžet.
                        ErrorLog.Write(new InvalidOperationException(startError));
                        // A fresh object is needed because the previous one was disposed. The
                        // mutex may now be held by someone else, and AcquireSingleInstance below
                        // handles that.
                        m_singleInstance = new SingleInstance(SingleInstance.GetMutexName(AppPaths.Location));
                    }

                    // If another instance runs, the Open message is forwarded to it and this
                    // process ends.
                    if (!AcquireSingleInstance(InstanceMessage.Open(window, subjectId), null))
                        return;

                    StartFirstInstance(subjectId);
                    ShowMainWindow();
                    // StartFirstInstance falls back to another subject when the requested one is
                    // missing. The warning waits for ApplicationIdle so it appears over the shown
                    // main window, and in that case the requested window is not opened.
                    if (subjectId != null && m_subjectManager.ActiveSubjectId != subjectId)
                    {
                        string activeName = m_preferencesStore.Current.SubjectName;
                        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                               new Action(()
                                                              => m_dialogService.ShowWarning($"Subjekt požadovaný z příkazové řádky (Id {subjectId}) neexistuje – program je otevřený se subjektem „{activeName}“.",
                                                                                             "Příkazová řádka")));
                    }
                    else if (window.HasValue)
                        ScheduleRequestedWindow(window.Value);
                }
            }
        }

        /// <summary>
        /// OnExplicitShutdown ensures that closing the error dialog does not end the application
        /// before Shutdown gets the invalid-input code. s_completedExitCode keeps that code if a
        /// crash follows.
        /// </summary>
        private void FailOpenRequest(IReadOnlyList<string> errors)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            m_exitCode = ReceiptResult.EXIT_CODE_INVALID_INPUT;
            m_dialogService.ShowError("Požadavek z příkazové řádky nelze zpracovat:" + Environment.NewLine + Environment.NewLine +
                                      ReceiptResult.InvalidInput(errors).FormatErrors(15), "Příkazová řádka");
            s_completedExitCode = m_exitCode;
            Shutdown(m_exitCode);
        }

        /// <summary>
        /// Clears the pending flag first, because this runs once per scheduled request. A new
        /// window opens only when none exists and nothing is busy. Otherwise the existing window,
        /// or the top usable window, is activated.
        /// </summary>
        private void OpenRequestedWindow(RequestedWindow window)
        {
            m_pendingWindow = null;
            var model = m_mainWindowViewModel;
            if (model == null || Dispatcher.HasShutdownStarted)
                return;

            var requestedWindow = FindRequestedWindow(window);
            if (requestedWindow == null && !m_isProcessingRequest && !WindowExtensions.IsModalDialogOpen())
            {
                // Any value other than UnsentReceipts opens the receipt journal.
                RelayCommand command = window == RequestedWindow.UnsentReceipts ? model.OpenUnsentReceiptsCommand : model.OpenReceiptJournalCommand;
                command.Execute(null);
            }
            else
                ActivateTopWindow(requestedWindow);
        }

        /// <summary>
        /// Ends a process that has no main window once silent processing is finished and no
        /// forwarded request is active. If other windows are still open, it switches to
        /// OnLastWindowClose so closing the last of them ends the app.
        /// </summary>
        private void ShutdownIfWindowless()
        {
            if (m_mainWindowViewModel != null || !m_canShutdownWindowless || m_instanceServer is { ActiveRequests:> 0 })
                return;

            if (Windows.Count > 0)
                ShutdownMode = ShutdownMode.OnLastWindowClose;
            else
            {
                m_instanceServer?.Dispose();
                Shutdown(m_exitCode);
            }
        }

        #region Jediná instance

        /// <summary>
        /// Loops until the mutex is acquired. Each failed acquire forwards the message once, and a
        /// completed forward ends this process with the exit code set by forwarding.
        /// </summary>
        private bool AcquireSingleInstance(InstanceMessage message, ReceiptRequestReadResult? readResult)
        {
            int attempt = 0;
            while (!m_singleInstance.TryAcquire())
            {
                // After three forwards that all timed out, the user is told the running instance
                // does not respond, and the process exits with issue failed.
                if (attempt++ >= ForwardAttempts)
                {
                    m_dialogService.ShowError("Program mikroKASA už běží, ale neodpovídá. Zkuste to znovu, případně běžící program ukončete.",
                                              "Příkazová řádka");
                    m_exitCode = ReceiptResult.EXIT_CODE_ISSUE_FAILED;
                    Shutdown(m_exitCode);
                    return false;
                }

                if (TryForwardToRunningInstance(message, readResult))
                {
                    Shutdown(m_exitCode);
                    return false;
                }
            }

            return true;
        }

        /// <summary>Předá přepravku běžící instanci – false, když mutex drží proces bez odpovídajícího kanálu a spojení se dá zkusit znovu.</summary>
        private bool TryForwardToRunningInstance(InstanceMessage message, ReceiptRequestReadResult? readResult)
        {
            SingleInstance.AllowActivation();
            string? response;
            try
            {
                // A TimeoutException returns false so the caller retries. Meanwhile the holder may
                // release the mutex, and this process would then become the instance.
                response = InstanceChannel.Send(SingleInstance.GetPipeName(AppPaths.Location), message.Serialize(), ConnectTimeoutMilliseconds);
            }
            catch (TimeoutException)
            {
                return false;    // Mutex drží program, který přepravku nepřijal – spojení se zkusí znovu (převzetí mezitím může uvolnit mutex sám).
            }
            catch (IOException exception)
            {
                // Spojení se přerušilo až poté, co příjemce začal zpracovávat požadavek – opakování by účtenku vystavilo dvakrát.
                response = null;
                // For receipt requests the failure is written to the output immediately, and
                // response stays null, so none of the later branches writes anything else.
                if (readResult != null)
                    CompleteForwardedRequest(ForwardFailed("Běžící program mikroKASA požadavek nedokončil – spojení se přerušilo. " + exception.Message),
                                             readResult.Request);
            }

            // Open messages go to CompleteForwardedOpen. Activate has no readResult and counts as
            // success. Receipt requests with a reply are parsed and completed.
            if (message.Type == InstanceMessageType.Open)
                CompleteForwardedOpen(response);
            else if (readResult == null)
                m_exitCode = ReceiptResult.EXIT_CODE_SUCCESS;
            else if (response != null)
            {
                ReceiptResult result;
                try
                {
                    // A reply that cannot be parsed becomes an issue-failed result, so an exit
                    // code and output are still produced.
                    result = InstanceMessage.ParseResult(response);
                }
                catch (FormatException exception)
                {
                    result = ForwardFailed("Odpověď běžícího programu mikroKASA nelze přečíst. " + exception.Message);
                }

                CompleteForwardedRequest(result, readResult.Request);
            }

            // True whenever the message reached the running instance, even after an IOException,
            // so AcquireSingleInstance never sends it twice.
            return true;
        }

        /// <summary>
        /// A null reply counts as success. Otherwise the exit code comes from the parsed result. A
        /// dialog appears only for a failure without a subject or for invalid input, and a Rejected
        /// result only sets the exit code.
        /// </summary>
        private void CompleteForwardedOpen(string? response)
        {
            m_exitCode = ReceiptResult.EXIT_CODE_SUCCESS;
            if (response == null)
                return;

            ReceiptResult result;
            try
            {
                result = InstanceMessage.ParseResult(response);
            }
            catch (FormatException exception)
            {
                result = ForwardFailed("Odpověď běžícího programu mikroKASA nelze přečíst. " + exception.Message);
            }

            m_exitCode = result.ExitCode;
            if (result.Status == ReceiptResultStatus.IssueFailed && result.SubjectId == null)
                m_dialogService.ShowError(result.FormatErrors(15), "Příkazová řádka");
            else if (result.Status == ReceiptResultStatus.InvalidInput)
                m_dialogService.ShowError("Požadavek z příkazové řádky nelze zpracovat:" + Environment.NewLine + Environment.NewLine +
                                          result.FormatErrors(15), "Příkazová řádka");
        }

        /// <summary>
        /// SubjectId is null here, so CompleteForwardedRequest and CompleteForwardedOpen show these
        /// failures in a dialog.
        /// </summary>
        private static ReceiptResult ForwardFailed(string error) =>
            new(ReceiptResultStatus.IssueFailed, new[] { error }, null, null, null, null, null, null, null, null,
                null, null);

        /// <summary>
        /// Shows a dialog only for failures that carry no subject, then writes the result and
        /// records the exit code through CompleteRequest.
        /// </summary>
        private void CompleteForwardedRequest(ReceiptResult result, ReceiptRequest request)
        {
            if (result.Status == ReceiptResultStatus.IssueFailed && result.SubjectId == null)
                m_dialogService.ShowError(result.FormatErrors(15), "Příkazová řádka");

            CompleteRequest(result, request);
        }

        private void StartInstanceServer()
        {
            m_instanceServer = new InstanceServer(SingleInstance.GetPipeName(AppPaths.Location), HandleInstanceMessage);
            // RequestCompleted may arrive off the UI thread, so ShutdownIfWindowless is queued on
            // the dispatcher. This is how a windowless instance exits after serving forwarded
            // requests.
            m_instanceServer.RequestCompleted += (_, _) => Dispatcher.BeginInvoke(new Action(ShutdownIfWindowless));
            m_instanceServer.Start();
        }

        /// <summary>
        /// Returns the serialized reply for one pipe message. Unparseable text gets an
        /// invalid-input reply. Open messages are handled at once, because Decide itself weighs the
        /// busy state. Receipt and activate messages return null while a request runs, and receipts
        /// also wait while a modal dialog is open, so the loop sleeps and asks again.
        /// </summary>
        private string? HandleInstanceMessage(string text)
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
                return InstanceMessage.SerializeResult(ReceiptResult.InvalidInput(new[] { exception.Message }));
            }

            while (true)
            {
                // Checked on every round, so a message waiting on a busy instance stops once
                // shutdown begins.
                if (Dispatcher.HasShutdownStarted)
                    throw new InvalidOperationException("Aplikace se ukončuje.");

                ReceiptResult? result = Dispatcher.Invoke(() => {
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

                Thread.Sleep(ModalDialogPollMilliseconds);
            }
        }

        /// <summary>
        /// While a modal dialog is open, only Activate is answered: the top window is brought
        /// forward. Receipts return null and keep waiting.
        /// </summary>
        private ReceiptResult? ActivateWhileModal(InstanceMessage message)
        {
            if (message.Type != InstanceMessageType.Activate)
                return null;

            ActivateTopWindow(null);
            return new ReceiptResult(ReceiptResultStatus.Prepared, null, null, m_subjectManager.ActiveSubjectId,
                                     null, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// Restores a minimized main window first. It then activates the preferred window if it is
        /// visible and enabled, otherwise the last visible enabled window in Windows, otherwise the
        /// main window. Windows disabled by a modal dialog are skipped.
        /// </summary>
        private void ActivateTopWindow(Window? preferred)
        {
            Window? target = MainWindow;
            if (target != null && target.WindowState == WindowState.Minimized)
                target.WindowState = WindowState.Normal;

            Window? modal = preferred is { IsVisible:true, IsEnabled:true } ? preferred : Windows.OfType<Window>().LastOrDefault(window => window.IsVisible && window.IsEnabled);
            (modal ?? MainWindow)?.Activate();
        }

        /// <summary>
        /// Any exception becomes an issue-failed reply naming the log file, so the sender always
        /// receives an answer.
        /// </summary>
        private ReceiptResult ProcessOpen(InstanceMessage message)
        {
            try
            {
                return ProcessOpenCore(message);
            }
            catch (Exception exception)
            {
                string? logPath = ErrorLog.Write(exception);
                return ForwardFailed("Při zpracování požadavku došlo k neočekávané chybě: " + exception.Message + (logPath is null ? string.Empty : " Podrobnosti jsou v souboru " + logPath + "."));
            }
        }

        private ReceiptResult ProcessOpenCore(InstanceMessage message)
        {
            string? subjectId = null;
            if (message.SubjectId != null)
            {
                // Uses the Id of the found subject rather than the text that was sent.
                subjectId = SubjectLookup.FindById(m_subjectManager, message.SubjectId)?.Id;
                if (subjectId == null)
                    return ReceiptResult.InvalidInput(new[] { "Subjekt (Id " + message.SubjectId + ") neexistuje." });
            }

            Window? requestedWindow = message.Window is { } window ? FindRequestedWindow(window) : null;
            // Asking for the subject that is already active does not count as a switch.
            bool subjectRequested = subjectId != null && subjectId != m_subjectManager.ActiveSubjectId;
            // The action depends only on these five flags: window already open, busy, window
            // pending, subject switch wanted, and switching currently blocked by the main view
            // model.
            OpenRequestAction action = OpenRequestHandling.Decide(requestedWindow != null,
                                                                  m_isProcessingRequest || WindowExtensions.IsModalDialogOpen(),
                                                                  m_pendingWindow != null,
                                                                  subjectRequested,
                                                                  m_mainWindowViewModel?.CanSwitchSubject == false);

            switch (action)
            {
                case OpenRequestAction.ActivateWindow:
                    ActivateTopWindow(requestedWindow);
                    break;
                case OpenRequestAction.ActivateApplication:
                    ActivateTopWindow(null);
                    break;
                case OpenRequestAction.RejectBusy:
                    ActivateTopWindow(null);
                    // The top window is activated so the user sees what blocks the switch, and the
                    // sender receives Rejected.
                    return RejectOpen("Subjekt „" + GetSubjectName(subjectId) + "“ nelze přepnout – program je zaneprázdněný (otevřené okno nebo dialog).");
                case OpenRequestAction.RejectReceiptInProgress:
                    string error = "Subjekt „" + GetSubjectName(subjectId) +
                                   "“ nelze přepnout – rozpracovaná účtenka obsahuje položky. Dokončete ji nebo ji zrušte.";
                    // The main window is shown and the warning waits for ApplicationIdle, so the
                    // dialog does not block this dispatcher call and its reply.
                    ShowMainWindow();
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                           new Action(() => m_dialogService.ShowWarning(error, "Příkazová řádka")));
                    return RejectOpen(error);
                case OpenRequestAction.SwitchSubjectAndOpen:
                    // On failure the error is shown later in the same way and returned as issue
                    // failed. activateError is non-null whenever this returns false.
                    if (!TryActivateRequestedSubject(subjectId, out string? activateError))
                    {
                        ShowMainWindow();
                        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                               new Action(() => m_dialogService.ShowError(activateError, "Přepnutí subjektu")));
                        return new ReceiptResult(ReceiptResultStatus.IssueFailed, new[] { activateError! }, null, m_subjectManager.ActiveSubjectId,
                                                 null, null, null, null, null, null, null, null);
                    }

                    OpenMainWindowAndScheduleWindow(message.Window);
                    break;
                default:
                    OpenMainWindowAndScheduleWindow(message.Window);
                    break;
            }

            // Reports the subject that is active after any switch.
            return new ReceiptResult(ReceiptResultStatus.Prepared, null, null, m_subjectManager.ActiveSubjectId,
                                     null, null, null, null, null, null, null, null);
        }

        private void OpenMainWindowAndScheduleWindow(RequestedWindow? window)
        {
            ShowMainWindow();
            if (window.HasValue)
                ScheduleRequestedWindow(window.Value);
        }

        private ReceiptResult RejectOpen(string error) =>
            new(ReceiptResultStatus.Rejected, new[] { error }, null, m_subjectManager.ActiveSubjectId, null, null,
                null, null, null, null, null, null);

        /// <summary>
        /// Reads the name from that subject's own preferences, not from the active subject.
        /// </summary>
        private string GetSubjectName(string? subjectId) => m_subjectManager.GetContext(subjectId).PreferencesStore.Current.SubjectName;

        /// <summary>
        /// With a main window, the switch goes through the view model. Without one, the manager is
        /// called directly, and any exception becomes the error text.
        /// </summary>
        private bool TryActivateRequestedSubject(string? subjectId, out string? error)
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
                error = "Subjekt se nepodařilo přepnout. " + exception.Message;
                return false;
            }
        }

        private Window? FindRequestedWindow(RequestedWindow window) => window == RequestedWindow.UnsentReceipts
                                                                             ? Windows.OfType<UnsentReceiptsWindow>().FirstOrDefault()
                                                                             : Windows.OfType<ReceiptJournalWindow>().FirstOrDefault();

        /// <summary>
        /// Recording the window first lets ProcessOpenCore see it as pending. The window opens at
        /// ApplicationIdle, after the main window has been shown.
        /// </summary>
        private void ScheduleRequestedWindow(RequestedWindow window)
        {
            m_pendingWindow = window;
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(()
                                                                                      => OpenRequestedWindow(window)));
        }

        private ReceiptResult ProcessInstanceMessage(InstanceMessage message)
        {
            try
            {
                if (message.Type == InstanceMessageType.Activate)
                {
                    ShowMainWindow();
                    return new ReceiptResult(ReceiptResultStatus.Prepared, null, null, m_subjectManager.ActiveSubjectId,
                                             null, null, null, null, null, null, null, null);
                }

                // In a windowless instance, windows opened while processing must not end the app
                // when closed. ShutdownIfWindowless later decides through RequestCompleted.
                if (m_mainWindowViewModel == null)
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // Messages reaching this point are neither Activate nor Open, so Receipt is
                // expected to be set.
                ReceiptRequestValidation validation = ReceiptRequestValidator.Validate(message.Receipt!, m_subjectManager);
                return ProcessRequest(validation, false);
            }
            catch (Exception exception)
            {
                string? logPath = ErrorLog.Write(exception);
                return ForwardFailed("Při zpracování požadavku došlo k neočekávané chybě: " + exception.Message + (logPath is null ? string.Empty : " Podrobnosti jsou v souboru " + logPath + "."));
            }
        }
        #endregion

        MainWindowViewModel? IMainWindowHost.MainWindowViewModel => m_mainWindowViewModel;

        /// <summary>
        /// Creates the main window only once and switches to OnLastWindowClose. Later calls just
        /// bring it to the foreground, and every call returns the view model.
        /// </summary>
        public MainWindowViewModel ShowMainWindow()
        {
            if (m_mainWindowViewModel == null)
            {
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                var revenue = new Revenue(m_preferencesStore.Current.DisplayReceiptNumber, m_sharedData);
                m_mainWindowViewModel = new MainWindowViewModel(revenue, this, m_sharedData);
                var view = new MainWindow(m_mainWindowViewModel, this);
                MainWindow = view;
                view.Show();
            }
            else
                MainWindow?.BringToForeground();

            return m_mainWindowViewModel;
        }

        private void ProcessStartupRequest(ReceiptRequestValidation request)
        {
            // Passes isStartup as true, then writes the result to the request's output and records
            // the exit code.
            ReceiptResult result = ProcessRequest(request, true);
            CompleteRequest(result, request.Request);
        }

        /// <summary>Dotaz nečte ani nemění stav hlavního okna – přepravku obslouží rovnou přímo v tomto procesu.</summary>
        private void RunQuery(ReceiptRequestReadResult readResult)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ReceiptResult result;
            try
            {
                // Validation and processing share one catch, so any exception still yields a
                // result and an exit code.
                DeliveryQueryValidation validation = DeliveryQueryValidator.Validate(readResult, m_subjectManager);
                result = new DeliveryQueryProcessor(m_subjectManager, m_deliveryService, m_clock).Process(validation);
            }
            catch (Exception exception)
            {
                string? logPath = ErrorLog.Write(exception);
                result = ForwardFailed("Při zpracování dotazu došlo k neočekávané chybě: " + exception.Message + (logPath is null ? string.Empty : " Podrobnosti jsou v souboru " + logPath + "."));
            }

            ReceiptRequest request = readResult.Request!;
            m_exitCode = result.ExitCode;
            string? outputDirectory = request.OutputPath is null ? null : Path.GetDirectoryName(request.OutputPath);
            // Without an existing output directory, the result can only be shown in a dialog, and
            // the exit code stays the result's own.
            if (string.IsNullOrEmpty(outputDirectory) || !Directory.Exists(outputDirectory))
            {
                m_dialogService.ShowError("Dotaz z příkazové řádky nelze zpracovat:" + Environment.NewLine + Environment.NewLine +
                                          result.FormatErrors(15), "Příkazová řádka");
            }
            else
            {
                // A failed write turns the exit code into issue failed even if the query itself
                // succeeded.
                string? writeError = ReceiptResultWriter.WriteOutput(result, request);
                if (writeError != null)
                {
                    m_exitCode = ReceiptResult.EXIT_CODE_ISSUE_FAILED;
                    m_dialogService.ShowError(writeError, "Příkazová řádka");
                }
            }

            s_completedExitCode = m_exitCode;
            Shutdown(m_exitCode);
        }

        /// <summary>
        /// Returns true when the data location is writable. Otherwise it writes an issue-failed
        /// result to the output path if one exists and ends the process. A query whose output was
        /// written shows no dialog, while every other case also shows the error.
        /// </summary>
        private bool CheckPortableDataWritable(ReceiptRequestReadResult? readResult)
        {
            string? error = AppPaths.Location.CheckWritable();
            if (error is null)
                return true;

            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            m_exitCode = ReceiptResult.EXIT_CODE_ISSUE_FAILED;
            ReceiptRequest? request = readResult?.Request;
            string? writeError = request?.OutputPath == null ? null : ReceiptResultWriter.WriteOutput(new ReceiptResult(ReceiptResultStatus.IssueFailed, new[] { error },
                                                                                                                        null, null, null, null, null, null, null, null,
                                                                                                                        null, null),
                                                                                                      request);

            if (readResult?.IsQuery != true || request?.OutputPath == null || writeError != null)
                m_dialogService.ShowError(writeError == null ? error : error + Environment.NewLine + Environment.NewLine + writeError, "Přenosná verze");

            s_completedExitCode = m_exitCode;
            Shutdown(m_exitCode);
            return false;
        }

        /// <summary>
        /// The flag is cleared in finally. If an exception left it set, HandleInstanceMessage would
        /// keep waiting on every later message.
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
        /// The exit code is taken from the result whether or not the write succeeds. A write
        /// failure is only a warning, unlike RunQuery, and s_completedExitCode is recorded after
        /// the write attempt.
        /// </summary>
        private void CompleteRequest(ReceiptResult result, ReceiptRequest request)
        {
            m_exitCode = result.ExitCode;
            string? outputError = ReceiptResultWriter.WriteOutput(result, request);
            s_completedExitCode = result.ExitCode;
            if (outputError != null)
                m_dialogService.ShowWarning(outputError, "Příkazová řádka");
        }

        /// <summary>
        /// Sets both exit codes, then stops the pipe server before the delivery service so no new
        /// forwarded request arrives during shutdown. The mutexes are released last.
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

        #region Nastavení aplikace

        /// <summary>
        /// Sets the culture for the current thread and as the default for new threads. WPF elements
        /// take their formatting language from the Language property, so its default is overridden
        /// too.
        /// </summary>
        private static void ApplyCzechCulture()
        {
            CultureInfo czechCulture = AppCulture.Czech;

            CultureInfo.DefaultThreadCurrentCulture = czechCulture;
            CultureInfo.DefaultThreadCurrentUICulture = czechCulture;
            Thread.CurrentThread.CurrentCulture = czechCulture;
            Thread.CurrentThread.CurrentUICulture = czechCulture;

            XmlLanguage xmlLanguage = XmlLanguage.GetLanguage(czechCulture.IetfLanguageTag);
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                                                               new FrameworkPropertyMetadata(xmlLanguage));
            // Content elements such as Run take their language from this separate property.
            FrameworkContentElement.LanguageProperty.OverrideMetadata(typeof(TextElement),
                                                                      new FrameworkPropertyMetadata(xmlLanguage));
        }

        /// <summary>
        /// Class handlers apply to every TextBox and RadioButton in the application.
        /// </summary>
        private void RegisterClassHandlersInEventManager()
        {
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.KeyDownEvent, new KeyEventHandler(TextBox_KeyDown));
            EventManager.RegisterClassHandler(typeof(RadioButton), UIElement.KeyDownEvent, new KeyEventHandler(RadioButton_KeyDown));
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent, new RoutedEventHandler(TextBox_SelectAll));
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewMouseDownEvent, new RoutedEventHandler(TextBoxWithMouse_SelectAll));
        }

        /// <summary>
        /// Each editable text box gets its whole text selected when it gains focus, and read-only
        /// boxes are left as they are.
        /// </summary>
        private void TextBox_SelectAll(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.IsReadOnly)
                return;

            e.Handled = true;
            textBox.SelectAll();
        }

        /// <summary>
        /// A click on the text area of an unfocused box is marked handled and focuses the box
        /// instead. The click therefore cannot place the caret and undo the select-all from
        /// TextBox_SelectAll.
        /// </summary>
        private void TextBoxWithMouse_SelectAll(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.IsKeyboardFocusWithin)
                return;

            if ("TextBoxView" == e.OriginalSource.GetType().Name)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }

        private void RadioButton_KeyDown(object sender, KeyEventArgs e)
        {
            // The modifier checks use equality. Enter or Ctrl+Alt+Enter moves focus down, while
            // Ctrl+Enter or Shift+Enter alone does not.
            if (Key.Return == e.Key && ModifierKeys.Control != e.KeyboardDevice.Modifiers && !(ModifierKeys.Shift == e.KeyboardDevice.Modifiers))
                MoveToNextUiElement(e, FocusNavigationDirection.Down);
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Multi-line boxes keep Enter for new lines. Otherwise Enter moves to the next control
            // unless Ctrl or Shift alone is held.
            if (Key.Return == e.Key && !((TextBox)sender).AcceptsReturn && ModifierKeys.Control != e.KeyboardDevice.Modifiers &&
                !(ModifierKeys.Shift == e.KeyboardDevice.Modifiers))
            {
                MoveToNextUiElement(e, FocusNavigationDirection.Next);
            }
        }

        /// <summary>
        /// Marks the key handled only when focus actually moved. Otherwise Enter keeps routing to
        /// other handlers.
        /// </summary>
        private void MoveToNextUiElement(KeyEventArgs e, FocusNavigationDirection focusDirection)
        {
            var moveForward = new TraversalRequest(focusDirection);
            UIElement? focusedElement = Keyboard.FocusedElement as UIElement;
            if (focusedElement != null && focusedElement.MoveFocus(moveForward))
                e.Handled = true;
            else
                e.Handled = false;
        }

        private void App_OnDeactivated(object sender, EventArgs e)
        {
            // When the application loses activation, the popup of the first item edit control
            // found in the main window is closed.
            RevenueItemEditControl? view = MainWindow?.FindFirstElementByType<RevenueItemEditControl>();
            view?.ClosePopup();
        }
        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Returns false and raises nothing when the value is equal by the default comparer.
        /// Otherwise it stores the value and raises PropertyChanged for the calling property.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
