// Stand-in for the EET client library (client and results): only the members mikroKASA calls.
// It signs and sends the EET message (SOAP, schema v3) and reads the service's reply.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using WelreNex.EET.Logging;
using WelreNex.EET.Models;
using WelreNex.EET.Security;
using WelreNex.EET.Validation;

namespace WelreNex.EET
{
    /// <summary>
    /// Nastavení klienta EET.
    /// </summary>
    public sealed class EetClientOptions
    {
        /// <summary>Testovací prostředí (playground) místo produkčního.</summary>
        public bool IsTestEnvironment { get; set; }

        /// <summary>Certifikát poplatníka s privátním klíčem pro PKP a podpis zprávy.</summary>
        public X509Certificate2 SigningCertificate { get; set; }

        /// <summary>
        /// Kotevní certifikáty, ke kterým musí vést řetězec certifikátu podepisujícího odpověď;
        /// prázdná kolekce řetězec nekontroluje.
        /// </summary>
        public X509Certificate2Collection ResponseTrustAnchors { get; set; } = new X509Certificate2Collection();
    }

    /// <summary>
    /// Volby jednoho odeslání.
    /// </summary>
    public sealed class SendOptions
    {
        public SendOptions(bool isVerification, bool isRetry)
        {
            IsVerification = isVerification;
            IsRetry = isRetry;
        }

        /// <summary>Ověřovací režim (overeni): tržba se neeviduje.</summary>
        public bool IsVerification { get; }

        /// <summary>Opakované zaslání (prvni_zaslani = false).</summary>
        public bool IsRetry { get; }
    }

    /// <summary>
    /// Varování v odpovědi EET (kod_varov).
    /// </summary>
    public sealed class EetWarning
    {
        public EetWarning(int code, string text)
        {
            Code = code;
            Text = text;
        }

        public int Code { get; }

        public string Text { get; }
    }

    /// <summary>
    /// Výsledek odeslání zprávy EET.
    /// </summary>
    public abstract class EetSendResult
    {
        protected EetSendResult(Guid messageUuid, string globalTransactionId, IReadOnlyList<EetWarning> warnings)
        {
            MessageUuid = messageUuid;
            GlobalTransactionId = globalTransactionId;
            Warnings = warnings ?? Array.Empty<EetWarning>();
        }

        /// <summary>uuid_zpravy; <see cref="Guid.Empty"/>, nebyla-li zpráva sestavena.</summary>
        public Guid MessageUuid { get; }

        /// <summary>Identifikátor transakce přidělený službou (hlavička X-Global-Transaction-Id), je-li.</summary>
        public string GlobalTransactionId { get; }

        public IReadOnlyList<EetWarning> Warnings { get; }
    }

    /// <summary>Tržba byla zaevidována; <see cref="Pok"/> je fiskální identifikační kód (FIK).</summary>
    public sealed class EetSendResultConfirmed : EetSendResult
    {
        public EetSendResultConfirmed(Guid messageUuid, string globalTransactionId, IReadOnlyList<EetWarning> warnings, string pok, DateTimeOffset receivedAt, bool isTest)
            : base(messageUuid, globalTransactionId, warnings)
        {
            Pok = pok;
            ReceivedAt = receivedAt;
            IsTest = isTest;
        }

        public string Pok { get; }

        public DateTimeOffset ReceivedAt { get; }

        public bool IsTest { get; }
    }

    /// <summary>Ověřovací zpráva byla zpracována (kód 0).</summary>
    public sealed class EetSendResultVerified : EetSendResult
    {
        public EetSendResultVerified(Guid messageUuid, string globalTransactionId, IReadOnlyList<EetWarning> warnings, DateTimeOffset processedAt, bool isTest)
            : base(messageUuid, globalTransactionId, warnings)
        {
            ProcessedAt = processedAt;
            IsTest = isTest;
        }

        public DateTimeOffset ProcessedAt { get; }

        public bool IsTest { get; }
    }

    /// <summary>Zprávu EET odmítlo s chybovým kódem.</summary>
    public sealed class EetSendResultRejected : EetSendResult
    {
        public EetSendResultRejected(Guid messageUuid, string globalTransactionId, IReadOnlyList<EetWarning> warnings, int code, string text, bool isTest)
            : base(messageUuid, globalTransactionId, warnings)
        {
            Code = code;
            Text = text;
            IsTest = isTest;
        }

        public int Code { get; }

        public string Text { get; }

        public bool IsTest { get; }
    }

    /// <summary>Odpověď nepřišla nebo ji nelze použít (spojení, časový limit, neplatný podpis odpovědi).</summary>
    public sealed class EetSendResultNetworkFailure : EetSendResult
    {
        public EetSendResultNetworkFailure(Guid messageUuid, string globalTransactionId, IReadOnlyList<EetWarning> warnings, Exception cause)
            : base(messageUuid, globalTransactionId, warnings)
        {
            Cause = cause;
        }

        public Exception Cause { get; }
    }

    /// <summary>
    /// Klient služby EET.
    /// </summary>
    public interface IEetClient
    {
        Task<EetSendResult> SendAsync(Trzba trzba, SendOptions options, CancellationToken cancellationToken = default(CancellationToken));
    }

    public static class EetClientFactory
    {
        public const string PLAYGROUND_URL = "https://pg.eet.cz:443/eet/services/EETServiceSOAP/v3";
        public const string PRODUCTION_URL = "https://prod.eet.cz:443/eet/services/EETServiceSOAP/v3";

        /// <summary>Proměnná prostředí, která nahradí adresu služby (např. náhradní služba na 127.0.0.1).</summary>
        public const string URL_VARIABLE = "MIKROKASA_EET_URL";

        public static IEetClient Create(EetClientOptions options, IEetLogger logger)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            if (options.SigningCertificate == null)
                throw new ArgumentException("Chybí certifikát pro podpis.", nameof(options));

            string url = Environment.GetEnvironmentVariable(URL_VARIABLE);
            if (string.IsNullOrWhiteSpace(url))
                url = options.IsTestEnvironment ? PLAYGROUND_URL : PRODUCTION_URL;
            return new EetClient(options, new Uri(url.Trim()), logger ?? NullEetLogger.Instance);
        }
    }

    internal sealed class EetClient : IEetClient
    {
        private const string EET_NS = "http://fs.mfcr.cz/eet/schema/v3";
        private static readonly HttpClient s_http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly EetClientOptions m_options;
        private readonly Uri m_endpoint;
        private readonly IEetLogger m_logger;

        public EetClient(EetClientOptions options, Uri endpoint, IEetLogger logger)
        {
            m_options = options;
            m_endpoint = endpoint;
            m_logger = logger;
        }

        public async Task<EetSendResult> SendAsync(Trzba trzba, SendOptions options, CancellationToken cancellationToken = default(CancellationToken))
        {
            TrzbaValidator.ValidateOrThrow(trzba);
            Guid uuid = Guid.NewGuid();
            byte[] pkp = EetSecurityCodes.ComputePkp(trzba, m_options.SigningCertificate);
            string bkp = EetSecurityCodes.ComputeBkp(pkp);
            XmlDocument request = BuildRequest(trzba, options ?? new SendOptions(false, false), uuid, pkp, bkp);
            WsSecurity.Sign(request, m_options.SigningCertificate);
            m_logger.LogDebug("EET {Url}: odesílá se zpráva {Uuid}, BKP {Bkp}", m_endpoint, uuid, bkp);

            string globalTransactionId = null;
            string replyText;
            try
            {
                using (StringContent content = new StringContent(request.OuterXml, Encoding.UTF8, "text/xml"))
                {
                    content.Headers.Add("SOAPAction", "\"http://fs.mfcr.cz/eet/OdeslaniTrzby\"");
                    using (HttpResponseMessage response = await s_http.PostAsync(m_endpoint, content, cancellationToken).ConfigureAwait(false))
                    {
                        if (response.Headers.TryGetValues("X-Global-Transaction-Id", out IEnumerable<string> ids))
                            globalTransactionId = ids.FirstOrDefault();
                        replyText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                            throw new HttpRequestException($"Služba EET odpověděla HTTP {(int)response.StatusCode} {response.ReasonPhrase}.");
                    }
                }
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The client's own timeout, not the caller's cancellation.
                m_logger.LogWarning("EET {Url}: zpráva {Uuid} – vypršel časový limit.", m_endpoint, uuid);
                return new EetSendResultNetworkFailure(uuid, globalTransactionId, null, exception);
            }
            catch (HttpRequestException exception)
            {
                m_logger.LogWarning("EET {Url}: zpráva {Uuid} – {Message}", m_endpoint, uuid, exception.Message);
                return new EetSendResultNetworkFailure(uuid, globalTransactionId, null, exception);
            }

            try
            {
                return ReadReply(replyText, uuid, globalTransactionId);
            }
            catch (Exception exception) when (exception is XmlException || exception is CryptographicException || exception is FormatException)
            {
                // A reply that can't be read or trusted says nothing about the receipt, so the
                // message counts as not delivered.
                m_logger.LogWarning("EET {Url}: zpráva {Uuid} – odpověď nelze použít: {Message}", m_endpoint, uuid, exception.Message);
                return new EetSendResultNetworkFailure(uuid, globalTransactionId, null, exception);
            }
        }

        private static XmlDocument BuildRequest(Trzba trzba, SendOptions options, Guid uuid, byte[] pkp, string bkp)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            XmlElement envelope = document.CreateElement("soap", "Envelope", WsSecurity.SOAP_NS);
            document.AppendChild(envelope);
            envelope.AppendChild(document.CreateElement("soap", "Header", WsSecurity.SOAP_NS));
            XmlElement body = document.CreateElement("soap", "Body", WsSecurity.SOAP_NS);
            envelope.AppendChild(body);

            XmlElement message = Append(body, "Trzba");
            XmlElement header = Append(message, "Hlavicka");
            header.SetAttribute("uuid_zpravy", uuid.ToString());
            header.SetAttribute("dat_odesl", EetSecurityCodes.FormatDate(DateTimeOffset.Now));
            header.SetAttribute("prvni_zaslani", options.IsRetry ? "false" : "true");
            header.SetAttribute("overeni", options.IsVerification ? "true" : "false");

            XmlElement data = Append(message, "Data");
            data.SetAttribute("dic_popl", trzba.DicPopl);
            if (trzba.DicPoverujiciho != null)
                data.SetAttribute("dic_poverujiciho", trzba.DicPoverujiciho);
            data.SetAttribute("id_provoz", trzba.IdProvoz.ToString(CultureInfo.InvariantCulture));
            data.SetAttribute("id_pokl", trzba.IdPokl);
            data.SetAttribute("porad_cis", trzba.PoradCis);
            data.SetAttribute("dat_trzby", EetSecurityCodes.FormatDate(trzba.DatTrzby));
            data.SetAttribute("celk_trzba", EetSecurityCodes.FormatAmount(trzba.CelkTrzba));
            if (trzba.UrcenoCerpZuct.HasValue)
                data.SetAttribute("urceno_cerp_zuct", EetSecurityCodes.FormatAmount(trzba.UrcenoCerpZuct.Value));
            if (trzba.CerpZuct.HasValue)
                data.SetAttribute("cerp_zuct", EetSecurityCodes.FormatAmount(trzba.CerpZuct.Value));
            data.SetAttribute("rezim", "0");

            XmlElement codes = Append(message, "KontrolniKody");
            XmlElement pkpElement = Append(codes, "pkp");
            pkpElement.SetAttribute("digest", "SHA256");
            pkpElement.SetAttribute("cipher", "RSA2048");
            pkpElement.SetAttribute("encoding", "base64");
            pkpElement.InnerText = Convert.ToBase64String(pkp);
            XmlElement bkpElement = Append(codes, "bkp");
            bkpElement.SetAttribute("digest", "SHA1");
            bkpElement.SetAttribute("encoding", "base16");
            bkpElement.InnerText = bkp;
            return document;
        }

        private static XmlElement Append(XmlElement parent, string name)
        {
            XmlElement element = parent.OwnerDocument.CreateElement("eet", name, EET_NS);
            parent.AppendChild(element);
            return element;
        }

        private EetSendResult ReadReply(string replyText, Guid uuid, string globalTransactionId)
        {
            XmlDocument reply = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            reply.LoadXml(replyText);
            if (m_options.ResponseTrustAnchors != null && m_options.ResponseTrustAnchors.Count > 0)
                CheckSigner(WsSecurity.Verify(reply));

            XmlNamespaceManager names = new XmlNamespaceManager(reply.NameTable);
            names.AddNamespace("soap", WsSecurity.SOAP_NS);
            names.AddNamespace("eet", EET_NS);
            XmlElement answer = (XmlElement)reply.SelectSingleNode("/soap:Envelope/soap:Body/eet:Odpoved", names);
            XmlElement header = (XmlElement)answer?.SelectSingleNode("eet:Hlavicka", names);
            if (header == null)
                throw new FormatException("Odpověď EET nemá element Odpoved/Hlavicka.");
            if (header.HasAttribute("uuid_zpravy") && (!Guid.TryParse(header.GetAttribute("uuid_zpravy"), out Guid replyUuid) || replyUuid != uuid))
                throw new FormatException("Odpověď EET patří k jiné zprávě (uuid_zpravy " + header.GetAttribute("uuid_zpravy") + ").");

            List<EetWarning> warnings = new List<EetWarning>();
            foreach (XmlElement warning in answer.SelectNodes("eet:Varovani", names))
                warnings.Add(new EetWarning(int.Parse(warning.GetAttribute("kod_varov"), CultureInfo.InvariantCulture), warning.InnerText));

            XmlElement confirmation = (XmlElement)answer.SelectSingleNode("eet:Potvrzeni", names);
            if (confirmation != null)
            {
                return new EetSendResultConfirmed(uuid, globalTransactionId, warnings, confirmation.GetAttribute("fik"),
                    ParseTime(header.GetAttribute("dat_prij")), confirmation.GetAttribute("test") == "true");
            }
            XmlElement error = (XmlElement)answer.SelectSingleNode("eet:Chyba", names);
            if (error == null)
                throw new FormatException("Odpověď EET nemá Potvrzeni ani Chyba.");
            int code = int.Parse(error.GetAttribute("kod"), CultureInfo.InvariantCulture);
            bool isTest = error.GetAttribute("test") == "true";
            if (code == 0)
                return new EetSendResultVerified(uuid, globalTransactionId, warnings, ParseTime(header.GetAttribute("dat_odmit")), isTest);
            return new EetSendResultRejected(uuid, globalTransactionId, warnings, code, error.InnerText, isTest);
        }

        /// <summary>Certifikát, kterým je odpověď podepsaná, musí vést ke kotevním certifikátům.</summary>
        private void CheckSigner(X509Certificate2 signer)
        {
            using (X509Chain chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                foreach (X509Certificate2 anchor in m_options.ResponseTrustAnchors)
                {
                    // Self-signed anchors are roots; the others are intermediates for the chain.
                    if (anchor.SubjectName.RawData.AsSpan().SequenceEqual(anchor.IssuerName.RawData))
                        chain.ChainPolicy.CustomTrustStore.Add(anchor);
                    else
                        chain.ChainPolicy.ExtraStore.Add(anchor);
                }
                if (!chain.Build(signer))
                {
                    string status = string.Join(" ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
                    throw new CryptographicException("Certifikát podpisu odpovědi " + signer.Subject + " nevede ke kotevním certifikátům EET. " + status);
                }
            }
        }

        private static DateTimeOffset ParseTime(string text)
        {
            return DateTimeOffset.ParseExact(text, "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }
    }
}
