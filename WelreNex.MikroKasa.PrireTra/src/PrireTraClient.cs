using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelreNex.MikroKasa.PrireTra.Api;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Klient prireTra API přes HTTP + JSON. Přístupový klíč se posílá u každého volání
    /// v hlavičce <see cref="API_KEY_HEADER"/>; odpověď (i síťová chyba) se vrací jako
    /// <see cref="PrireTraResponse"/>, výjimky ven nejdou.
    /// </summary>
    public sealed class PrireTraClient : IPrireTraClient
    {
        /// <summary>
        /// Adresa serveru, když ji nastavení neurčuje. Skutečná adresa služby ve zdrojích není,
        /// proto zástupná; proměnná prostředí <see cref="SERVER_URL_VARIABLE"/> ji přepíše.
        /// </summary>
        public const string DEFAULT_SERVER_URL = "https://priretra.example/";

        public const string SERVER_URL_VARIABLE = "MIKROKASA_PRIRETRA_URL";

        public const string API_KEY_HEADER = "X-API-KEY";

        public const string DRAFTS_PATH = "api/v1/duel/accounting-drafts";

        public static readonly TimeSpan DEFAULT_TIMEOUT = TimeSpan.FromSeconds(30);

        /// <summary>
        /// One handler for all clients, so a new client per receipt does not open new
        /// connections each time.
        /// </summary>
        private static readonly HttpMessageHandler s_handler = new SocketsHttpHandler();

        private readonly HttpClient m_httpClient;

        public PrireTraClient()
            : this(null, null)
        {
        }

        /// <param name="serverUrl">Adresa serveru; prázdná = proměnná prostředí, jinak výchozí adresa.</param>
        /// <param name="timeout">Čekání na odpověď; <c>null</c> = <see cref="DEFAULT_TIMEOUT"/>.</param>
        public PrireTraClient(string serverUrl, TimeSpan? timeout)
        {
            PrireTraTls.EnsureTls12Enabled();
            if (string.IsNullOrWhiteSpace(serverUrl)) serverUrl = Environment.GetEnvironmentVariable(SERVER_URL_VARIABLE);
            if (string.IsNullOrWhiteSpace(serverUrl)) serverUrl = DEFAULT_SERVER_URL;

            // The relative paths are appended only when the base address ends with a slash.
            m_httpClient = new HttpClient(s_handler, false)
            {
                BaseAddress = new Uri(serverUrl.Trim().TrimEnd('/') + "/"),
                Timeout     = timeout ?? DEFAULT_TIMEOUT
            };
        }

        public static string GetDraftPath(Guid draftId)
        {
            return DRAFTS_PATH + "/" + draftId.ToString("D");
        }

        public Task<PrireTraResponse<DuelAccountingDraft>> CreateDraftAsync(string apiKey, CreateDuelAccountingDraft draft, CancellationToken cancellationToken)
        {
            return SendAsync<DuelAccountingDraft>(HttpMethod.Post, DRAFTS_PATH, apiKey, PrireTraJson.Serialize(draft), cancellationToken);
        }

        public Task<PrireTraResponse> SetAsCompletedAsync(string apiKey, Guid draftId, CancellationToken cancellationToken)
        {
            return SendAsync(new PrireTraResponse(), HttpMethod.Post, GetDraftPath(draftId) + "/set-as-completed", apiKey, null, cancellationToken);
        }

        public Task<PrireTraResponse> ListDraftsAsync(string apiKey, int pageSize, CancellationToken cancellationToken)
        {
            return SendAsync(new PrireTraResponse(), HttpMethod.Get, DRAFTS_PATH + "?pageSize=" + pageSize.ToString(CultureInfo.InvariantCulture), apiKey, null, cancellationToken);
        }

        public Task<PrireTraResponse<DuelAccountingDraft>> GetDraftAsync(string apiKey, Guid draftId, CancellationToken cancellationToken)
        {
            return SendAsync<DuelAccountingDraft>(HttpMethod.Get, GetDraftPath(draftId), apiKey, null, cancellationToken);
        }

        public Task<PrireTraResponse> DeleteDraftAsync(string apiKey, Guid draftId, CancellationToken cancellationToken)
        {
            return SendAsync(new PrireTraResponse(), HttpMethod.Delete, GetDraftPath(draftId), apiKey, null, cancellationToken);
        }

        private async Task<PrireTraResponse<T>> SendAsync<T>(HttpMethod method, string path, string apiKey, string body, CancellationToken cancellationToken) where T : class
        {
            PrireTraResponse<T> response = await SendAsync(new PrireTraResponse<T>(), method, path, apiKey, body, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccess)
            {
                try
                {
                    response.Value = PrireTraJson.Deserialize<T>(response.Body);
                }
                catch (FormatException e)
                {
                    response.ParseError = e.Message;
                }
            }
            return response;
        }

        private async Task<TResponse> SendAsync<TResponse>(TResponse response, HttpMethod method, string path, string apiKey, string body, CancellationToken cancellationToken) where TResponse : PrireTraResponse
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, path))
            {
                request.Headers.TryAddWithoutValidation(API_KEY_HEADER, apiKey);
                if (body != null)
                {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                try
                {
                    using (HttpResponseMessage message = await m_httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        // The status is set only after the body was read, so a broken answer
                        // counts as no answer.
                        response.Body = await message.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                        response.StatusCode = (int)message.StatusCode;
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    response.IsCanceled = true;
                    response.FailureText = "Odesílání do prireTra bylo zrušeno.";
                    return response;
                }
                catch (OperationCanceledException)
                {
                    // Without the caller's cancellation this is HttpClient.Timeout running out.
                    response.IsTimeout = true;
                    response.FailureText = string.Format(CultureInfo.InvariantCulture, "Server prireTra neodpověděl do {0} s.", m_httpClient.Timeout.TotalSeconds);
                    return response;
                }
                catch (HttpRequestException e)
                {
                    response.FailureText = "prireTra není dostupný: " + e.Message;
                    return response;
                }
            }

            if (!response.IsSuccess)
            {
                try
                {
                    response.Problem = PrireTraJson.Deserialize<ProblemDetails>(response.Body);
                }
                catch (FormatException)
                {
                    // Tělo chyby není ProblemDetails (např. HTML proxy) – zůstane jen v Body.
                }
            }
            return response;
        }
    }
}
