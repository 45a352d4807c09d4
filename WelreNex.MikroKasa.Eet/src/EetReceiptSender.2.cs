/*
 * Sends one receipt to EET and turns the library's structured result into a SendResult for the
 * delivery queue. Send takes the EET data from the delivery record, maps and validates it,
 * resolves a certificate, calls the cached client on a background thread and hands the result to
 * ConvertResult. ConvertResult records each attempt in the receipt data through ApplyAttempt, and
 * ConvertRejected decides which rejection codes are retried. Except for cancellation, any
 * exception from the client becomes a network failure, so the receipt is retried later instead of
 * failing for good.
 */
using System;
using System.Linq;
using System.Threading;
using WelreNex.EET;
using WelreNex.EET.Logging;
using WelreNex.EET.Models;
using WelreNex.EET.Security;
using WelreNex.EET.Validation;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Odešle účtenku do elektronické evidence tržeb (EET) a převede výsledek knihovny WelreNex.EET na výsledek doručení.
    /// Neočekávaná selhání při odesílání se berou jako výpadek sítě, takže se účtenka odešle znovu později.
    /// </summary>
    public sealed class EetReceiptSender : IReceiptSender
    {
        /// <summary>
        /// attemptNumber is delivery.Attempts + 1, so a code 8 rejection on attempts 1 to 4 stays
        /// temporary, and the fifth becomes permanent.
        /// </summary>
        public const int MAX_ERROR_8_ATTEMPTS = 5;

        private readonly EetCertificateResolver m_certificateResolver;
        private readonly EetClientCache m_clients;
        private readonly Func<string, IEetLogger> m_createLogger;
        private readonly Func<DateTime> m_now;

        /// <summary>
        /// m_now is set first so that the default resolver is built with the same clock as the rest
        /// of the sender.
        /// </summary>
        public EetReceiptSender(EetCertificateResolver certificateResolver = null, EetClientCache clients = null,
            Func<string, IEetLogger> createLogger = null, Func<DateTime> now = null)
        {
            m_now = now ?? (() => DateTime.Now);
            m_certificateResolver = certificateResolver ?? new EetCertificateResolver(now: m_now);
            m_clients = clients ?? new EetClientCache(null);
            m_createLogger = createLogger ?? EetFileLogger.Create;
        }

        /// <inheritdoc />
        public DeliveryTarget Target => DeliveryTarget.Eet;

        /// <inheritdoc />
        public SendResult Send(ReceiptData receipt, DeliveryRecord delivery, SenderConfiguration configuration, CancellationToken cancellationToken)
        {
            // Only delivery is checked for null; a configuration of any other type falls back to a
            // default EetSenderConfiguration.
            if (delivery == null)
                throw new ArgumentNullException(nameof(delivery));

            var eetConfiguration = configuration as EetSenderConfiguration ?? new EetSenderConfiguration();
            // With no EetDeliveryData there is nothing to send, so the result is ActionRequired
            // and carries no data.
            if (!(delivery.Data is EetDeliveryData stored))
            {
                // Doručovací záznam bez dat pro EET – znovu připravit účtenku umí jen okno Neodeslané účtenky.
                return SendResult.ActionRequired("K účtence chybí údaje pro EET – připraví se znovu při odeslání z okna Neodeslané účtenky nebo Odeslat nyní.", null);
            }

            // Every later change (attempts, thumbprint, POK) goes to the object returned by Copy,
            // and that object is what the SendResult carries.
            var data = stored.Copy();
            var logger = CreateLoggerSafe(eetConfiguration.LogFilePath);
            // Any earlier attempt marks this one as a repeated sending, both in the attempt record
            // and in the SendOptions.
            var isRetry = delivery.Attempts > 0;
            var attempt = new EetAttemptData { IsFirstSending = !isRetry, SentAt = m_now() };

            Trzba trzba;
            // ToTrzba also throws EetValidationException, for example for a non-numeric unit id,
            // so mapping errors and validation errors end up in the same branch.
            try
            {
                trzba = EetTrzbaMapper.ToTrzba(data);
                TrzbaValidator.ValidateOrThrow(trzba);
            }
            catch (EetValidationException exception)
            {
                var message = "Údaje účtenky pro EET nejsou platné: " + string.Join(" ", exception.Errors);
                logger.LogError("Účtenka {Number}: {Message}", data.SerialNumber, message);
                // Invalid data will not become valid on resend, so the attempt is recorded as
                // permanent; clearPok is false, so any stored POK is kept.
                attempt.Result = EetAttemptResult.PermanentError;
                attempt.ErrorText = message;
                ApplyAttempt(data, attempt, clearPok: false);
                return SendResult.PermanentError(message, data, null);
            }

            var certificateResolution = m_certificateResolver.Resolve(data.CertificateThumbprint, eetConfiguration.CertificateThumbprint, data.Eic);
            // No attempt is recorded here, so the receipt's attempt history is unchanged; the
            // configured hint is appended only when it is not empty.
            if (!certificateResolution.IsFound)
            {
                logger.LogWarning("Účtenka {Number}: {Problem}", data.SerialNumber, certificateResolution.Problem);
                return SendResult.ActionRequired(certificateResolution.Problem
                    + (string.IsNullOrEmpty(eetConfiguration.CertificateNotFoundHint) ? "" : " " + eetConfiguration.CertificateNotFoundHint)
                    + " Vyberte certifikát v okně Neodeslané účtenky (Změnit certifikát) nebo v Nastavení (záložka EET).", null);
            }

            // Použitý certifikát se uloží k účtence, aby se při opakovaném odeslání použil týž certifikát.
            data.CertificateThumbprint = certificateResolution.Certificate.Thumbprint;
            // The chosen thumbprint is stored both on the receipt and in this attempt's record.
            attempt.CertificateThumbprint = certificateResolution.Certificate.Thumbprint;

            EetSendResult result;
            try
            {
                // The logger is handed over as a factory, and the client comes from the shared
                // cache instead of being built for every receipt.
                var client = m_clients.Get(data.Environment, certificateResolution.Certificate, eetConfiguration.LogFilePath, () => logger);
                var options = new SendOptions(data.IsVerification, isRetry);
                // IEetClient.SendAsync může používat ConfigureAwait(false) – na UI vlákně Wait() končí ve vzájemném
                // čekání (deadlock). Proto se volá z vlákna pozadí.
                result = System.Threading.Tasks.Task.Run(() => client.SendAsync(trzba, options, cancellationToken), cancellationToken).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees the receipt as cancelled, not as a
                // network failure to retry.
                throw;
            }
            catch (Exception exception)
            {
                // Neočekávané selhání mimo strukturovaný výsledek se bere jako výpadek sítě a zpráva se odešle znovu později.
                result = new EetSendResultNetworkFailure(Guid.Empty, null, Array.Empty<EetWarning>(), exception, null);
            }

            // attemptNumber counts this attempt: with 4 earlier attempts it is 5.
            var sendResult = ConvertResult(result, data, attempt, delivery.Attempts + 1);
            // The detail shows the error message, or the response when there is no error, or an
            // empty string.
            logger.LogInformation("Účtenka {Number} ({Environment}, pokus {Attempt}, UUID {MessageUuid}, transaction id {Gtid}): {Status} {Detail}",
                data.SerialNumber, data.Environment, delivery.Attempts + 1, attempt.MessageUuid, attempt.GlobalTransactionId,
                sendResult.Status, sendResult.ErrorMessage ?? sendResult.Response ?? "");
            if (sendResult.Warning != null)
                logger.LogWarning("Účtenka {Number}: {Warning}", data.SerialNumber, sendResult.Warning);
            return sendResult;
        }

        /// <summary>
        /// Převede strukturovaný výsledek knihovny WelreNex.EET na výsledek odeslání a zapíše pokus do dat účtenky.
        /// Odmítnutí s kódem 8 se opakuje, dokud počet pokusů nedosáhne <see cref="MAX_ERROR_8_ATTEMPTS"/>.
        /// </summary>
        internal static SendResult ConvertResult(EetSendResult result, EetDeliveryData data, EetAttemptData attempt, int attemptNumber)
        {
            // An empty GUID means no message was built, as in the synthetic network failure
            // created in Send, so the attempt stores null for the UUID.
            attempt.MessageUuid = result.MessageUuid == Guid.Empty ? (Guid?)null : result.MessageUuid;
            attempt.GlobalTransactionId = result.GlobalTransactionId;
            // A null warning list is treated as empty; each warning is rebuilt as EetWarningData.
            attempt.Warnings = (result.Warnings ?? Array.Empty<EetWarning>()).Select(w => new EetWarningData(w.Code, w.Text)).ToList();
            var warning = FormatWarnings(attempt.Warnings);

            switch (result)
            {
                // ApplyAttempt must run before Pok is set, because clearPok: true would otherwise
                // erase the new POK.
                case EetSendResultConfirmed confirmed:
                    attempt.Result = EetAttemptResult.Delivered;
                    ApplyAttempt(data, attempt, clearPok: true);
                    data.Pok = confirmed.Pok;
                    data.ReceivedAt = confirmed.ReceivedAt;
                    data.IsTest = confirmed.IsTest;
                    return SendResult.Delivered(confirmed.Pok, data, warning);

                // The POK is cleared and not replaced, so a verified receipt carries no POK.
                case EetSendResultVerified verified:
                    // Ověřovací režim – POK se nevrací.
                    attempt.Result = EetAttemptResult.Verified;
                    ApplyAttempt(data, attempt, clearPok: true);
                    data.ReceivedAt = verified.ProcessedAt;
                    data.IsTest = verified.IsTest;
                    return SendResult.Delivered(null, data, warning);

                // Code and text are written to the attempt before ApplyAttempt, so the receipt's
                // last-error fields show this rejection.
                case EetSendResultRejected rejected:
                    attempt.Result = EetAttemptResult.Rejected;
                    attempt.ErrorCode = rejected.Code;
                    attempt.ErrorText = rejected.Text;
                    ApplyAttempt(data, attempt, clearPok: false);
                    data.IsTest = rejected.IsTest;
                    return ConvertRejected(rejected, data, warning, attemptNumber);

                case EetSendResultNetworkFailure networkFailure:
                    attempt.Result = EetAttemptResult.Error;
                    attempt.ErrorText = DescribeFailure(networkFailure.Cause);
                    ApplyAttempt(data, attempt, clearPok: false);
                    return SendResult.TemporaryError("EET není dostupné: " + attempt.ErrorText, data, warning);

                // An unknown result type is treated as temporary, so the receipt is sent again.
                default:
                    attempt.Result = EetAttemptResult.Error;
                    attempt.ErrorText = "Neznámý výsledek odeslání.";
                    ApplyAttempt(data, attempt, clearPok: false);
                    return SendResult.TemporaryError(attempt.ErrorText, data, warning);
            }
        }

        /// <summary>
        /// A blank rejection text is shown as "bez popisu"; otherwise it is trimmed.
        /// </summary>
        private static SendResult ConvertRejected(EetSendResultRejected rejected, EetDeliveryData data, string warning, int attemptNumber)
        {
            var text = string.IsNullOrWhiteSpace(rejected.Text) ? "bez popisu" : rejected.Text.Trim();
            switch (rejected.Code)
            {
                // Code -1 is always temporary, whatever the attempt number.
                case -1:
                    // Dočasná chyba zpracování na straně EET – zpráva se odešle znovu později.
                    return SendResult.TemporaryError($"EET zprávu dočasně nezpracovalo (kód {rejected.Code}): {text} Odešle se znovu později.", data, warning);
                case 8:
                    // Chyba 8 se opakuje několikrát; teprve po MAX_ERROR_8_ATTEMPTS pokusech je chyba trvalá.
                    if (attemptNumber < MAX_ERROR_8_ATTEMPTS)
                        return SendResult.TemporaryError($"EET zprávu nezpracovalo kvůli technické chybě nebo chybě dat (kód {rejected.Code}): {text} Odešle se znovu později.", data, warning);
                    // Reached only when attemptNumber is at least MAX_ERROR_8_ATTEMPTS, for
                    // example on the fifth attempt.
                    return SendResult.PermanentError($"EET zprávu nezpracovalo ani po {attemptNumber} pokusech – technická chyba nebo chyba dat (kód {rejected.Code}): {text}", data, warning);
                default:
                    // Ostatní chyby EET jsou chyby v datech, které se opakovaným odesláním nezmění.
                    return SendResult.PermanentError($"EET účtenku odmítlo (kód {rejected.Code}): {text}", data, warning);
            }
        }

        /// <summary>
        /// Appends the attempt and overwrites the receipt's last-error, transaction id and warning
        /// fields with this attempt's values, so values from an earlier failed attempt do not stay
        /// in place after a later attempt.
        /// </summary>
        private static void ApplyAttempt(EetDeliveryData data, EetAttemptData attempt, bool clearPok)
        {
            data.Attempts.Add(attempt);
            data.ErrorCode = attempt.ErrorCode;
            data.ErrorText = attempt.ErrorText;
            data.GlobalTransactionId = attempt.GlobalTransactionId;
            // New warning objects are created, so the receipt and the attempt do not share the
            // same list.
            data.Warnings = attempt.Warnings.Select(w => new EetWarningData(w.Code, w.Text)).ToList();
            if (clearPok)
                data.Pok = null;
        }

        /// <summary>
        /// Returns null for a null or empty list; otherwise returns one prefixed text with one
        /// warning per line.
        /// </summary>
        public static string FormatWarnings(System.Collections.Generic.IEnumerable<EetWarningData> warnings)
        {
            var list = (warnings ?? Enumerable.Empty<EetWarningData>()).ToList();
            return list.Count == 0 ? null : "Varování EET: " + string.Join(Environment.NewLine, list.Select(w => w.ToString()));
        }

        /// <summary>
        /// Joins the outer message with the innermost one, for example a request error wrapping a
        /// socket error gives both messages separated by a space.
        /// </summary>
        private static string DescribeFailure(Exception cause)
        {
            if (cause == null)
                return "Neznámá chyba.";
            if (cause is OperationCanceledException)
                return "Vypršel časový limit nebo bylo odeslání přerušeno.";
            var baseException = cause;
            while (baseException.InnerException != null)
                baseException = baseException.InnerException;
            return baseException == cause ? cause.Message : cause.Message + " " + baseException.Message;
        }

        /// <summary>
        /// A factory that throws or returns null gives the null logger, so a logging problem never
        /// stops the sending.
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
