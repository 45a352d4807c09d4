/*
 * Runs command-line requests through the same chain App uses, with a real SubjectManager, SQLite
 * journals and DeliveryService in a temporary folder, and faked dialogs, window host and EET
 * sender. The constructor activates the startup subject and wires an EET channel whose sender
 * always fails temporarily. It collects ShowError texts in m_errors and serves each IAppContext
 * property from a dictionary keyed by getter name. RunSilent and RunQuery go from parsing through
 * reading, validating and processing to the result writer, then return the ReceiptResult. Tests
 * check that result against the journal and the written INI files, and also cover open-window
 * requests and messages between instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.CommandLine;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;
using WelreNex.MikroKasa.Storage.Sqlite;
using WelreNex.MikroKasa.ViewModels;
using Xunit;

namespace WelreNex.MikroKasa.Tests
{
    /// <summary>Příkazová řádka tak, jak ji spojuje App: čtení, kontrola, zpracování, výsledek, jediná instance.</summary>
    public sealed class AppCommandLineTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test; it holds settings, subjects, the archive and all request and
        /// output files.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "mk-app-" + Guid.NewGuid().ToString("N"));
        private readonly SubjectManager m_subjects;
        private readonly DeliveryService m_delivery;
        private readonly IAppContext m_app;
        /// <summary>
        /// Every text passed to the faked ShowError, for tests that count shown errors.
        /// </summary>
        private readonly List<string> m_errors = new List<string>();

        public AppCommandLineTests()
        {
            Directory.CreateDirectory(m_dir);
            var settings = new AppSettingsPersistor(Path.Combine(m_dir, "nastaveni.xml"));
            // Each subject gets its own SqliteReceiptJournal, created from the path handed to the
            // factory.
            m_subjects = new SubjectManager(Path.Combine(m_dir, "Subjekty"), settings, path => new PreferencesPersistor(path),
                                            Path.Combine(m_dir, "Archiv"), path => new SqliteReceiptJournal(path));
            // Must run before ActiveContext or ActiveSubjectId are used.
            m_subjects.ActivateStartupSubject();
            IClock clock = new SystemClock();
            // EET that cannot be reached: every issued receipt stays unsent (Pending).
            IReceiptSender offline = Fake<IReceiptSender>.Create((name, args) => name == "get_Target" ? DeliveryTarget.Eet : SendResult.TemporaryError("offline"));
            m_delivery = new DeliveryService(m_subjects, clock, new[] { new DeliveryChannel(offline, p => true, p => null) });
            IDialogService dialogs = Fake<IDialogService>.Create((name, args) =>
            {
                // The first argument of ShowError is the message text.
                if (name == "ShowError") m_errors.Add((string)args[0]);
                return null;
            });
            // Keys are property getter names, so the faked IAppContext returns these objects; any
            // other member gets null.
            var services = new Dictionary<string, object>
            {
                ["get_SubjectManager"] = m_subjects, ["get_DialogService"] = dialogs, ["get_DeliveryService"] = m_delivery,
                ["get_Clock"] = clock, ["get_TemplateProvider"] = new FileTemplateProvider(), ["get_AppSettingsStore"] = settings,
                ["get_PreferencesStore"] = new ActiveSubjectPreferencesStore(m_subjects), ["get_QrCodeService"] = Fake<IQrCodeService>.Create((name, args) => null)
            };
            m_app = Fake<IAppContext>.Create((name, args) => services.TryGetValue(name, out object value) ? value : null);
        }

        public void Dispose()
        {
            // Cleanup failures are ignored so they do not fail a test that already passed.
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }

        private string Out(string name) => Path.Combine(m_dir, name);

        /// <summary>App_OnStartup + ProcessStartupRequest + CompleteRequest for a silent request.</summary>
        private ReceiptResult RunSilent(params string[] args)
        {
            // m_dir is the base folder that relative request and output paths resolve against.
            ReceiptRequestReadResult read = ReceiptRequestReader.Read(CommandLineParser.Parse(args), m_dir);
            Assert.False(read.IsQuery);
            // A receipt request must not also read as a window-open request.
            Assert.Null(OpenRequestReader.Read(CommandLineParser.Parse(args)));
            ReceiptRequestValidation validation = ReceiptRequestValidator.Validate(read, m_subjects);
            var host = Fake<IMainWindowHost>.Create((name, a) => null);
            var processor = new ReceiptRequestProcessor(m_app, ReceiptService.CreateDefault(m_app), host, TimeSpan.FromSeconds(5));
            ReceiptResult result = processor.Process(validation, true);
            // A null return from the writer means the output file was written without error.
            Assert.Null(ReceiptResultWriter.WriteOutput(result, validation.Request));
            return result;
        }

        /// <summary>App.RunQuery.</summary>
        private ReceiptResult RunQuery(params string[] args)
        {
            ReceiptRequestReadResult read = ReceiptRequestReader.Read(CommandLineParser.Parse(args), m_dir);
            Assert.True(read.IsQuery);
            ReceiptResult result = new DeliveryQueryProcessor(m_subjects, m_delivery, new SystemClock())
                .Process(DeliveryQueryValidator.Validate(read, m_subjects));
            // Queries write their results through the same writer as receipts.
            Assert.Null(ReceiptResultWriter.WriteOutput(result, read.Request));
            return result;
        }

        [Fact]
        public void SilentIniRequest_IsIssuedIntoJournal_AndStatusQueryFindsIt()
        {
            // The request has one item at 2 × 45, so the issued receipt totals 90. The Id becomes
            // the receipt's external id, and the output path is relative.
            File.WriteAllText(Out("uctenka.ini"), "[Uctenka]\r\nRezim=Tichy\r\nTisk=DoNotPrint\r\nId=obj-42\r\nVystup=vysledek.ini\r\n" +
                                   "[Polozka1]\r\nNazev=Káva\r\nMnozstvi=2\r\nCena=45\r\n");

            // Relative to the working folder, as a Windows user gives it (a Unix /path would read as a switch).
            ReceiptResult result = RunSilent("uctenka.ini");

            Assert.Empty(m_errors);
            Assert.Equal(ReceiptResultStatus.Issued, result.Status);
            Assert.Equal(0, result.ExitCode);
            // The external id from the INI file finds exactly one saved receipt.
            ReceiptData saved = Assert.Single(m_subjects.ActiveContext.Journal.FindByExternalId("obj-42"));
            Assert.Equal(90m, saved.TotalAmount);
            Assert.Equal(saved.Id, result.ReceiptId);
            string output = File.ReadAllText(Out("vysledek.ini"));
            Assert.Contains("Stav=Vystaveno", output);
            Assert.Contains("Kod=0", output);
            Assert.Contains("Id=obj-42", output);

            ReceiptResult found = RunQuery("/dotaz:stav", "/id:obj-42", "/vystup:" + Out("stav.ini"));
            Assert.Equal(ReceiptResultStatus.Queried, found.Status);
            Assert.Equal(0, found.ExitCode);
            Assert.Equal(saved.Id, found.ReceiptId);
            Assert.Equal(1, found.MatchCount);
            Assert.Contains("Stav=Zjisteno", File.ReadAllText(Out("stav.ini")));
            // The EET section still shows Pending because the faked sender never delivers.
            Assert.Contains("[EET]\r\nStav=Pending", File.ReadAllText(Out("stav.ini")));

            Assert.Equal(0, RunQuery("/dotaz:neodeslane", "/vystup:" + Out("neodeslane.ini")).ExitCode);
            string unsent = File.ReadAllText(Out("neodeslane.ini"));
            // The unsent query reports this single pending EET delivery in its counts.
            Assert.Contains("Neodeslano=1\r\nKVyreseni=0\r\nCeka=1", unsent);
            Assert.Contains("[Subjekt1]\r\nId=" + m_subjects.ActiveSubjectId, unsent);

            ReceiptResult missing = RunQuery("/dotaz:stav", "/id:obj-43", "/vystup:" + Out("stav2.ini"));
            Assert.Equal(ReceiptResultStatus.NotFound, missing.Status);
            // An unknown external id yields NotFound with exit code 5, and the file is still
            // written.
            Assert.Equal(5, missing.ExitCode);
            Assert.Contains("Kod=5", File.ReadAllText(Out("stav2.ini")));
        }

        [Fact]
        public void InteractiveRequest_IsPreparedInTheMainWindow_WithItsRevenueType()
        {
            // The host's ShowMainWindow returns this view model, so the test can inspect what the
            // processor put into it.
            var viewModel = new MainWindowViewModel(new Revenue("1"), m_app, new SharedData());
            var changed = new List<string>();
            viewModel.RevenueItemEdit.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            var host = Fake<IMainWindowHost>.Create((name, args) => name == "ShowMainWindow" ? viewModel : null);
            ReceiptRequestReadResult read = ReceiptRequestReader.Read(CommandLineParser.Parse(
                new[] { "/nazev:Obraz", "/mnozstvi:1", "/cena:900", "/rezimtrzby:Artworks" }), m_dir);

            // Process is called without the flag RunSilent passes, and the request is prepared in
            // the window instead of being issued.
            ReceiptResult result = new ReceiptRequestProcessor(m_app, ReceiptService.CreateDefault(m_app), host)
                .Process(ReceiptRequestValidator.Validate(read, m_subjects));

            Assert.Equal(ReceiptResultStatus.Prepared, result.Status);
            Assert.Equal("Obraz", Assert.Single(viewModel.ResultView.Revenue.Items).Name);
            // The revenue-type combo follows the request's type.
            Assert.Equal(RevenueType.Artworks, viewModel.RevenueItemEdit.SelectedRevenueType);
            // A PropertyChanged notification is raised, so a bound combo box would update.
            Assert.Contains(nameof(RevenueItemEditViewModel.SelectedRevenueType), changed);

            // Preferences saved with another type leave the type that the items fixed.
            Preferences preferences = m_app.PreferencesStore.Current.Copy();
            preferences.RevenueType = RevenueType.Antiques;
            m_app.PreferencesStore.Replace(preferences);
            // Once items fix the revenue type, later preferences cannot change it, and the type is
            // then locked.
            Assert.Equal(RevenueType.Artworks, viewModel.RevenueItemEdit.SelectedRevenueType);
            Assert.False(viewModel.RevenueItemEdit.CanChangeRevenueType);
        }

        [Fact]
        public void InvalidSilentRequest_GivesExitCode2_WritesResult_AndIssuesNothing()
        {
            // A price is missing, so validation rejects the request: exit code 2, one error shown,
            // no receipt saved, and a result file still written.
            ReceiptResult result = RunSilent("/rezim:tichy", "/nazev:Čaj", "/mnozstvi:1", "/id:obj-7", "/vystup:" + Out("chyba.ini"));

            Assert.Equal(ReceiptResultStatus.InvalidInput, result.Status);
            Assert.Equal(2, result.ExitCode);
            Assert.Single(m_errors);
            Assert.Contains("Chybí cena", string.Join(" ", result.Errors));
            Assert.Empty(m_subjects.ActiveContext.Journal.FindByExternalId("obj-7"));
            string output = File.ReadAllText(Out("chyba.ini"));
            Assert.Contains("Stav=ChybnyVstup", output);
            Assert.Contains("Kod=2", output);

            // A query without its Id is refused before any journal is read.
            Assert.Equal(2, RunQuery("/dotaz:stav", "/vystup:" + Out("stav.ini")).ExitCode);
        }

        [Fact]
        public void OpenRequest_IsRead_AndDecidedByTheRunningState()
        {
            // "tržby" maps to ReceiptJournal, and the subject value is trimmed from " 7 " to "7".
            OpenRequestReadResult open = OpenRequestReader.Read(CommandLineParser.Parse(new[] { "/okno:tržby", "/subjekt: 7 " }));
            Assert.True(open.IsValid);
            Assert.Equal(RequestedWindow.ReceiptJournal, open.Window);
            Assert.Equal("7", open.Subject);
            Assert.True(OpenRequestReader.Read(CommandLineParser.Parse(new[] { "/subjekt:7" })).IsValid);
            Assert.False(OpenRequestReader.Read(CommandLineParser.Parse(new[] { "/okno:kasa" })).IsValid);
            // A window switch mixed with a receipt switch makes the open request invalid.
            Assert.False(OpenRequestReader.Read(CommandLineParser.Parse(new[] { "/okno:neodeslane", "/cena:5" })).IsValid);
            // A receipt item switch turns the whole request into a receipt request, so it does not
            // read as an open request at all.
            Assert.Null(OpenRequestReader.Read(CommandLineParser.Parse(new[] { "/subjekt:7", "/nazev:Káva" })));

            // Decide takes five flags. With none set it opens. With only the fourth set it
            // switches subject. Adding the fifth to the fourth rejects because a receipt is in
            // progress, and adding the second instead rejects as busy.
            Assert.Equal(OpenRequestAction.Open, OpenRequestHandling.Decide(false, false, false, false, false));
            Assert.Equal(OpenRequestAction.ActivateWindow, OpenRequestHandling.Decide(true, true, false, false, true));
            Assert.Equal(OpenRequestAction.ActivateApplication, OpenRequestHandling.Decide(false, false, true, false, false));
            Assert.Equal(OpenRequestAction.SwitchSubjectAndOpen, OpenRequestHandling.Decide(false, false, false, true, false));
            Assert.Equal(OpenRequestAction.RejectReceiptInProgress, OpenRequestHandling.Decide(false, false, false, true, true));
            Assert.Equal(OpenRequestAction.RejectBusy, OpenRequestHandling.Decide(false, true, false, true, false));
        }

        [Fact]
        public void ReceiptRequest_IsForwardedAsAMessage_AndTheResultComesBack()
        {
            ReceiptRequestReadResult read = ReceiptRequestReader.Read(CommandLineParser.Parse(
                new[] { "/rezim:tichy", "/nazev:Čaj", "/mnozstvi:3", "/cena:12,50", "/platba:Card", "/id:obj-9" }), m_dir);

            // The round trip goes through serialization, as between two instances.
            InstanceMessage received = InstanceMessage.Parse(InstanceMessage.ForReceipt(read).Serialize());
            ReceiptResult result = InstanceMessage.ParseResult(InstanceMessage.SerializeResult(new ReceiptResult(ReceiptResultStatus.Rejected,
                new[] { "Běží jiná účtenka." }, null, "3", null, null, null, null, null, null, null, null)));

            Assert.Equal(InstanceMessageType.Receipt, received.Type);
            ReceiptRequest request = received.Receipt.Request;
            Assert.Equal(ReceiptRequestMode.Silent, request.Mode);
            Assert.Equal(PaymentMethod.Card, request.PaymentMethod);
            Assert.Equal("obj-9", request.ExternalId);
            ReceiptRequestItem item = Assert.Single(request.Items);
            // The decimal comma in "12,50" is read as 12.5.
            Assert.Equal(("Čaj", 3m, 12.5m), (item.Name, item.Quantity, item.UnitPrice));
            Assert.Equal(ReceiptResultStatus.Rejected, result.Status);
            // Exit code 4 follows from the Rejected status, and the subject id and error text
            // survive the round trip.
            Assert.Equal(4, result.ExitCode);
            Assert.Equal("Běží jiná účtenka.", Assert.Single(result.Errors));
            Assert.Equal("3", result.SubjectId);

            InstanceMessage open = InstanceMessage.Parse(InstanceMessage.Open(RequestedWindow.UnsentReceipts, "5").Serialize());
            Assert.Equal((InstanceMessageType.Open, RequestedWindow.UnsentReceipts, "5"), (open.Type, open.Window, open.SubjectId));
            // A receipt message with only a version and a type is rejected with FormatException.
            Assert.Throws<FormatException>(() => InstanceMessage.Parse("Verze=1\nTyp=Receipt"));
            // No instance listens: App retries on TimeoutException.
            Assert.Throws<TimeoutException>(() => InstanceChannel.Send("mk-app-" + Guid.NewGuid().ToString("N"), "ahoj", 200));
        }
    }
}
