/*
 * Checks the connection tests behind the settings window against EET and PrireTra services run
 * locally by the test. The EET check signs with a self-signed certificate found through a small
 * in-memory store and reaches the service through the MIKROKASA_EET_URL variable, which the test
 * sets and clears. Both checks cover success, rejection and an unreachable server after Stop. The
 * shared test collection keeps xUnit from running these tests in parallel with others in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using EetService;
using WelreNex.MikroKasa.Eet;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.PrireTra;
using WelreNex.MikroKasa.Services;
using WelreNex.MikroKasa.Stubs;
using Xunit;

namespace WelreNex.MikroKasa.Tests
{
    /// <summary>Ověření spojení z okna Nastavení proti náhradním službám na 127.0.0.1.</summary>
    [Collection("StandIns")]
    public sealed class PrefConnectionTests
    {
        [Fact]
        public async Task EetConnection_VerifiedRejectedOrUnreachable()
        {
            using RSA key = RSA.Create(2048);
            using X509Certificate2 certificate = new CertificateRequest("CN=CZ1212121218", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            var tester = new EetConnectionTester(new EetReceiptSender(new EetCertificateResolver(new CertificateStore(certificate))));
            var preferences = new Preferences { Eic = "CZ1212121218", BusinessId = "11", CashRegisterId = "P1", EetCertificateThumbprint = certificate.Thumbprint };
            string directory = Path.Combine(Path.GetTempPath(), "mk-pref-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);

            using var service = new EetStandInService(EetStandInService.FindFreePort());
            service.Start();
            Environment.SetEnvironmentVariable("MIKROKASA_EET_URL", service.Url);
            try
            {
                EetConnectionTestResult verified = await tester.TestAsync(preferences, directory);
                Assert.True(verified.IsSuccess && !verified.HasWarnings, verified.Message);

                // jiné (platné) DIČ než v certifikátu: ověřeno s varováním
                preferences.Eic = "CZ00000019";
                EetConnectionTestResult warned = await tester.TestAsync(preferences, directory);
                Assert.True(warned.IsSuccess && warned.HasWarnings, warned.Message);

                preferences.Eic = "CZ1212121219";
                EetConnectionTestResult rejected = await tester.TestAsync(preferences, directory);
                Assert.False(rejected.IsSuccess);
                // Changing the last digit of the EIC makes the service reject the message with
                // code 6.
                Assert.Contains("EET zprávu odmítlo (kód 6)", rejected.Message);

                service.Stop();
                preferences.Eic = "CZ1212121218";
                EetConnectionTestResult unreachable = await tester.TestAsync(preferences, directory);
                Assert.False(unreachable.IsSuccess);
                Assert.DoesNotContain("odmítlo", unreachable.Message);
            }
            finally
            {
                // Cleared in finally, so later tests are not sent to a stopped service.
                Environment.SetEnvironmentVariable("MIKROKASA_EET_URL", null);
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public async Task PrireTraConnection_KeyCheckedByService()
        {
            using PrireTraService service = PrireTraService.Start(0, "klic-1");
            var tester = new PrireTraConnectionTester(() => new PrireTraClient(service.Url, null));

            // Surrounding spaces are trimmed before the key is checked, and a blank key yields a
            // prompt to enter one.
            Assert.True((await tester.TestAsync(" klic-1 ")).IsSuccess);
            Assert.Contains("(HTTP 401)", (await tester.TestAsync("jiny-klic")).Message);
            Assert.StartsWith("Zadejte", (await tester.TestAsync(" ")).Message);
            service.Stop();
            PrireTraConnectionTestResult down = await tester.TestAsync("klic-1");
            Assert.False(down.IsSuccess);
            Assert.StartsWith("Server prireTra neodpověděl", down.Message);
        }

        private sealed class CertificateStore : IEetCertificateStore
        {
            private readonly X509Certificate2 m_certificate;

            public CertificateStore(X509Certificate2 certificate)
            {
                m_certificate = certificate;
            }

            public X509Certificate2 FindByThumbprint(string thumbprint)
            {
                // Thumbprints compare without regard to case; any other thumbprint gives null.
                return string.Equals(thumbprint, m_certificate.Thumbprint, StringComparison.OrdinalIgnoreCase) ? m_certificate : null;
            }

            public IReadOnlyList<X509Certificate2> FindByEic(string eic)
            {
                // Returns the one certificate for every EIC, including the changed ones the test
                // uses.
                return new[] { m_certificate };
            }
        }
    }
}
