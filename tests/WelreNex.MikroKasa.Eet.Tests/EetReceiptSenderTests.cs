using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using EetService;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Eet;
using Xunit;

namespace WelreNex.MikroKasa.Eet.Tests
{
    /// <summary>The EET stand-in on a free loopback port; MIKROKASA_EET_URL points the client at it.</summary>
    public sealed class EetStandInFixture : IDisposable
    {
        /// <summary>
        /// xUnit builds this once for the class through IClassFixture; the service is started
        /// before its URL is published in the variable.
        /// </summary>
        public EetStandInFixture()
        {
            Service = new EetStandInService(EetStandInService.FindFreePort());
            Service.Start();
            Environment.SetEnvironmentVariable("MIKROKASA_EET_URL", Service.Url);
        }

        public EetStandInService Service { get; }

        public void Dispose()
        {
            // The variable is cleared first and the service stopped after it.
            Environment.SetEnvironmentVariable("MIKROKASA_EET_URL", null);
            Service.Dispose();
        }
    }

    public sealed class EetReceiptSenderTests : IClassFixture<EetStandInFixture>
    {
        /// <summary>
        /// This value is both the CN of s_certificate and the Eic of Receipt(), so a lookup by EIC
        /// finds that certificate.
        /// </summary>
        private const string DIC = "CZ00000019";
        // The stand-in reads the taxpayer's DIC from the certificate's CN.
        private static readonly X509Certificate2 s_certificate = MakeCertificate(DIC, DateTime.Now.AddDays(-1), DateTime.Now.AddYears(1));

        /// <summary>
        /// The thumbprint lookup is an exact, case-sensitive string comparison. The EIC lookup is a
        /// substring match on the subject, so "CZ00000019" matches "CN=CZ00000019".
        /// </summary>
        private sealed class MemoryStore : IEetCertificateStore
        {
            private readonly X509Certificate2[] m_certificates;

            public MemoryStore(params X509Certificate2[] certificates)
            {
                m_certificates = certificates;
            }

            public X509Certificate2 FindByThumbprint(string thumbprint) =>
                m_certificates.FirstOrDefault(c => c.Thumbprint == thumbprint);

            public IReadOnlyList<X509Certificate2> FindByEic(string eic) =>
                m_certificates.Where(c => c.Subject.Contains(eic)).ToList();
        }

        /// <summary>
        /// Self-signed 2048-bit RSA certificate; the caller sets the validity window, which lets
        /// one test make valid, expiring and expired certificates.
        /// </summary>
        private static X509Certificate2 MakeCertificate(string cn, DateTime notBefore, DateTime notAfter)
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=" + cn, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return request.CreateSelfSigned(notBefore, notAfter);
            }
        }

        /// <summary>
        /// The Playground environment here is what the first test expects to come back with IsTest
        /// set.
        /// </summary>
        private static EetDeliveryData Receipt() => new EetDeliveryData
        {
            Environment = EetEnvironment.Playground,
            Eic = DIC,
            UnitId = "11",
            CashRegisterId = "Pokl/1",
            SerialNumber = "2026/0001",
            RevenueTime = DateTimeOffset.Now,
            TotalAmount = 123.45m,
        };

        /// <summary>
        /// With an empty store argument the store holds only s_certificate. attempts is the count
        /// of earlier attempts put on the record, and thumbprint becomes the configured
        /// CertificateThumbprint. The ReceiptData is empty, so every receipt field the tests vary
        /// travels in the record's Data.
        /// </summary>
        private static SendResult Send(EetDeliveryData data, int attempts = 0, string thumbprint = null, params X509Certificate2[] store)
        {
            EetReceiptSender sender = new EetReceiptSender(new EetCertificateResolver(new MemoryStore(store.Length == 0 ? new[] { s_certificate } : store)));
            DeliveryRecord record = new DeliveryRecord { Target = DeliveryTarget.Eet, Data = data, Attempts = attempts };
            return sender.Send(new ReceiptData(), record, new EetSenderConfiguration { CertificateThumbprint = thumbprint }, CancellationToken.None);
        }

        /// <summary>
        /// Enumerable.Last throws if the result has no attempts, so a test using this expects at
        /// least one attempt to be recorded.
        /// </summary>
        private static EetAttemptData LastAttempt(SendResult result) => ((EetDeliveryData)result.Data).Attempts.Last();

        [Fact]
        public void Receipt_IsConfirmedWithFiscalCode()
        {
            // No thumbprint is given, so the certificate can only be found by the receipt's EIC.
            SendResult result = Send(Receipt());
            Assert.Equal(SendStatus.Delivered, result.Status);
            Assert.Null(result.Warning);
            EetDeliveryData data = (EetDeliveryData)result.Data;
            // The fiscal code is expected both as Response and in Pok.
            Assert.Equal(result.Response, data.Pok);
            Assert.True(data.IsTest);
            Assert.Equal(s_certificate.Thumbprint, data.CertificateThumbprint);
            EetAttemptData attempt = LastAttempt(result);
            Assert.Equal(EetAttemptResult.Confirmed, attempt.Result);
            Assert.True(attempt.IsFirstSending);
            Assert.NotNull(attempt.MessageUuid);
            Assert.False(string.IsNullOrEmpty(attempt.GlobalTransactionId));
        }

        [Fact]
        public void VerificationMode_IsProcessedWithoutFiscalCode_AndKeepsWarnings()
        {
            // A zero total as the connection test sends; the DIC differs from the certificate's,
            // which EET answers with warning 1.
            EetDeliveryData receipt = Receipt();
            receipt.IsVerification = true;
            receipt.TotalAmount = 0m;
            receipt.Eic = "CZ12345679";

            // The thumbprint must be given here: by EIC "CZ12345679" the store finds nothing,
            // because the only subject is "CN=CZ00000019".
            SendResult result = Send(receipt, thumbprint: s_certificate.Thumbprint);

            Assert.Equal(SendStatus.Delivered, result.Status);
            // A verification send is delivered without a fiscal code, yet it still records
            // ReceivedAt.
            Assert.Null(result.Response);
            Assert.Null(((EetDeliveryData)result.Data).Pok);
            Assert.NotNull(((EetDeliveryData)result.Data).ReceivedAt);
            EetAttemptData attempt = LastAttempt(result);
            Assert.Equal(EetAttemptResult.Verified, attempt.Result);
            Assert.Equal(1, Assert.Single(attempt.Warnings).Code);
        }

        [Fact]
        public void Rejection_Code8IsRetriedUpToLimit_OtherCodesArePermanent()
        {
            // A taxpayer delegating to itself: EET code 8 (data error).
            EetDeliveryData receipt = Receipt();
            // The receipt names its own DIC as the delegating taxpayer.
            receipt.DelegatingEic = DIC;

            SendResult first = Send(receipt);
            Assert.Equal(SendStatus.TemporaryError, first.Status);
            Assert.Contains("(kód 8)", first.ErrorMessage);
            Assert.Equal(EetAttemptResult.Rejected, LastAttempt(first).Result);
            Assert.Equal(8, LastAttempt(first).ErrorCode);
            Assert.True(LastAttempt(first).IsFirstSending);

            // With MAX_ERROR_8_ATTEMPTS - 1 earlier attempts on the record, this send is the last
            // allowed one. The message is expected to mention 5 attempts, so the test assumes the
            // limit is 5.
            SendResult last = Send(receipt, attempts: EetReceiptSender.MAX_ERROR_8_ATTEMPTS - 1);
            Assert.Equal(SendStatus.PermanentError, last.Status);
            Assert.Contains("ani po 5 pokusech", last.ErrorMessage);
            Assert.False(LastAttempt(last).IsFirstSending);

            // A DIC of the right form but a wrong check digit: code 6, permanent at once.
            receipt = Receipt();
            // This differs from the certificate's DIC only in the last digit. The EIC lookup would
            // miss it, so the thumbprint is passed.
            receipt.Eic = "CZ00000018";
            SendResult wrongDic = Send(receipt, thumbprint: s_certificate.Thumbprint);
            Assert.Equal(SendStatus.PermanentError, wrongDic.Status);
            Assert.StartsWith("EET účtenku odmítlo (kód 6): ", wrongDic.ErrorMessage);
        }

        [Fact]
        public void InvalidData_IsRejectedBeforeSending()
        {
            EetDeliveryData receipt = Receipt();
            // Each change breaks a rule of the kind TrzbaValidator checks. UnitId 0 is below 1,
            // and "|" is outside the allowed characters and is also the PKP separator.
            // decimal.Round(1.005m, 2) gives 1.00, not 1.005.
            receipt.UnitId = "0";
            receipt.SerialNumber = "2026|1";
            receipt.TotalAmount = 1.005m;

            SendResult result = Send(receipt);

            Assert.Equal(SendStatus.PermanentError, result.Status);
            Assert.StartsWith("Údaje účtenky pro EET nejsou platné:", result.ErrorMessage);
            EetAttemptData attempt = LastAttempt(result);
            Assert.Equal(EetAttemptResult.InvalidData, attempt.Result);
            // A null MessageUuid is expected because the attempt ends before any message is built.
            Assert.Null(attempt.MessageUuid);

            // A non-numeric unit id is expected to be reported by the field name id_jednotky.
            receipt.UnitId = "12a";
            Assert.Contains("id_jednotky", Send(receipt).ErrorMessage);
        }

        [Fact]
        public void NoServer_IsNetworkFailureAndTemporary()
        {
            // The fixture's URL is saved here and put back in finally, since the variable is
            // shared by every test in the class.
            string url = Environment.GetEnvironmentVariable("MIKROKASA_EET_URL");
            // The URL points at a port from FindFreePort, where nothing is expected to listen, so
            // the connection fails.
            Environment.SetEnvironmentVariable("MIKROKASA_EET_URL", "http://127.0.0.1:" + EetStandInService.FindFreePort() + "/eet/services/EETServiceSOAP/v3");
            try
            {
                SendResult result = Send(Receipt());

                Assert.Equal(SendStatus.TemporaryError, result.Status);
                Assert.StartsWith("EET není dostupné:", result.ErrorMessage);
                Assert.Equal(EetAttemptResult.NetworkFailure, LastAttempt(result).Result);
                Assert.Null(((EetDeliveryData)result.Data).Pok);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIKROKASA_EET_URL", url);
            }
        }

        [Fact]
        public void CertificateResolver_ReportsStates()
        {
            // The time is captured once and given to the resolver as its clock, so the states
            // below are computed against one fixed instant.
            DateTime now = DateTime.Now;
            X509Certificate2 valid = MakeCertificate(DIC, now.AddDays(-1), now.AddYears(1));
            // A certificate ending in 10 days is expected to count as Expiring, one ending in a
            // year as Valid, and one that ended yesterday as Expired.
            X509Certificate2 expiring = MakeCertificate(DIC, now.AddDays(-1), now.AddDays(10));
            X509Certificate2 expired = MakeCertificate(DIC, now.AddDays(-60), now.AddDays(-1));
            // Reloading from RawData keeps only the public certificate, so the copy has no private
            // key. Its CN differs from DIC, so no EIC lookup for DIC finds it.
            X509Certificate2 noKey = X509CertificateLoader.LoadCertificate(MakeCertificate("CZ12345679", now.AddDays(-1), now.AddYears(1)).RawData);
            EetCertificateResolver resolver = new EetCertificateResolver(new MemoryStore(valid, expiring, expired, noKey), () => now);

            Assert.Equal(EetCertificateState.Valid, resolver.Check(valid.Thumbprint, out _));
            // A lowercase thumbprint is still found. MemoryStore compares with ==, so the resolver
            // must normalise case before it looks up.
            Assert.Equal(EetCertificateState.Expiring, resolver.Check(expiring.Thumbprint.ToLowerInvariant(), out _));
            Assert.Equal(EetCertificateState.Expired, resolver.Check(expired.Thumbprint, out _));
            Assert.Equal(EetCertificateState.NoPrivateKey, resolver.Check(noKey.Thumbprint, out _));
            // A spaced, unknown thumbprint is expected to give NotFound, not an exception.
            Assert.Equal(EetCertificateState.NotFound, resolver.Check("AB CD 12", out _));

            // An expired certificate on the receipt falls through to the configured one.
            EetCertificateResolution resolution = resolver.Resolve(expired.Thumbprint, expiring.Thumbprint, null);
            Assert.Equal(EetCertificateSource.Configuration, resolution.Source);
            Assert.Same(expiring, resolution.Certificate);
            // By EIC the usable certificate with the latest end of validity wins.
            Assert.Same(valid, resolver.Resolve(null, null, DIC).Certificate);

            // When both routes fail, Problem is expected to hold the reason from each: the missing
            // key on the thumbprint route and no match on the EIC route.
            resolution = resolver.Resolve(noKey.Thumbprint, null, "CZ99999999");
            Assert.False(resolution.IsFound);
            Assert.Contains("nemá privátní klíč", resolution.Problem);
            Assert.Contains("Podle EIC CZ99999999 nebyl v úložišti nalezen žádný certifikát.", resolution.Problem);

            // The sender asks the user to pick a certificate and records no attempt.
            SendResult result = Send(Receipt(), store: expired);
            Assert.Equal(SendStatus.ActionRequired, result.Status);
            Assert.Contains("Podle EIC CZ00000019 nebyl nalezen platný certifikát s privátním klíčem.", result.ErrorMessage);
        }
    }
}
