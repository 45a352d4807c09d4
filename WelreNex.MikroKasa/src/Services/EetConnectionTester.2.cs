/*
 * Tests the EET connection by sending a verification message through an IReceiptSender and turns
 * the outcome into user-facing text with success and warning flags. TestAsync builds the
 * verification data from the preferences and wraps it in a delivery record with a new id. It then
 * runs the synchronous Send on the thread pool under a 30-second cancellation token. Afterwards it
 * reads the last attempt in the returned data to choose between success, a rejection with an error
 * code, and a generic failure. Exceptions thrown while sending become failure results instead of
 * propagating to the caller.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Eet;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Výsledek vyzkoušení spojení s EET: úspěch, srozumitelný popis pro uživatele a příznak varování.
    /// </summary>
    public sealed class EetConnectionTestResult
    {
        /// <summary>
        /// hasWarnings defaults to false, so callers that only report success or failure can omit
        /// it.
        /// </summary>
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

    /// <summary>
    /// Vyzkoušení spojení s EET: odešle ověřovací zprávu (kód 0 znamená, že vše proběhlo správně)
    /// a výsledek popíše pro uživatele.
    /// </summary>
    public sealed class EetConnectionTester : IEetConnectionTester
    {
        /// <summary>Sériové číslo ověřovací zprávy.</summary>
        public const string SERIAL_NUMBER = "OVERENI-SPOJENI";

        /// <summary>
        /// Whether the limit actually interrupts a send depends on the sender observing the token
        /// passed to Send.
        /// </summary>
        private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Both parameters are optional. When omitted, a default EET sender is used and the clock
        /// is local DateTime.Now, which becomes RevenueTime.
        /// </summary>
        public EetConnectionTester(IReceiptSender sender = null, Func<DateTime> now = null)
        {
            m_sender = sender ?? new EetReceiptSender(null, null, null, null);
            m_now = now ?? (Func<DateTime>)(() => DateTime.Now);
        }

        public async Task<EetConnectionTestResult> TestAsync(Preferences preferences, string subjectDirectory)
        {
            if (preferences == null) { throw new ArgumentNullException("preferences"); }
            // Each text preference goes through NullIfEmpty, so blank values are sent as null and
            // the rest are trimmed. The multiple-taxpayers flag is sent only as true or null,
            // never false.
            EetDeliveryData data = new EetDeliveryData
            {
                Environment = preferences.EetEnvironment,
                // Ověřovací zpráva; tržba se neeviduje.
                IsVerification = true,
                Eic = NullIfEmpty(preferences.Eic),
                DelegatingEic = NullIfEmpty(preferences.EetDelegatingEic),
                IsMultipleTaxpayers = preferences.IsEetMultipleTaxpayers ? (bool?)true : null,
                UnitId = NullIfEmpty(preferences.BusinessId),
                CashRegisterId = NullIfEmpty(preferences.CashRegisterId),
                SerialNumber = SERIAL_NUMBER,
                RevenueTime = EetTime.FromLocal(m_now()),
                TotalAmount = 0
            };
            // A new Guid per test gives every verification its own receipt id, also used for the
            // ReceiptData passed to Send.
            DeliveryRecord record = new DeliveryRecord
            {
                ReceiptId = Guid.NewGuid(),
                Target = DeliveryTarget.Eet,
                Data = data
            };
            EetSenderConfiguration configuration = new EetSenderConfiguration
            {
                CertificateThumbprint = NullIfEmpty(preferences.EetCertificateThumbprint),
                // Protokol komunikace se ukládá do adresáře subjektu.
                LogFilePath = string.IsNullOrEmpty(subjectDirectory) ? null : System.IO.Path.Combine(subjectDirectory, "eet.log")
            };
            // Any environment other than Playground is labelled as production in the message.
            string environment = preferences.EetEnvironment == EetEnvironment.Playground
                ? "Playground (testovací)" : "produkční";
            SendResult result;
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(s_timeout))
                {
                    // Task.Run keeps the blocking Send off the caller's thread. The token source
                    // is disposed only after the awaited send finishes.
                    result = await Task.Run(() =>
                        m_sender.Send(new ReceiptData { Id = record.ReceiptId }, record, configuration, timeout.Token));
                }
            }
            catch (OperationCanceledException)
            {
                // Timeouts are caught before the general handler so they get their own message.
                // TaskCanceledException also lands here because it derives from
                // OperationCanceledException.
                return new EetConnectionTestResult(false,
                    "Prostředí: " + environment + System.Environment.NewLine +
                    "Vypršel časový limit spojení s EET.");
            }
            catch (Exception ex)
            {
                return new EetConnectionTestResult(false,
                    "Prostředí: " + environment + System.Environment.NewLine +
                    "Spojení s EET selhalo: " + ex.Message);
            }
            // A null result, or data of another type, leaves attempt null. Only the last recorded
            // attempt is examined.
            EetDeliveryData resultData = result == null ? null : result.Data as EetDeliveryData;
            EetAttemptData attempt = resultData == null ? null
                : resultData.Attempts.LastOrDefault();
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            lines.Add("Prostředí: " + environment);
            // Only SendStatus.Completed counts as success. Any other status is a failure, even
            // when no error code is present.
            bool isValid = result != null && result.Status == SendStatus.Completed;
            if (isValid)
            {
                lines.Add("Spojení s EET je v pořádku – ověřovací zpráva byla zpracována (kód 0). Tržba se neevidovala.");
            }
            else if (attempt != null && attempt.ErrorCode != null)
            {
                lines.Add("EET zprávu odmítlo (kód " + attempt.ErrorCode + "): " + attempt.ErrorText);
            }
            else
            {
                // Falls back to the result's ErrorMessage and then to a fixed "unknown error"
                // text, so a null result still produces a message.
                lines.Add("Spojení nelze ověřit: " + ((result == null ? null : result.ErrorMessage) ?? "neznámá chyba."));
            }
            // Warnings are listed even for failed tests. For example, a success with two warnings
            // returns IsSuccess true and HasWarnings true, and adds a blank line, a header and two
            // warning lines.
            System.Collections.Generic.IList<EetWarningData> warnings = (attempt == null ? null : attempt.Warnings)
                ?? new System.Collections.Generic.List<EetWarningData>();
            bool hasWarnings = warnings.Count > 0;
            if (hasWarnings)
            {
                lines.Add(string.Empty);
                lines.Add("Varování:");
                lines.AddRange(warnings.Select((warning) => warning.ToString()));
            }
            string transactionId = attempt == null ? null : attempt.GlobalTransactionId;
            // The transaction id is appended after any warnings, and only when it is non-empty.
            if (!string.IsNullOrEmpty(transactionId))
            {
                lines.Add(string.Empty);
                lines.Add("Transaction id: " + transactionId);
            }
            // A success with no warnings and no transaction id yields two lines: the environment
            // and the confirmation.
            return new EetConnectionTestResult(isValid, string.Join(System.Environment.NewLine, lines), hasWarnings);
        }

        private static string NullIfEmpty(string value)
        {
            // "  ABC " becomes "ABC", while an empty or whitespace-only value becomes null.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private readonly IReceiptSender m_sender;
        private readonly Func<DateTime> m_now;
    }
}
