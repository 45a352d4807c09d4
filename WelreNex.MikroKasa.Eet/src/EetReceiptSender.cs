/*
 * Sends one receipt through the EET library and turns the outcome into a delivery status. Send
 * works on a copy of the record's EET data: it maps the data to a Trzba and validates it, resolves
 * a signing certificate, and calls a cached client synchronously. ConvertResult then records the
 * attempt on that copy and chooses Delivered, TemporaryError or PermanentError; ConvertRejected
 * handles rejection codes. ApplyAttempt is the single place where an attempt is appended and the
 * record's summary fields are overwritten. Each finished send is logged with its attempt number,
 * UUID and transaction id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelreNex.EET;
using WelreNex.EET.Logging;
using WelreNex.EET.Models;
using WelreNex.EET.Validation;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// The EET delivery channel: sends a converted receipt to the receipt-recording service and
    /// turns the service's answer into the delivery status of a <see cref="DeliveryRecord"/>.
    /// </summary>
    public sealed class EetReceiptSender : IReceiptSender
    {
        /// <summary>
        /// Chooses the signing certificate from the record's thumbprint, the configured thumbprint
        /// or the EIC.
        /// </summary>
        private readonly EetCertificateResolver m_certificateResolver;
        /// <summary>
        /// Supplies an IEetClient per environment and certificate, so connections are not rebuilt
        /// on every send.
        /// </summary>
        private readonly EetClientCache m_clients;
        /// <summary>
        /// Builds a logger from the configured log path; it is called through CreateLoggerSafe, so
        /// a failing factory never stops a send.
        /// </summary>
        private readonly Func<string, IEetLogger> m_createLogger;
        /// <summary>
        /// Clock used for SentAt and passed to the default resolver, so tests can fix both.
        /// </summary>
        private readonly Func<DateTime> m_now;

        /// <summary>
        /// Compared with the 1-based attempt number, which includes the current attempt. With four
        /// earlier attempts, this one is number 5, so a code 8 rejection becomes permanent.
        /// </summary>
        public const int MAX_ERROR_8_ATTEMPTS = 5;

        /// <param name="certificateResolver">Hledání certifikátu pro podpis (výchozí nový <see cref="EetCertificateResolver"/>).</param>
        /// <param name="clients">Cache klientů EET (výchozí nová).</param>
        /// <param name="createLogger">Tvůrce loggeru pro cestu z nastavení (výchozí <see cref="EetFileLogger.Create"/>).</param>
        /// <param name="now">Aktuální čas (v testech pevný).</param>
        public EetReceiptSender(EetCertificateResolver certificateResolver = null, EetClientCache clients = null, Func<string, IEetLogger> createLogger = null, Func<DateTime> now = null)
        {
            // Assigned first because the default certificate resolver on the next line is built
            // with the same clock.
            m_now = now ?? (() => DateTime.Now);
            m_certificateResolver = certificateResolver ?? new EetCertificateResolver(now: m_now);
            m_clients = clients ?? new EetClientCache(null);
            m_createLogger = createLogger ?? EetFileLogger.Create;
        }

        public DeliveryTarget Target
        {
            get { return DeliveryTarget.Eet; }
        }

        public SendResult Send(ReceiptData receipt, DeliveryRecord delivery, SenderConfiguration configuration, CancellationToken cancellationToken)
        {
            if (delivery == null) throw new ArgumentNullException("delivery");
            // A null configuration, or one of another sender's type, falls back to default EET
            // settings.
            EetSenderConfiguration config = configuration as EetSenderConfiguration ?? new EetSenderConfiguration();
            EetDeliveryData data = delivery.Data as EetDeliveryData;
            if (data == null)
            {
                // Without EET data there is nothing that could be converted and sent.
                return SendResult.ActionRequired("K účtence chybí údaje pro EET – připraví se znovu při odeslání z okna Neodeslané účtenky nebo Odeslat nyní.");
            }

            // The attempt is recorded on this copy, and the copy is what the SendResult carries
            // back.
            EetDeliveryData snapshot = data.Copy();
            // Created before validation so that invalid data and certificate problems are logged
            // too.
            IEetLogger logger = CreateLoggerSafe(config.LogFilePath);

            // After any previous attempt the tax office may already have the receipt, so the
            // next attempt is a re-sending instead of a first sending.
            bool isRetry = delivery.Attempts > 0;
            // SentAt is taken before mapping and the network call, so it marks the start of the
            // attempt.
            EetAttemptData attemptData = new EetAttemptData
            {
                IsFirstSending = !isRetry,
                SentAt = m_now(),
            };

            Trzba trzba;
            try
            {
                // ToTrzba throws EetValidationException when UnitId is not an unsigned integer, so
                // that case also reaches the catch below.
                trzba = EetTrzbaMapper.ToTrzba(snapshot);
                // Validate before there is anything to sign: a broken required field would be
                // rejected by the receiver only after a pointless round trip.
                TrzbaValidator.ValidateOrThrow(trzba);
            }
            catch (EetValidationException exception)
            {
                string text = "Údaje účtenky pro EET nejsou platné: " + string.Join(" ", exception.Errors);
                logger.LogError("Účtenka {Number}: {Message}", snapshot.SerialNumber, text);
                attemptData.Result = EetAttemptResult.InvalidData;
                attemptData.ErrorText = text;
                // Invalid data is stored as a failed attempt and is never retried, because
                // resending the same data cannot succeed.
                ApplyAttempt(snapshot, attemptData, false);
                return SendResult.PermanentError(text, snapshot);
            }

            // When no certificate is found, the method returns before any attempt is recorded, and
            // the result carries no data copy.
            EetCertificateResolution resolution = m_certificateResolver.Resolve(snapshot.CertificateThumbprint, config.CertificateThumbprint, snapshot.Eic);
            if (!resolution.IsFound)
            {
                logger.LogWarning("Účtenka {Number}: {Problem}", snapshot.SerialNumber, resolution.Problem);
                return SendResult.ActionRequired(resolution.Problem + (string.IsNullOrEmpty(config.CertificateNotFoundHint) ? "" : " " + config.CertificateNotFoundHint) + " Vyberte certifikát v okně Neodeslané účtenky (Změnit certifikát) nebo v Nastavení (záložka EET).");
            }
            // The resolved thumbprint is saved on the record, so later retries sign with the same
            // certificate.
            snapshot.CertificateThumbprint = resolution.Certificate.Thumbprint;
            attemptData.CertificateThumbprint = resolution.Certificate.Thumbprint;

            EetSendResult sendResult;
            try
            {
                IEetClient client = m_clients.Get(snapshot.Environment, resolution.Certificate, config.LogFilePath, () => logger);
                // The retry flag goes to the library, so a resend is not marked as a first
                // sending.
                SendOptions options = new SendOptions(snapshot.IsVerification, isRetry);
                // Runs the async call on the thread pool and blocks until it finishes, because
                // Send itself is synchronous.
                sendResult = Task.Run(() => client.SendAsync(trzba, options, cancellationToken), cancellationToken).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Every OperationCanceledException leaves Send without recording an attempt,
                // including one not caused by this token.
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is wrapped as a network failure with no UUID, no transaction
                // id and no warnings, so it ends as a temporary error.
                sendResult = new EetSendResultNetworkFailure(Guid.Empty, null, new EetWarning[0], exception);
            }

            // The attempt number is 1-based and counts this attempt.
            SendResult result = ConvertResult(sendResult, snapshot, attemptData, delivery.Attempts + 1);

            // Every attempt and its result are written to the log.
            logger.LogInformation(
                "Účtenka {Number} ({Environment}, pokus {Attempt}, UUID {MessageUuid}, transaction id {Gtid}): {Status} {Detail}",
                snapshot.SerialNumber, snapshot.Environment, delivery.Attempts + 1, attemptData.MessageUuid, attemptData.GlobalTransactionId, result.Status, result.ErrorMessage ?? result.Response ?? "");
            if (result.Warning != null)
            {
                logger.LogWarning("Účtenka {Number}: {Warning}", snapshot.SerialNumber, result.Warning);
            }

            return result;
        }

        /// <summary>Přepíše výsledek knihovny EET do výsledku dodání a zpatky do dat (rozpracovaná kopie <paramref name="data"/>).</summary>
        internal static SendResult ConvertResult(EetSendResult result, EetDeliveryData data, EetAttemptData attempt, int attemptNumber)
        {
            // Guid.Empty, as used for the wrapped exceptions in Send, is stored as null rather
            // than as a zero UUID.
            attempt.MessageUuid = result.MessageUuid == Guid.Empty ? (Guid?)null : result.MessageUuid;
            attempt.GlobalTransactionId = result.GlobalTransactionId;
            // A null warning list from the library is treated as empty.
            attempt.Warnings = (result.Warnings ?? new EetWarning[0]).Select(warning => new EetWarningData(warning.Code, warning.Text)).ToList();
            string warningText = FormatWarnings(attempt.Warnings);

            switch (result)
            {
                case EetSendResultConfirmed confirmed:
                    attempt.Result = EetAttemptResult.Confirmed;
                    // ApplyAttempt clears Pok before the new code is set on the next line. Failure
                    // paths pass false and keep a Pok from an earlier attempt.
                    ApplyAttempt(data, attempt, true);
                    data.Pok = confirmed.Pok;
                    data.ReceivedAt = confirmed.ReceivedAt;
                    data.IsTest = confirmed.IsTest;
                    return SendResult.Delivered(confirmed.Pok, data, warningText);

                case EetSendResultVerified verified:
                    attempt.Result = EetAttemptResult.Verified;
                    ApplyAttempt(data, attempt, true);
                    // A verification send returns no Pok, so Pok stays null after ApplyAttempt
                    // cleared it.
                    data.ReceivedAt = verified.ProcessedAt;
                    data.IsTest = verified.IsTest;
                    return SendResult.Delivered(null, data, warningText);

                case EetSendResultRejected rejected:
                    attempt.Result = EetAttemptResult.Rejected;
                    attempt.ErrorCode = rejected.Code;
                    attempt.ErrorText = rejected.Text;
                    ApplyAttempt(data, attempt, false);
                    data.IsTest = rejected.IsTest;
                    return ConvertRejected(rejected, data, warningText, attemptNumber);

                case EetSendResultNetworkFailure failure:
                    attempt.Result = EetAttemptResult.NetworkFailure;
                    attempt.ErrorText = DescribeFailure(failure.Cause);
                    ApplyAttempt(data, attempt, false);
                    // Network failures are temporary.
                    return SendResult.TemporaryError("EET není dostupné: " + attempt.ErrorText, data, warningText);

                // Any other result type is recorded as a network failure and will be retried.
                default:
                    attempt.Result = EetAttemptResult.NetworkFailure;
                    attempt.ErrorText = "Neznámý výsledek odeslání.";
                    ApplyAttempt(data, attempt, false);
                    return SendResult.TemporaryError(attempt.ErrorText, data, warningText);
            }
        }

        private static SendResult ConvertRejected(EetSendResultRejected rejected, EetDeliveryData data, string warning, int attemptNumber)
        {
            // Blank rejection text is replaced, so the message never ends with an empty detail.
            string text = string.IsNullOrWhiteSpace(rejected.Text) ? "bez popisu" : rejected.Text.Trim();
            switch (rejected.Code)
            {
                // Code -1 is always temporary and has no attempt limit.
                case -1:
                    // The service temporarily did not process the message; it is sent again later.
                    return SendResult.TemporaryError(
                        string.Format("EET zprávu dočasně nezpracovalo (kód {0}): {1} Odešle se znovu později.", rejected.Code, text),
                        data, warning);

                // Example: attemptNumber 3 gives a temporary error, while attemptNumber 5 or more
                // gives a permanent error.
                case 8:
                    // Code 8 (technical or data error) is retried until MAX_ERROR_8_ATTEMPTS
                    // attempts have been made; after that it is a permanent error.
                    if (attemptNumber >= MAX_ERROR_8_ATTEMPTS)
                    {
                        return SendResult.PermanentError(
                            string.Format("EET zprávu nezpracovalo ani po {0} pokusech – technická chyba nebo chyba dat (kód {1}): {2}", attemptNumber, rejected.Code, text),
                            data, warning);
                    }
                    return SendResult.TemporaryError(
                        string.Format("EET zprávu nezpracovalo kvůli technické chybě nebo chybě dat (kód {0}): {1} Odešle se znovu později.", rejected.Code, text),
                        data, warning);
            }

            // Every code other than -1 and 8 is a permanent rejection.
            return SendResult.PermanentError(
                string.Format("EET účtenku odmítlo (kód {0}): {1}", rejected.Code, text),
                data, warning);
        }

        /// <summary>
        /// Appends the attempt and overwrites the record's summary fields with this attempt's
        /// values. A success therefore clears the error code and text from earlier failures.
        /// Warnings are copied into new objects, so the record and the attempt do not share a list.
        /// </summary>
        private static void ApplyAttempt(EetDeliveryData data, EetAttemptData attempt, bool clearPok)
        {
            data.Attempts.Add(attempt);
            data.ErrorCode = attempt.ErrorCode;
            data.ErrorText = attempt.ErrorText;
            data.GlobalTransactionId = attempt.GlobalTransactionId;
            data.Warnings = attempt.Warnings.Select(warning => new EetWarningData(warning.Code, warning.Text)).ToList();
            if (clearPok)
            {
                data.Pok = null;
            }
        }

        /// <summary>
        /// Returns null when there are no warnings, so callers can test for null. Otherwise it
        /// returns a prefix followed by one warning per line.
        /// </summary>
        public static string FormatWarnings(System.Collections.Generic.IEnumerable<EetWarningData> warnings)
        {
            System.Collections.Generic.List<EetWarningData> list = (warnings ?? Enumerable.Empty<EetWarningData>()).ToList();
            if (list.Count == 0)
            {
                return null;
            }
            return "Varování EET: " + string.Join(Environment.NewLine, list.Select(warning => warning.ToString()));
        }

        /// <summary>
        /// For a wrapper with message A, an inner exception with B, and an innermost exception with
        /// C, the result is "A C". The middle message is dropped.
        /// </summary>
        private static string DescribeFailure(Exception cause)
        {
            if (cause == null)
            {
                return "Neznámá chyba.";
            }
            if (cause is OperationCanceledException)
            {
                return "Vypršel časový limit nebo bylo odeslání přerušeno.";
            }
            // The innermost exception's message is usually more specific than the wrapper's.
            Exception inner = cause;
            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
            }
            return inner == cause ? cause.Message : cause.Message + " " + inner.Message;
        }

        /// <summary>
        /// The logger is optional: when the factory throws or returns null, logging falls back to
        /// NullEetLogger.Instance.
        /// </summary>
        private IEetLogger CreateLoggerSafe(string logFilePath)
        {
            try
            {
                return m_createLogger(logFilePath) ?? NullEetLogger.Instance;
            }
            catch (Exception)
            {
                return NullEetLogger.Instance;
            }
        }
    }
}
