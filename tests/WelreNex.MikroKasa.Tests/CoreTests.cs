/*
 * Runs integration tests on a subject created and activated through SubjectManager in a temporary
 * directory, with SQLite journals that store EET and prireTra delivery data. The tests issue
 * receipts through ReceiptService with asynchronous delivery to local services, check failure when
 * a template is missing, and retry a pending delivery and query it through the command-line
 * pipeline. They also check command-line input parsing with code-page I/O and SPAYD payment text.
 * The tests change process-wide environment variables and the user certificate store, which is why
 * the class sits in an xUnit collection that does not run in parallel with other members of that
 * collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EetService;
using WelreNex.MikroKasa.CommandLine;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Eet;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.PrireTra;
using WelreNex.MikroKasa.Services;
using WelreNex.MikroKasa.Storage.Sqlite;
using WelreNex.MikroKasa.Stubs;
using Xunit;

namespace WelreNex.MikroKasa.Tests
{
    [Collection("StandIns")]
    public sealed class CoreTests : IDisposable
    {
        /// <summary>
        /// The local PrireTraService and the test channel use the same key, so requests are
        /// authorised.
        /// </summary>
        private const string KEY = "core-key";
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "mk-core-" + Guid.NewGuid().ToString("N"));
        private readonly SubjectManager m_subjects;
        private readonly SubjectContext m_subject;
        private readonly IClock m_clock = new SystemClock();

        public CoreTests()
        {
            Directory.CreateDirectory(m_dir);
            // Takes a subjects folder, the app settings file, a preferences factory, an archive
            // folder and a journal factory. Each journal is given stores for both delivery data
            // types.
            m_subjects = new SubjectManager(Path.Combine(m_dir, "Subjekty"), new AppSettingsPersistor(Path.Combine(m_dir, "app.settings")),
                path => new PreferencesPersistor(path), Path.Combine(m_dir, "Archiv"),
                path => new SqliteReceiptJournal(path, null, new IDeliveryDataStore[] { new EetDeliveryDataStore(), new PrireTraDeliveryDataStore() }));
            // ActiveContext is available only after Activate.
            SubjectInfo info = m_subjects.Create("Obchod");
            m_subjects.Activate(info.Id);
            m_subject = m_subjects.ActiveContext;
            Preferences preferences = m_subject.PreferencesStore.Current;
            // Cash rounding is turned on here, which the EET test relies on when 52.70 is rounded
            // to 53.
            preferences.IsVatPayer = true;
            preferences.PrintMode = PrintMode.DoNotPrint;
            preferences.IsCashRoundAmount = true;
        }

        public void Dispose()
        {
            // An IOException during cleanup is swallowed so that Dispose never fails a test.
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// A prireTra channel with the key given in plain: App's PrireTraDeliveryChannel reads the key through
        /// Windows DPAPI, which does not run here.
        /// </summary>
        private static DeliveryService CreateDeliveryService(ISubjectManager subjects, IClock clock, string url)
        {
            var channel = new TestPrireTraChannel(new PrireTraReceiptSender(), p => p.IsPrireTraEnabled,
                p => new PrireTraSenderConfiguration { ApiKey = KEY, ServerUrl = url });
            return new DeliveryService(subjects, clock, new[] { channel });
        }

        /// <summary>
        /// Gives each issued receipt an empty PrireTraDeliveryData.
        /// </summary>
        private sealed class TestPrireTraChannel : DeliveryChannel
        {
            public TestPrireTraChannel(IReceiptSender sender, Func<Preferences, bool> isEnabled, Func<Preferences, SenderConfiguration> create)
                : base(sender, isEnabled, create) { }

            public override DeliveryData CreateDeliveryData(ReceiptIssueContext context) => new PrireTraDeliveryData();
        }

        /// <summary>App's EET channel against the EET stand-in; the signing certificate lies in the user's personal store.</summary>
        [Fact]
        public void ReceiptService_IssuesIntoJournal_NumbersArchivesAndDeliversToEet()
        {
            using RSA key = RSA.Create(2048);
            using X509Certificate2 certificate = new CertificateRequest("CN=CZ00000019", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            // The self-signed certificate is added to the current user's personal store, where the
            // preference thumbprint finds it, and it is removed in finally.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            using var service = new EetStandInService(EetStandInService.FindFreePort());
            service.Start();
            // Environment variables are process-wide, so this one is cleared in finally.
            Environment.SetEnvironmentVariable("MIKROKASA_EET_URL", service.Url);
            try
            {
                Preferences preferences = m_subject.PreferencesStore.Current;
                preferences.IsEetEnabled = true;
                preferences.EetEnvironment = EetEnvironment.Playground;
                preferences.Eic = "CZ00000019";
                preferences.BusinessId = "11";
                preferences.CashRegisterId = "P1";
                preferences.EetCertificateThumbprint = certificate.Thumbprint;
                // This dialog fake answers null to every call.
                IDialogService dialogs = Fake<IDialogService>.Create((_, _) => null);
                var delivery = new DeliveryService(m_subjects, m_clock, new DeliveryChannel[] { new EetDeliveryChannel(new EetReceiptSender(), dialogs) });
                var receiptService = new ReceiptService(new FileTemplateProvider(), null,
                    new ReceiptArchiver(dialogs, Path.Combine(m_dir, "Archiv")), null, delivery, m_clock);
                // The number is read before issuing, because issuing advances it.
                string number = preferences.DisplayReceiptNumber;
                var revenue = new Revenue(number);
                // The items total 3 × 2.50 + 45.20 = 52.70.
                revenue.Add(new RevenueItem("Rohlík", 3, 2.50m, VatRate.Reduced));
                revenue.Add(new RevenueItem("Pivo", 1, 45.20m, VatRate.Basic));

                IssueResult result = receiptService.Issue(m_subject, revenue, new IssueOptions { PaymentMethod = PaymentMethod.Cash });

                Assert.Equal(IssueStatus.Issued, result.Status);
                Assert.Null(result.Message);
                // Delivery runs asynchronously, so the test waits up to 20 seconds for it.
                Assert.True(result.WaitForDelivery(TimeSpan.FromSeconds(20)));
                // Rounded by the preference: 52.70 -> 53 with a rounding row.
                Assert.Equal(53m, result.Receipt.Totals.TotalAmount);
                ReceiptData stored = m_subject.Journal.GetReceipt(result.Receipt.Id);
                Assert.Equal(number, stored.Number);
                Assert.Contains("Účtenka č. " + number, stored.ReceiptText);
                Assert.Contains("3x Rohlík 12 %  2,50 Kč", stored.ReceiptText);
                Assert.Contains("Uhrazeno hotově: 53,00 Kč", stored.ReceiptText);
                DeliveryRecord sent = Assert.Single(m_subject.Journal.GetDeliveries(result.Receipt.Id));
                Assert.Equal(DeliveryStatus.Delivered, sent.Status);
                Assert.Equal(53m, ((EetDeliveryData)sent.Data).TotalAmount);
                // The next number is saved and the revenue starts the next receipt with it.
                Assert.Equal(2, new PreferencesPersistor(Path.Combine(m_subject.Directory, SubjectManager.PREFERENCES_FILE_NAME)).Current.ReceiptNumberNumber);
                Assert.Equal(preferences.DisplayReceiptNumber, revenue.RevenueNumber);
                Assert.Empty(revenue.Items);
                Assert.Single(Directory.GetFiles(preferences.SaveReceiptPath));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIKROKASA_EET_URL", null);
                store.Remove(certificate);
            }
        }

        [Fact]
        public void ReceiptService_WithoutTemplate_FailsAndWritesNothing()
        {
            // The template provider is rooted at the empty test folder, so Uctenka.txt is missing.
            // The issue fails, the revenue keeps its item, and the number does not advance.
            var receiptService = new ReceiptService(new FileTemplateProvider(m_dir), null, null, null, null, m_clock);
            var revenue = new Revenue("1");
            revenue.Add(new RevenueItem("Čaj", 1, 30m, VatRate.Basic));

            IssueResult result = receiptService.Issue(m_subject, revenue, new IssueOptions { ReceiptNumber = "X1" });

            Assert.Equal(IssueStatus.Failed, result.Status);
            Assert.Contains("Uctenka.txt", result.Message);
            Assert.Single(revenue.Items);
            Assert.Equal(1, m_subject.PreferencesStore.Current.ReceiptNumberNumber);
        }

        [Fact]
        public void DeliveryService_SendsPendingDelivery_AndQueryReportsIt()
        {
            using PrireTraService service = PrireTraService.Start(0, KEY);
            m_subject.PreferencesStore.Current.IsPrireTraEnabled = true;
            // Issued while the channel points at a closed port: the delivery stays unsent.
            DeliveryService offline = CreateDeliveryService(m_subjects, m_clock, "http://127.0.0.1:" + ClosedPort() + "/");
            var revenue = new Revenue("7");
            revenue.Add(new RevenueItem("Káva", 2, 40m, VatRate.Basic));
            // ExternalId "POS-7" is the key that the /id query uses later.
            IssueResult result = new ReceiptService(new FileTemplateProvider(), null, null, null, offline, m_clock)
                .Issue(m_subject, revenue, new IssueOptions { ExternalId = "POS-7", Source = ReceiptSource.CommandLine });
            result.WaitForDelivery(TimeSpan.FromSeconds(20));
            // A temporary error (no server) leaves the delivery Pending for the retry.
            Assert.Equal(DeliveryStatus.Pending, m_subject.Journal.GetDeliveries(result.Receipt.Id).Single().Status);

            // The query processor uses the offline service, and the receipt is found by its
            // external id.
            var processor = new DeliveryQueryProcessor(m_subjects, offline, m_clock);
            ReceiptResult status = processor.Process(DeliveryQueryValidator.Validate(
                ReceiptRequestReader.Read(CommandLineParser.Parse(new[] { "/dotaz:stav", "/id:POS-7", "/subjekt:" + m_subject.Id, "/vystup:stav.ini" }), m_dir), m_subjects));
            Assert.True(status.Status == ReceiptResultStatus.Queried, string.Join("; ", status.Errors));
            Assert.Equal("7", status.Number);
            // The INI output includes a section for the prireTra delivery.
            Assert.Contains("[PrireTra]", ReceiptResultWriter.ToIni(status), StringComparison.OrdinalIgnoreCase);

            DeliveryService online = CreateDeliveryService(m_subjects, m_clock, service.Url);
            // A second service with the live URL sends the pending delivery, which changes its
            // status to Delivered.
            online.SendAllAsync().Wait(TimeSpan.FromSeconds(20));
            Assert.Equal(DeliveryStatus.Delivered, m_subject.Journal.GetDeliveries(result.Receipt.Id).Single().Status);
            ReceiptResult missing = processor.Process(DeliveryQueryValidator.Validate(
                ReceiptRequestReader.Read(CommandLineParser.Parse(new[] { "/dotaz:stav", "/id:NIC", "/subjekt:" + m_subject.Id, "/vystup:stav.ini" }), m_dir), m_subjects));
            // An unknown external id maps to the not-found exit code.
            Assert.Equal(ReceiptResult.EXIT_CODE_NOT_FOUND, missing.ExitCode);
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign a free port. Stopping the listener releases that
        /// port, so connections to it are normally refused.
        /// </summary>
        private static int ClosedPort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void CommandLine_ReadsItemsFromIniAndParameters_AndReportsBadValues()
        {
            string ini = Path.Combine(m_dir, "uctenka.ini");
            // The file is written in code page 1250 and declares Kodovani=Windows1250. Section
            // Polozka2 comes before Polozka1, yet the items come out as Polozka1 then Polozka2,
            // and their total is 2 × 30 + 25.50 = 85.50.
            File.WriteAllText(ini, "[Uctenka]\r\nKodovani=Windows1250\r\nSubjekt=" + m_subject.Id + "\r\nRezim=Tichy\r\n[Polozka2]\r\nNazev=Čaj\r\nCena=25,50\r\nSazba=Reduced\r\n[Polozka1]\r\nNazev=Káva\r\nMnozstvi=2\r\nCena=30\r\n",
                Encoding.GetEncoding(1250));
            // The relative file name is resolved against m_dir.
            ReceiptRequestValidation fromIni = ReceiptRequestValidator.Validate(ReceiptRequestReader.Read(CommandLineParser.Parse(new[] { "uctenka.ini" }), m_dir), m_subjects);
            Assert.True(fromIni.IsValid, string.Join("; ", fromIni.Errors));
            Assert.Equal(new[] { "Káva", "Čaj" }, fromIni.Items.Select(i => i.Name));
            Assert.Equal(85.50m, fromIni.Items.Sum(i => i.Total));

            ReceiptRequestValidation fromArgs = ReceiptRequestValidator.Validate(ReceiptRequestReader.Read(CommandLineParser.Parse(
                new[] { "/subjekt:" + m_subject.Id, "/rezim:tichy", "/nazev:Pivo", "/cena:45" })), m_subjects);
            Assert.True(fromArgs.IsValid, string.Join("; ", fromArgs.Errors));
            // An item without /sazba gets the Basic rate.
            Assert.Equal(VatRate.Basic, Assert.Single(fromArgs.Items).VatRate);

            // Each bad value produces an error that names its parameter: a non-numeric price, an
            // unknown rate and an unknown parameter.
            ReceiptRequestReadResult bad = ReceiptRequestReader.Read(CommandLineParser.Parse(new[] { "/subjekt:" + m_subject.Id, "/cena:abc", "/sazba:X", "/neznamy:1" }));
            ReceiptRequestValidation invalid = ReceiptRequestValidator.Validate(bad, m_subjects);
            Assert.False(invalid.IsValid);
            Assert.Contains(invalid.Errors, e => e.Contains("/cena") && e.Contains("abc"));
            Assert.Contains(invalid.Errors, e => e.Contains("/sazba"));
            Assert.Contains(invalid.Errors, e => e.Contains("/neznamy"));

            ReceiptResult result = ReceiptResult.InvalidInput(invalid.Errors);
            Assert.Equal(ReceiptResult.EXIT_CODE_INVALID_INPUT, result.ExitCode);
            string output = Path.Combine(m_dir, "vysledek.ini");
            // The result is written in code page 852 and read back the same way, which needs the
            // code-pages provider registered at module load.
            ReceiptResultWriter.Write(result, output, FileEncoding.Cp852);
            string written = File.ReadAllText(output, Encoding.GetEncoding(852));
            Assert.Contains("ChybnyVstup", written);
            Assert.Contains("abc", written);
        }

        [Fact]
        public void SpaydBuilder_BuildsPaymentText()
        {
            string spayd = SpaydBuilder.Build(new SpaydModel
            {
                Iban = "CZ65 0800 0000 1920 0014 5399", TotalPrice = 1234.5m, VariableSymbol = "2024-000123456789",
                SpecificSymbol = "12345678901", Name = "Obchod*U lípy"
            }, "Účtenka 7");
            // In the expected text, spaces are removed from the IBAN and the amount has two
            // decimals. RF keeps only the digits of the variable symbol, RN drops the '*', and
            // X-VS keeps the last ten digits of that symbol.
            Assert.Equal("SPD*1.0*ACC:CZ6508000000192000145399*AM:1234.50*CC:CZK*RF:2024000123456789*RN:ObchodU lípy*MSG:Účtenka 7*X-VS:0123456789*", spayd);
        }
    }
}
