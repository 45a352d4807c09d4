/*
 * Checks EET connectivity by sending one verification message built from the stored preferences
 * through an IReceiptSender and turning the outcome into a readable Czech report. TestAsync fills
 * EET delivery data and a delivery record, runs the synchronous sender on a worker thread under a
 * 30-second cancellation, and maps cancellation or exceptions to failed results. Otherwise success
 * depends only on a Delivered status; the last attempt's error code, warnings and transaction id
 * are added as extra lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Eet;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// IsSuccess and HasWarnings are independent, so a successful test can still carry warnings.
    /// </summary>
    public sealed class EetConnectionTestResult
    {
        public EetConnectionTestResult(bool isSuccess, string message, bool hasWarnings = false)
        {
            IsSuccess = isSuccess;
            Message = message;
            HasWarnings = hasWarnings;
        }

        public bool IsSuccess { get; }
        public bool HasWarnings { get; }
        public string Message { get; }
    }

    public sealed class EetConnectionTester : IEetConnectionTester
    {
        /// <summary>
        /// Fixed serial number placed in every verification message.
        /// </summary>
        public const string SERIAL_NUMBER = "OVERENI-SPOJENI";
        private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(30);
        private readonly IReceiptSender m_sender;
        private readonly Func<DateTime> m_now;

        /// <summary>
        /// Without arguments the real EET sender and the local clock are used; both can be
        /// substituted.
        /// </summary>
        public EetConnectionTester(IReceiptSender sender = null, Func<DateTime> now = null)
        {
            m_sender = sender ?? new EetReceiptSender();
            m_now = now ?? (() => DateTime.Now);
        }

        public async Task<EetConnectionTestResult> TestAsync(Preferences preferences, string subjectDirectory)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }

            // Blank preference values are sent as null; the multiple-taxpayers flag is either true
            // or null, never false, and the amount is zero.
            EetDeliveryData data = new EetDeliveryData
            {
                Environment = preferences.EetEnvironment,
                IsVerification = true,
                Eic = NullIfEmpty(preferences.Eic),
                DelegatingEic = NullIfEmpty(preferences.EetDelegatingEic),
                IsMultipleTaxpayers = preferences.IsEetMultipleTaxpayers ? true : (bool?)null,
                UnitId = NullIfEmpty(preferences.BusinessId),
                CashRegisterId = NullIfEmpty(preferences.CashRegisterId),
                SerialNumber = SERIAL_NUMBER,
                RevenueTime = EetTime.FromLocal(m_now()),
                TotalAmount = 0m
            };
            // Each test uses a new receipt id, so two runs never share one.
            DeliveryRecord record = new DeliveryRecord
            {
                ReceiptId = Guid.NewGuid(),
                Target = DeliveryTarget.Eet,
                Data = data
            };
            // A log file in the subject directory is used only when that directory is given; an
            // empty thumbprint becomes null.
            EetSenderConfiguration configuration = new EetSenderConfiguration
            {
                CertificateThumbprint = NullIfEmpty(preferences.EetCertificateThumbprint),
                LogFilePath = string.IsNullOrEmpty(subjectDirectory) ? null : Path.Combine(subjectDirectory, EetFileLogger.FILE_NAME)
            };
            // Every environment other than Playground is labelled as production in the report.
            string environmentName = preferences.EetEnvironment == EetEnvironment.Playground
                ? "Playground (testovací)"
                : "produkční";
            SendResult result;
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(s_timeout))
                {
                    // Send is synchronous, so Task.Run keeps the caller's thread free; the timeout
                    // only ends the wait if the sender observes the token and throws
                    // OperationCanceledException.
                    result = await Task.Run(() => m_sender.Send(new ReceiptData { Id = record.ReceiptId },
                        record, configuration, timeout.Token));
                }
            }
            catch (OperationCanceledException)
            {
                return new EetConnectionTestResult(false,
                    "Prostředí: " + environmentName + Environment.NewLine + "Vypršel časový limit spojení s EET.");
            }
            catch (Exception exc)
            {
                return new EetConnectionTestResult(false,
                    "Prostředí: " + environmentName + Environment.NewLine + "Spojení s EET selhalo: " + exc.Message);
            }

            // A null result or data of another type leaves attempt null, and the report falls
            // through to the generic message.
            EetDeliveryData responseData = result?.Data as EetDeliveryData;
            EetAttemptData attempt = responseData?.Attempts.LastOrDefault();
            List<string> lines = new List<string> { "Prostředí: " + environmentName };
            // Success needs a Delivered status. Warnings are listed but do not make the test fail.
            bool isVerified = result != null && result.Status == SendStatus.Delivered;
            if (isVerified)
            {
                lines.Add("Spojení s EET je v pořádku – ověřovací zpráva byla zpracována (kód 0). Tržba se neevidovala.");
            }
            else if (attempt?.ErrorCode != null)
            {
                // A rejection is recognised by an error code on the last attempt only, not on
                // earlier ones.
                lines.Add("EET zprávu odmítlo (kód " + attempt.ErrorCode + "): " + attempt.ErrorText);
            }
            else
            {
                // Without a result or an error message the text ends with an unknown-error phrase.
                lines.Add("Spojení nelze ověřit: " + (result?.ErrorMessage ?? "neznámá chyba."));
            }

            // Warnings come only from the last attempt and are listed whatever the outcome, after
            // a blank line.
            IList<EetWarningData> warnings = attempt?.Warnings ?? new List<EetWarningData>();
            bool hasWarnings = warnings.Count > 0;
            if (hasWarnings)
            {
                lines.Add(string.Empty);
                lines.Add("Varování:");
                lines.AddRange(warnings.Select(warning => warning.ToString()));
            }
            string globalTransactionId = attempt?.GlobalTransactionId;
            // An empty or missing transaction id adds no line.
            if (!string.IsNullOrEmpty(globalTransactionId))
            {
                lines.Add(string.Empty);
                lines.Add("Transaction id: " + globalTransactionId);
            }

            return new EetConnectionTestResult(isVerified, string.Join(Environment.NewLine, lines), hasWarnings);
        }

        /// <summary>
        /// Whitespace-only text becomes null and other text is trimmed, for example "  ABC " gives
        /// "ABC".
        /// </summary>
        private static string NullIfEmpty(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
