/*
 * Delivers one receipt to the prireTra server in two HTTP steps: it creates an accounting draft
 * marked unfinished, then marks that draft completed. The public Send checks the API key and takes
 * the stored delivery data through Copy() or starts fresh. It then builds a SendContext holding
 * receipt, data, key, logger, token and client, and hands it to the private Send loop. The loop
 * reuses a stored draft Id, creates a draft when none is stored, and after a 404 from completion
 * drops the Id and creates again. Each HTTP call is recorded as an attempt in the delivery data,
 * and ConvertFailure maps every failure to an action-required, temporary or permanent SendResult.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.PrireTra.Api;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Odesílatel účtenek do serveru prireTra. Účtenka je v prireTra účetní POLOTOVAR.
    /// Jeho Id se drží v datech doručení, takže opakované odeslání polotovar znovu
    /// nezakládá a jen ho dokončí (POST
    /// api/v1/duel/accounting-drafts/{id}/set-as-completed).
    /// </summary>
    public sealed class PrireTraReceiptSender : IReceiptSender
    {
        public const string MISSING_API_KEY_TEXT = "Zadejte přístupový klíč prireTra v Nastavení (záložka prireTra).";

        private readonly Func<PrireTraSenderConfiguration, IPrireTraClient> m_createClient;
        private readonly Func<string, IPrireTraLogger> m_createLogger;
        private readonly Func<DateTime> m_now;
        private readonly Func<ReceiptData, PrireTraSenderConfiguration, CreateDuelAccountingDraft> m_mapDraft;

        /// <summary>
        /// Every dependency is optional. Nulls fall back to the HTTP client built from the
        /// configuration's URL and timeout, the file logger factory, local time and
        /// PrireTraDraftMapper.
        /// </summary>
        public PrireTraReceiptSender(Func<PrireTraSenderConfiguration, IPrireTraClient> createClient = null, Func<string, IPrireTraLogger> createLogger = null, Func<DateTime> now = null, Func<ReceiptData, PrireTraSenderConfiguration, CreateDuelAccountingDraft> mapDraft = null)
        {
            m_createClient = createClient ?? (configuration => new PrireTraClient(configuration.ServerUrl, configuration.RequestTimeout, null));
            m_createLogger = createLogger ?? PrireTraFileLogger.Create;
            m_now          = now ?? (() => DateTime.Now);
            m_mapDraft     = mapDraft ?? ((receipt, configuration) => PrireTraDraftMapper.Map(receipt, configuration, null));
        }

        public DeliveryTarget Target
        {
            get { return DeliveryTarget.PrireTra; }
        }

        public SendResult Send(ReceiptData receipt, DeliveryRecord delivery, SenderConfiguration configuration, CancellationToken cancellationToken)
        {
            if (delivery == null) throw new ArgumentNullException("delivery");

            // A missing configuration, or one of another type, is replaced with a default instance
            // that still goes through the API key check.
            PrireTraSenderConfiguration prireTraConfiguration = configuration as PrireTraSenderConfiguration ?? new PrireTraSenderConfiguration();
            if (string.IsNullOrWhiteSpace(prireTraConfiguration.ApiKey))
            {
                // Returned before any request or log entry, and the result carries no delivery
                // data.
                return SendResult.ActionRequired(MISSING_API_KEY_TEXT, null);
            }

            // Delivery data of another type, or none, starts a fresh record. Otherwise the Copy()
            // result is the object changed and returned in the result.
            PrireTraDeliveryData data = (delivery.Data as PrireTraDeliveryData)?.Copy() ?? new PrireTraDeliveryData();
            // A logger factory that throws or returns null yields the no-op logger, so logging
            // cannot stop the send.
            IPrireTraLogger logger = CreateLoggerSafe(prireTraConfiguration.LogFilePath);
            // The key is trimmed once here and reused for both requests.
            SendContext context = new SendContext(receipt, data, prireTraConfiguration.ApiKey.Trim(), logger, cancellationToken);

            try
            {
                // The client is created inside the try, so a failing factory is reported like any
                // other unexpected error.
                context.Client = m_createClient(prireTraConfiguration);
                return Send(context, prireTraConfiguration);
            }
            catch (Exception e)
            {
                // Any exception ends as a temporary error, including cancellation or a client
                // fault rethrown through Wait. The partially updated data is returned with it, so
                // a draft Id already stored is kept for the next try.
                string message = "Neočekávaná chyba při odesílání do prireTra: " + e.Message;
                Log(context, PrireTraLogLevel.Error, message);
                data.ErrorText = message;
                return SendResult.TemporaryError(message, data, null);
            }
        }

        private SendResult Send(SendContext context, PrireTraSenderConfiguration configuration)
        {
            PrireTraDeliveryData data = context.Data;

            // Loops only after a 404 clears the Id. Once this call has created a draft, the next
            // cleared Id ends the loop, so at most one draft is created per call.
            while (true)
            {
                if (data.DraftId == null)
                {
                    if (context.IsCreated)
                    {
                        // Nový polotovar už byl při tomto doručení založen a server ho přesto nenašel –
                        // radši zkusit znovu později než založit jeden a tentýž doklad dvakrát.
                        return SendResult.TemporaryError("Účetní polotovar nebyl na serveru prireTra nalezen ani po novém založení. Odešle se znovu později.", data, null);
                    }

                    SendResult createResult = Create(context, configuration);
                    if (createResult != null) return createResult;
                }

                // Holds a value here, because Create either stored an Id or returned.
                Guid draftId = data.DraftId.GetValueOrDefault();
                // Blocks on the async call and passes the caller's token through to the client.
                PrireTraResponse response = Wait(context.Client.SetAsCompletedAsync(context.ApiKey, draftId, context.CancellationToken));
                // The attempt is stamped with the current time and the response status before the
                // outcome is decided.
                PrireTraAttemptData attempt = CreateAttempt(PrireTraStep.SetAsCompleted, draftId, response);
                if (response.IsSuccess)
                {
                    attempt.Result = PrireTraAttemptResult.Delivered;
                    ApplyAttempt(data, attempt);
                    data.IsCompleted = true;
                    // Completion time is the attempt's SentAt, so the data and the attempt list
                    // agree.
                    data.CompletedAt = attempt.SentAt;
                    Log(context, PrireTraLogLevel.Information, "dokončení polotovaru " + FormatId(draftId) + " (" + DescribeRequest("POST", PrireTraClient.GetDraftPath(draftId) + "/set-as-completed") + "): HTTP " + response.StatusCode + " – odesláno");
                    // The draft Id in hyphenated D format serves as the delivered reference.
                    return SendResult.Delivered(FormatId(draftId), data, null);
                }

                if (response.StatusCode == 404)
                {
                    // Polotovar jsme na serveru neměli – nejspíš se smazal nebo patří jiné firmě.
                    // Založíme nový a dokončení zkusíme znovu.
                    attempt.Result = PrireTraAttemptResult.NotFound;
                    attempt.ErrorText = "Účetní polotovar na serveru prireTra není (smazaný, nebo jiná firma) – založí se znovu.";
                    ApplyAttempt(data, attempt);
                    Log(context, PrireTraLogLevel.Warning, "dokončení polotovaru " + FormatId(draftId) + ": HTTP 404 – polotovar se založí znovu");
                    // Clearing the Id and the completion state makes the next pass create a new
                    // draft, unless one was already created in this call.
                    data.DraftId = null;
                    data.IsCompleted = false;
                    data.CompletedAt = null;
                    continue;
                }

                // Every other non-success status goes to ConvertFailure, and the loop does not
                // retry it.
                return ConvertFailure(context, attempt, response, "dokončení polotovaru " + FormatId(draftId));
            }
        }

        /// <summary>
        /// Založí účetní polotovar ve stavu „rozpracovaný". Vrátí <c>null</c> po úspěchu
        /// (Id je uložené v datech doručení), jinak výsledek, který se hned vrací.
        /// </summary>
        private SendResult Create(SendContext context, PrireTraSenderConfiguration configuration)
        {
            CreateDuelAccountingDraft draft = m_mapDraft(context.Receipt, configuration);
            // Overrides whatever the mapper set, so completion is always the separate second call.
            draft.IsCompleted = false;

            PrireTraResponse<DuelAccountingDraft> response = Wait(context.Client.CreateDraftAsync(context.ApiKey, draft, context.CancellationToken));
            PrireTraAttemptData attempt = CreateAttempt(PrireTraStep.Create, null, response);
            if (!response.IsSuccess)
            {
                // No Id is stored after a failed create, so a later try creates again.
                return ConvertFailure(context, attempt, response, "založení polotovaru");
            }

            Guid draftId;
            // A success without a parseable Id, including a null Value, is treated as temporary
            // rather than delivered, because the draft could not be completed without an Id.
            if (!Guid.TryParse(response.Value?.Id, out draftId))
            {
                attempt.Result = PrireTraAttemptResult.InvalidResponse;
                attempt.ErrorText = "Server prireTra vrátil neplatnou odpověď na založení polotovaru (bez Id)" + (response.ParseError == null ? "." : ": " + response.ParseError);
                ApplyAttempt(context.Data, attempt);
                Log(context, PrireTraLogLevel.Error, "založení polotovaru: HTTP " + response.StatusCode + " – " + attempt.ErrorText);
                return SendResult.TemporaryError(attempt.ErrorText + " Odešle se znovu později.", context.Data, null);
            }

            attempt.Result = PrireTraAttemptResult.Delivered;
            attempt.DraftId = draftId;
            ApplyAttempt(context.Data, attempt);
            // The Id is stored before completion, so a later failure still leaves it in the data
            // and a retry completes this draft instead of creating a second one.
            context.Data.DraftId = draftId;
            context.Data.IsCompleted = false;
            context.Data.CompletedAt = null;
            // Records that this call already created a draft. This limits the 404 loop and decides
            // whether a 401/403 result carries data.
            context.IsCreated = true;
            Log(context, PrireTraLogLevel.Information, "založení polotovaru (" + DescribeRequest("POST", "api/v1/duel/accounting-drafts") + "): HTTP " + response.StatusCode + ", Id " + FormatId(draftId));
            return null;
        }

        private SendResult ConvertFailure(SendContext context, PrireTraAttemptData attempt, PrireTraResponse response, string stepText)
        {
            PrireTraDeliveryData data = context.Data;

            // No status means no response arrived. The client's failure text, or a generic one, is
            // used, and the send is retried later.
            if (response.StatusCode == null)
            {
                attempt.Result = PrireTraAttemptResult.NetworkError;
                attempt.ErrorText = response.FailureText ?? "prireTra není dostupný.";
                ApplyAttempt(data, attempt);
                Log(context, PrireTraLogLevel.Warning, stepText + ": " + attempt.ErrorText);
                return SendResult.TemporaryError(attempt.ErrorText + " Odešle se znovu později.", data, null);
            }

            int status = response.StatusCode.Value;
            string problemText = response.Problem?.Format();

            // Authentication failures ask the user to fix the key. If a draft was created in this
            // call, the attempt is recorded and the data returned so the new Id is kept. Otherwise
            // the result carries no data.
            if (status == 401 || status == 403)
            {
                string messageText = "Přístupový klíč prireTra je neplatný nebo nemá oprávnění (HTTP " + status + "). Opravte ho v Nastavení (záložka prireTra).";
                Log(context, PrireTraLogLevel.Warning, stepText + ": HTTP " + status + " – neplatný přístupový klíč");
                if (context.IsCreated)
                {
                    attempt.Result = PrireTraAttemptResult.ActionRequired;
                    attempt.ErrorText = messageText;
                    ApplyAttempt(data, attempt);
                    return SendResult.ActionRequired(messageText, data);
                }
                return SendResult.ActionRequired(messageText, null);
            }

            // Timeout, rate limiting and server errors are retried later. For example, 503 gives a
            // temporary error with the problem details appended when present.
            if (status == 408 || status == 429 || status >= 500)
            {
                attempt.Result = PrireTraAttemptResult.TemporaryError;
                attempt.ErrorText = "prireTra je dočasně nedostupný (HTTP " + status + ")" + (problemText == null ? "." : ": " + problemText);
                ApplyAttempt(data, attempt);
                Log(context, PrireTraLogLevel.Warning, stepText + ": " + attempt.ErrorText);
                return SendResult.TemporaryError(attempt.ErrorText + " Odešle se znovu později.", data, null);
            }

            // Remaining 4xx statuses are permanent rejections, with any problem details placed on
            // a new line.
            if (status >= 400)
            {
                attempt.Result = PrireTraAttemptResult.Rejected;
                attempt.ErrorText = "prireTra účtenku odmítl (HTTP " + status + ")" + (problemText == null ? "." : ":" + Environment.NewLine + problemText);
                ApplyAttempt(data, attempt);
                Log(context, PrireTraLogLevel.Error, stepText + ": " + attempt.ErrorText);
                return SendResult.PermanentError(attempt.ErrorText, data, null);
            }

            // Reached only for non-success statuses below 400, such as 1xx or 3xx, which are
            // treated as temporary.
            attempt.Result = PrireTraAttemptResult.InvalidResponse;
            attempt.ErrorText = "Neočekávaná odpověď serveru prireTra (HTTP " + status + ").";
            ApplyAttempt(data, attempt);
            Log(context, PrireTraLogLevel.Error, stepText + ": " + attempt.ErrorText);
            return SendResult.TemporaryError(attempt.ErrorText + " Odešle se znovu později.", data, null);
        }

        /// <summary>
        /// HttpStatus copies the response status, which is null when no response arrived.
        /// </summary>
        private PrireTraAttemptData CreateAttempt(PrireTraStep step, Guid? draftId, PrireTraResponse response)
        {
            return new PrireTraAttemptData
            {
                SentAt     = m_now(),
                Step       = step,
                DraftId    = draftId,
                HttpStatus = response.StatusCode
            };
        }

        private static void ApplyAttempt(PrireTraDeliveryData data, PrireTraAttemptData attempt)
        {
            // The attempt list grows by one per request. LastHttpStatus and ErrorText mirror the
            // latest attempt, so a success clears an earlier error text.
            data.Attempts.Add(attempt);
            data.LastHttpStatus = attempt.HttpStatus;
            data.ErrorText = attempt.ErrorText;
        }

        /// <summary>
        /// IReceiptSender je synchronní kvůli dosavadnímu rozhraní. Klient je async, tak se
        /// na úlohu čeká na vlákně poolu, aby v kontextu UI nevzniklo zablokování.
        /// </summary>
        private static T Wait<T>(Task<T> task)
        {
            // GetResult rethrows the task's own exception rather than an AggregateException, so it
            // reaches the catch in the public Send.
            return Task.Run(async () => await task.ConfigureAwait(false)).GetAwaiter().GetResult();
        }

        private static string FormatId(Guid id)
        {
            return id.ToString("D");
        }

        private static string DescribeRequest(string method, string path)
        {
            return method + " " + path;
        }

        private static void Log(SendContext context, PrireTraLogLevel level, string message)
        {
            ReceiptData receipt = context.Receipt;
            // The prefix holds the receipt number and its Id in D format. A null receipt gets a
            // generic prefix.
            string prefix = receipt == null ? "Účtenka: " : string.Format(CultureInfo.InvariantCulture, "Účtenka {0} ({1:D}): ", receipt.Number, receipt.Id);
            try
            {
                context.Logger.Log(level, prefix + message);
            }
            catch (Exception)
            {
                // Log nesmí rozbít odeslání účtenky ani dát do Neodesláno.
            }
        }

        private IPrireTraLogger CreateLoggerSafe(string logFilePath)
        {
            try
            {
                return m_createLogger(logFilePath) ?? NullPrireTraLogger.Instance;
            }
            catch (Exception)
            {
                return NullPrireTraLogger.Instance;
            }
        }

        /// <summary>
        /// Per-call state shared by the private Send, Create and ConvertFailure. Data is the same
        /// object placed into the results, so these methods change it in place.
        /// </summary>
        private sealed class SendContext
        {
            public SendContext(ReceiptData receipt, PrireTraDeliveryData data, string apiKey, IPrireTraLogger logger, CancellationToken cancellationToken)
            {
                Receipt           = receipt;
                Data              = data;
                ApiKey            = apiKey;
                Logger            = logger;
                CancellationToken = cancellationToken;
            }

            public ReceiptData Receipt { get; }

            public PrireTraDeliveryData Data { get; }

            public string ApiKey { get; }

            public IPrireTraLogger Logger { get; }

            public CancellationToken CancellationToken { get; }

            /// <summary>
            /// Set after construction because the client factory runs inside the try block of the
            /// public Send.
            /// </summary>
            public IPrireTraClient Client { get; set; }

            /// <summary>Při tomto doručení se už založil nový polotovar, a proto dokončení stačí zkusit jednou.</summary>
            public bool IsCreated { get; set; }
        }
    }
}
