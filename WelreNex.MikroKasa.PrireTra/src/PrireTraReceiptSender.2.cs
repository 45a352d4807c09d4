/*
 * Delivers a receipt to prireTra in two HTTP steps: it creates an accounting draft, then marks it
 * completed. The draft Id is kept in a copy of the delivery data, so a later call that already has
 * an Id skips creation. A 404 on completion clears the Id and the loop creates the draft again, at
 * most once per call. Each HTTP step appends an attempt record to the copy. Failures are sorted by
 * status into temporary errors, action-required results and permanent rejections. The updated copy
 * travels back in the result, and the caller stores it. Logging is best effort throughout.
 */
using System;
using System.Globalization;
using System.Threading;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.PrireTra;
using WelreNex.MikroKasa.PrireTra.Api;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Odesílač účtenek do prireTra jako <see cref="IReceiptSender"/>: vytvoří účetní
    /// polotovar a dokončí ho (<c>set-as-completed</c>). ID polotovaru drží v datech
    /// doručení, takže opakované odeslání již založený polotovar znovu nezakládá.
    /// </summary>
    public sealed class PrireTraReceiptSender : IReceiptSender
    {
        /// <summary>
        /// Text výsledku, když chybí přístupový klíč prireTra: odesílání čeká, dokud klíč
        /// nebude doplněn v Nastavení.
        /// </summary>
        public const string MISSING_API_KEY_TEXT = "Zadejte přístupový klíč prireTra v Nastavení (záložka prireTra).";

        /// <summary>
        /// Factories for the client, logger, clock and draft mapper; the constructor fills in
        /// production defaults for any that are null.
        /// </summary>
        readonly Func<PrireTraSenderConfiguration, IPrireTraClient> m_createClient;
        readonly Func<string, IPrireTraLogger> m_createLogger;
        readonly Func<DateTime> m_now;
        readonly Func<ReceiptData, PrireTraSenderConfiguration, CreateDuelAccountingDraft> m_mapDraft;

        public PrireTraReceiptSender(
            Func<PrireTraSenderConfiguration, IPrireTraClient> createClient = null,
            Func<string, IPrireTraLogger> createLogger = null,
            Func<DateTime> now = null,
            Func<ReceiptData, PrireTraSenderConfiguration, CreateDuelAccountingDraft> mapDraft = null)
        {
            m_createClient = createClient ?? (configuration => new PrireTraClient(configuration.ServerUrl, configuration.RequestTimeout));
            m_createLogger = createLogger ?? PrireTraFileLogger.Create;
            m_now = now ?? (() => DateTime.Now);
            m_mapDraft = mapDraft ?? ((receipt, configuration) => PrireTraDraftMapper.Map(receipt, configuration));
        }

        /// <summary>Cílový segment prireTra.</summary>
        public DeliveryTarget Target { get { return DeliveryTarget.PrireTra; } }

        /// <summary>
        /// Odeslání jedné účtenky do prireTra. Data doručení (<see cref="DeliveryData"/>) se
        /// nemění na místě: jejich aktualizovaná kopie se vrací v <see cref="SendResult"/>
        /// a uložení je na volajícím.
        /// </summary>
        public SendResult Send(ReceiptData receipt, DeliveryRecord delivery, SenderConfiguration configuration, CancellationToken cancellationToken)
        {
            if (delivery == null) throw new ArgumentNullException("delivery");
            // A configuration of another type is replaced by defaults, whose key is then blank, so
            // the call ends as action required without touching the delivery data.
            var settings = configuration as PrireTraSenderConfiguration ?? new PrireTraSenderConfiguration();
            if (String.IsNullOrWhiteSpace(settings.ApiKey))
            {
                return SendResult.ActionRequired(MISSING_API_KEY_TEXT);
            }
            // The stored delivery data is copied, so the caller's record is changed only if it
            // saves the copy returned in the result.
            var data = (delivery.Data as PrireTraDeliveryData)?.Copy() ?? new PrireTraDeliveryData();
            // The key is trimmed once here, and every request uses the trimmed value.
            var context = new SendContext(receipt, data, settings.ApiKey.Trim(), CreateLoggerSafe(settings.LogFilePath), cancellationToken);
            try
            {
                // The client is created inside the try, so a failing factory ends as a temporary
                // error like any other exception.
                context.Client = m_createClient(settings);
                return Send(context, settings);
            }
            catch (Exception ex)
            {
                // Neočekávanou chybu aspoň zapíšeme do logu (bez přístupového klíče).
                string text = "Neočekávaná chyba při odesílání do prireTra: " + ex.Message;
                Log(context, PrireTraLogLevel.Error, text);
                data.ErrorText = text;
                // Any exception, including cancellation surfacing through Wait, is reported as a
                // temporary error with the partially updated copy.
                return SendResult.TemporaryError(text, data);
            }
        }

        SendResult Send(SendContext context, PrireTraSenderConfiguration configuration)
        {
            var data = context.Data;
            // Example: the stored Id is X, and completing X returns 404. The Id is cleared, the
            // loop creates draft Y and completes Y. If Y also returns 404, IsCreated is already
            // true and the call stops with a temporary error instead of creating a third draft.
            while (true)
            {
                if (data.DraftId == null)
                {
                    if (context.IsCreated)
                    {
                        // Polotovar založený v tomto volání už na serveru není; další pokus až při příštím odeslání.
                        return SendResult.TemporaryError("Účetní polotovar nebyl na serveru prireTra nalezen ani po novém založení. Odešle se znovu později.", data);
                    }
                    var createFailure = Create(context, configuration);
                    if (createFailure != null)
                    {
                        return createFailure;
                    }
                }
                // The Id is set here, because Create either stored one or returned a failure.
                Guid draftId = data.DraftId.Value;
                // Wait blocks this thread until the call finishes.
                var response = Wait(context.Client.SetAsCompletedAsync(context.ApiKey, draftId, context.CancellationToken));
                var attempt = CreateAttempt(PrireTraStep.Complete, draftId, response);
                if (response.IsSuccess)
                {
                    attempt.Result = PrireTraAttemptResult.Succeeded;
                    ApplyAttempt(data, attempt);
                    data.IsCompleted = true;
                    data.CompletedAt = attempt.SentAt;
                    Log(context, PrireTraLogLevel.Information, String.Format("dokončení polotovaru {0} ({1}): HTTP {2} – odesláno", FormatId(draftId), DescribeRequest("POST", PrireTraClient.GetDraftPath(draftId) + "/set-as-completed"), response.StatusCode));
                    return SendResult.Delivered(FormatId(draftId), data);
                }
                if (response.StatusCode == 404)
                {
                    // Polotovar na serveru není – založí se znovu.
                    attempt.Result = PrireTraAttemptResult.NotFound;
                    attempt.ErrorText = "Účetní polotovar na serveru prireTra není (smazaný, nebo jiná firma) – založí se znovu.";
                    ApplyAttempt(data, attempt);
                    Log(context, PrireTraLogLevel.Warning, "dokončení polotovaru " + FormatId(draftId) + ": HTTP 404 – polotovar se založí znovu");
                    // Clearing the Id and the completion fields makes the next loop pass create a
                    // new draft.
                    data.DraftId = null;
                    data.IsCompleted = false;
                    data.CompletedAt = null;
                    continue;
                }
                return ConvertFailure(context, attempt, response, "dokončení polotovaru " + FormatId(draftId));
            }
        }

        SendResult Create(SendContext context, PrireTraSenderConfiguration configuration)
        {
            var draft = m_mapDraft(context.Receipt, configuration);
            // Dokončení proběhne až samostatným voláním set-as-completed.
            draft.IsCompleted = false;
            var response = Wait(context.Client.CreateDraftAsync(context.ApiKey, draft, context.CancellationToken));
            var attempt = CreateAttempt(PrireTraStep.Create, null, response);
            if (!response.IsSuccess)
            {
                return ConvertFailure(context, attempt, response, "založení polotovaru");
            }
            Guid id;
            // A success status with a missing or non-GUID Id counts as an invalid response and a
            // temporary error, and no Id is stored.
            if (!Guid.TryParse(response.Value?.Id, out id))
            {
                attempt.Result = PrireTraAttemptResult.InvalidResponse;
                attempt.ErrorText = "Server prireTra vrátil neplatnou odpověď na založení polotovaru (bez Id)" + (response.ParseError == null ? "." : ": " + response.ParseError);
                ApplyAttempt(context.Data, attempt);
                Log(context, PrireTraLogLevel.Error, String.Format("založení polotovaru: HTTP {0} – {1}", response.StatusCode, attempt.ErrorText));
                return SendResult.TemporaryError(attempt.ErrorText + " Odešle se znovu později.", context.Data);
            }
            attempt.Result = PrireTraAttemptResult.Succeeded;
            attempt.DraftId = id;
            ApplyAttempt(context.Data, attempt);
            // The Id is stored right after creation, so if completion then fails, the returned
            // copy keeps it and the next call only completes.
            context.Data.DraftId = id;
            context.Data.IsCompleted = false;
            context.Data.CompletedAt = null;
            context.IsCreated = true;
            Log(context, PrireTraLogLevel.Information, String.Format("založení polotovaru ({0}): HTTP {1}, Id {2}", DescribeRequest("POST", PrireTraClient.DRAFTS_PATH), response.StatusCode, FormatId(id)));
            return null;
        }

        SendResult ConvertFailure(SendContext context, PrireTraAttemptData attempt, PrireTraResponse response, string stepText)
        {
            var data = context.Data;
            // No status means the server was never reached, and the result is a temporary error.
            if (response.StatusCode == null)
            {
                attempt.Result = PrireTraAttemptResult.NetworkFailure;
                attempt.ErrorText = response.FailureText ?? "prireTra není dostupný.";
                ApplyAttempt(data, attempt);
                Log(context, PrireTraLogLevel.Warning, stepText + ": " + attempt.ErrorText);
                return SendResult.TemporaryError(attempt.ErrorText + " Odešle se znovu později.", data);
            }
            int status = response.StatusCode.Value;
            string problemText = response.Problem == null ? null : response.Problem.Format();
            // When no draft was created in this call, the attempt is not recorded and the result
            // carries no delivery data. When a draft was created, the Id and attempt go back with
            // the result, so the draft is not created a second time.
            if (status == 401 || status == 403)
            {
                string text = String.Format("Přístupový klíč prireTra je neplatný nebo nemá oprávnění (HTTP {0}). Opravte ho v Nastavení (záložka prireTra).", status);
                Log(context, PrireTraLogLevel.Warning, String.Format("{0}: HTTP {1} – neplatný přístupový klíč", stepText, status));
                if (context.IsCreated)
                {
                    attempt.Result = PrireTraAttemptResult.Unauthorized;
                    attempt.ErrorText = text;
                    ApplyAttempt(data, attempt);
                    return SendResult.ActionRequired(text, data);
                }
                return SendResult.ActionRequired(text);
            }
            // Timeout, rate limiting and 5xx responses are temporary, so the receipt is sent again
            // later.
            if (status == 408 || status == 429 || status >= 500)
            {
                attempt.Result = PrireTraAttemptResult.ServerError;
                attempt.ErrorText = String.Format("prireTra je dočasně nedostupný (HTTP {0})", status) + (problemText == null ? "." : ": " + problemText);
                ApplyAttempt(data, attempt);
                Log(context, PrireTraLogLevel.Warning, stepText + ": " + attempt.ErrorText);
                return SendResult.TemporaryError(attempt.ErrorText + " Odešle se znovu později.", data);
            }
            // Any other 4xx is a permanent rejection; the formatted problem details, if any,
            // follow on a new line.
            if (status >= 400)
            {
                attempt.Result = PrireTraAttemptResult.Rejected;
                attempt.ErrorText = String.Format("prireTra účtenku odmítl (HTTP {0})", status) + (problemText == null ? "." : ":" + Environment.NewLine + problemText);
                ApplyAttempt(data, attempt);
                Log(context, PrireTraLogLevel.Error, stepText + ": " + attempt.ErrorText);
                return SendResult.PermanentError(attempt.ErrorText, data);
            }
            // Statuses that are neither success nor 4xx or 5xx, such as 1xx or 3xx, are treated as
            // an invalid response and retried later.
            attempt.Result = PrireTraAttemptResult.InvalidResponse;
            attempt.ErrorText = String.Format("Neočekávaná odpověď serveru prireTra (HTTP {0}).", status);
            ApplyAttempt(data, attempt);
            Log(context, PrireTraLogLevel.Error, stepText + ": " + attempt.ErrorText);
            return SendResult.TemporaryError(attempt.ErrorText + " Odešle se znovu později.", data);
        }

        /// <summary>
        /// The attempt time comes from the injected clock; the caller sets the result and error
        /// text.
        /// </summary>
        PrireTraAttemptData CreateAttempt(PrireTraStep step, Guid? draftId, PrireTraResponse response)
        {
            return new PrireTraAttemptData
            {
                SentAt = m_now(),
                Step = step,
                DraftId = draftId,
                HttpStatus = response.StatusCode
            };
        }

        /// <summary>
        /// The newest attempt overwrites the last status and error text. A successful attempt has
        /// no error text, so success clears an earlier error.
        /// </summary>
        static void ApplyAttempt(PrireTraDeliveryData data, PrireTraAttemptData attempt)
        {
            data.Attempts.Add(attempt);
            data.LastHttpStatus = attempt.HttpStatus;
            data.ErrorText = attempt.ErrorText;
        }

        static T Wait<T>(System.Threading.Tasks.Task<T> task)
        {
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException, so the outer catch sees the real message.
            return System.Threading.Tasks.Task.Run(async () => await task.ConfigureAwait(false)).GetAwaiter().GetResult();
        }

        static string FormatId(Guid id)
        {
            return id.ToString("D");
        }

        static string DescribeRequest(string method, string path)
        {
            return method + " " + path;
        }

        static void Log(SendContext context, PrireTraLogLevel level, string message)
        {
            var receipt = context.Receipt;
            // Each message is prefixed with the receipt number and its Id in invariant culture; a
            // null receipt still gets a plain prefix.
            string where = receipt == null ? "Účtenka: " : String.Format(CultureInfo.InvariantCulture, "Účtenka {0} ({1:D}): ", receipt.Number, receipt.Id);
            try
            {
                context.Logger.Log(level, where + message);
            }
            catch (Exception)
            {
                // Log je doplněk: nefunkční log nesmí zastavit odeslání.
            }
        }

        IPrireTraLogger CreateLoggerSafe(string logFilePath)
        {
            try
            {
                // A factory that returns null or throws yields the null logger, so Logger in the
                // context is never null.
                return m_createLogger(logFilePath) ?? NullPrireTraLogger.Instance;
            }
            catch (Exception)
            {
                return NullPrireTraLogger.Instance;
            }
        }

        /// <summary>
        /// Per-call state for one Send: the receipt, the mutable data copy, the key, the logger,
        /// the client, and whether a draft was created in this call.
        /// </summary>
        sealed class SendContext
        {
            public SendContext(ReceiptData receipt, PrireTraDeliveryData data, string apiKey, IPrireTraLogger logger, CancellationToken cancellationToken)
            {
                Receipt = receipt;
                Data = data;
                ApiKey = apiKey;
                Logger = logger;
                CancellationToken = cancellationToken;
            }

            /// <summary>Odesílaná účtenka.</summary>
            public ReceiptData Receipt { get; private set; }

            /// <summary>Stav doručení (ukládá volající).</summary>
            public PrireTraDeliveryData Data { get; private set; }

            /// <summary>Přístupový klíč prireTra.</summary>
            public string ApiKey { get; private set; }

            /// <summary>Log, nikdy <c>null</c>.</summary>
            public IPrireTraLogger Logger { get; private set; }

            /// <summary>Zrušení odeslání.</summary>
            public CancellationToken CancellationToken { get; private set; }

            /// <summary>
            /// Set after construction, inside the try of the public Send, because creating the
            /// client may throw.
            /// </summary>
            public IPrireTraClient Client { get; set; }

            /// <summary>Zda byl polotovar založen v tomto volání.</summary>
            public bool IsCreated { get; set; }
        }
    }
}
